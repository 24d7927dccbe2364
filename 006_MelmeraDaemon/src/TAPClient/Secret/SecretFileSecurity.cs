/*
 * Restricts secret folders and files to their owner on Unix-like systems and leaves Windows
 * permissions untouched. HardenSecretDirectory creates the folder if needed and sets mode 0700.
 * WriteRestricted sets owner read/write as it creates a file, and HardenSecretFile tightens an
 * existing file afterwards. A failure to change a mode is logged as a warning instead of thrown. A
 * failing write in WriteRestricted is not caught.
 */
using Microsoft.Extensions.Logging;

namespace TAPClient;

/// <summary>Keeps secret files readable by their owner only (mode 0600, folder 0700; on Windows the folder's ACL is left to the installer).</summary>
internal static class SecretFileSecurity
{
    public static void HardenSecretDirectory(string? directory, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        // The folder is created on every platform, including Windows, where no mode is set.
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Could not restrict secret folder {Directory}.", directory);
            }
        }
    }

    /// <summary>Creates the file with owner-only permissions before any secret byte is written.</summary>
    public static void WriteRestricted(string path, string content)
    {
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // UnixCreateMode applies only when the file is created, so a new file never exists
            // with wider permissions. FileMode.Create truncates an existing file but leaves its
            // current mode as it is.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using var stream = new FileStream(path, options);
        using var writer = new StreamWriter(stream);
        writer.Write(content);
    }

    public static void HardenSecretFile(string path, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Mode 0600: owner read and write only.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Could not restrict secret file {Path}.", path);
            }
        }
    }
}
