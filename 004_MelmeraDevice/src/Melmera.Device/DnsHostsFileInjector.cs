/*
 * Keeps a marker-delimited block of address-to-hostname lines inside the system hosts file.
 * ApplyRecords replaces that block and Clear removes it, and both then flush the operating
 * system's resolver cache. Each change reads the whole file, strips any existing block, appends
 * the newly built block if it has lines, and rewrites the file using the newline style found on
 * read. The lock belongs to the instance, so it only orders read-modify-write cycles on one
 * object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Melmera.Device;

public sealed class DnsHostsFileInjector
{
    /// <summary>
    /// Both markers are matched after trimming and case-insensitively, and everything between them
    /// is treated as owned here and replaced as a whole.
    /// </summary>
    private const string BeginMarker = "# >>> MJ-TAP DNS INJECTION >>>";
    private const string EndMarker = "# <<< MJ-TAP DNS INJECTION <<<";
    /// <summary>
    /// UTF-8 without a byte order mark, so rewriting does not add a BOM to the start of the hosts
    /// file.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Windows resolver cache flush; it is only called after an OperatingSystem.IsWindows check.
    /// </summary>
    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsFlushResolverCache();

    private readonly object gate = new();

    public DnsHostsFileInjector(string? hostsFilePath = null)
    {
        HostsFilePath = ResolveHostsFilePath(hostsFilePath);
    }

    public string HostsFilePath { get; }

    public void ApplyRecords(IEnumerable<DnsInjectionRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        if (!IsHostsFileEditingSupported())
        {
            return;
        }

        // Lines are built and validated before the lock is taken. If no record yields a line, any
        // old block is still stripped and the file is rewritten without one.
        var managedLines = BuildManagedLines(records);
        lock (gate)
        {
            var lines = ReadHostsFileLines(out var newLine);
            var retained = RemoveManagedBlock(lines);
            if (managedLines.Count > 0)
            {
                // Puts one blank line between existing content and the block. RemoveManagedBlock
                // has already trimmed trailing blanks, so repeated applies do not pile up empty
                // lines.
                if (retained.Count > 0 && !string.IsNullOrWhiteSpace(retained[^1]))
                {
                    retained.Add(string.Empty);
                }

                retained.Add(BeginMarker);
                retained.AddRange(managedLines);
                retained.Add(EndMarker);
            }

            WriteHostsFileLines(retained, newLine);
        }

        FlushResolverCacheBestEffort();
    }

    public void Clear()
    {
        if (!IsHostsFileEditingSupported())
        {
            return;
        }

        lock (gate)
        {
            var lines = ReadHostsFileLines(out var newLine);
            // With no begin marker present, Clear neither writes nor flushes, so the file is left
            // untouched.
            if (!ContainsManagedBlock(lines))
            {
                return;
            }

            var retained = RemoveManagedBlock(lines);
            WriteHostsFileLines(retained, newLine);
        }

        FlushResolverCacheBestEffort();
    }

    private static bool IsHostsFileEditingSupported()
    {
        return OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();
    }

    private List<string> ReadHostsFileLines(out string newLine)
    {
        if (!File.Exists(HostsFilePath))
        {
            newLine = Environment.NewLine;
            return [];
        }

        var contents = File.ReadAllText(HostsFilePath);
        // CRLF wins if it appears anywhere, otherwise LF, otherwise the platform default. For
        // example, a one-line file with no newline is written back with Environment.NewLine.
        newLine = contents.Contains("\r\n", StringComparison.Ordinal)
            ? "\r\n"
            : contents.Contains('\n', StringComparison.Ordinal)
                ? "\n"
                : Environment.NewLine;

        var normalized = contents.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n').ToList();
        // A file ending in a newline splits into an extra empty entry, which is dropped here so
        // the write does not add another line.
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }

    private void WriteHostsFileLines(IReadOnlyList<string> lines, string newLine)
    {
        var directory = Path.GetDirectoryName(HostsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A non-empty result always ends with a newline, and an empty list writes an empty file.
        var contents = lines.Count == 0
            ? string.Empty
            : string.Join(newLine, lines) + newLine;
        File.WriteAllText(HostsFilePath, contents, Utf8NoBom);
    }

    private static List<string> BuildManagedLines(IEnumerable<DnsInjectionRecord> records)
    {
        var byAddress = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            if (record is null || string.IsNullOrWhiteSpace(record.Address) || record.Hostnames is null)
            {
                continue;
            }

            // Records whose address does not parse as an IP address are skipped entirely.
            if (!IPAddress.TryParse(record.Address, out _))
            {
                continue;
            }

            var address = record.Address.Trim();
            if (!byAddress.TryGetValue(address, out var aliases))
            {
                aliases = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                byAddress[address] = aliases;
            }

            foreach (var hostname in record.Hostnames)
            {
                var alias = NormalizeHostAlias(hostname);
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    aliases.Add(alias);
                }
            }
        }

        var lines = new List<string>();
        foreach (var (address, aliases) in byAddress.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // An address whose aliases all normalized to empty produces no line.
            if (aliases.Count == 0)
            {
                continue;
            }

            lines.Add(address + "\t" + string.Join(' ', aliases));
        }

        return lines;
    }

    private static bool ContainsManagedBlock(IReadOnlyList<string> lines)
    {
        foreach (var line in lines)
        {
            if (string.Equals(line.Trim(), BeginMarker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops every marker line and all lines between a begin and its end, so several blocks are all
    /// removed. A begin with no end drops the rest of the file. Trailing blank lines are trimmed
    /// afterwards.
    /// </summary>
    private static List<string> RemoveManagedBlock(IReadOnlyList<string> lines)
    {
        var retained = new List<string>();
        var skip = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.Equals(trimmed, BeginMarker, StringComparison.OrdinalIgnoreCase))
            {
                skip = true;
                continue;
            }

            if (string.Equals(trimmed, EndMarker, StringComparison.OrdinalIgnoreCase))
            {
                skip = false;
                continue;
            }

            if (!skip)
            {
                retained.Add(line);
            }
        }

        while (retained.Count > 0 && string.IsNullOrWhiteSpace(retained[^1]))
        {
            retained.RemoveAt(retained.Count - 1);
        }

        return retained;
    }

    private static string NormalizeHostAlias(string value)
    {
        // Null becomes empty, and leading or trailing dots are removed before mapping characters.
        var trimmed = (value ?? string.Empty).Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(trimmed.Length);
        // Example: "My Host!.local." trims to "My Host!.local", and the space and "!" map to
        // dashes, giving "my-host-.local". The final trim leaves it unchanged because it ends in a
        // letter.
        foreach (var ch in trimmed)
        {
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-', '.');
    }

    private static string ResolveHostsFilePath(string? configuredPath)
    {
        // A non-blank configured path wins after trimming. Otherwise Linux and macOS use
        // /etc/hosts, and anything else uses drivers/etc/hosts under the System folder, with a
        // fixed folder when that cannot be resolved.
        var value = (configuredPath ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            return "/etc/hosts";
        }

        var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrWhiteSpace(systemFolder))
        {
            systemFolder = @"C:\Windows\System32";
        }

        return Path.Combine(systemFolder, "drivers", "etc", "hosts");
    }

    private static void FlushResolverCacheBestEffort()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The returned status is discarded, and failures never reach the caller.
                _ = DnsFlushResolverCache();
            }
            catch
            {
                // Best-effort cache flush.
            }

            return;
        }

        // Runs both macOS cache commands, each bounded by its own wait, and ignores any failure.
        if (OperatingSystem.IsMacOS())
        {
            TryRunQuiet("/usr/bin/dscacheutil", "-flushcache");
            TryRunQuiet("/usr/bin/killall", "-HUP", "mDNSResponder");
            return;
        }

        // Linux runtimes vary widely between systemd-resolved, nscd, dnsmasq, and
        // distro-specific wrappers. Editing /etc/hosts is the deliberate fallback.
    }

    private static void TryRunQuiet(string fileName, params string[] args)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo);
            // Waits at most 3000 ms. A process still running after that is not killed; only the
            // Process object is disposed.
            process?.WaitForExit(3000);
        }
        catch
        {
            // Best-effort only.
        }
    }
}
