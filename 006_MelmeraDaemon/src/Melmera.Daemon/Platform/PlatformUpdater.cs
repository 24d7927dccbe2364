namespace Melmera.Daemon.Platform;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

/// <summary>
/// Controls the OS-native auto-update mechanism the install scripts
/// already register at install time, so the daemon never has to own
/// the schedule itself. On Windows this is a scheduled task named
/// <c>Melmera\MelmeraAutoUpdate</c> (registered by the installer).
/// On Linux it's a systemd timer + one-shot service pair
/// (<c>melmera-update.timer</c> / <c>melmera-update.service</c>).
/// On macOS it's the LaunchDaemon at
/// <c>/Library/LaunchDaemons/com.melmera.update.plist</c>.
///
/// <para>The daemon deliberately doesn't own the trigger/timer
/// implementation: enable = turn on the OS scheduler, disable = turn
/// it off.</para>
/// </summary>
internal sealed class PlatformUpdater : IDisposable
{
    private readonly ILogger<PlatformUpdater> logger;

    // Last (time|zone|fire-time) programmed into the OS scheduler, so
    // the periodic refresh below reprograms only when something moved.
    // Guarded by scheduleLock: ApplyUpdateSchedule flips it when the
    // policy arrives while the timer thread may be mid-reapply.
    private readonly object scheduleLock = new();
    /// <summary>
    /// Starts null, so the first reapply always reaches the OS, even when it resolves to "default".
    /// After that, only a changed key issues OS commands.
    /// </summary>
    private string lastAppliedScheduleKey;
    /// <summary>
    /// Non-null only while a window time is set. It is created and disposed only under
    /// scheduleLock.
    /// </summary>
    private System.Threading.Timer scheduleRefreshTimer;
    /// <summary>
    /// These hold the trimmed policy values that the refresh timer re-reads. Empty means unset.
    /// </summary>
    private string currentWindowTime = string.Empty;
    private string currentWindowZone = string.Empty;

    // The translated local fire times drift with DST shifts, and
    // anchored-zone DST changes DON'T track the local OS's clocks — so
    // refresh the OS schedules every few hours even without a policy change.
    private static readonly TimeSpan ScheduleRefreshInterval =
        TimeSpan.FromHours(6);

    /// <summary>
    /// Linux systemd timer that fires the update check. The daemon
    /// doesn't ship the unit file itself; this constant is the contract.
    /// </summary>
    private const string LinuxTimerUnit = "melmera-update.timer";

    /// <summary>
    /// TriggerUpdateNow starts this service directly on Linux. Enable/disable and the schedule
    /// drop-in act on the timer unit instead.
    /// </summary>
    private const string LinuxOneShotUnit = "melmera-update.service";

    /// <summary>
    /// Windows scheduled task path. Matches the install script's task.
    /// </summary>
    private const string WindowsScheduledTask = "Melmera\\MelmeraAutoUpdate";

    /// <summary>
    /// On-boot companion to <see cref="WindowsScheduledTask"/> so the
    /// SYSTEM updater can run even with no user logged in.
    /// </summary>
    private const string WindowsBootScheduledTask = "Melmera\\MelmeraUpdateOnBoot";

    /// <summary>
    /// macOS launchd label. Matches the .pkg's postinstall script.
    /// </summary>
    private const string MacUpdateLabel = "com.melmera.update";

    /// <summary>
    /// Full path to the macOS LaunchDaemon plist. Installed by the .pkg at
    /// <c>StartCalendarInterval</c> Hour=3 Minute=30. There is no default
    /// user-level LaunchAgent — headless server installs only — so the
    /// system-level <c>launchctl</c> commands always operate on the
    /// <c>system/</c> target.
    /// </summary>
    private const string MacUpdatePlistPath = "/Library/LaunchDaemons/com.melmera.update.plist";

