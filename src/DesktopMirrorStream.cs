/*
 * Receives Miracast screen mirroring on Windows and passes decoded frames to a viewer.
 * DesktopMiracast runs a background loop that checks Wi-Fi support, applies the node's name and
 * open authorization, and starts a receiver session. For each connection the session creates, it
 * builds a Connection and a DesktopMirrorStream and registers the cast with the node. When the
 * media source arrives, the Connection's MediaPlayer signals frames, which are copied into a
 * DxFrameSurface, read back as four bytes per pixel and given to the stream. Connections close
 * through the stream's Stop action or the session's Disconnected event.
 */
namespace TalriRel.Windows;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.Graphics.Imaging;
using global::Windows.Media.Core;
using global::Windows.Media.Miracast;
using global::Windows.Media.Playback;
using WinRT;

// Carries one incoming mirror's frames to its viewer. Frames that arrive
// before the viewer connects are parked rather than lost. Each frame
// supersedes the last, so one slot suffices.
internal sealed class DesktopMirrorStream : IDisposable
{
    /// <summary>
    /// Receives width, height and pixel bytes; while it is null, frames are parked instead of
    /// delivered.
    /// </summary>
    public Action<int, int, byte[]> Viewer;
    public Action<bool> MuteChanged;
    public Action Stop;
    public Action FirstFrame;
    (int Width, int Height, byte[] Bytes)? parkedFrame;
    /// <summary>
    /// Set by the first Frame or AudioReady call, so FirstFrame fires at most once per stream
    /// across both paths.
    /// </summary>
    bool seen;

    /// <summary>
    /// The lock decides first-ness and parking together, while both callbacks run after the lock is
    /// released.
    /// </summary>
    public void Frame(int w, int h, byte[] bytes)
    {
        bool initial;
        lock (this)
        {
            initial = !seen;
            seen = true;
            // After any frame the stream counts as video, and a later AudioReady returns early, so
            // the flag stays false.
            AudioOnly = false;
            if (Viewer == null)
                parkedFrame = (w, h, bytes);
        }
        if (initial)
            FirstFrame?.Invoke();
        // Viewer is read again here, so a viewer attached after the parking check still receives
        // this frame.
        Viewer?.Invoke(w, h, bytes);
    }

    // A stream with no video frame yet. It releases the hold a first frame
    // would otherwise provide.
    public bool AudioOnly { get; private set; }

    /// <summary>
    /// Marks a stream with audio but no video yet. It does nothing once a frame or an earlier call
    /// has set seen, so FirstFrame is not raised twice.
    /// </summary>
    public void AudioReady()
    {
        lock (this)
        {
            if (seen)
            {
                return;
            }
            seen = true;
            AudioOnly = true;
        }
        FirstFrame?.Invoke();
    }

    /// <summary>
    /// Taking and clearing the slot under the lock lets concurrent calls deliver a parked frame at
    /// most once; if Viewer is null at that point, the taken frame is dropped.
    /// </summary>
    public void ReplayParkedFrame()
    {
        (int Width, int Height, byte[] Bytes)? parked;
        lock (this)
        {
            parked = parkedFrame;
            parkedFrame = null;
        }
        if (parked is { } frame)
            Viewer?.Invoke(frame.Width, frame.Height, frame.Bytes);
    }

    /// <summary>
    /// For a Miracast connection this sets MediaPlayer.IsMuted once a player exists.
    /// </summary>
    public void Mute(bool muted) => MuteChanged?.Invoke(muted);

    /// <summary>
    /// Clears the callbacks first so later Frame calls find no viewer, then takes Stop with
    /// Interlocked.Exchange so repeated or concurrent Dispose calls run it only once.
    /// </summary>
    public void Dispose()
    {
        Viewer = null;
        MuteChanged = null;
        FirstFrame = null;
        Interlocked.Exchange(ref Stop, null)?.Invoke();
    }
}

// Miracast receiver. Each connection's media source is played by a
// MediaPlayer in frame server mode; every available frame is copied to a
// Direct3D surface, read back into system memory and handed to the
// connection's DesktopMirrorStream.
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.18362")]
internal sealed class DesktopMiracast : IAsyncDisposable
{
    TalriRelNode node;
    MiracastReceiver receiver;
    MiracastView view;
    /// <summary>
    /// Stored only after StartAsync succeeds; while it is null, each pass of Run calls Listen
    /// again.
    /// </summary>
    MiracastReceiverSession session;
    /// <summary>
    /// Keyed by the WinRT connection object so the MediaSourceCreated and Disconnected handlers can
    /// find the Connection built in Connected.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<MiracastReceiverConnection, Connection> connections = new();
    readonly CancellationTokenSource lifetime = new();
    Task worker;
    /// <summary>
    /// Status text written from the loop and from Listen: an enum name, an error message or a
    /// waiting note.
    /// </summary>
    public volatile string State;

