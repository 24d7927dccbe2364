#if OS_LINUX || RELEASE_LINUX
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melmera.Device.Platforms.Linux;

/// <summary>
/// P/Invoke surface over Linux's libc and the TUN/TAP ioctl interface.
///
/// Everything here mirrors the kernel ABI as defined in
/// <c>/usr/include/linux/if_tun.h</c> and <c>/usr/include/sys/ioctl.h</c>.
/// The integer constants are hex-encoded from the kernel header to avoid
/// transcription errors.
///
/// Why one file for so many bindings: they are cheap to maintain together
/// and this section maps one-to-one onto the `TUNSETIFF` flow documented in
/// the kernel's <c>Documentation/networking/tuntap.rst</c>. Splitting them
/// per-method would scatter the ABI across a dozen files for no gain.
///
/// Version note: all declared syscalls (<c>open</c>, <c>read</c>, <c>write</c>,
/// <c>ioctl</c>, <c>fcntl</c>, <c>close</c>, <c>geteuid</c>) have been stable
/// since Linux 2.6.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LibcInterop
{
    // ------------------------------------------------------------------
    //  Device file + ioctl flags
    //
    //  Values must match <linux/if_tun.h>. Writing the hex form makes the
    //  relationship auditable.
    // ------------------------------------------------------------------

    public const int O_RDWR     = 0x0000_0002;
    public const int O_NONBLOCK = 0x0000_0800;

    public const short IFF_TUN   = 0x0000_0001;
    public const short IFF_NO_PI = 0x0000_1000;

    /// <summary>Defines the kernel ioctl for <c>TUNSETIFF</c>.</summary>
    public const ulong TUNSETIFF = 0x4004_54ca;

    /// <c>fcntl</c> verb to read the current file-status flags.
    public const int F_GETFL = 3;

    /// <c>fcntl</c> verb to set file-status flags.
    public const int F_SETFL   = 4;

    /// <c>fcntl</c> / <c>open</c> / <c>read</c> error numbers surfaced by the kernel.
    public const int EPERM  = 1;
    public const int EINTR  = 4;
    public const int EIO    = 5;
    public const int EBADF  = 9;
    public const int EAGAIN = 11;
    public const int EACCES = 13;
    public const int EBUSY  = 16;
    public const int ENODEV = 19;
    public const int EINVAL = 22;
    public const int ENOTTY = 25;

    // ------------------------------------------------------------------
    //  Raw syscall declarations
    //
    //  Each declaration names its libc entry point explicitly so the
    //  managed names bind to the lowercase C symbols.
    // ------------------------------------------------------------------

    /// <c>open(2)</c> — returns a non-negative file descriptor on success,
    /// <c>-1</c> with <c>errno</c> set otherwise.
    [DllImport("libc", EntryPoint = "open", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern int Open(string pathname, int flags);

    /// <c>close(2)</c>.
    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    public static extern int Close(int fd);

    /// <c>read(2)</c> into a raw pointer.
    [DllImport("libc", EntryPoint = "read", SetLastError = true)]
    public static unsafe extern nint Read(int fd, byte* buf, nuint count);

    /// <c>write(2)</c> from a raw pointer.
    [DllImport("libc", EntryPoint = "write", SetLastError = true)]
    public static unsafe extern nint Write(int fd, byte* buf, nuint count);

    /// <c>ioctl(2)</c> with an in/out Ifreq argument.
    [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    public static extern int Ioctl(int fd, ulong request, ref Ifreq argp);

    /// <c>fcntl(2)</c> with integer arg.
    [DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    public static extern int Fcntl(int fd, int cmd, int arg);

    /// <c>geteuid(2)</c> — returns the effective user ID of the running process.
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint Geteuid();

    // ------------------------------------------------------------------
    //  Kernel-defined structures
    //
    //  `Ifreq` mirrors `struct ifreq` (<linux/if.h>) — only the arms the
    //  TUN/TAP handshake needs are populated.
    // ------------------------------------------------------------------

    /// <summary>
    /// The in/out argument for ioctl calls. Layout mirrors
    /// <c>struct ifreq</c>. Only <see cref="ifr_name"/> and
    /// <see cref="ifr_flags"/> are consumed by the TUN/TAP path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)] // IFNAMSIZ(16) + flags(2) + padding to 40
    public unsafe struct Ifreq
    {
        /// <summary>Null-terminated interface name (up to 15 chars + trailing \0).</summary>
        public fixed byte ifr_name[16]; // IFNAMSIZ

        /// <summary>Kernel flag bitmask — must include <see cref="IFF_TUN"/>.</summary>
        public short ifr_flags;
    }

    // ------------------------------------------------------------------
    //  High-level helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Returns the effective UID of the running process, or
    /// <see cref="uint.MaxValue"/> as a sentinel if the P/Invoke
    /// fails. Callers only use the value for advisory log messages, so the
    /// sentinel is a valid failure mode.
    /// </summary>
    public static uint GetEffectiveUid()
    {
        try { return Geteuid(); }
        catch { return uint.MaxValue; }
    }

    /// <summary>
    /// Maps a raw <c>errno</c> to a human-readable Linux string.
    /// Values outside the table are returned as <c>$"errno={errno}"</c>.
    /// </summary>
    public static string DescribeErrno(int errno)
    {
        return errno switch
        {
            0     => "OK",
            EPERM  => "EPERM (operation not permitted — missing CAP_NET_ADMIN?)",
            EINTR  => "EINTR (interrupted system call)",
            EIO    => "EIO (I/O error)",
            EBADF  => "EBADF (bad file descriptor — fd was closed)",
            EAGAIN => "EAGAIN (resource temporarily unavailable)",
            EACCES => "EACCES (permission denied)",
            EBUSY  => "EBUSY (device or resource busy)",
            ENODEV => "ENODEV (no such device — is the 'tun' module loaded?)",
            EINVAL => "EINVAL (invalid argument)",
            ENOTTY => "ENOTTY (inappropriate ioctl for device)",
            _      => $"errno={errno}",
        };
    }
}
#endif
