/*
 * Applies static IPv4, DHCP, IPv6 unbinding and MTU settings to a Windows network adapter chosen
 * by its GUID. Each operation first works through System.Management: it resolves the GUID to an
 * interface index, then edits the matching Win32_NetworkAdapterConfiguration or
 * MSFT_NetIPInterface instance. When the exception chain shows that System.Management itself
 * failed to load or run, the same work is repeated through netsh, which addresses the adapter by
 * its NetworkInterface display name. MTU changes are read back until the expected value appears or
 * a short timeout passes. netsh and PowerShell run as hidden child processes, and a nonzero exit
 * code becomes an InvalidOperationException that carries the captured output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading;
using Melmera.Device.Internal;

namespace Melmera.Device.Platforms.Windows;

[SupportedOSPlatform("windows")]
internal static class NicConfigurator
{
	/// <summary>
	/// Limit for GetAdapterConfigurationByIndex polling. With 200 ms sleeps this gives roughly 26
	/// lookups before it gives up.
	/// </summary>
	private const int ConfigurationWaitTimeoutMs = 5000;

	/// <summary>
	/// The Guid is formatted in its default hyphenated form without braces before the call is
	/// passed on.
	/// </summary>
	public static void SetStaticIPv4ByGuid(Guid adapterGuid, string ipAddress, string subnetMask,
		string? gateway = null, string[]? dnsServers = null, ushort gatewayMetric = 1)
	{
		SetStaticIPv4ByGuid(adapterGuid.ToString(), ipAddress, subnetMask, gateway, dnsServers, gatewayMetric);
	}

	/// <summary>
	/// A blank GUID, address or mask throws up front. The gateway is applied only when it is
	/// non-blank, and DNS only when the array has at least one entry.
	/// </summary>
	public static void SetStaticIPv4ByGuid(string adapterGuid, string ipAddress, string subnetMask,
		string? gateway = null, string[]? dnsServers = null, ushort gatewayMetric = 1)
	{
		if (string.IsNullOrWhiteSpace(adapterGuid)) throw new ArgumentNullException(nameof(adapterGuid));
		if (string.IsNullOrWhiteSpace(ipAddress)) throw new ArgumentNullException(nameof(ipAddress));
		if (string.IsNullOrWhiteSpace(subnetMask)) throw new ArgumentNullException(nameof(subnetMask));

		try
		{
			var (_, index) = GetAdapterAndIndexByGuid(adapterGuid);
			var adapterConfiguration = GetAdapterConfigurationByIndex(index);
			// Codes 0 and 1 pass. Any other code enters the recovery below, which never retries
			// more than once.
			var ipv4Code = InvokeEnableStatic(adapterConfiguration, ipAddress, subnetMask);
			if (!IsWmiSuccess(ipv4Code))
			{
				// An already-exists code counts as done when a fresh read of the adapter shows the
				// requested address and mask already present, so re-applying the same
				// configuration does not throw.
				var ipv4Ready = IsAlreadyExistsCode(ipv4Code) &&
				                AdapterHasIPv4Configuration(adapterConfiguration, ipAddress, subnetMask);
				// Otherwise the adapter is first switched to DHCP, with any error ignored, and
				// EnableStatic is tried once more. The address being present afterwards also
				// counts as success.
				if (!ipv4Ready && IsAlreadyExistsCode(ipv4Code))
				{
					TryEnableDhcpBestEffort(adapterConfiguration);
					ipv4Code = InvokeEnableStatic(adapterConfiguration, ipAddress, subnetMask);
					ipv4Ready = IsWmiSuccess(ipv4Code) ||
					            AdapterHasIPv4Configuration(adapterConfiguration, ipAddress, subnetMask);
				}

				if (!ipv4Ready)
				{
					// Other interfaces that already hold this address, if any, are appended to the
					// message.
					var duplicateHint = BuildDuplicateIpHint(ipAddress, index);
					throw new InvalidOperationException(
						$"EnableStatic failed. WMI ReturnValue={ipv4Code} (0x{ipv4Code:X8}).{duplicateHint}");
				}
			}

			if (!string.IsNullOrWhiteSpace(gateway))
			{
				// Gateway and metric go in as parallel one-element arrays.
				using var setGatewaysParameters = adapterConfiguration.GetMethodParameters("SetGateways");
				setGatewaysParameters["DefaultIPGateway"] = new[] {gateway};
				setGatewaysParameters["GatewayCostMetric"] = new ushort[] {gatewayMetric};
				using var gatewayResult = adapterConfiguration.InvokeMethod("SetGateways", setGatewaysParameters, null);
				EnsureWmiSuccess(gatewayResult, "SetGateways");
			}

			if (dnsServers is {Length: > 0})
			{
				using var dnsParameters = adapterConfiguration.GetMethodParameters("SetDNSServerSearchOrder");
				dnsParameters["DNSServerSearchOrder"] = dnsServers;
				using var dnsResult = adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", dnsParameters, null);
				EnsureWmiSuccess(dnsResult, "SetDNSServerSearchOrder");
			}
		}
		catch (Exception ex) when (IsSystemManagementRuntimeFailure(ex))
		{
			// Only failures rooted in System.Management trigger this path. A bad WMI return code
			// throws from this assembly and propagates. netsh then reapplies the whole
			// configuration, including any steps that already succeeded.
			SetStaticIPv4ByGuidNetsh(adapterGuid, ipAddress, subnetMask, gateway, dnsServers, gatewayMetric);
		}
	}

	/// <summary>
	/// DHCP is turned on for addresses first, then DNS is reset. Both steps must pass, or the WMI
	/// error is thrown.
	/// </summary>
	public static void SetDhcpByGuid(string adapterGuid)
	{
		try
		{
			var (_, index) = GetAdapterAndIndexByGuid(adapterGuid);
			var adapterConfiguration = GetAdapterConfigurationByIndex(index);

			using (var enableDhcpResult = adapterConfiguration.InvokeMethod("EnableDHCP", null, null))
			{
				EnsureWmiSuccess(enableDhcpResult, "EnableDHCP");
			}

			// Calling SetDNSServerSearchOrder with no parameters clears the static DNS list. A
			// failure here is reported as ClearDNS.
			using (var dnsResult = adapterConfiguration.InvokeMethod("SetDNSServerSearchOrder", null, null))
			{
				EnsureWmiSuccess(dnsResult, "ClearDNS");
			}
		}
		catch (Exception ex) when (IsSystemManagementRuntimeFailure(ex))
		{
			SetDhcpByGuidNetsh(adapterGuid);
		}
	}

	public static void DisableIpv6ByGuid(Guid adapterGuid) => DisableIpv6ByGuid(adapterGuid.ToString());

	public static void DisableIpv6ByGuid(string adapterGuid)
	{
		if (string.IsNullOrWhiteSpace(adapterGuid)) throw new ArgumentNullException(nameof(adapterGuid));

		try
		{
			// The name sits inside a single-quoted PowerShell string, so any single quotes in it
			// are doubled. Every exception is swallowed, so the method returns normally whether or
			// not the binding was disabled.
			var interfaceName = GetInterfaceNameByGuid(adapterGuid).Replace("'", "''");
			RunPowerShellSilently($"Disable-NetAdapterBinding -Name '{interfaceName}' -ComponentID ms_tcpip6 -ErrorAction Stop");
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// The script is wrapped in double quotes for -Command, and its own double quotes are escaped
	/// with a backslash. Output is captured only so it can go into the exception on a nonzero exit
	/// code.
	/// </summary>
	private static void RunPowerShellSilently(string script)
	{
		using var process = Process.Start(new ProcessStartInfo
		{
			FileName = "powershell.exe",
			Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{script.Replace("\"", "\\\"")}\"",
			CreateNoWindow = true,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		});

		if (process == null) throw new InvalidOperationException($"Failed to start powershell. script='{script}'");
		// Both pipes drain at once, so a full stderr pipe cannot stall the child while stdout is read.
		var stderrRead = process.StandardError.ReadToEndAsync();
		var stdout = process.StandardOutput.ReadToEnd();
		var stderr = stderrRead.GetAwaiter().GetResult();
		process.WaitForExit();

		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException(
				$"powershell failed. exitCode={process.ExitCode} script='{script}' stdout='{stdout}' stderr='{stderr}'");
		}
	}

	public static void SetMtuByGuid(Guid adapterGuid, uint mtu, bool setIpv4 = true, bool setIpv6 = false)
	{
		SetMtuByGuid(adapterGuid.ToString(), mtu, setIpv4, setIpv6);
	}

	/// <summary>
	/// Accepts MTUs from 576 to 9000 inclusive, and at least one address family must be requested.
	/// Success is decided by reading the MTU back, not by whether a write call threw.
	/// </summary>
	public static void SetMtuByGuid(string adapterGuid, uint mtu, bool setIpv4 = true, bool setIpv6 = false)
	{
		if (string.IsNullOrWhiteSpace(adapterGuid))
			throw new ArgumentNullException(nameof(adapterGuid));

		if (mtu < 576 || mtu > 9000)
			throw new ArgumentOutOfRangeException(nameof(mtu), "MTU should typically be between 576 and 9000.");

		if (!setIpv4 && !setIpv6)
			throw new ArgumentException("At least one of setIpv4 / setIpv6 must be true.");

		// A failed index lookup is not fatal. A null index skips CIM and sends the work to netsh,
		// which then addresses the adapter by name.
		uint? interfaceIndex = null;
		try
		{
			var (_, index) = GetAdapterAndIndexByGuid(adapterGuid);
			interfaceIndex = index;
		}
		catch
		{
		}

		// This flag is set only after every requested family was written without an exception, so
		// a partial CIM write still goes through netsh.
		var attemptedCimSet = false;
		try
		{
			if (interfaceIndex.HasValue)
			{
				if (setIpv4) SetMtuByInterfaceIndex(interfaceIndex.Value, 2, mtu);  // AddressFamily = IPv4
				if (setIpv6) SetMtuByInterfaceIndex(interfaceIndex.Value, 23, mtu); // AddressFamily = IPv6
				attemptedCimSet = true;
			}
		}
		catch (Exception ex) when (IsSystemManagementRuntimeFailure(ex))
		{
			// When System.Management cannot run, netsh is used and the method returns without the
			// read-back check.
			SetMtuByGuidNetsh(adapterGuid, interfaceIndex, mtu, setIpv4, setIpv6);
			return;
		}
		catch (Exception)
		{
			// Fall through to netsh fallback below.
		}

		// Example: CIM writes 9000 for IPv4. If NlMtu reads 9000 within about 1.5 s, the call ends
		// here; otherwise netsh writes it again.
		if (attemptedCimSet &&
		    WaitForExpectedMtu(adapterGuid, interfaceIndex, mtu, setIpv4, setIpv6, 1500))
		{
			return;
		}

		// The netsh error is held rather than thrown. It only becomes the inner exception if the
		// read-back still shows the wrong MTU.
		Exception? netshError = null;
		try
		{
			SetMtuByGuidNetsh(adapterGuid, interfaceIndex, mtu, setIpv4, setIpv6);
		}
		catch (Exception ex)
		{
			netshError = ex;
		}

		var applied = false;
		try
		{
			applied = WaitForExpectedMtu(adapterGuid, interfaceIndex, mtu, setIpv4, setIpv6, timeoutMilliseconds: 1500);
		}
		catch (Exception)
		{
		}

		if (!applied)
		{
			throw new InvalidOperationException($"MTU {mtu} was not applied. adapterGuid={adapterGuid}", netshError);
		}
	}

	/// <summary>
	/// Edits the first MSFT_NetIPInterface row for this index and family. If writing the property
	/// with Put raises ManagementException, the class's Set method is invoked instead and its code
	/// is checked.
	/// </summary>
	private static void SetMtuByInterfaceIndex(uint interfaceIndex, uint addressFamily, uint mtu)
	{
		var scope = new ManagementScope(@"\\.\root\StandardCimv2");
		scope.Connect();

		var query = new ObjectQuery(
			$"SELECT * FROM MSFT_NetIPInterface WHERE InterfaceIndex = {interfaceIndex} AND AddressFamily = {addressFamily}");
		using var searcher = new ManagementObjectSearcher(scope, query);

		var inst = searcher.Get().Cast<ManagementObject>().FirstOrDefault()
		    ?? throw new InvalidOperationException(
		        $"MSFT_NetIPInterface not found (IfIndex={interfaceIndex}, AddressFamily={addressFamily}).");

		inst["NlMtu"] = mtu;

		try
		{
			inst.Put();
		}
		catch (ManagementException)
		{
			using var setParams = inst.GetMethodParameters("Set");
			setParams["NlMtu"] = mtu;
			using var result = inst.InvokeMethod("Set", setParams, null);
			EnsureCimSuccess(result, "MSFT_NetIPInterface.Set");
		}
	}

	/// <summary>
	/// Matches the GUID as a LIKE substring, so braced and unbraced input both match, and takes the
	/// first adapter returned.
	/// </summary>
	private static (ManagementObject Adapter, uint Index) GetAdapterAndIndexByGuid(string adapterGuid)
	{
		var adapterQuery = new SelectQuery(
			"SELECT * FROM Win32_NetworkAdapter WHERE GUID LIKE '%" + EscapeWqlString(adapterGuid) + "%'");
		using var adapterSearcher = new ManagementObjectSearcher(adapterQuery);
		var adapter = adapterSearcher.Get().Cast<ManagementObject>().FirstOrDefault()
		    ?? throw new InvalidOperationException("Adapter not found for GUID: " + adapterGuid);
		var index = Convert.ToUInt32(adapter["InterfaceIndex"]);
		return (adapter, index);
	}

	/// <summary>
	/// Each attempt prefers the IP-enabled row and falls back to any row for the index. It polls
	/// every 200 ms until a row appears or the limit passes; TickCount64 measures elapsed time
	/// independently of the system clock.
	/// </summary>
	private static ManagementObject GetAdapterConfigurationByIndex(uint index)
	{
		var startedAt = Environment.TickCount64;
		while (true)
		{
			var configuration = TryGetAdapterConfigurationByIndex(index, true)
			    ?? TryGetAdapterConfigurationByIndex(index, false);
			if (configuration != null) return configuration;

			if (Environment.TickCount64 - startedAt >= ConfigurationWaitTimeoutMs) break;
			Thread.Sleep(200);
		}

		throw new InvalidOperationException(
			$"Network adapter configuration not found for adapter index: {index} after waiting {ConfigurationWaitTimeoutMs}ms.");
	}

	private static ManagementObject? TryGetAdapterConfigurationByIndex(uint index, bool ipEnabledOnly)
	{
		var condition = ipEnabledOnly ? $"InterfaceIndex = {index} AND IPEnabled = True" : $"InterfaceIndex = {index}";
		var configurationQuery = new SelectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE " + condition);
		using var searcher = new ManagementObjectSearcher(configurationQuery);
		return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
	}

	/// <summary>
	/// A null result object counts as success. Otherwise ReturnValue must be 0 or 1, and it is
	/// shown in both decimal and hex.
	/// </summary>
	private static void EnsureWmiSuccess(ManagementBaseObject? outParams, string operationName)
	{
		if (outParams == null) return;

		var returnValue = GetWmiReturnCode(outParams);
		if (!IsWmiSuccess(returnValue))
			throw new InvalidOperationException(
				$"{operationName} failed. WMI ReturnValue={returnValue} (0x{returnValue:X8})");
	}

	/// <summary>
	/// Reads ReturnValue, or ErrorCode when ReturnValue is not there, treating null as 0. Only 0
	/// passes, which is stricter than IsWmiSuccess.
	/// </summary>
	private static void EnsureCimSuccess(ManagementBaseObject? outParams, string operationName)
	{
		if (outParams == null) return;

		uint code = 0;
		if (outParams.Properties["ReturnValue"] != null)
			code = Convert.ToUInt32(outParams["ReturnValue"] ?? 0u);
		else if (outParams.Properties["ErrorCode"] != null)
			code = Convert.ToUInt32(outParams["ErrorCode"] ?? 0u);

		if (code != 0)
			throw new InvalidOperationException($"{operationName} failed. CIM/WMI code={code}");
	}

	/// <summary>
	/// Backslashes are doubled first, so the backslash added before a single quote is not doubled
	/// again. For example, x'y becomes x\'y.
	/// </summary>
	private static string EscapeWqlString(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");

	/// <summary>
	/// Returns the raw code instead of throwing, so the caller can look for already-exists results.
	/// A null result maps to 0.
	/// </summary>
	private static uint InvokeEnableStatic(ManagementObject configuration, string ipAddress, string subnetMask)
	{
		using var parameters = configuration.GetMethodParameters("EnableStatic");
		parameters["IPAddress"] = new[] {ipAddress};
		parameters["SubnetMask"] = new[] {subnetMask};
		using var result = configuration.InvokeMethod("EnableStatic", parameters, null);
		return GetWmiReturnCode(result);
	}

	/// <summary>
	/// The result code is discarded and any exception is swallowed. The EnableStatic retry that
	/// follows decides the outcome.
	/// </summary>
	private static void TryEnableDhcpBestEffort(ManagementObject configuration)
	{
		try
		{
			using var result = configuration.InvokeMethod("EnableDHCP", null, null);
			_ = IsWmiSuccess(GetWmiReturnCode(result));
		}
		catch
		{
		}
	}

	private static uint GetWmiReturnCode(ManagementBaseObject? outParams)
	{
		if (outParams == null) return 0;
		return Convert.ToUInt32(outParams["ReturnValue"] ?? 0u);
	}

	private static bool IsWmiSuccess(uint code) => code is 0 or 1;

	/// <summary>
	/// Matches 5010 exactly or in the low 16 bits. For example, 0x80041392 has the low word 0x1392,
	/// which equals 5010.
	/// </summary>
	private static bool IsAlreadyExistsCode(uint code) => code == 5010 || (code & 0xFFFF) == 5010;

	/// <summary>
	/// Get() re-reads the instance so the check sees the state after EnableStatic. IPAddress and
	/// IPSubnet are paired by position, and comparisons trim spaces and ignore case. If the subnet
	/// array is shorter, the address alone is enough.
	/// </summary>
	private static bool AdapterHasIPv4Configuration(
		ManagementObject configuration,
		string expectedIpAddress,
		string expectedSubnetMask)
	{
		configuration.Get();
		var ipAddresses = configuration["IPAddress"] as string[] ?? Array.Empty<string>();
		var subnets = configuration["IPSubnet"] as string[] ?? Array.Empty<string>();

		for (var i = 0; i < ipAddresses.Length; i++)
		{
			var ip = (ipAddresses[i] ?? string.Empty).Trim();
			if (!string.Equals(ip, expectedIpAddress, StringComparison.OrdinalIgnoreCase))
				continue;

			if (i < subnets.Length)
			{
				var subnet = (subnets[i] ?? string.Empty).Trim();
				if (!string.Equals(subnet, expectedSubnetMask, StringComparison.OrdinalIgnoreCase))
					continue;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Lists every configuration on another index that holds the same address, as
	/// "index:description". The result starts with a space so it appends directly to the error
	/// message. No match, or any query error, gives an empty string.
	/// </summary>
	private static string BuildDuplicateIpHint(string ipAddress, uint targetInterfaceIndex)
	{
		try
		{
			var query = new SelectQuery("SELECT InterfaceIndex, Description, IPAddress FROM Win32_NetworkAdapterConfiguration");
			using var searcher = new ManagementObjectSearcher(query);
			var conflicts = new List<string>();

			foreach (var mo in searcher.Get().Cast<ManagementObject>())
			{
				var configIndex = Convert.ToUInt32(mo["InterfaceIndex"] ?? 0u);
				if (configIndex == targetInterfaceIndex) continue;

				var ips = mo["IPAddress"] as string[] ?? Array.Empty<string>();
				if (!ips.Any(ip => string.Equals((ip ?? string.Empty).Trim(), ipAddress, StringComparison.OrdinalIgnoreCase)))
					continue;

				var description = (mo["Description"] as string)?.Trim() ?? "unknown";
				conflicts.Add($"{configIndex}:{description}");
			}

			if (conflicts.Count == 0) return string.Empty;
			return $" IP '{ipAddress}' is already present on interface(s): {string.Join(", ", conflicts)}.";
		}
		catch
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Walks the exception and all its inner exceptions. It returns true for a failing
	/// System.Management.* type initializer. It also returns true for a TypeLoadException,
	/// InvalidOperationException or DllNotFoundException whose Source is System.Management.
	/// </summary>
	private static bool IsSystemManagementRuntimeFailure(Exception ex)
	{
		for (var current = ex; current != null; current = current.InnerException)
		{
			if (current is TypeInitializationException typeInit &&
			    !string.IsNullOrWhiteSpace(typeInit.TypeName) &&
			    typeInit.TypeName.StartsWith("System.Management.", StringComparison.Ordinal))
			{
				return true;
			}

			if (current is TypeLoadException &&
			    string.Equals(current.Source, "System.Management", StringComparison.Ordinal))
			{
				return true;
			}

			if (string.Equals(current.Source, "System.Management", StringComparison.Ordinal) &&
			    (current is InvalidOperationException || current is DllNotFoundException))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Addresses are inserted into the netsh arguments unquoted, so each is validated first. A
	/// blank gateway, or the literal text "none", produces gateway=none with no metric.
	/// </summary>
	private static void SetStaticIPv4ByGuidNetsh(string adapterGuid, string ipAddress, string subnetMask,
		string? gateway, string[]? dnsServers, ushort gatewayMetric)
	{
		var interfaceName = EscapeNetshValue(GetInterfaceNameByGuid(adapterGuid));
		var gatewayArg = string.IsNullOrWhiteSpace(gateway) ? "none" : gateway.Trim();
		EnsureIpAddressArgument(ipAddress, nameof(ipAddress));
		EnsureIpAddressArgument(subnetMask, nameof(subnetMask));
		if (string.Equals(gatewayArg, "none", StringComparison.OrdinalIgnoreCase))
			RunNetsh($"interface ipv4 set address name=\"{interfaceName}\" source=static address={ipAddress} mask={subnetMask} gateway=none");
		else
		{
			EnsureIpAddressArgument(gatewayArg, nameof(gateway));
			RunNetsh($"interface ipv4 set address name=\"{interfaceName}\" source=static address={ipAddress} mask={subnetMask} gateway={gatewayArg} gwmetric={gatewayMetric}");
		}

		if (dnsServers is not {Length: > 0}) return;
		// Blank DNS entries are dropped and the rest are trimmed. For example, servers A, B and C
		// give one set command for A, then add commands with index=2 for B and index=3 for C.
		var dns = dnsServers.Where(static s => !string.IsNullOrWhiteSpace(s)).Select(static s => s.Trim()).ToArray();
		if (dns.Length == 0) return;
		foreach (var server in dns)
			EnsureIpAddressArgument(server, nameof(dnsServers));

		RunNetsh($"interface ipv4 set dnsservers name=\"{interfaceName}\" source=static address={dns[0]} validate=no");
		for (var i = 1; i < dns.Length; i++)
			RunNetsh($"interface ipv4 add dnsservers name=\"{interfaceName}\" address={dns[i]} index={i + 1} validate=no");
	}

	private static void EnsureIpAddressArgument(string value, string parameterName)
	{
		// Rejects whitespace and double quotes as well as parse failures, so each value stays a
		// single netsh token.
		if (value.Any(char.IsWhiteSpace) || value.Contains('"') || !IPAddress.TryParse(value, out _))
			throw new ArgumentException("Invalid IP address: " + value, parameterName);
	}

	/// <summary>
	/// Switches both the address source and the DNS source to DHCP. If the first netsh call fails,
	/// the second is not run.
	/// </summary>
	private static void SetDhcpByGuidNetsh(string adapterGuid)
	{
		var interfaceName = EscapeNetshValue(GetInterfaceNameByGuid(adapterGuid));
		RunNetsh($"interface ipv4 set address name=\"{interfaceName}\" source=dhcp");
		RunNetsh($"interface ipv4 set dnsservers name=\"{interfaceName}\" source=dhcp");
	}

	/// <summary>
	/// Targets the interface by index when it is known, otherwise by its quoted display name. A
	/// failed by-index command is retried once by name. Without an index the error propagates, and
	/// an IPv4 failure stops the IPv6 step.
	/// </summary>
	private static void SetMtuByGuidNetsh(string adapterGuid, uint? interfaceIndex, uint mtu, bool setIpv4, bool setIpv6)
	{
		var target = interfaceIndex?.ToString();
		if (target == null)
		{
			var interfaceName = EscapeNetshValue(GetInterfaceNameByGuid(adapterGuid));
			target = $"\"{interfaceName}\"";
		}

		if (setIpv4)
		{
			try
			{
				RunNetsh($"interface ipv4 set subinterface interface={target} mtu={mtu} store=active");
			}
			catch when (interfaceIndex.HasValue)
			{
				var interfaceName = EscapeNetshValue(GetInterfaceNameByGuid(adapterGuid));
				RunNetsh($"interface ipv4 set subinterface interface=\"{interfaceName}\" mtu={mtu} store=active");
			}
		}

		if (setIpv6)
		{
			try
			{
				RunNetsh($"interface ipv6 set subinterface interface={target} mtu={mtu} store=active");
			}
			catch when (interfaceIndex.HasValue)
			{
				var interfaceName = EscapeNetshValue(GetInterfaceNameByGuid(adapterGuid));
				RunNetsh($"interface ipv6 set subinterface interface=\"{interfaceName}\" mtu={mtu} store=active");
			}
		}
	}

	/// <summary>
	/// Compares NetworkInterface.Id with the GUID after trimming braces and spaces, ignoring case.
	/// Returns the display name that netsh and PowerShell need, and throws if no interface matches.
	/// </summary>
	private static string GetInterfaceNameByGuid(string adapterGuid)
	{
		var normalizedGuid = NormalizeGuid(adapterGuid);
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (!string.Equals(NormalizeGuid(nic.Id), normalizedGuid, StringComparison.OrdinalIgnoreCase))
				continue;
			return nic.Name;
		}

		throw new InvalidOperationException("Adapter not found for GUID: " + adapterGuid);
	}

	/// <summary>
	/// Example: " {AbC-1} " becomes "AbC-1", and null becomes empty.
	/// </summary>
	private static string NormalizeGuid(string? value)
	{
		return (value ?? string.Empty).Trim().Trim('{', '}');
	}

	private static bool WaitForExpectedMtu(
		string adapterGuid,
		uint? interfaceIndex,
		uint expectedMtu,
		bool checkIpv4,
		bool checkIpv6,
		int timeoutMilliseconds)
	{
		// Checks once at the start and again after each sleep of up to 100 ms. A 1500 ms budget
		// gives 16 checks; a negative timeout is clamped to 0, which gives one check.
		var remaining = Math.Max(0, timeoutMilliseconds);
		while (true)
		{
			if (TryGetInterfaceMtu(adapterGuid, interfaceIndex, out var ipv4Mtu, out var ipv6Mtu) &&
			    MatchesExpectedMtu(expectedMtu, checkIpv4, checkIpv6, ipv4Mtu, ipv6Mtu))
			{
				return true;
			}

			if (remaining <= 0) break;

			var sleepMs = Math.Min(100, remaining);
			Thread.Sleep(sleepMs);
			remaining -= sleepMs;
		}

		return false;
	}

	private static bool MatchesExpectedMtu(
		uint expectedMtu,
		bool checkIpv4,
		bool checkIpv6,
		uint? ipv4Mtu,
		uint? ipv6Mtu)
	{
		// Only the requested families are compared. A requested family that has no reading fails
		// the match.
		if (checkIpv4 && (!ipv4Mtu.HasValue || ipv4Mtu.Value != expectedMtu))
			return false;
		if (checkIpv6 && (!ipv6Mtu.HasValue || ipv6Mtu.Value != expectedMtu))
			return false;
		return true;
	}

	private static bool TryGetInterfaceMtu(string adapterGuid, uint? interfaceIndex, out uint? ipv4Mtu, out uint? ipv6Mtu)
	{
		ipv4Mtu = null;
		ipv6Mtu = null;

		try
		{
			// With no index supplied, it is looked up from the GUID. Any exception, including a
			// failed lookup, falls back to the NetworkInterface reader.
			var index = interfaceIndex ?? GetAdapterAndIndexByGuid(adapterGuid).Index;
			var scope = new ManagementScope(@"\\.\root\StandardCimv2");
			scope.Connect();
			var query = new ObjectQuery($"SELECT AddressFamily, NlMtu FROM MSFT_NetIPInterface WHERE InterfaceIndex = {index}");
			using var searcher = new ManagementObjectSearcher(scope, query);

			foreach (var inst in searcher.Get().Cast<ManagementObject>())
			{
				using (inst)
				{
					var family = Convert.ToUInt32(inst["AddressFamily"] ?? 0u);
					var mtu = Convert.ToUInt32(inst["NlMtu"] ?? 0u);
					// AddressFamily 2 and 23 map to IPv4 and IPv6, the same values SetMtuByGuid
					// writes with.
					if (family == 2) ipv4Mtu = mtu;
					if (family == 23) ipv6Mtu = mtu;
				}
			}

			// Counts as found when at least one family was reported.
			return ipv4Mtu.HasValue || ipv6Mtu.HasValue;
		}
		catch
		{
			return TryGetInterfaceMtuNetworkInterface(adapterGuid, out ipv4Mtu, out ipv6Mtu);
		}
	}

	private static bool TryGetInterfaceMtuNetworkInterface(string adapterGuid, out uint? ipv4Mtu, out uint? ipv6Mtu)
	{
		ipv4Mtu = null;
		ipv6Mtu = null;

		NetworkInterface[] interfaces;
		try
		{
			interfaces = NetworkInterface.GetAllNetworkInterfaces();
		}
		catch (NetworkInformationException)
		{
			return false;
		}

		var normalized = NormalizeGuid(adapterGuid);
		foreach (var nic in interfaces)
		{
			if (!string.Equals(NormalizeGuid(nic.Id), normalized, StringComparison.OrdinalIgnoreCase))
				continue;

			// A matched adapter returns true even when its IP properties come back null. Both MTUs
			// then stay null, so MatchesExpectedMtu rejects any requested family.
			var properties = SafeNicReader.TryRead<IPInterfaceProperties>(nic.GetIPProperties);
			if (properties == null)
				return true;

			ipv4Mtu = SafeNicReader.TryReadMtu(properties.GetIPv4Properties, static p => p.Mtu);
			ipv6Mtu = SafeNicReader.TryReadMtu(properties.GetIPv6Properties, static p => p.Mtu);
			return true;
		}

		return false;
	}

	private static string DescribeCurrentMtu(string adapterGuid, uint? interfaceIndex)
	{
		// Produces text such as "ipv4=1500, ipv6=n/a". It returns "adapter_not_found" when nothing
		// could be read.
		if (!TryGetInterfaceMtu(adapterGuid, interfaceIndex, out var ipv4Mtu, out var ipv6Mtu))
			return "adapter_not_found";

		var ipv4 = ipv4Mtu?.ToString() ?? "n/a";
		var ipv6 = ipv6Mtu?.ToString() ?? "n/a";
		return $"ipv4={ipv4}, ipv6={ipv6}";
	}

	private static void RunNetsh(string arguments)
	{
		// Arguments are passed exactly as given, so callers quote and validate every value they
		// put into them.
		using var process = Process.Start(new ProcessStartInfo
		{
			FileName = "netsh",
			Arguments = arguments,
			CreateNoWindow = true,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		});

		if (process == null) throw new InvalidOperationException($"Failed to start netsh. arguments='{arguments}'");

		// stderr is collected in the background while stdout is read to the end, as in
		// RunPowerShellSilently.
		var stderrRead = process.StandardError.ReadToEndAsync();
		var stdout = process.StandardOutput.ReadToEnd();
		var stderr = stderrRead.GetAwaiter().GetResult();
		process.WaitForExit();

		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException(
				$"netsh failed. exitCode={process.ExitCode} args='{arguments}' stdout='{stdout}' stderr='{stderr}'");
		}
	}

	private static string EscapeNetshValue(string value)
	{
		// Doubles embedded double quotes for values placed inside a quoted netsh argument. Null
		// becomes empty.
		return (value ?? string.Empty).Replace("\"", "\"\"");
	}
}