    public DesktopMiracast(TalriRelNode node)
    {
        this.node = node;
        State = "STARTING";
    }

    /// <summary>
    /// DisposeAsync awaits the stored task.
    /// </summary>
    public void Start() => worker = Task.Run(Run);

    /// <summary>
    /// Repeats every ten seconds until lifetime is cancelled. A failure inside Listen only updates
    /// State and the loop goes on; cancellation makes the delay throw, which ends the loop through
    /// the filtered catch.
    /// </summary>
    async Task Run()
    {
        try
        {
            receiver = new MiracastReceiver();
            while (!lifetime.IsCancellationRequested)
            {
                if (session == null)
                    try { await Listen(); }
                    catch (Exception ex) { State = ex.GetBaseException().Message; }
                await Task.Delay(TimeSpan.FromSeconds(10), lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { State = ex.GetBaseException().Message; }
    }

    /// <summary>
    /// Makes one attempt to start receiving. It returns with State set when Wi-Fi lacks Miracast
    /// support, when settings cannot be applied, or when a connection is already pending or live.
    /// </summary>
    async Task Listen()
    {
        var status = await receiver.GetStatusAsync();
        // Only the two supported Wi-Fi states go on; any other status is shown as its enum name.
        if (status.WiFiStatus is not (MiracastReceiverWiFiStatus.MiracastSupportNotOptimized or MiracastReceiverWiFiStatus.MiracastSupported))
        {
            State = $"{status.WiFiStatus}";
            return;
        }
        var settings = await receiver.GetCurrentSettingsAsync();
        // Settings are rewritten only when the name differs from the node's or authorization is
        // required, since applying them disconnects every transmitter.
        if (!string.Equals(settings.FriendlyName, node.Name, StringComparison.Ordinal)
            || settings.AuthorizationMethod != MiracastReceiverAuthorizationMethod.None
            || settings.RequireAuthorizationFromKnownTransmitters)
        {
            // With a connection pending or live, applying would drop it, so this attempt ends and
            // a later pass retries.
            if (status.ListeningStatus is not (MiracastReceiverListeningStatus.ConnectionPending
                or MiracastReceiverListeningStatus.Connected))
            {
                settings.FriendlyName = node.Name;
                settings.AuthorizationMethod = MiracastReceiverAuthorizationMethod.None;
                settings.RequireAuthorizationFromKnownTransmitters = false;
                var applied = await receiver.DisconnectAllAndApplySettingsAsync(settings);
                if (applied.Status != MiracastReceiverApplySettingsStatus.Success)
                {
                    State = $"Wireless display settings: {applied.Status}"; return;
                }
            }
            else
            {
                State = "Waiting for the current wireless display connection";
                return;
            }
        }
        // The view is created on the WPF dispatcher thread once and reused on later attempts.
        view ??= await System.Windows.Application.Current.Dispatcher
            .InvokeAsync(() => new MiracastView());
        var session = await receiver.CreateSessionAsync(view.View);
        // The finally disposes the new session unless it was stored in the field, which covers
        // both a failed start and an exception.
        try
        {
            session.AllowConnectionTakeover = false;
            // A maximum of zero from the status leaves the session default in place.
            if (status.MaxSimultaneousConnections > 0)
                session.MaxSimultaneousConnections = status.MaxSimultaneousConnections;
            session.ConnectionCreated += Connected;
            session.MediaSourceCreated += Media;
            session.Disconnected += Disconnected;
            var result = await session.StartAsync();
            State = $"{result.Status}";
            if (result.Status != MiracastReceiverSessionStartStatus.Success)
            {
                if (result.ExtendedError != null) State += $" {result.ExtendedError.Message}";
                return;
            }
            this.session = session;
        }
        finally
        {
            if (this.session != session) session.Dispose();
        }
    }

    /// <summary>
    /// Runs while holding the event deferral. When OpenExternal returns null the transmitter is
    /// refused and nothing is stored.
    /// </summary>
    void Connected(MiracastReceiverSession sender, MiracastReceiverConnectionCreatedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            var incoming = args.Connection;
            var frames = new DesktopMirrorStream();
            var connection = new Connection(incoming, frames);
            // Stop removes the entry before closing, so a later Disconnected event for the same
            // connection finds nothing to close.
            frames.Stop = () => { connections.TryRemove(incoming, out _); connection.Close(); };
            // Player stays null until Media has run, so a mute request before then has no effect.
            frames.MuteChanged = muted => { if (connection.Player != null) connection.Player.IsMuted = muted; };
            connection.Cast = node.OpenExternal("Miracast", System.Net.IPAddress.None, "live", null, frames, true);
            if (connection.Cast == null)
            {
                incoming.Disconnect(MiracastReceiverDisconnectReason.ConnectionNotAccepted); return;
            }
            // Set only once OpenExternal has returned the stream to present.
            frames.FirstFrame = () => node.PresentExternal(connection.Cast);
            // Stored last, so Media only finds connections that were accepted.
            connections[incoming] = connection;
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// A media source for a connection not in the dictionary is ignored.
    /// </summary>
    void Media(MiracastReceiverSession sender, MiracastReceiverMediaSourceCreatedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try { if (connections.TryGetValue(args.Connection, out var connection)) connection.Play(args.MediaSource); }
        finally { deferral.Complete(); }
    }

    void Disconnected(MiracastReceiverSession sender, MiracastReceiverDisconnectedEventArgs args)
    {
        // Only connections still registered and holding a cast are handed to the node.
        if (connections.TryRemove(args.Connection, out var connection) && connection.Cast != null)
            node.CloseIncoming(connection.Cast);
    }

    /// <summary>
    /// Cancels and awaits the loop so no new session starts, closes every registered cast, then
    /// disposes the session and the view.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        if (worker != null) await worker.ConfigureAwait(false);
        foreach (var connection in connections)
            if (connection.Value.Cast != null) await node.CloseIncoming(connection.Value.Cast);
        session?.Dispose();
        // The view is disposed on the dispatcher thread it was created on; once the dispatcher has
        // begun shutting down, this step is skipped.
        if (view != null && System.Windows.Application.Current is { } app
            && !app.Dispatcher.HasShutdownStarted) await app.Dispatcher.InvokeAsync(view.Dispose);
        lifetime.Dispose();
    }

    /// <summary>
    /// frameGate serialises Play, Close and the surface work in Frame, so the surface is not
    /// touched under the lock after Close disposes it.
    /// </summary>
    sealed class Connection(
        MiracastReceiverConnection transport,
        DesktopMirrorStream display)
    {
        public Incoming Cast;
        public MediaPlayer Player;
        public MediaSource Source;
        DxFrameSurface target;
        /// <summary>
        /// Set to 1 while a frame is being handled; frames signalled meanwhile are skipped, not
        /// queued.
        /// </summary>
        int copying;
        bool closed;
        readonly object frameGate = new();

        public void Play(MediaSource source)
        {
            lock (frameGate)
            {
                if (closed) return;
                Source = source;
                // Frame server mode makes the player raise VideoFrameAvailable for each frame; it
                // starts muted until MuteChanged says otherwise.
                Player = new MediaPlayer { AutoPlay = false, IsMuted = true, IsVideoFrameServerEnabled = true };
                Player.VideoFrameAvailable += Frame;
                Player.Source = source;
                Player.Play();
            }
        }

        /// <summary>
        /// Because this event handler is async void, every exception is caught and traced so none
        /// escapes to the player.
        /// </summary>
        private async void Frame(MediaPlayer sender, object args)
        {
            // The finally clears the flag on every path, the early returns included.
            if (Interlocked.Exchange(ref copying, 1) != 0) return;
            try
            {
                var w = checked((int)sender.PlaybackSession.NaturalVideoWidth);
                var h = checked((int)sender.PlaybackSession.NaturalVideoHeight);
                // A zero size, as before the video format is known, skips the frame.
                if (w < 1 || h < 1) return;
                Task<SoftwareBitmap> pending;
                lock (frameGate)
                {
                    if (closed) return;
                    // The surface is rebuilt only when the size changes; a switch from 1920x1080
                    // to 1280x720 disposes the old texture and creates a new one.
                    if (target == null || target.Width != w || target.Height != h)
                    {
                        target?.Dispose();
                        target = new DxFrameSurface(w, h);
                    }
                    sender.CopyFrameToVideoSurface(target.Surface);
                    // Only the readback is started under the lock; it is awaited outside the lock.
                    pending = SoftwareBitmap.CreateCopyFromSurfaceAsync(
                        target.Surface, BitmapAlphaMode.Ignore).AsTask();
                }
                var bitmap = await pending.ConfigureAwait(false);
                using (bitmap)
                {
                    // Four bytes per pixel: 1920x1080 gives 8,294,400 bytes. On overflow, checked
                    // throws and the catch logs it.
                    var pixels = new byte[checked(w * h * 4)];
                    bitmap.CopyToBuffer(pixels.AsBuffer());
                    // Publishing under frameGate keeps a frame from reaching
                    // the display once Close has run.
                    lock (frameGate)
                        if (!closed) display.Frame(w, h, pixels);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Miracast frame: {0}", ex.Message);
            }
            finally
            {
                Volatile.Write(ref copying, 0);
            }
        }

        /// <summary>
        /// Later calls return at once, and so do Play and Frame once closed is set. The handler is
        /// detached before the player is disposed, and the transport is disconnected outside the
        /// lock with any error ignored.
        /// </summary>
        public void Close()
        {
            lock (frameGate)
            {
                if (closed) return;
                closed = true;
                if (Player != null)
                {
                    Player.VideoFrameAvailable -= Frame;
                    Player.Dispose();
                }
                Source?.Dispose();
                target?.Dispose();
            }
            try { transport.Disconnect(MiracastReceiverDisconnectReason.DisconnectedByUser); }
            catch (Exception) { }
        }
    }
}

// A Direct3D 11 texture wrapped as a WinRT surface, the copy target for
// MediaPlayer.CopyFrameToVideoSurface.
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.18362")]
internal sealed class DxFrameSurface : IDisposable
{
    /// <summary>
    /// Zero for levels and count requests the default feature levels.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(
        nint adapter, uint driver, nint software, uint flags, nint levels, uint count,
        uint sdk, out nint device, out uint level, out nint context);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgi, out nint inspectable);

    /// <summary>
    /// Fields are laid out to match the native texture description in order.
    /// </summary>
    private struct TextureDescription
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount,
            SampleQuality, Usage, BindFlags, CpuFlags, MiscFlags;
    }

    /// <summary>
    /// As in any COM method call, the first argument is the device itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture(nint device, ref TextureDescription description, nint data, out nint texture);

    /// <summary>
    /// Width and Height are kept for the size check in Connection.Frame.
    /// </summary>
    public DxFrameSurface(int width, int height)
    {
        Width = width;
        Height = height;
        nint device = 0, context = 0, texture = 0, dxgi = 0, inspectable = 0;
        try
        {
            // Hardware first, WARP as the fallback, both with BGRA support.
            const uint bgraFlag = 0x20, sdkVersion = 7;
            const int driverHardware = 1, driverWarp = 5;
            // A negative HRESULT from the hardware attempt triggers the WARP attempt, and a
            // failure of that second attempt is thrown.
            if (D3D11CreateDevice(0, driverHardware, 0, bgraFlag, 0, 0, sdkVersion,
                    out device, out _, out context) < 0)
                Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, driverWarp, 0, bgraFlag, 0, 0,
                    sdkVersion, out device, out _, out context));

            var description = new TextureDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
                SampleCount = 1,
                BindFlags = 0x28, // D3D11_BIND_RENDER_TARGET | D3D11_BIND_SHADER_RESOURCE
            };
            // The first pointer-sized value of the device is its vtable; CreateTexture2D sits at
            // slot 5, so in a 64-bit process the entry is read at byte offset 40.
            var vtable = Marshal.ReadIntPtr(device);
            const int CreateTexture2D = 5;
            Marshal.ThrowExceptionForHR(Marshal.GetDelegateForFunctionPointer<CreateTexture>(
                Marshal.ReadIntPtr(vtable, CreateTexture2D * IntPtr.Size))(device, ref description, 0, out texture));

            // IDXGISurface
            var iid = new Guid("cafcb56c-6ac3-4889-bf47-9e23bbd260ec");
            // QueryInterface adds a reference held in dxgi, which the finally releases with the
            // others.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(texture, in iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgi, out inspectable));
            Surface = MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromAbi(inspectable);
        }
        finally
        {
            // Every native reference taken above is released exactly once.
            foreach (var pointer in new[] { inspectable, dxgi, texture, context, device })
                if (pointer != 0) Marshal.Release(pointer);
        }
    }

    public int Width { get; }
    public int Height { get; }
    public global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface Surface { get; }

    /// <summary>
    /// Only the WinRT surface is disposed here, since the constructor already released the native
    /// pointers.
    /// </summary>
    public void Dispose() => Surface.Dispose();
}
