#if OS_LINUX || RELEASE_LINUX
using System;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Melmera.Device.Platforms.Linux;

/// <summary>
/// Wraps a Linux TUN interface and drives a background receive thread.
///
/// Implements <see cref="ITunDevice"/>; the device is opened through
/// <c>/dev/net/tun</c> and the <c>TUNSETIFF</c> ioctl, and configured with
/// iproute2.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class LinuxTunDevice : ITunDevice, IDisposable
{
    /// <summary>
    /// Largest possible IPv4 packet; every receive buffer is rented at this
    /// size so any packet the kernel delivers fits.
    /// </summary>
    private const int MaxIpv4PacketBytes = 65_535;


    private readonly string _requestedName;
    private readonly string _ipAddress;
    private readonly string _subnetMask;
    private readonly uint _mtu;

    /// <summary>
    /// Kernel-assigned adapter name. Starts null; populated by the ioctl
    /// response during <see cref="Start"/>.
    /// </summary>
    private string? _resolvedName;

    /// <summary>
    /// Pending-stop token. Non-null only after <see cref="Start"/>; the
    /// receive loop observes cancellation only via this token's
    /// <see cref="CancellationTokenSource.Token"/>.
    /// </summary>
    private CancellationTokenSource? _receiveLoopCts;

    /// <summary>
    /// Background receive thread. Created and started together with the fd
    /// and joined in <see cref="Stop"/>.
    /// </summary>
    private Thread? _receiveLoopThread;

    /// <summary>
    /// The open file descriptor for the kernel device. Written only inside
    /// <see cref="Start"/> and <see cref="Stop"/>; reads of this variable
    /// outside the lock are to be treated as stale and re-loaded on each call
    /// through <see cref="GetRunningState"/>.
    /// </summary>
    private int _fd = -1;

    private Channel<ReceivedPacket> _incomingPackets = PacketChannelFactory.Create();

    private bool _started;

    private bool _disposed;

    /// <summary>
    /// Guards <see cref="_fd"/>, <see cref="_receiveLoopCts"/>,
    /// <see cref="_receiveLoopThread"/>, <see cref="_started"/>, and the
    /// state snapshot in <see cref="GetRunningState"/>. Each device instance
    /// owns its own lock.
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>
    /// Binds the options but does not open the kernel device yet; setup
    /// happens in <see cref="Start"/> so the caller owns the point at which
    /// CAP_NET_ADMIN / availability problems surface.
    /// </summary>
    public LinuxTunDevice(TunDeviceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.AdapterName))
        {
            throw new ArgumentNullException(nameof(options), "AdapterName is required.");
        }

        // Linux interface names are limited to IFNAMSIZ-1 bytes (15 + null).
        if (Encoding.ASCII.GetByteCount(options.AdapterName) > 15)
        {
            throw new ArgumentException(
                "Linux interface names must be 15 ASCII bytes or fewer.",
                nameof(options));
        }

        _requestedName = options.AdapterName;
        _ipAddress     = PacketValidation.RequireIpv4(options.IpAddress, nameof(options.IpAddress));
        _subnetMask    = PacketValidation.RequireIpv4(options.SubnetMask, nameof(options.SubnetMask));
        _mtu           = PacketValidation.ValidateMtu(options.Mtu);

        DeviceTrace.Info(
            $"LinuxTunDevice constructed: name='{_requestedName}' ip={_ipAddress} " +
            $"mask={_subnetMask} mtu={_mtu} uid={LibcInterop.GetEffectiveUid()}");
    }

    /// <summary>
    /// Returns the kernel-assigned adapter name once <see cref="Start"/>
    /// succeeds; before that it returns the requested name.
    /// </summary>
    public string Name => _resolvedName ?? _requestedName;

    /// <summary>
    /// Opens the TUN device via <c>/dev/net/tun</c>, issues
    /// <c>TUNSETIFF</c>, applies IP configuration through the platform layer,
    /// then starts the receive thread.
    /// </summary>
    internal void Start()
    {
        ThrowIfDisposed();

        DeviceTrace.Info(
            $"LinuxTunDevice.Start: requested name='{_requestedName}' ip={_ipAddress}/{_subnetMask} mtu={_mtu}");

        lock (_stateLock)
        {
            if (_started)
            {
                throw new InvalidOperationException("Device is already started.");
            }
            _incomingPackets = PacketChannelFactory.Create();
        }

        int fd = -1;
        CancellationTokenSource? cts = null;
        Thread? thread = null;

        try
        {
            DeviceTrace.Debug("LinuxTunDevice.Start: opening /dev/net/tun");
            fd = LibcInterop.Open("/dev/net/tun", LibcInterop.O_RDWR);
            int openErrno = fd < 0 ? Marshal.GetLastWin32Error() : 0;
            if (fd < 0)
            {
                DeviceTrace.Error(
                    $"LinuxTunDevice.Start: open(/dev/net/tun) failed. errno={openErrno} " +
                    $"({LibcInterop.DescribeErrno(openErrno)}). " +
                    $"Hint: ensure the daemon runs as root or has CAP_NET_ADMIN, and that " +
                    $"the 'tun' kernel module is loaded.");
                throw new IOException($"open(/dev/net/tun) failed. errno={openErrno}");
            }
            DeviceTrace.Debug($"LinuxTunDevice.Start: open(/dev/net/tun) returned fd={fd}");

            // Kernel assigns the concrete name; we pass the caller's name as a hint.
            string assignedName = ConfigureTunInterface(fd, _requestedName);
            DeviceTrace.Info(
                $"LinuxTunDevice.Start: TUNSETIFF assigned interface name '{assignedName}' " +
                $"(requested '{_requestedName}')");

            // Subnet dotted-quad → prefix length (iproute2 expects /N).
            int prefixLength = PacketValidation.MaskToCidrPrefix(_subnetMask);

            DeviceTrace.Debug(
                $"LinuxTunDevice.Start: invoking ip configurator for {assignedName} {_ipAddress}/{prefixLength} mtu={_mtu}");
            LinuxIpConfigurator.Configure(assignedName, _ipAddress, prefixLength, _mtu);
            DeviceTrace.Info(
                $"LinuxTunDevice.Start: ip configuration complete for {assignedName}");

            cts = new CancellationTokenSource();
            var capturedFd  = fd;
            var loopToken   = cts.Token;
            thread = new Thread(() => RunReceiveLoop(capturedFd, loopToken))
            {
                IsBackground = true,                           // never prevents process exit on crash
                Name         = "melmera-tun-" + assignedName,
            };
            thread.Start();
            DeviceTrace.Debug(
                $"LinuxTunDevice.Start: receive loop thread started (managedId={thread.ManagedThreadId})");

            lock (_stateLock)
            {
                if (_started)
                {
                    throw new InvalidOperationException("Device was started concurrently.");
                }
                _fd             = fd;
                _resolvedName    = assignedName;
                _receiveLoopCts = cts;
                _receiveLoopThread = thread;
                _started        = true;
            }

            fd = -1; cts = null; thread = null;

            DeviceTrace.Info(
                $"LinuxTunDevice.Start: device '{_resolvedName}' is up");
        }
        catch (Exception ex)
        {
            DeviceTrace.Error("LinuxTunDevice.Start failed: " + ex.GetType().Name + ": " + ex.Message);

            if (cts is not null) { IgnoreException(cts.Cancel); }

            if (fd >= 0) { IgnoreException(() => LibcInterop.Close(fd)); }

            // Bounded as in Stop: close() does not wake a read() blocked on the TUN fd.
            if (thread is not null) { IgnoreException(() => _ = thread!.Join(TimeSpan.FromSeconds(2))); }
            if (cts is not null) { IgnoreException(cts.Dispose); }

            throw;
        }
    }

    /// <summary>
    /// Cancels the read loop, closes the fd (which interrupts any blocking
    /// <c>read()</c> in the loop), and joins the thread. Safe to call
    /// multiple times; a second call to <see cref="Stop"/> is a no-op once
    /// <c>_started</c> has been cleared.
    /// </summary>
    internal void Stop()
    {
        ThrowIfDisposed();

        int            fd;
        Thread?        thread;
        CancellationTokenSource? cts;
        string         nameForLog;

        // Hold the lock only long enough to detach mutable state. We deliberately
        // do NOT join the receive thread or call `close(fd)` while holding the
        // lock, so the critical section stays short.
        lock (_stateLock)
        {
            if (!_started)
            {
                DeviceTrace.Debug(
                    $"LinuxTunDevice.Stop: device '{_resolvedName ?? _requestedName}' was already stopped — no-op");
                return;
            }

            fd         = _fd;
            thread     = _receiveLoopThread;
            cts        = _receiveLoopCts;
            nameForLog = _resolvedName ?? _requestedName;

            _fd = -1;
            _receiveLoopThread = null;
            _receiveLoopCts = null;
            _started = false;
        }

        DeviceTrace.Info($"LinuxTunDevice.Stop: tearing down '{nameForLog}' (fd={fd})");

        // Run every teardown step even if an earlier one fails; the first
        // error is reported once all steps have run.
        Exception? firstError = null;

        if (cts is not null)
        {
            CaptureFirstError(cts.Cancel, ref firstError);
        }

        if (fd >= 0)
        {
            CaptureFirstError(() => LibcInterop.Close(fd), ref firstError);
        }

        // close() does not wake a read() blocked on the TUN fd and the link
        // outlives it; deleting the link does both.
        CaptureFirstError(() => LinuxIpConfigurator.DeleteLinkIfExistsAsync(nameForLog, CancellationToken.None).AsTask().Wait(), ref firstError);

        // A short bounded join keeps Stop prompt even if the kernel
        // stalled for an unusually long time.
        if (thread is not null)
        {
            CaptureFirstError(() =>
            {
                if (!thread.Join(TimeSpan.FromSeconds(2)))
                {
                    DeviceTrace.Warning(
                        $"LinuxTunDevice.Stop: receive thread for '{nameForLog}' did not exit within " +
                        $"2s after fd close — abandoning (background thread, will exit when read() unblocks).");
                }
            }, ref firstError);
        }

        if (cts is not null)
        {
            CaptureFirstError(cts.Dispose, ref firstError);
        }

        CompleteIncomingPackets();

        if (firstError is not null)
        {
            DeviceTrace.Warning(
                $"LinuxTunDevice.Stop: shutdown of '{nameForLog}' encountered errors: " +
                $"{firstError.GetType().Name}: {firstError.Message}");
            throw new InvalidOperationException("Failed to stop device cleanly.", firstError);
        }

        DeviceTrace.Info($"LinuxTunDevice.Stop: '{nameForLog}' fully stopped");
    }

    public unsafe ValueTask WritePacketAsync(ReadOnlyMemory<byte> packet, CancellationToken cancellationToken)
    {
        if (packet.IsEmpty)
        {
            throw new ArgumentException("Packet cannot be empty.", nameof(packet));
        }

        ThrowIfDisposed();
        var (fd, stateToken) = GetRunningState();
        cancellationToken.ThrowIfCancellationRequested();
        stateToken.ThrowIfCancellationRequested();

        // The caller owns the buffer while this synchronous call is observing the span.
        ReadOnlySpan<byte> span = packet.Span;
        nint written;
        int errno;

        fixed (byte* p = &span.GetPinnableReference())
        {
            written = LibcInterop.Write(fd, p, (nuint)span.Length);
            errno   = written < 0 ? Marshal.GetLastWin32Error() : 0;
        }

        if (written < 0)
        {
            DeviceTrace.Warning(
                $"LinuxTunDevice.Write: write({fd}, len={span.Length}) failed. errno={errno} " +
                $"({LibcInterop.DescribeErrno(errno)}) name='{_resolvedName ?? _requestedName}'");
            throw new IOException($"write() to /dev/net/tun failed. errno={errno}");
        }

        if (written != span.Length)
        {
            DeviceTrace.Warning(
                $"LinuxTunDevice.Write: short write — requested {span.Length} bytes, wrote {written}. " +
                $"name='{_resolvedName ?? _requestedName}'");
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<int> ReadPacketAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (buffer.IsEmpty)
        {
            throw new ArgumentException("Buffer cannot be empty.", nameof(buffer));
        }

        ThrowIfDisposed();
        // Throws if the device is not started.
        GetRunningState();

        // The channel preserves the order in which the receive loop published packets.
        ReceivedPacket packet;
        try
        {
            packet = await _incomingPackets.Reader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ChannelClosedException ex) when (ex.InnerException is null)
        {
            throw new ObjectDisposedException(nameof(LinuxTunDevice));
        }

        try
        {
            if (packet.Length > buffer.Length)
            {
                throw new InvalidOperationException(
                    $"Packet length {packet.Length} exceeds read buffer {buffer.Length}.");
            }

            packet.Buffer.AsSpan(0, packet.Length).CopyTo(buffer.Span);
            return packet.Length;
        }
        finally
        {
            PacketChannelFactory.ReturnPacket(packet);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Exception? firstError = null;
        CaptureFirstError(Stop, ref firstError);
        _disposed = true;
        GC.SuppressFinalize(this);

        if (firstError is not null)
        {
            throw new InvalidOperationException("Failed to dispose device cleanly.", firstError);
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public ValueTask DeleteAdapterAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DeviceTrace.Info($"LinuxTunDevice.DeleteAdapterAsync: requested name='{Name}'");

        // Tear the fd down first so the iproute2 call deletes a link that no
        // longer has an open reference in this process.
        IgnoreException(Stop);
        return LinuxIpConfigurator.DeleteLinkIfExistsAsync(Name, cancellationToken);
    }

    /// <param name="ifr">
    /// Out-parameter populated by the kernel. <c>TUNSETIFF</c> writes the
    /// kernel-assigned interface name back into <c>ifr_name</c>; we read it
    /// back out here so callers know the name they need for IP configuration.
    /// </param>
    private static unsafe string ReadIfName(ref LibcInterop.Ifreq ifr)
    {
        Span<byte> chars = stackalloc byte[16];
        fixed (byte* src = &ifr.ifr_name[0])
        {
            // Inline the read so we don't create a second span indirection.
            for (int i = 0; i < 16; i++)
            {
                chars[i] = src[i];
            }
        }

        int len = 0;
        while (len < 16 && chars[len] != 0) { len++; }

        return Encoding.ASCII.GetString(chars[..len]);
    }

    /// <summary>
    /// Background reader. Runs on its own managed thread (spawned by
    /// <see cref="Start"/>), blocks in <c>read()</c> on the fd, and publishes
    /// each packet to the packet channel.
    /// </summary>
    /// <remarks>
    /// <para>A dedicated <see cref="Thread"/> is used rather than
    /// <c>Task.Run</c> because the loop blocks in a synchronous syscall for the
    /// whole session and would otherwise hold a thread-pool thread. The thread is
    /// marked <see cref="Thread.IsBackground"/>, so it never keeps the process
    /// alive if the host exits without calling <c>Stop()</c>.</para>
    ///
    /// <para>When <see cref="Stop"/> closes the fd, an in-flight <c>read()</c>
    /// fails with <c>EBADF</c>; the loop treats this as the normal shutdown
    /// signal rather than an error to propagate.</para>
    /// </remarks>
    private void RunReceiveLoop(int fd, CancellationToken cancellationToken)
    {
        var adapterName = _resolvedName ?? _requestedName;
        DeviceTrace.Info(
            $"LinuxTunDevice: receive loop entered fd={fd} name='{adapterName}'");

        long packetsDispatched = 0;
        string stopReason = "cancellation requested";
        Exception? loopError = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            var packetBuffer = ArrayPool<byte>.Shared.Rent(MaxIpv4PacketBytes);

            int read;
            try
            {
                nint r;
                int errno;
                unsafe
                {
                    fixed (byte* buffer = packetBuffer)
                    {
                        r = LibcInterop.Read(fd, buffer, (nuint)packetBuffer.Length);
                        errno = r < 0 ? Marshal.GetLastWin32Error() : 0;
                    }
                }

                if (r < 0)
                {
                    ArrayPool<byte>.Shared.Return(packetBuffer);
                    if (errno == LibcInterop.EINTR)
                    {
                        continue; // a signal interrupted the read: read again
                    }

                    stopReason = $"read() returned {r}, errno={errno} ({LibcInterop.DescribeErrno(errno)})";

                    // EBADF is the normal path when Stop() closed the fd.
                    if (errno != LibcInterop.EBADF && !cancellationToken.IsCancellationRequested)
                    {
                        DeviceTrace.Warning(
                            $"LinuxTunDevice: receive loop fd={fd} name='{adapterName}' read error — " +
                            $"{stopReason}");
                        loopError = new IOException(
                            $"TUN read() failed. errno={errno} ({LibcInterop.DescribeErrno(errno)})");
                    }
                    break;
                }

                read = (int)r;
            }
            catch (Exception ex)
            {
                ArrayPool<byte>.Shared.Return(packetBuffer);
                DeviceTrace.Error(
                    $"LinuxTunDevice: receive loop fd={fd} name='{adapterName}' threw " +
                    $"{ex.GetType().Name}: {ex.Message}");
                stopReason = $"threw {ex.GetType().Name}: {ex.Message}";
                loopError  = ex;
                break;
            }

            if (read == 0)
            {
                ArrayPool<byte>.Shared.Return(packetBuffer);
                continue;
            }

            if (!_incomingPackets.Writer.TryWrite(new ReceivedPacket(packetBuffer, read)))
            {
                ArrayPool<byte>.Shared.Return(packetBuffer);
                stopReason = "channel writer rejected — channel completed";
                break;
            }
            packetsDispatched++;
            if (packetsDispatched == 1)
            {
                DeviceTrace.Debug(
                    $"LinuxTunDevice: first packet received from kernel fd={fd} name='{adapterName}' " +
                    $"bytes={read}");
            }
        }

        DeviceTrace.Info(
            $"LinuxTunDevice: receive loop exiting fd={fd} name='{adapterName}' reason='{stopReason}' " +
            $"packets={packetsDispatched}");

        if (loopError is not null && !cancellationToken.IsCancellationRequested)
        {
            FaultIncomingPackets(loopError);
        }
    }

    private void FaultIncomingPackets(Exception error)
    {
        _incomingPackets.Writer.TryComplete(error);
    }

    private (int Fd, CancellationToken Token) GetRunningState()
    {
        lock (_stateLock)
        {
            if (!_started || _fd < 0 || _receiveLoopCts is null)
            {
                throw new InvalidOperationException("Device is not started.");
            }

            return (_fd, _receiveLoopCts.Token);
        }
    }

    private void CompleteIncomingPackets()
    {
        var channel = _incomingPackets;
        channel.Writer.TryComplete();
        while (channel.Reader.TryRead(out var packet))
        {
            PacketChannelFactory.ReturnPacket(packet);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Used by the <see cref="Start"/> failure path and
    /// <see cref="DeleteAdapterAsync"/> where a secondary failure must
    /// not clobber the primary one.
    /// </summary>
    private static void IgnoreException(Action action)
    {
        try { action(); }
        catch { /* best-effort teardown */ }
    }

    /// <summary>
    /// Runs <paramref name="action"/> while preserving the first exception
    /// seen across the overall <see cref="Stop"/>/<see cref="Dispose"/>
    /// sequence. Later failures are dropped so they cannot hide what went
    /// wrong the first time.
    /// </summary>
    private static void CaptureFirstError(Action action, ref Exception? firstError)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            firstError ??= ex;
        }
    }
}
#endif