    /// <summary>
    /// Full path to the macOS <c>launchctl</c> binary, so the call does
    /// not depend on launchd's PATH.
    /// </summary>
    private const string MacLaunchctlPath = "/bin/launchctl";

    /// <summary>
    /// Canonical schtasks.exe path resolved from <c>%SystemRoot%\System32</c>,
    /// which is immune to PATH manipulation. Exposed for tests.
    /// </summary>
    internal static string ResolveSchtasksPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");

    /// <summary>
    /// Resolves the systemctl binary path from distro-portable candidates,
    /// falling back to the bare name resolved through PATH.
    /// </summary>
    internal static string ResolveSystemctlPath(Func<string, bool> fileExists)
    {
        // The first candidate the predicate accepts wins, so array order sets priority. The
        // predicate is a parameter so tests can fake the disk.
        return SystemctlCandidates.FirstOrDefault(fileExists) ?? "systemctl";
    }

    /// <summary>
    /// Canonical systemctl binary path candidates. Probed in order; the
    /// relative-PATH form is the fallback when none exist on disk.
    /// </summary>
    internal static readonly string[] SystemctlCandidates =
    [
        "/usr/bin/systemctl",
        "/bin/systemctl",
        "/usr/sbin/systemctl",
        "/sbin/systemctl"
    ];

    public PlatformUpdater(ILogger<PlatformUpdater> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Apply the desired auto-update setting to the OS-native
    /// scheduler. Best-effort: failures log Warning but don't throw
    /// — the device's <c>Configuration.AutoUpdate</c> still has the
    /// server's intent recorded, and a manual platform retry can
    /// reconcile.
    /// </summary>
    /// <param name="enabled">
    /// True: enable the OS scheduler (Windows task / systemd timer /
    /// launchd plist). False: disable it.
    /// </param>
    public void SetAutoUpdateEnabled(bool enabled)
    {
        // This only turns the scheduler on or off. The fire time set by ApplyUpdateSchedule is
        // left untouched.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            SetWindowsScheduledTaskEnabled(enabled);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            SetLinuxTimerEnabled(enabled);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            SetMacTimerEnabled(enabled);
        }
        else
        {
            logger.LogDebug("PlatformUpdater: unsupported platform; auto-update toggle is a no-op.");
        }
    }

