using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Channels;

namespace Melmera.Device.Platforms.Mac;

/// <summary>
/// Managed macOS implementation of <see cref="ITunDevice"/> on top of the utun
/// kernel control:
///
///   1. <c>socket(PF_SYSTEM, SOCK_DGRAM, SYSPROTO_CONTROL)</c>
///   2. <c>ioctl(CTLIOCGINFO, { id, com.apple.net.utun_control })</c>
///   3. <c>connect(&lt;sockaddr_ctl&gt;{id, unit})</c> — kernel clones a utun interface
///   4. <c>getsockopt(UTUN_OPT_IFNAME)</c> — returns the resolved kernel name
///   5. <c>ifconfig</c>/<c>route</c> via <see cref="MacIfConfigurator"/>
///
/// It then serves IPv4 packets from a dedicated background thread that issues
/// <c>readv()</c> against the utun control socket, strips the 4-byte
/// address-family header of each datagram and writes the IP payload to the
/// packet <see cref="Channel{T}"/> that <see cref="ReadPacketAsync"/> drains.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed partial class MacTunDevice : ITunDevice, IAsyncDisposable
{
    /// <summary>
    /// Receive buffers are rented at this size. The pool may hand back a larger array, and the loop
    /// offers its whole length to readv.
    /// </summary>
    private const int MaxIpv4PacketBytes = 65535;
    /// <summary>Number of bytes in front of each IP packet holding the
    /// address-family tag. Every utun datagram starts with this 4-byte word
    /// in network byte order.</summary>
    private const int PacketPrefixBytes = 4;

    private readonly string _requestedName;
    private readonly string _ipAddress;
    private readonly string _subnetMask;
    private readonly uint _mtu;
    private readonly object _stateLock = new();

    /// <summary>
    /// This is replaced on every Start. Stop completes the channel, and a completed channel cannot
    /// accept writes again.
    /// </summary>
    private Channel<ReceivedPacket> _incomingPackets = PacketChannelFactory.Create();
    private string? _resolvedName;
    /// <summary>
    /// -1 means no open socket; Stop and the rollback check fd &gt;= 0 before closing.
    /// </summary>
    private int _fd = -1;
    private CancellationTokenSource? _receiveLoopCts;
    private Thread? _receiveLoopThread;
    private bool _started;
    private bool _disposed;

    public MacTunDevice(TunDeviceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.AdapterName))
        {
            throw new ArgumentNullException(nameof(options), "AdapterName is required.");
        }
        _requestedName = options.AdapterName;
        _ipAddress = PacketValidation.RequireIpv4(options.IpAddress, nameof(options.IpAddress));
        _subnetMask = PacketValidation.RequireIpv4(options.SubnetMask, nameof(options.SubnetMask));
        _mtu = PacketValidation.ValidateMtu(options.Mtu);
        DeviceTrace.Info($"MacTunDevice constructed: requested name='{_requestedName}' ip={_ipAddress} mask={_subnetMask} mtu={_mtu} uid={MacInterop.GetEffectiveUid()}");
    }

    /// <summary>Interface name as the kernel reported it via
    /// <c>getsockopt(SYSPROTO_CONTROL, UTUN_OPT_IFNAME)</c>. Available after
    /// <see cref="Start"/>; falls back to the requested name before that
    /// so callers still have a printable identifier for logs during
    /// startup.</summary>
    public string Name => _resolvedName ?? _requestedName;

    /// <summary>
    /// A second Start while running throws. Native setup and ifconfig run outside the lock, and the
    /// started flag is checked again before publishing, so only one concurrent caller can win.
    /// </summary>
    internal void Start()
    {
        ThrowIfDisposed();
        DeviceTrace.Info($"MacTunDevice.Start: requested name='{_requestedName}' ip={_ipAddress}/{_subnetMask} mtu={_mtu}");
        lock (_stateLock)
        {
            if (_started)
            {
                throw new InvalidOperationException("Device is already started.");
            }
            // Each run gets a fresh channel, because one completed by an earlier Stop rejects
            // every write.
            _incomingPackets = PacketChannelFactory.Create();
        }

        int fd = -1;
        CancellationTokenSource? receiveLoopCts = null;
        Thread? receiveLoopThread = null;
        try
        {
            fd = OpenUtunSocket(_requestedName, out var assignedName);
            DeviceTrace.Info($"MacTunDevice.Start: kernel assigned interface '{assignedName}' (requested '{_requestedName}')");
            var prefixLength = PacketValidation.MaskToCidrPrefix(_subnetMask);
            DeviceTrace.Debug($"MacTunDevice.Start: invoking ifconfig/route configurator for {assignedName} {_ipAddress}/{prefixLength} mtu={_mtu}");
            MacIfConfigurator.Configure(
                interfaceName: assignedName,
                ipAddress: _ipAddress,
                subnetMask: _subnetMask,
                prefixLength: prefixLength,
                mtu: _mtu);
            DeviceTrace.Info($"MacTunDevice.Start: interface configuration complete for {assignedName}");

            receiveLoopCts = new CancellationTokenSource();

            // IsBackground: true — without this, a leaked thread that
            // is parked inside ReadV() would stop the .NET process from
            // ever exiting, because the runtime waits for every
            // foreground thread before tearing down.
            int capturedFd = fd;
            CancellationToken capturedToken = receiveLoopCts.Token;
            // The lambda captures copies rather than fd itself: fd is reset to -1 once ownership
            // moves to the device, so a thread that read it late would otherwise see -1.
            receiveLoopThread = new Thread(() => RunReceiveLoop(capturedFd, capturedToken))
            {
                IsBackground = true,
                Name = $"melmera-tun-{assignedName}"
            };
            receiveLoopThread.Start();
            DeviceTrace.Debug($"MacTunDevice.Start: receive loop thread started (managedId={receiveLoopThread.ManagedThreadId})");

            lock (_stateLock)
            {
                if (_started)
                {
                    // Lost the race with a concurrent caller — the catch
                    // block below tears the half-built thread down so we
                    // don't leak a background thread holding the socket fd.
                    throw new InvalidOperationException("Device was started concurrently.");
                }
                // All handles are published together under the lock, so GetRunningState and Stop
                // never see a half-initialised device.
                _fd = fd;
                _resolvedName = assignedName;
                _receiveLoopCts = receiveLoopCts;
                _receiveLoopThread = receiveLoopThread;
                _started = true;
            }
            // Ownership of the handles has transferred to this device.
            // Null them out so a later failure cannot tear them down twice.
            fd = -1;
            receiveLoopCts = null;
            receiveLoopThread = null;
            DeviceTrace.Info($"MacTunDevice.Start: device '{_resolvedName}' is up");
        }
        catch (Exception ex)
        {
            DeviceTrace.Error($"MacTunDevice.Start failed: {ex.GetType().Name}: {ex.Message}");
            // Best-effort rollback — the socket is shut down and closed
            // before the join so a thread parked in ReadV is released.
            if (receiveLoopCts is not null)
            {
                // Cancel goes first, so a loop woken by the closed socket exits without faulting
                // the channel.
                IgnoreException(receiveLoopCts.Cancel);
            }
            if (fd >= 0)
            {
                IgnoreException(() =>
                {
                    MacInterop.Shutdown(fd, MacInterop.SHUT_RDWR);
                    MacInterop.Close(fd);
                });
            }
            // This Join is unbounded, unlike Stop's 2 s wait. It relies on the socket having been
            // shut down and closed just above.
            if (receiveLoopThread is not null)
            {
                IgnoreException(() =>
                {
                    // If we got here on a lost race we still own the
                    // thread and must retire it before rethrowing.
                    receiveLoopThread.Join();
                });
            }
            if (receiveLoopCts is not null)
            {
                IgnoreException(receiveLoopCts.Dispose);
            }
            // A bare throw keeps the original stack. Rollback errors are swallowed, so they never
            // replace the original exception.
            throw;
        }
    }

    /// <summary>
    /// A second Stop is a no-op. State is detached under the lock and torn down outside it, so a
    /// concurrent Stop finds _started false and returns. Teardown continues past individual
    /// failures and then rethrows the first one wrapped in InvalidOperationException.
    /// </summary>
    internal void Stop()
    {
        ThrowIfDisposed();

        int fd;
        Thread? thread;
        string? nameForLog;

        CancellationTokenSource? receiveLoopCts;
        lock (_stateLock)
        {
            if (!_started)
            {
                DeviceTrace.Debug($"MacTunDevice.Stop: device '{_resolvedName ?? _requestedName}' was already stopped — no-op");
                return;
            }

            fd = _fd;
            thread = _receiveLoopThread;
            receiveLoopCts = _receiveLoopCts;
            nameForLog = _resolvedName ?? _requestedName;
            _fd = -1;
            _receiveLoopThread = null;
            _receiveLoopCts = null;
            _started = false;
        }

        DeviceTrace.Info($"MacTunDevice.Stop: tearing down '{nameForLog}' (fd={fd})");
        Exception? firstError = null;

        if (receiveLoopCts is not null)
        {
            // Cancel comes before closing the fd. The receive loop faults the channel only when
            // cancellation was not requested, so the EBADF or EOF that this Stop causes never
            // reaches readers as an error.
            CaptureFirstError(receiveLoopCts.Cancel, ref firstError);
        }

        if (fd >= 0)
        {
            CaptureFirstError(() =>
            {
                // A failing shutdown is ignored; only a failing close counts as a Stop error.
                IgnoreException(() => MacInterop.Shutdown(fd, MacInterop.SHUT_RDWR));
                MacInterop.Close(fd);
            }, ref firstError);
        }

        if (thread is not null)
        {
            CaptureFirstError(() =>
            {
                // The wait is bounded. The thread is a background thread, so abandoning it does
                // not keep the process alive.
                if (!thread.Join(TimeSpan.FromSeconds(2)))
                {
                    DeviceTrace.Warning($"MacTunDevice.Stop: receive thread for '{nameForLog}' did not exit within 2s after socket shutdown — abandoning (background thread).");
                }
            }, ref firstError);
        }

        if (receiveLoopCts is not null)
        {
            CaptureFirstError(receiveLoopCts.Dispose, ref firstError);
        }

        // This runs last, so packets written before the loop exited are drained and their pooled
        // buffers returned.
        CompleteIncomingPackets();

        if (firstError is not null)
        {
            DeviceTrace.Warning($"MacTunDevice.Stop: shutdown of '{nameForLog}' encountered errors: {firstError.GetType().Name}: {firstError.Message}");
            throw new InvalidOperationException("Failed to stop device cleanly.", firstError);
        }
        DeviceTrace.Info($"MacTunDevice.Stop: '{nameForLog}' fully stopped");
    }

    public async ValueTask<int> ReadPacketAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (buffer.Length == 0)
        {
            throw new ArgumentException("Buffer cannot be empty.", nameof(buffer));
        }

        ThrowIfDisposed();
        // This is called only so that it throws InvalidOperationException when the device is not
        // started.
        GetRunningState();

        ReceivedPacket packet;
        try
        {
            packet = await _incomingPackets.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException ex) when (ex.InnerException is null)
        {
            // Only a clean completion (from Stop) becomes ObjectDisposedException. A channel
            // faulted by the receive loop carries an inner exception, so that case propagates
            // unchanged.
            throw new ObjectDisposedException(nameof(MacTunDevice));
        }

        try
        {
            // An oversized packet is lost rather than kept: the finally still returns its buffer,
            // so a retry with a larger buffer cannot recover it.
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
            // The rented array goes back to the pool on every path, so the packet must not be
            // touched afterwards.
            PacketChannelFactory.ReturnPacket(packet);
        }
    }

    /// <summary>
    /// Stop runs before _disposed is set because Stop itself throws once the device is disposed.
    /// The flag is set even when Stop fails, so a repeated Dispose is a no-op and the error
    /// surfaces only once.
    /// </summary>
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
        DeviceTrace.Info($"MacTunDevice.DeleteAdapterAsync: requested name='{Name}'");
        // A utun interface lives only as long as its control socket:
        // closing the fd makes the kernel remove the interface and reclaim
        // its unit number, so stopping the device is all that is needed.
        IgnoreException(Stop);
        // Stop's exceptions, including ObjectDisposedException after Dispose, are swallowed above.
        // This therefore completes successfully unless cancellation was already requested.
        return ValueTask.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Native bootstrap helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Connects the control socket <paramref name="fd"/> to the kernel
    /// control <paramref name="ctlId"/> at <paramref name="unit"/>.
    /// Returns 0 on success, otherwise the errno reported by
    /// <c>connect(2)</c> (EPERM → not root, EBUSY/EADDRINUSE → unit taken,
    /// etc.).
    /// </summary>
    private static int TryConnect(int fd, uint ctlId, uint unit)
    {
        var sock = new MacInterop.SockaddrCtl
        {
            sc_len = 32,                           // sizeof(struct sockaddr_ctl)
            sc_family = MacInterop.AF_SYSTEM,      // AF_SYSTEM == PF_SYSTEM
            ss_sysaddr = MacInterop.AF_SYS_CONTROL, // AF_SYS_CONTROL
            sc_id = ctlId,
            sc_unit = unit
        };
        // The 32 passed here matches sc_len and the declared struct size.
        var rc = MacInterop.Connect(fd, ref sock, 32);
        // Errno is read straight after the call, before any other P/Invoke on this thread can
        // overwrite it.
        return rc < 0 ? Marshal.GetLastWin32Error() : 0;
    }

    /// <summary>
    /// Returns the kernel clone unit number that was *asked for* by the
    /// caller's adapter name, or 0 if the name carries no unit preference.
    /// Input forms accepted: <c>"utun3"</c> → 4, <c>"utun"</c> (no digits)
    /// → 0, <c>""</c> / arbitrary strings → 0.
    ///
    /// Passing <c>0</c> to <c>connect(2)</c> lets the kernel pick the first
    /// free utun* index. Passing a nonzero <c>unit</c> makes the kernel clone
    /// exactly <c>utun(unit-1)</c>, which corresponds to the name requested
    /// in <c>TunDeviceOptions.AdapterName</c>.
    /// </summary>
    private static uint ParsePreferredUnit(string requestedName)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "utun+3" and "utun 3" give 0.
        // The n < uint.MaxValue test stops n + 1 from wrapping to 0, so "utun4294967295" also
        // gives 0.
        if (requestedName.StartsWith("utun", StringComparison.Ordinal) &&
            uint.TryParse(requestedName.AsSpan(4),
                          System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture,
                          out var n) &&
            n < uint.MaxValue)
        {
            return n + 1;   // sc_unit is 1-indexed: utun0 → sc_unit 1
        }

        // Anything else — "", "utun", "utunX" — we let the kernel pick.
        DeviceTrace.Debug($"MacTunDevice: requested adapter name '{requestedName}' is not of the form utunN — macOS assigns utun names; letting the kernel pick the unit");
        return 0;
    }

    /// <summary>
    /// Calls getsockopt(UTUN_OPT_IFNAME) to retrieve the name the kernel
    /// actually assigned. The name is read up to the first NUL or the end
    /// of the buffer, whichever comes first.
    /// </summary>
    private static unsafe string ReadAssignedName(int fd)
    {
        const int NameBufferBytes = 64;
        var buf = stackalloc byte[NameBufferBytes];
        // len is in/out for getsockopt. The scan below ignores the returned length and relies on
        // the NUL or the 64-byte bound.
        uint len = NameBufferBytes;
        var rc = MacInterop.GetSockOpt(fd, MacInterop.SYSPROTO_CONTROL, MacInterop.UTUN_OPT_IFNAME, buf, ref len);
        var err = rc < 0 ? Marshal.GetLastWin32Error() : 0;

        if (rc < 0)
        {
            DeviceTrace.Error($"MacTunDevice: getsockopt(UTUN_OPT_IFNAME) failed. errno={err} ({MacInterop.DescribeErrno(err)})");
            throw new IOException($"getsockopt(UTUN_OPT_IFNAME) failed. errno={err}");
        }

        var nulAt = 0;
        // The scan is bounded by the buffer size, so a name with no NUL yields at most 64
        // characters.
        while (nulAt < NameBufferBytes && buf[nulAt] != 0)
        {
            nulAt++;
        }
        return Encoding.ASCII.GetString(buf, nulAt);
    }

    // ------------------------------------------------------------------
    // Receive loop
    // ------------------------------------------------------------------

    /// <summary>
    /// Drives the per-device receive loop on the dedicated background
    /// <see cref="Thread"/> started by <see cref="Start"/>.
    ///
    /// Reads datagrams off the utun control socket into a pooled buffer,
    /// checks the address-family prefix, and pushes IPv4 payloads as
    /// <see cref="ReceivedPacket"/> into the channel that
    /// <see cref="ReadPacketAsync"/> drains. A pooled <c>byte[]</c> is used
    /// rather than a span because the packet crosses an
    /// <see langword="await"/> boundary on the consumer side.
    ///
    /// Ownership of the buffer is unambiguous: after a successful
    /// channel-write, the buffer belongs to the <see cref="ReceivedPacket"/>
    /// and the loop rents a new one; on every other path the buffer is
    /// returned to the pool before the loop iterates or exits.
    /// </summary>
    private unsafe void RunReceiveLoop(int fd, CancellationToken cancellationToken)
    {
        var assignedName = _resolvedName ?? _requestedName;
        DeviceTrace.Info($"MacTunDevice: receive loop entered fd={fd} name='{assignedName}'");

        long packets = 0;
        long nonIpv4Drops = 0;
        string exitReason = "cancellation requested";
        Exception? workerError = null;

        // One fixed 4-byte iovec for the address-family header plus one
        // data iovec that is re-pointed at the freshly rented buffer on
        // every call, so readv() places the IP packet straight into it.
        var hdr = stackalloc byte[PacketPrefixBytes];
        // Both iovecs live on this thread's stack for the whole loop, so their pointers stay valid
        // across iterations.
        var iov = stackalloc MacInterop.Iovec[2];
        iov[0].iov_base = hdr;
        iov[0].iov_len = unchecked((nuint)PacketPrefixBytes);

        // Stop shuts down and closes the fd, which unblocks a pending
        // readv() with EBADF or a zero-length read.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int bytesRead;
                int lastError;

                // One rented buffer per iteration.
                var rentedBuffer = ArrayPool<byte>.Shared.Rent(MaxIpv4PacketBytes);

                try
                {
                    // The array is pinned only while readv runs; the kernel finishes writing into
                    // it before the pin is released.
                    fixed (byte* bodyPtr = rentedBuffer)
                    {
                        iov[1].iov_base = bodyPtr;
                        // This is the whole rented length, which may exceed MaxIpv4PacketBytes
                        // because the pool can return a larger array.
                        iov[1].iov_len = unchecked((nuint)rentedBuffer.Length);

                        nint read = MacInterop.ReadV(fd, iov, 2);
                        // The cast is lossless: readv never returns more than 4 plus the rented
                        // length.
                        bytesRead = (int)read;
                        lastError = read < 0 ? Marshal.GetLastWin32Error() : 0;
                    }

                    if (bytesRead < 0)
                    {
                        // EBADF (fd closed by Stop) ends the loop quietly and
                        // EINTR reads again; any other errno is surfaced to readers.
                        ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                        if (lastError == MacInterop.EINTR)
                        {
                            continue;
                        }

                        exitReason = $"readv() returned {bytesRead}, errno={lastError} ({MacInterop.DescribeErrno(lastError)})";
                        if (lastError != MacInterop.EBADF)
                        {
                            DeviceTrace.Warning($"MacTunDevice: receive loop fd={fd} name='{assignedName}' read error — {exitReason}");
                            workerError = new IOException($"utun readv() failed. errno={lastError} ({MacInterop.DescribeErrno(lastError)})");
                        }
                        break;
                    }

                    if (bytesRead == 0)
                    {
                        // A zero-length read means the socket was shut down.
                        ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                        exitReason = "readv() returned 0 (socket shut down)";
                        workerError = new IOException("utun control socket reported EOF.");
                        break;
                    }

                    // Example: a 4-byte read carries only the header; an 88-byte read holds an
                    // 84-byte IP packet.
                    if (bytesRead <= PacketPrefixBytes)
                    {
                        // Header-only datagram — nothing to deliver.
                        ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                        continue;
                    }

                    // Decode the address-family tag from every utun
                    // datagram's 4-byte header word, which utun stores in
                    // network (big-endian) byte order.
                    var familyWord = (uint)hdr[0] << 24 | (uint)hdr[1] << 16 | (uint)hdr[2] << 8 | hdr[3];
                    var packetLength = bytesRead - PacketPrefixBytes;

                    if (familyWord != MacInterop.AF_INET)
                    {
                        // Only AF_INET is handled.
                        ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                        nonIpv4Drops++;
                        // Only the first drop is logged, to avoid one line per packet; the total
                        // appears in the exit log.
                        if (nonIpv4Drops == 1)
                        {
                            DeviceTrace.Debug($"MacTunDevice: dropping non-IPv4 utun packet (family={familyWord}) name='{assignedName}' — logged once");
                        }
                        continue;
                    }

                    // The ReceivedPacket owns `rentedBuffer` from here on;
                    // it goes back to the pool once the consumer's
                    // ReadPacketAsync finishes copying.
                    if (!_incomingPackets.Writer.TryWrite(new ReceivedPacket(rentedBuffer, packetLength)))
                    {
                        // Writer rejected — channel already completed.
                        ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                        exitReason = "channel writer rejected — channel completed";
                        break;
                    }
                    packets++;
                    if (packets == 1)
                    {
                        DeviceTrace.Debug($"MacTunDevice: first packet received from kernel fd={fd} name='{assignedName}' bytes={packetLength}");
                    }
                }
                catch (Exception ex)
                {
                    ArrayPool<byte>.Shared.Return(rentedBuffer, clearArray: false);
                    DeviceTrace.Error($"MacTunDevice: receive loop fd={fd} name='{assignedName}' threw {ex.GetType().Name}: {ex.Message}");
                    exitReason = $"threw {ex.GetType().Name}: {ex.Message}";
                    workerError = ex;
                    break;
                }
            }
        }
        finally
        {
            DeviceTrace.Info($"MacTunDevice: receive loop exiting fd={fd} name='{assignedName}' reason='{exitReason}' packets={packets} droppedNonIpv4={nonIpv4Drops}");
            // The loop also terminates on IO or socket errors; surface those
            // to in-flight readers so they do not wait for a packet that can
            // no longer arrive.
            if (workerError is not null && !cancellationToken.IsCancellationRequested)
            {
                // TryComplete does nothing if Stop already completed the channel, so whichever
                // side completes first decides what readers see.
                FaultIncomingPackets(workerError);
            }
        }
    }

    private void FaultIncomingPackets(Exception error)
    {
        _incomingPackets.Writer.TryComplete(error);
    }

    private (int Fd, CancellationToken Ct) GetRunningState()
    {
        lock (_stateLock)
        {
            // All three must hold. Stop clears them together under the same lock.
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
        // Unread packets are drained so their rented buffers return to the pool; readers never
        // receive them.
        while (channel.Reader.TryRead(out var stale))
        {
            PacketChannelFactory.ReturnPacket(stale);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static void IgnoreException(Action action)
    {
        try
        {
            action();
        }
        catch
        {
        }
    }

    private static void CaptureFirstError(Action action, ref Exception? firstError)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Only the first failure is kept, so the original cause is the one surfaced.
            firstError ??= ex;
        }
    }
}
