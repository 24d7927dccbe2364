using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melmera.Device.Platforms.Mac;

/// <summary>
/// Low-level macOS P/Invoke surface that the managed <see cref="MacTunDevice"/> shim
/// drives. The utun control-socket protocol lives here; the shim's receive loop
/// uses <see cref="ReadV"/> directly.
///
/// The ABI here targets x86_64 and Apple silicon only; no 32-bit variant is
/// carried. Numbers come from &lt;sys/socket.h&gt;, &lt;sys/kern_control.h&gt;,
/// &lt;sys/ioctl.h&gt;, &lt;net/if_utun.h&gt;, and &lt;sys/uio.h&gt;; the header that each
/// constant is transcribed from is commented above its group.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacInterop
{
    // ---------------------------------------------------------------
    // <sys/socket.h>
    // ---------------------------------------------------------------

    public const int PF_SYSTEM = 32;
    /// <summary>
    /// Together with PF_SYSTEM and SYSPROTO_CONTROL, these form the socket(2) triple for
    /// kernel-control sockets.
    /// </summary>
    public const int SOCK_DGRAM = 2;                  // Datagram socket
    public const int SYSPROTO_CONTROL = 2;

    // ---------------------------------------------------------------
    // <sys/kern_control.h>
    // ---------------------------------------------------------------

    public const byte AF_SYSTEM = 32;                 // == PF_SYSTEM
    public const ushort AF_SYS_CONTROL = 2;           // sc_family for kernel-control sockets
    /// <summary>
    /// The request number encodes the struct size, so CtlInfo must stay exactly 100 bytes for the
    /// two to agree.
    /// </summary>
    public const ulong CTLIOCGINFO = 0xC0644E03UL;    // _IOWR('N', 3, struct ctl_info), sizeof(ctl_info)=100
    public const string UTUN_CONTROL_NAME = "com.apple.net.utun_control";

    // ---------------------------------------------------------------
    // <net/if_utun.h>
    // ---------------------------------------------------------------

    public const int UTUN_OPT_IFNAME = 2;             // getsockopt(SYSPROTO_CONTROL, UTUN_OPT_IFNAME)

    // ---------------------------------------------------------------
    // Address-family tags — the 4-byte header of every utun datagram
    // ---------------------------------------------------------------

    public const uint AF_INET = 2;
    /// <summary>
    /// AF_INET6 is 30 on Darwin, and other platforms number it differently, so the tag must be
    /// compared against this value.
    /// </summary>
    public const uint AF_INET6 = 30;

    // ---------------------------------------------------------------
    // This shim only handles IPv4. The IPv6 family still surfaces in the
    // 4-byte family tag of utun datagrams; the receive loop drops anything
    // that isn't AF_INET.
    // ---------------------------------------------------------------

    // ---------------------------------------------------------------
    // <sys/socket.h> shutdown flags
    // ---------------------------------------------------------------

    public const int SHUT_RDWR = 2;

    // ---------------------------------------------------------------
    // POSIX error numbers
    // ---------------------------------------------------------------

    public const int EPERM = 1;    // daemon not running as root
    public const int EINTR = 4;    // readv interrupted
    public const int EIO = 5;
    public const int EBADF = 9;    // shutdown() races readv(); treat as clean exit
    public const int EACCES = 13;
    public const int EBUSY = 16;
    public const int ENODEV = 19;
    public const int EINVAL = 22;
    public const int ENOTTY = 25;
    /// <summary>
    /// These are Darwin errno values. Several differ on other platforms (EAGAIN is 11 on Linux), so
    /// they must not be swapped for another platform's table.
    /// </summary>
    public const int EAGAIN = 35;
    public const int EADDRINUSE = 48;
    public const int ECONNREFUSED = 61;

    // ---------------------------------------------------------------
    // ioctl struct ctl_info — must be exactly 100 bytes to match the
    // size encoded in the `_IOWR('N', 3, struct ctl_info)` request.
    // Layout: [u32 ctl_id][char ctl_name[96]].
    // ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, Size = 100)]
    public unsafe struct CtlInfo
    {
        /// <summary>
        /// 4 + 96 = 100 bytes, matching Size = 100. A name of 96 bytes or more leaves no room for
        /// the terminating NUL.
        /// </summary>
        public uint ctl_id;
        public fixed byte ctl_name[96];
    }

    // ---------------------------------------------------------------
    // struct iovec — { void* iov_base; size_t iov_len }. A pointer plus
    // nuint matches readv on Darwin for both x86_64 and arm64.
    // ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Iovec
    {
        /// <summary>
        /// This is 16 bytes on both supported 64-bit targets. readv writes up to iov_len bytes at
        /// iov_base, so the target must stay pinned for the whole call.
        /// </summary>
        public byte* iov_base;
        public nuint iov_len;
    }

    // ---------------------------------------------------------------
    // struct sockaddr_ctl — connect() target for utun control sockets.
    // Size must be exactly 32 per <sys/kern_control.h>.
    // ---------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    public struct SockaddrCtl
    {
        /// <summary>
        /// The named fields cover 12 bytes (1+1+2+4+4). Size = 32 pads the rest, and a
        /// default-initialised struct leaves that padding zero.
        /// </summary>
        public byte sc_len;
        public byte sc_family;
        public ushort ss_sysaddr;
        public uint sc_id;
        /// <summary>
        /// Units are 1-based: 0 asks the kernel to pick a free unit, and N clones utun(N-1).
        /// </summary>
        public uint sc_unit;
    }

    // ---------------------------------------------------------------
    // P/Invoke surface — Darwin libSystem entry points, only meaningful
    // on macOS.
    // ---------------------------------------------------------------

    [DllImport("libSystem", EntryPoint = "socket", SetLastError = true)]
    public static extern int Socket(int domain, int type, int protocol);

    /// <summary>
    /// Fixed-arity `ioctl` binding for x86_64 (Intel) macOS. On x86_64 the
    /// variadic third argument is passed in the same integer register as a
    /// fixed one, so the plain three-argument declaration works.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlFixed(int fd, ulong request, ref CtlInfo argp);

    /// <summary>
    /// Binding for arm64 (Apple silicon) macOS.
    ///
    /// Apple's arm64 ABI passes variadic arguments on the stack, never in
    /// registers. A plain `ioctl(int fd, ulong req, ref CtlInfo argp)`
    /// declaration would put `argp` in x2, where the variadic ioctl does
    /// not look for it. The six padding arguments fill the remaining
    /// integer argument registers (x2–x7), so `argp` is placed on the
    /// stack where the callee reads it. The padding values are ignored.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "ioctl", SetLastError = true)]
    private static extern int IoctlVariadicArm64(int fd, ulong request, long pad3, long pad4, long pad5, long pad6, long pad7, long pad8, ref CtlInfo argp);

    /// <summary>
    /// Architecture-aware ioctl shim. Picks the variadic binding on Apple
    /// silicon and the fixed 3-arg form on x86_64; both produce the same
    /// kernel side effect on those respective ISAs.
    /// </summary>
    public static int Ioctl(int fd, ulong request, ref CtlInfo argp)
    {
        // Only Arm64 takes the padded binding. Every other architecture, x86_64 included, uses the
        // three-argument form.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
        {
            // Six zeros fill x2–x7, so argp is placed on the stack where the variadic callee reads
            // it.
            return IoctlVariadicArm64(fd, request, 0, 0, 0, 0, 0, 0, ref argp);
        }
        return IoctlFixed(fd, request, ref argp);
    }

    /// <summary>
    /// addrlen must equal the struct size, which is 32 for SockaddrCtl.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "connect", SetLastError = true)]
    public static extern int Connect(int fd, ref SockaddrCtl addr, uint addrlen);

    /// <summary>
    /// optlen is in/out: the caller passes the buffer size and gets back the number of bytes
    /// written.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "getsockopt", SetLastError = true)]
    public static unsafe extern int GetSockOpt(int fd, int level, int optname, byte* optval, ref uint optlen);

    [DllImport("libSystem", EntryPoint = "close", SetLastError = true)]
    public static extern int Close(int fd);

    [DllImport("libSystem", EntryPoint = "shutdown", SetLastError = true)]
    public static extern int Shutdown(int fd, int how);

    /// <summary>
    /// Returns the byte count as ssize_t, or -1. Because SetLastError is true, errno is then
    /// available through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "readv", SetLastError = true)]
    public static unsafe extern nint ReadV(int fd, Iovec* iov, int iovcnt);

    [DllImport("libSystem", EntryPoint = "writev", SetLastError = true)]
    public static unsafe extern nint WriteV(int fd, Iovec* iov, int iovcnt);

    /// <summary>
    /// There is no SetLastError because geteuid cannot fail, so there is no errno to capture.
    /// </summary>
    [DllImport("libSystem", EntryPoint = "geteuid")]
    private static extern uint Geteuid();

    /// <summary>
    /// Returns the effective UID of the current process via Darwin's
    /// <c>geteuid</c>. Zero means the daemon is running as root and the
    /// <c>PF_SYSTEM</c>/<c>SOCK_DGRAM</c>/<c>SYSPROTO_CONTROL</c> socket(2)
    /// call will succeed for utun; anything else and the kernel rejects
    /// the call with EPERM. Returns <see cref="uint.MaxValue"/> if the call
    /// itself fails.
    /// </summary>
    public static uint GetEffectiveUid()
    {
        // Any exception from the P/Invoke itself, such as the native library failing to load, ends
        // up as the fallback below.
        try
        {
            return Geteuid();
        }
        catch
        {
            // uint.MaxValue can never be mistaken for root (0), so a failed lookup never looks
            // privileged.
            return uint.MaxValue;
        }
    }

    // ---------------------------------------------------------------
    // Helpers — pure managed, live here so diagnostic logging doesn't
    // have to reach into the MacTunDevice type to describe an errno.
    // ---------------------------------------------------------------

    /// <summary>
    /// Maps a Darwin errno to a human-readable label (the POSIX meaning,
    /// with a hint for the cases the utun shim most often hits).
    /// Unrecognised values fall through to "errno=N".
    /// </summary>
    public static string DescribeErrno(int errno) => errno switch
    {
        0 => "OK",
        EPERM => "EPERM (operation not permitted — daemon must run as root to open utun)",
        EINTR => "EINTR (interrupted system call)",
        EIO => "EIO (I/O error)",
        EBADF => "EBADF (bad file descriptor — fd was closed)",
        EACCES => "EACCES (permission denied)",
        EBUSY => "EBUSY (device or resource busy — utun unit already in use?)",
        ENODEV => "ENODEV (no such device)",
        EINVAL => "EINVAL (invalid argument)",
        ENOTTY => "ENOTTY (inappropriate ioctl for device)",
        EAGAIN => "EAGAIN (resource temporarily unavailable)",
        EADDRINUSE => "EADDRINUSE (address already in use — utun unit taken)",
        ECONNREFUSED => "ECONNREFUSED (connection refused)",
        _ => $"errno={errno}",
    };
}
