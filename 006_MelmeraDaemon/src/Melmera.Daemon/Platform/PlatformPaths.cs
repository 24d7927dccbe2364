/*
 * Chooses the daemon's data folder once per process by OS: under the common application data
 * folder on Windows, and at fixed paths on macOS and on every other OS.
 */
namespace RALRAREX.Networking.TapClient;

/// <summary>Where the daemon keeps its state on this OS.</summary>
internal static class PlatformPaths
{
    public static string DataRoot { get; } =
        OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melmera")
        : OperatingSystem.IsMacOS() ? "/Library/Application Support/Melmera"
        : "/var/lib/melmera";

    public static string DefaultRuntimeStatePath { get; } = Path.Combine(DataRoot, "runtime-state.json");
}