    /// <summary>
    /// Translate the network's preferred update window from its anchored
    /// zone (e.g. "04:00" in America/New_York) to the device's local
    /// time and program it into the OS scheduler that runs the update
    /// check. An unset window clears any local scheduling override so the
    /// installer-default daily schedule resumes.
    ///
    /// <para>The translation is recomputed periodically and whenever this
    /// is called with new values, because anchored-zone DST does not
    /// track the local OS's clock changes.</para>
    /// </summary>
    /// <param name="anchoredTime">"HH:mm" or null/empty for unset.</param>
    /// <param name="timeZoneId">
    /// Time zone id (e.g. "America/New_York"), or null/empty for unset.
    /// </param>
    public void ApplyUpdateSchedule(string anchoredTime, string timeZoneId)
    {
        // One lock covers the field writes and the reapply, so the timer callback never pairs a
        // time from one call with a zone from another.
        lock (scheduleLock)
        {
            // Normalize: the device-client proto slides through empty
            // strings when the field is unset, so treat blank == unset.
            currentWindowTime = anchoredTime?.Trim() ?? string.Empty;
            currentWindowZone = timeZoneId?.Trim() ?? string.Empty;
            // This runs on every call. An unchanged key makes it return before any OS command.
            ReapplyScheduleLocked();

            // Keep a low-frequency timer alive only while a non-default
            // window is set, so the schedule tracks DST changes without
            // idle wakeups on default boxes.
            var hasWindow = currentWindowTime.Length > 0;
            // Only the time decides whether the timer runs. The first tick comes one interval
            // after creation, because the reapply just above already covered the current instant.
            if (hasWindow && scheduleRefreshTimer == null)
            {
                scheduleRefreshTimer = new System.Threading.Timer(
                    _ =>
                    {
                        // Runs on a thread-pool thread. It takes the same lock, so it waits for
                        // any ApplyUpdateSchedule in progress.
                        lock (scheduleLock) ReapplyScheduleLocked();
                    },
                    state: null,
                    dueTime: ScheduleRefreshInterval,
                    period: ScheduleRefreshInterval);
            }
            else if (!hasWindow && scheduleRefreshTimer != null)
            {
                scheduleRefreshTimer.Dispose();
                scheduleRefreshTimer = null;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Stops only the refresh timer. The OS schedule stays as it was last programmed.
        lock (scheduleLock)
        {
            scheduleRefreshTimer?.Dispose();
            scheduleRefreshTimer = null;
        }
    }

    /// <summary>
    /// Recompute the local fire time from the held anchored window and
    /// push it into the OS scheduler; a no-op when the computed time is
    /// unchanged. Caller must hold <see cref="scheduleLock"/>.
    /// </summary>
    private void ReapplyScheduleLocked()
    {
        // Uses the current instant each time, so the same policy can yield a different local time
        // after either zone changes its UTC offset.
        var local = UpdateScheduleCalculator.ComputeLocalFireTime(
            currentWindowTime, currentWindowZone, DateTimeOffset.UtcNow, TimeZoneInfo.Local);

        // Example: 04:00 in America/New_York on a UTC device gives "04:00|America/New_York|09:00"
        // in winter and "...|08:00" in summer, so a DST shift changes the key and forces a
        // reprogram. Unset, unparseable and unknown-zone inputs all collapse to "default".
        var key = local is null
            ? "default"
            : $"{currentWindowTime}|{currentWindowZone}|{local:HH\\:mm}";
        if (string.Equals(key, lastAppliedScheduleKey, StringComparison.Ordinal)) return;

        if (local is null)
        {
            // Reached both when the window is cleared and when the window can't be parsed or its
            // zone isn't found.
            RestoreDefaultSchedule();
        }
        else
        {
            logger.LogInformation(
                "Programming update schedule: {Time} @ {Zone} -> local {Local}.",
                currentWindowTime, currentWindowZone, local.Value.ToString("HH\\:mm"));
            SetScheduleLocalTime(local.Value);
        }
        lastAppliedScheduleKey = key;
    }

    /// <summary>
    /// Only sets the time of day. Whether the scheduler is enabled is left to SetAutoUpdateEnabled.
    /// </summary>
    private void SetScheduleLocalTime(TimeOnly local)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            SetWindowsScheduledTaskStartTime(local);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            SetLinuxTimerSchedule(local);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            SetMacTimerSchedule(local.Hour, local.Minute);
        }
        else
        {
            logger.LogDebug(
                "PlatformUpdater: unsupported platform; update schedule is a no-op.");
        }
    }

    /// <summary>
    /// No window preference (or an unparseable one): put the OS back on
    /// its own defaults — the installer's local-time schedule. On Windows
    /// the local start time is left as-is.
    /// </summary>
    private void RestoreDefaultSchedule()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            logger.LogDebug(
                "PlatformUpdater: update-window preference cleared; Windows task keeps its current daily time.");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            ClearLinuxTimerSchedule();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // 3:30 is the time the .pkg installs, so clearing the window puts the plist back on
            // the installed schedule.
            SetMacTimerSchedule(MacDefaultUpdateHour, MacDefaultUpdateMinute);
        }
    }

    /// <summary>
    /// Fire the OS-native update-check now (e.g. after an explicit "Update
    /// now" on the device), bypassing the schedule. Best-effort.
    /// </summary>
    public void TriggerUpdateNow()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            TriggerWindowsUpdate();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            TriggerLinuxUpdate();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            TriggerMacUpdate();
        }
        else
        {
            logger.LogWarning(
                "PlatformUpdater: unsupported platform; cannot trigger update.");
        }
    }

    // --- Windows ---

    private void SetWindowsScheduledTaskEnabled(bool enabled)
    {
        // schtasks /Change /Enable or /Disable. The scheduled task
        // may not exist if the installer hasn't created it. We log the
        // outcome but don't throw.
        var verb = enabled ? "/ENABLE" : "/DISABLE";
        // A missing task is expected on partial installs. A nonzero exit is therefore logged
        // rather than thrown, and the boot task is still tried.
        var exit = RunCommand(
            SchtasksPath.Value,
            $"/Change /TN \"{WindowsScheduledTask}\" {verb}",
            stdout => logger.LogInformation("schtasks {verb}: {line}", verb, stdout),
            stderr => logger.LogWarning("schtasks {verb} stderr: {line}", verb, stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: failed to {verb} Windows scheduled task '{task}' " +
                "(exit={code}). Installer may not have created it yet.",
                enabled ? "enable" : "disable", WindowsScheduledTask, exit);
        }

        // The boot companion gets the same verb. Its absence only means an install that predates
        // it, so failures log at Debug.
        exit = RunCommand(
            SchtasksPath.Value,
            $"/Change /TN \"{WindowsBootScheduledTask}\" {verb}",
            stdout => logger.LogInformation("schtasks {verb} (boot task): {line}", verb, stdout),
            stderr => logger.LogDebug("schtasks {verb} (boot task) stderr: {line}", verb, stderr));
        if (exit != 0)
        {
            logger.LogDebug(
                "PlatformUpdater: could not {verb} boot task '{task}' (exit={code}); pre-boot-task install.",
                enabled ? "enable" : "disable", WindowsBootScheduledTask, exit);
        }
    }

    /// <summary>
    /// Reset the Windows scheduled task's local start time (updates the
    /// installer's <c>/ST 03:00</c>). schtasks needs HH:mm here; the
    /// task's daily trigger picks the new time up on its next run.
    /// </summary>
    private void SetWindowsScheduledTaskStartTime(TimeOnly local)
    {
        // The \\: escape makes the colon literal instead of the culture's time separator, so /ST
        // always receives HH:mm, e.g. 09:05.
        var exit = RunCommand(
            SchtasksPath.Value,
            $"/Change /TN \"{WindowsScheduledTask}\" /ST {local:HH\\:mm}",
            stdout => logger.LogInformation("schtasks /ST: {line}", stdout),
            stderr => logger.LogWarning("schtasks /ST stderr: {line}", stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: failed to set start time on Windows scheduled task '{task}' (exit={code}).",
                WindowsScheduledTask, exit);
        }
    }

    private void TriggerWindowsUpdate()
    {
        // schtasks /Run immediately runs the named task, regardless of
        // its scheduled trigger. The task definition already runs as
        // SYSTEM, so we don't need elevation here.
        var exit = RunCommand(
            SchtasksPath.Value,
            $"/Run /TN \"{WindowsScheduledTask}\"",
            stdout => logger.LogInformation("schtasks /Run: {line}", stdout),
            stderr => logger.LogWarning("schtasks /Run stderr: {line}", stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: schtasks /Run for '{task}' returned exit={code}. " +
                "Update not started.",
                WindowsScheduledTask, exit);
        }
        else
        {
            logger.LogInformation("PlatformUpdater: Windows update triggered via scheduled task.");
        }
    }

    // --- Linux ---

    private void SetLinuxTimerEnabled(bool enabled)
    {
        // systemctl enable --now / disable --now pair. The install
        // already enables melmera-update.timer, so the daemon's enable
        // call is mostly idempotent. It matters where the operator
        // manually disabled the timer.
        var verb = enabled ? "enable" : "disable";
        // --now also starts or stops the timer in the running system, not only its boot-time
        // enablement. A nonzero exit is the usual result when the unit file isn't installed.
        var exit = RunCommand(
            SystemctlPath.Value,
            $"{verb} --now {LinuxTimerUnit}",
            stdout => logger.LogInformation("systemctl {verb}: {line}", verb, stdout),
            stderr => logger.LogDebug("systemctl {verb} stderr: {line}", verb, stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: failed to {verb} '{unit}' (exit={code}). " +
                "Package install may be a tarball without the timer unit.",
                verb, LinuxTimerUnit, exit);
        }
    }

    // Drop-in that overrides the timer's OnCalendar lines with a local
    // time translated from the network's anchored update window. The
    // empty OnCalendar= entry resets the installer's list before the new
    // one is added. Survives package upgrades (it lives under /etc, not
    // in the package's unit file).
    private const string LinuxTimerOverrideDir = "/etc/systemd/system/melmera-update.timer.d";
    private const string LinuxTimerOverridePath = "/etc/systemd/system/melmera-update.timer.d/50-update-window.conf";

    private void SetLinuxTimerSchedule(TimeOnly local)
    {
        try
        {
            // No-op when the directory already exists.
            Directory.CreateDirectory(LinuxTimerOverrideDir);
            // Rewrites the whole file each time. For 09:05 this yields OnCalendar=*-*-* 09:05:00,
            // firing daily at 09:05 local. RandomizedDelaySec=0 keeps systemd from adding jitter
            // to the computed time.
            File.WriteAllText(
                LinuxTimerOverridePath,
                "# Written by melmera-daemon from the network's preferred update\n" +
                "# window (web console -> Settings -> Device management). Do not\n" +
                "# edit; the daemon rewrites it on policy changes.\n" +
                "[Timer]\nOnCalendar=\n" +
                $"OnCalendar=*-*-* {local:HH\\:mm}:00\n" +
                "RandomizedDelaySec=0\n");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "PlatformUpdater: failed to write timer override {path}.", LinuxTimerOverridePath);
            // Without the new file a reload would only re-read the old settings, so it is skipped.
            return;
        }

        ReloadLinuxTimer();
    }

    private void ClearLinuxTimerSchedule()
    {
        try
        {
            // No file means the timer already runs on the installer's schedule, so neither a
            // delete nor a reload is needed.
            if (!File.Exists(LinuxTimerOverridePath)) return;
            File.Delete(LinuxTimerOverridePath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "PlatformUpdater: failed to remove timer override {path}.", LinuxTimerOverridePath);
            return;
        }

        ReloadLinuxTimer();
    }

    /// <summary>
    /// daemon-reload has to come before the restart, or the restart re-arms the timer from the old
    /// definition. Its exit code is not checked.
    /// </summary>
    private void ReloadLinuxTimer()
    {
        // Pick up the new drop-in and make the next firing land at the
        // new time rather than at the old already-computed one.
        RunCommand(
            SystemctlPath.Value,
            "daemon-reload",
            stdout => logger.LogInformation("systemctl daemon-reload: {line}", stdout),
            stderr => logger.LogDebug("systemctl daemon-reload stderr: {line}", stderr));

        // try-restart acts only on an active timer, so a timer turned off through
        // SetAutoUpdateEnabled stays stopped.
        var exit = RunCommand(
            SystemctlPath.Value,
            $"try-restart {LinuxTimerUnit}",
            stdout => logger.LogInformation("systemctl try-restart: {line}", stdout),
            stderr => logger.LogDebug("systemctl try-restart stderr: {line}", stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: try-restart of '{unit}' returned exit={code}; the new schedule applies on next enable.",
                LinuxTimerUnit, exit);
        }
    }

    private void TriggerLinuxUpdate()
    {
        // systemctl start melmera-update.service runs the already-
        // installed unit. The unit runs as root via a system-wide
        // install, so the trigger works without elevation.
        var exit = RunCommand(
            SystemctlPath.Value,
            $"start {LinuxOneShotUnit}",
            stdout => logger.LogInformation("systemctl start: {line}", stdout),
            stderr => logger.LogWarning("systemctl start stderr: {line}", stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: systemctl start for '{unit}' returned exit={code}. " +
                "Update not started.",
                LinuxOneShotUnit, exit);
        }
        else
        {
            logger.LogInformation("PlatformUpdater: Linux update triggered via {unit}.", LinuxOneShotUnit);
        }
    }

    // --- macOS ---

    private void SetMacTimerEnabled(bool enabled)
    {
        // Use enable/bootstrap/disable/bootout so the daemon can reconcile
        // the device's Configuration.AutoUpdate preference even if the plist is absent or already
        // in the intended state.
        if (enabled)
        {
            // Ensure the job is enabled, then ensure it is bootstrapped.
            // Enable is a no-op if already enabled; bootstrap fails
            // harmlessly if the job is already loaded.
            RunCommand(
                MacLaunchctlPath,
                "enable system/" + MacUpdateLabel,
                stdout => logger.LogInformation("launchctl enable: {line}", stdout),
                stderr => logger.LogDebug("launchctl enable stderr: {line}", stderr));
            // A nonzero exit is normal when the job is already loaded, so it logs only at Debug.
            var exit1 = RunCommand(
                MacLaunchctlPath,
                "bootstrap system " + MacUpdatePlistPath,
                stdout => logger.LogInformation("launchctl bootstrap: {line}", stdout),
                stderr => logger.LogDebug("launchctl bootstrap stderr: {line}", stderr));
            if (exit1 != 0)
            {
                logger.LogDebug(
                    "PlatformUpdater: launchctl bootstrap for '{label}' returned exit={code} (already loaded, or plist missing).",
                    MacUpdateLabel, exit1);
            }
        }
        else
        {
            // Unload the job from launchd (no-op if not bootstrapped),
            // then disable it so it does not auto-load on next boot.
            RunCommand(
                MacLaunchctlPath,
                "bootout system/" + MacUpdateLabel,
                stdout => logger.LogInformation("launchctl bootout: {line}", stdout),
                stderr => logger.LogDebug("launchctl bootout stderr: {line}", stderr));

            // Bootout stops the loaded job first, and disable then keeps it from loading at boot.
            // Only disable's exit code is reported as a failure.
            var exit = RunCommand(
                MacLaunchctlPath,
                "disable system/" + MacUpdateLabel,
                stdout => logger.LogInformation("launchctl disable: {line}", stdout),
                stderr => logger.LogDebug("launchctl disable stderr: {line}", stderr));
            if (exit != 0)
            {
                logger.LogWarning(
                    "PlatformUpdater: failed to disable launchd job '{label}' (exit={code}).",
                    MacUpdateLabel, exit);
            }
        }
    }

    private void SetMacTimerSchedule(int hour, int minute)
    {
        // Without the plist there is nothing to edit or reload, so no launchctl command runs.
        if (!File.Exists(MacUpdatePlistPath))
        {
            logger.LogWarning(
                "PlatformUpdater: {plist} missing; cannot program the update schedule (tarball install?).",
                MacUpdatePlistPath);
            return;
        }

        // PlistBuddy rewrites the StartCalendarInterval block in place.
        var edit = RunCommand(
            MacPlistBuddyPath,
            $"-c \"Set :StartCalendarInterval:Hour {hour}\" -c \"Set :StartCalendarInterval:Minute {minute}\" {MacUpdatePlistPath}",
            stdout => logger.LogInformation("PlistBuddy: {line}", stdout),
            stderr => logger.LogWarning("PlistBuddy stderr: {line}", stderr));
        // On failure the reload is skipped, so launchd keeps firing at the plist's previous time.
        if (edit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: PlistBuddy failed to set the update schedule (exit={code}).", edit);
            return;
        }

        // launchctl only re-reads StartCalendarInterval on bootstrap, so the
        // new schedule needs a bootout/bootstrap cycle to take effect.
        RunCommand(
            MacLaunchctlPath,
            "bootout system/" + MacUpdateLabel,
            stdout => logger.LogInformation("launchctl bootout: {line}", stdout),
            stderr => logger.LogDebug("launchctl bootout stderr: {line}", stderr));
        // Bootstrap runs whatever bootout returned, so a job that wasn't loaded still gets loaded
        // with the new times. Neither exit code is checked.
        RunCommand(
            MacLaunchctlPath,
            "bootstrap system " + MacUpdatePlistPath,
            stdout => logger.LogInformation("launchctl bootstrap: {line}", stdout),
            stderr => logger.LogDebug("launchctl bootstrap stderr: {line}", stderr));
    }

    private const string MacPlistBuddyPath = "/usr/libexec/PlistBuddy";
    /// <summary>
    /// The installer-default time, restored when the window is cleared. It must match the plist the
    /// .pkg installs.
    /// </summary>
    private const int MacDefaultUpdateHour = 3;
    private const int MacDefaultUpdateMinute = 30;

    private void TriggerMacUpdate()
    {
        var exit = RunCommand(
            MacLaunchctlPath,
            $"kickstart system/{MacUpdateLabel}",
            stdout => logger.LogInformation("launchctl kickstart: {line}", stdout),
            stderr => logger.LogWarning("launchctl kickstart stderr: {line}", stderr));
        if (exit != 0)
        {
            logger.LogWarning(
                "PlatformUpdater: launchctl kickstart for '{label}' returned exit={code}. " +
                "Update not started.", MacUpdateLabel, exit);
        }
        else
        {
            logger.LogInformation("PlatformUpdater: macOS update triggered via launchd job {label}.", MacUpdateLabel);
        }
    }

    // --- Shared command runner ---

    private static readonly Lazy<string> SchtasksPath = new(ResolveSchtasksPath);
    /// <summary>
    /// Resolved once on first use and cached for the life of the process. A systemctl that appears
    /// later is not probed again.
    /// </summary>
    private static readonly Lazy<string> SystemctlPath =
        new(() => ResolveSystemctlPath(System.IO.File.Exists));

    /// <summary>
    /// Returns the child's exit code, or -1 when the child can't be started, an exception is
    /// thrown, or it outlives 30 s. Callers treat -1 like any other failure. Exceptions from
    /// starting or waiting are logged, not rethrown.
    /// </summary>
    private int RunCommand(string fileName, string arguments, Action<string> onStdout, Action<string> onStderr)
    {
        // Redirection requires UseShellExecute=false. Arguments go as one string, so each caller's
        // own quoting is what the child parses.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var child = Process.Start(psi)
                ?? throw new InvalidOperationException($"Failed to start '{fileName}'.");
            // e.Data is null at end of stream, and blank lines carry nothing, so both are dropped.
            // These handlers run on pool threads.
            child.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onStdout(e.Data); };
            child.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) onStderr(e.Data); };
            // Both pipes are read asynchronously before the wait, so a chatty child can't block on
            // a full pipe buffer while this thread waits for it to exit.
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
            // Bound runtime so a hung platform tool doesn't stall the
            // calling thread forever.
            const int TimeoutMs = 30_000;
            if (!child.WaitForExit(TimeoutMs))
            {
                logger.LogWarning(
                    "PlatformUpdater: '{file} {args}' did not exit within 30s; killing.",
                    fileName, arguments);
                // Kill can throw if the child exits between the timeout and the call. The -1
                // result stands either way.
                try { child.Kill(entireProcessTree: true); } catch { /* best-effort */ }
                return -1;
            }
            return child.ExitCode;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "PlatformUpdater: '{file} {args}' threw.", fileName, arguments);
            return -1;
        }
    }
}
