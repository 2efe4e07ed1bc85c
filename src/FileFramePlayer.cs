/*
 * Shows frames from a native file decoder in a WPF image and reports, for each shown frame, its
 * decoder position and the monotonic time it was handed to composition. The constructor opens the
 * file through a caller-supplied byte stream or, failing that, by URI, then a 16 ms dispatcher
 * timer polls the decoder until the first picture is copied into a WriteableBitmap and Prepared
 * fires. While playing, the same Tick runs on every composition Rendering pass, sizing each read
 * to the device pixels the element covers and, after SetWallPlacement, to the part of a wall tile
 * this screen shows. A failure inside Tick sets Failed, disposes the decoder and raises
 * Unavailable; once the handle is zero the public commands do nothing.
 */
namespace TalriRel.Windows;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowsImage = System.Windows.Controls.Image;
using RenderEvent = System.Windows.Media.RenderingEventArgs;

/// <summary>
/// Presents a native file decoder through a WPF picture and preserves
/// the decoder-owned presentation timestamp for wall-frame synchronization.
/// </summary>
sealed class FileFramePlayer : WindowsImage, IDisposable
{
    const string Library = "muplex_file_frames";

    [DllImport(
        Library,
        EntryPoint = "FileFramesOpen",
        CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int FileFramesOpen(
        string url, out nint handle);

    [DllImport(
        Library,
        EntryPoint = "FileFramesOpenStream",
        CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int FileFramesOpenStream(
        string name, [MarshalAs(UnmanagedType.Interface)] IStream source,
        out nint handle);

    [DllImport(Library, EntryPoint = "FileFramesClose")]
    private static extern void FileFramesClose(nint handle);

    [DllImport(Library, EntryPoint = "FileFramesHardware")]
    private static extern int FileFramesHardware(nint handle);

    [DllImport(Library, EntryPoint = "FileFramesNominalRate")]
    private static extern double FileFramesNominalRate(nint handle);

    [DllImport(Library, EntryPoint = "FileFramesState")]
    private static extern int FileFramesState(
        nint handle, out double duration,
        out uint width, out uint height, out int ended);

    [DllImport(Library, EntryPoint = "FileFramesPlay")]
    private static extern int FileFramesPlay(
        nint handle, int playing);

    [DllImport(Library, EntryPoint = "FileFramesLoop")]
    private static extern int FileFramesLoop(
        nint handle, int loop);

    [DllImport(Library, EntryPoint = "FileFramesRate")]
    private static extern int FileFramesRate(
        nint handle, double speed);

    [DllImport(Library, EntryPoint = "FileFramesSeek")]
    private static extern int FileFramesSeek(
        nint handle, double position);

    [DllImport(Library, EntryPoint = "FileFramesVolume")]
    private static extern int FileFramesVolume(
        nint handle, double volume, int muted);

    /// <summary>
    /// The pts written here is rounded to milliseconds in ReadFrame by (pts + 5000) / 10000.
    /// </summary>
    [DllImport(Library, EntryPoint = "FileFramesRead")]
    private static extern int FileFramesRead(
        nint handle, uint width, uint height,
        nint pixels, uint stride, uint length, out long pts);

    [DllImport(Library, EntryPoint = "FileFramesPoster")]
    private static extern int FileFramesPoster(
        nint handle, uint width, uint height,
        nint pixels, uint stride, uint length);

    /// <summary>
    /// The region edges are fractions of the full frame; poster set to 1 asks for the still picture
    /// instead of the next frame.
    /// </summary>
    [DllImport(Library, EntryPoint = "FileFramesRegion")]
    private static extern int FileFramesRegion(
        nint handle, uint width, uint height,
        nint pixels, uint stride, uint length,
        float left, float top, float right, float bottom,
        int poster, out long pts);

    /// <summary>
    /// Polls only until the first picture arrives; after that, Tick is driven by composition
    /// Rendering while playing, or by PrepareDisplay.
    /// </summary>
    readonly DispatcherTimer prepareTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(16)
    };
    /// <summary>
    /// Start time for the four-second limit on delivering the first picture.
    /// </summary>
    readonly long opened = Stopwatch.GetTimestamp();
    /// <summary>
    /// Its token goes to the stream factory and is cancelled on open failure and on Dispose.
    /// </summary>
    CancellationTokenSource? streamLife;
    nint handle;
    bool playing, endReported;
    /// <summary>
    /// Milliseconds of the last frame read; null after a seek until a new frame arrives, which is
    /// how FirstPictureAfterSeek is detected.
    /// </summary>
    long? position;
    /// <summary>
    /// A bitmap of a new size is filled here first, so the shown bitmap stays on screen until a
    /// read into the new one succeeds.
    /// </summary>
    WriteableBitmap? bitmap, nextBitmap;
    /// <summary>
    /// Rendering time of the pass that wrote the current frame; non-null means that frame's
    /// Presented report is still owed.
    /// </summary>
    TimeSpan? submittedTurn;
    bool muted = true;
    double rate = 1, volume = 1;
    /// <summary>
    /// requestedLoop is what the caller asked for; nativeLoop is whether the decoder accepted
    /// looping, which alone lets a backwards position count as a new lap.
    /// </summary>
    bool requestedLoop, nativeLoop, submittedNewLap;
    /// <summary>
    /// requestedRegion is the visible fraction of the wall tile; displayedRegion is the fraction
    /// the current bitmap actually holds.
    /// </summary>
    Rect? requestedRegion, displayedRegion;
    bool regionUnsupported;
    double layoutWidth, layoutHeight;
    /// <summary>
    /// Stays true until the first play or seek; while true, PrepareDisplay may redraw the still at
    /// the current size.
    /// </summary>
    bool opening = true;
    Matrix wallPlacement = Matrix.Identity;

    public bool Ready { get; private set; }
    public bool Failed { get; private set; }
    public long DurationMs { get; private set; }
    public double NominalFrameRate { get; private set; }
    public event Action? Prepared;
    public event Action? Ended, Unavailable, FirstPictureAfterSeek;
    /// <summary>
    /// Arguments are position in milliseconds, monotonic nanoseconds at hand-off, and whether the
    /// frame began a new loop lap.
    /// </summary>
    public event Action<long, long, bool>? Presented;

    /// <summary>
    /// Returns null only for the listed exceptions, a COMException being what ThrowExceptionForHR
    /// raises for most failed opens; other types propagate.
    /// </summary>
    public static FileFramePlayer? TryOpen(
        Uri source, Func<CancellationToken, CachedFileStream>? openStream = null)
    {
        try
        {
            return new FileFramePlayer(source, openStream);
        }
        catch (Exception ex) when (ex is DllNotFoundException or
            EntryPointNotFoundException or BadImageFormatException or
            COMException)
        {
            Trace.TraceInformation("File frame server unavailable: {0}", ex.Message);
            return null;
        }
    }

    FileFramePlayer(Uri source, Func<CancellationToken, CachedFileStream>? openStream)
    {
        // The bitmap is sized to device pixels, not to the layout box, so Fill stretches it over
        // the whole element.
        Stretch = Stretch.Fill;
        if (openStream != null)
        {
            streamLife = new CancellationTokenSource();
            try
            {
                // Only the extension of the source path is carried into the stream name.
                string name = "original" +
                    Path.GetExtension(source.AbsolutePath);
                Marshal.ThrowExceptionForHR(FileFramesOpenStream(
                    name, openStream(streamLife.Token), out handle));
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or
                COMException or ArgumentException or
                NotSupportedException or MarshalDirectiveException)
            {
                // The stream attempt is abandoned and its token cancelled; handle stays zero, so
                // the URI open below runs instead.
                streamLife.Cancel();
                streamLife.Dispose();
                streamLife = null;
                Trace.TraceInformation(
                    "File byte stream unavailable: {0}", ex.Message);
            }
        }
        if (handle == 0)
            Marshal.ThrowExceptionForHR(FileFramesOpen(source.AbsoluteUri, out handle));
        // A library without the hardware query fails the open, but first closes what it opened.
        try { Trace.TraceInformation("File frame decoder uses {0}.",
            FileFramesHardware(handle) != 0 ? "Direct3D" : "WIC"); }
        catch (EntryPointNotFoundException) { Dispose(); throw; }
        prepareTimer.Tick += Tick;
        prepareTimer.Start();
    }

    void Tick(object? sender, EventArgs args)
    {
        if (handle == 0) return;
        try
        {
            // A positive status such as S_FALSE passes the throw below but skips frame reading,
            // because the branch at 182 requires state == 0.
            int state = FileFramesState(
                handle, out double duration, out uint width, out uint height,
                out int ended);
            Marshal.ThrowExceptionForHR(state);
            // Thrown inside the try so the catch below turns a stalled open into Unavailable.
            if (!Ready && Stopwatch.GetElapsedTime(opened) > TimeSpan.FromSeconds(4))
            {
                throw new TimeoutException("The prepared player has not delivered a first picture.");
            }
            if (state == 0 && width > 0 && height > 0 &&
                double.IsFinite(duration) && duration > 0)
            {
                // Duration arrives in seconds; checked conversion makes an absurd value end in
                // OverflowException and the fallback path.
                DurationMs = checked((long)Math.Round(duration * 1000));
                // Before Ready every timer tick tries to read; afterwards frames are read only
                // while playing and visible.
                if (!Ready || playing && IsVisible)
                {
                    // Only Rendering passes carry a RenderingTime; timer ticks and PrepareDisplay
                    // give null.
                    TimeSpan? turn = (args as RenderEvent)?.RenderingTime;
                    // A frame still awaiting its report is not overwritten by a new read.
                    if (!TryReportSubmitted(turn)) return;
                    ReadFrame(width, height, turn);
                }
                else if (opening && Ready && IsVisible &&
                    ActualWidth > 1 && ActualHeight > 1)
                {
                    // Render the first cached still into the same presenter at
                    // the wall size, while canvas and playback commands proceed.
                    ReadFrame(width, height, null, true);
                }
                else
                {
                    // Paused or hidden: a pending report is dropped rather than delivered late.
                    submittedTurn = null;
                }
            }
            // Ended waits until the last written frame has been reported, so listeners see its
            // Presented first.
            if (handle != 0 && ended != 0 && playing && !endReported &&
                submittedTurn == null)
            {
                endReported = true;
                Ended?.Invoke();
            }
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or
            InvalidOperationException or OverflowException or
            OutOfMemoryException or TimeoutException)
        {
            Trace.TraceInformation("File frame presentation fell back: {0}", ex.Message);
            Failed = true;
            Dispose();
            Unavailable?.Invoke();
        }
    }

    /// <summary>
    /// Reports a pending frame only on a later render pass, and only once the bitmap lock succeeds
    /// without waiting, which WriteableBitmap allows after the render thread has taken the earlier
    /// back-buffer update; the time is taken at that moment.
    /// </summary>
    bool TryReportSubmitted(TimeSpan? turn)
    {
        if (submittedTurn is not TimeSpan submitted) return true;
        if (turn is not TimeSpan || turn.Equals(submitted) ||
            bitmap?.TryLock(new Duration(TimeSpan.Zero)) != true)
        {
            return false;
        }
        long time = TalriRelNode.MonotonicNs();
        bitmap.Unlock();
        submittedTurn = null;
        // After a seek position is null, so the pending mark is cleared without a report.
        if (position is long current) Presented?.Invoke(current, time, submittedNewLap);
        return true;
    }

    void ReadFrame(
        uint width, uint height, TimeSpan? turn, bool resizePoster = false)
    {
        // Region in source pixels, snapped outward; null means a full-frame read.
        Rect? region = regionUnsupported ? null : OriginalRegion(width, height);
        if (PresentationSource.FromVisual(this) is HwndSource source &&
            source.RootVisual is Visual visual &&
            source.CompositionTarget is CompositionTarget compositionTarget)
        {
            if (ActualWidth > 1 && ActualHeight > 1)
            {
                // Edge lengths are measured after this element's transforms and its ancestors',
                // including the wall placement, then converted to device pixels.
                GeneralTransform toVisual = TransformToAncestor(visual);
                Point origin = toVisual.Transform(new Point(0, 0));
                Vector horizontal = compositionTarget.TransformToDevice.Transform(
                    toVisual.Transform(new Point(ActualWidth, 0)) - origin);
                Vector vertical = compositionTarget.TransformToDevice.Transform(
                    toVisual.Transform(new Point(0, ActualHeight)) - origin);
                double horizontalPixels = horizontal.Length;
                double verticalPixels = vertical.Length;
                // The element is scaled down to the region size, so dividing gives pixels for the
                // full frame; a 0.5-wide region drawn over 960 device pixels asks for 1920.
                if (displayedRegion is Rect sourceRegion)
                {
                    horizontalPixels /= sourceRegion.Width;
                    verticalPixels /= sourceRegion.Height;
                }
                (width, height) = FileOutputSize(
                    width, height, horizontalPixels, verticalPixels);
            }
            else if (!Ready)
            {
                // Not laid out yet: bound the first picture by the monitor's pixels.
                var (monitorWidth, monitorHeight) = DesktopWindowSize.MonitorPixels(source.Handle);
                (width, height) = FilePosterSize(width, height, monitorWidth, monitorHeight);
            }
        }
        if (region is Rect selected)
        {
            // Full-frame size cut to the region, e.g. 1920 wide times 0.25 gives 480.
            width = Math.Max(1, checked((uint)Math.Round(width * selected.Width)));
            height = Math.Max(1, checked((uint)Math.Round(height * selected.Height)));
        }
        // A difference of one pixel from the current bitmap keeps its size, avoiding a new bitmap
        // on rounding jitter.
        if (region == displayedRegion && bitmap is { } current &&
            Math.Abs(width - current.PixelWidth) <= 1 &&
            Math.Abs(height - current.PixelHeight) <= 1)
        {
            (width, height) = ((uint)current.PixelWidth, (uint)current.PixelHeight);
        }
        bool recreate = bitmap == null ||
            bitmap.PixelWidth != width || bitmap.PixelHeight != height;
        // A still redraw with unchanged size and region has nothing to change.
        if (resizePoster && !recreate && region == displayedRegion) return;
        // A next bitmap left from a skipped attempt at the same size is reused.
        if (recreate && (nextBitmap == null ||
            nextBitmap.PixelWidth != width || nextBitmap.PixelHeight != height))
        {
            nextBitmap = new WriteableBitmap(
                checked((int)width), checked((int)height), 96, 96, PixelFormats.Bgra32, null);
        }
        WriteableBitmap target = recreate ? nextBitmap! : bitmap!;
        // If the render thread still holds the bitmap, this pass is skipped and a later tick
        // retries.
        if (!target.TryLock(new Duration(TimeSpan.Zero))) return;
        long pts = 0;
        try
        {
            uint stride = checked((uint)target.BackBufferStride);
            uint length = checked(stride * height);
            int read;
            if (region is Rect copy)
            {
                try
                {
                    read = FileFramesRegion(handle, width, height,
                        target.BackBuffer, stride, length,
                        (float)copy.Left, (float)copy.Top,
                        (float)copy.Right, (float)copy.Bottom,
                        resizePoster ? 1 : 0, out pts);
                }
                catch (EntryPointNotFoundException)
                {
                    // The library has no region read; this pass draws nothing and later reads use
                    // full frames.
                    regionUnsupported = true;
                    return;
                }
                if (read < 0)
                {
                    Trace.TraceInformation("The file decoder will use full frame output after a region transfer failed (0x{0:X8}).", read);
                    regionUnsupported = true;
                    return;
                }
            }
            else
            {
                read = resizePoster
                    ? FileFramesPoster(handle, width, height,
                        target.BackBuffer, stride, length)
                    : FileFramesRead(handle, width, height,
                        target.BackBuffer, stride, length, out pts);
            }
            // Still reads never throw here; any non-zero status just leaves the picture as it was.
            if (resizePoster && read != 0) return;
            Marshal.ThrowExceptionForHR(read);
            // Status S_FALSE or a negative timestamp means no new frame; returning before the swap
            // keeps the current picture and position.
            if (read != 0 || pts < 0) return;
            target.AddDirtyRect(new Int32Rect(
                0, 0, target.PixelWidth, target.PixelHeight));
        }
        finally { target.Unlock(); }
        // Only a successful read makes the target the shown bitmap.
        bitmap = target;
        nextBitmap = null;
        if (!ReferenceEquals(Source, target)) Source = target;
        // The transform changes together with the picture holding the new region, so the two
        // always match on screen.
        if (displayedRegion != region)
        {
            displayedRegion = region;
            ApplyWallPlacement();
        }
        if (resizePoster) return;
        bool firstAfterSeek = position == null;
        // Rounds to the nearest millisecond: pts 12,345,678 gives 1235.
        long newPosition = (pts + 5000) / 10000;
        // With native looping, a position earlier than the previous one marks the first frame of a
        // new lap.
        submittedNewLap = nativeLoop && position is long prior && newPosition < prior;
        position = newPosition;
        if (playing && IsVisible)
        {
            submittedTurn = turn;
            if (firstAfterSeek) FirstPictureAfterSeek?.Invoke();
        }
        // First picture: the nominal rate is read once, polling stops and Prepared fires.
        if (!Ready)
        {
            try { NominalFrameRate = FileFramesNominalRate(handle); }
            catch (EntryPointNotFoundException) { NominalFrameRate = 0; }
            Ready = true;
            prepareTimer.Stop();
            Prepared?.Invoke();
        }
    }

    /// <summary>
    /// Scales so both sides reach at least the target pixels but never enlarge; 3840x2160 into
    /// 1280x1080 takes max(0.333, 0.5) = 0.5 and gives 1920x1080. Invalid pixel counts keep the
    /// source size.
    /// </summary>
    internal static (uint Width, uint Height) FileOutputSize(
        uint width, uint height, double horizontalPixels, double verticalPixels)
    {
        if (horizontalPixels <= 0 || verticalPixels <= 0 ||
            !double.IsFinite(horizontalPixels) || !double.IsFinite(verticalPixels))
        {
            return (width, height);
        }
        double scale = Math.Min(1,
            Math.Max(horizontalPixels / width, verticalPixels / height));
        return checked((
            (uint)Math.Ceiling(width * scale),
            (uint)Math.Ceiling(height * scale)));
    }

    /// <summary>
    /// Fits inside the monitor without enlarging: 3840x2160 on 1920x1200 takes min(0.5, 0.556) =
    /// 0.5 and gives 1920x1080.
    /// </summary>
    internal static (uint Width, uint Height) FilePosterSize(
        uint width, uint height, int monitorWidth, int monitorHeight)
    {
        if (monitorWidth <= 0 || monitorHeight <= 0)
            return (width, height);
        double scale = Math.Min(1, Math.Min(
            (double)monitorWidth / width, (double)monitorHeight / height));
        return (
            (uint)Math.Ceiling(width * scale),
            (uint)Math.Ceiling(height * scale));
    }

    /// <summary>
    /// Stores the visible part of the tile as fractions of the cell: a cell at X 0, W 2000, on a
    /// screen from 1000 to 2920 gives left 0.5, width 0.5; no overlap gives a full-frame request.
    /// </summary>
    internal void SetWallPlacement(
        Matrix placement, double width, double height, WallTile wall)
    {
        // Only the part of the tile that this screen may show is requested
        // from the decoder.
        WallRect cell = wall.Content;
        var visible = new Rect(cell.X, cell.Y, cell.W, cell.H);
        visible.Intersect(new Rect(
            wall.Screen.X, wall.Screen.Y, wall.Screen.W, wall.Screen.H));
        requestedRegion = visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0
            ? null
            : new Rect(
                (visible.Left - cell.X) / cell.W,
                (visible.Top - cell.Y) / cell.H,
                visible.Width / cell.W,
                visible.Height / cell.H);
        (wallPlacement, layoutWidth, layoutHeight) = (placement, width, height);
        ApplyWallPlacement();
    }

    /// <summary>
    /// Snaps the requested fractions outward to whole source pixels, e.g. 0.3333 of 1920 floors to
    /// column 639; a region covering the whole frame or nothing returns null.
    /// </summary>
    Rect? OriginalRegion(uint width, uint height)
    {
        if (requestedRegion is not { } selected) return null;
        double left = Math.Clamp(Math.Floor(selected.Left * width), 0, width);
        double right = Math.Clamp(Math.Ceiling(selected.Right * width), 0, width);
        double top = Math.Clamp(Math.Floor(selected.Top * height), 0, height);
        double bottom = Math.Clamp(Math.Ceiling(selected.Bottom * height), 0, height);
        if (right <= left || bottom <= top ||
            (left == 0 && top == 0 && right == width && bottom == height))
        {
            return null;
        }
        return new Rect(left / width, top / height,
            (right - left) / width, (bottom - top) / height);
    }

    /// <summary>
    /// Scales the element to the region size and shifts it to the region's place in the layout box,
    /// so the partial bitmap sits where it would in the full frame, then applies the wall
    /// placement.
    /// </summary>
    void ApplyWallPlacement()
    {
        Matrix placement = Matrix.Identity;
        if (displayedRegion is Rect visible)
        {
            placement.Scale(visible.Width, visible.Height);
            placement.Translate(
                visible.Left * layoutWidth, visible.Top * layoutHeight);
        }
        placement.Append(wallPlacement);
        RenderTransform = new MatrixTransform(placement);
    }

    /// <summary>
    /// The colour along the bottom of the picture shown last, so the host behind a picture that
    /// does not fill it continues its edge; null before the first picture.
    /// </summary>
    internal Brush? LastBottomEdgeBrush
    {
        get
        {
            // Averages each channel over the bottom row; Bgra32 stores blue, green, red, alpha,
            // and alpha is ignored.
            if (bitmap is not { PixelWidth: > 0, PixelHeight: > 0 } shown) return null;
            var row = new byte[shown.PixelWidth * 4];
            shown.CopyPixels(new Int32Rect(0, shown.PixelHeight - 1, shown.PixelWidth, 1), row, row.Length, 0);
            long blue = 0, green = 0, red = 0;
            for (int i = 0; i < row.Length; i += 4) { blue += row[i]; green += row[i + 1]; red += row[i + 2]; }
            var brush = new SolidColorBrush(Color.FromRgb((byte)(red / shown.PixelWidth),
                (byte)(green / shown.PixelWidth), (byte)(blue / shown.PixelWidth)));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// The prepare timer stops at Ready, so this call is what reaches Tick's still-redraw branch
    /// before playback starts.
    /// </summary>
    internal void PrepareDisplay()
    {
        if (!opening || !Ready || handle == 0 || position == null) return;
        Tick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reports the current frame with the present time instead of waiting for a new frame.
    /// </summary>
    void PublishCurrent()
    {
        if (position is long current)
            Presented?.Invoke(current, TalriRelNode.MonotonicNs(), false);
    }

    /// <summary>
    /// Turning looping on never throws on a failed status and just leaves nativeLoop false; turning
    /// it off calls the decoder only if looping was native, and throws on failure after
    /// requestedLoop has already changed.
    /// </summary>
    public void SetLoop(bool value)
    {
        if (handle == 0 || requestedLoop == value) return;
        requestedLoop = value;
        if (!value && !nativeLoop) return;
        try
        {
            int result = FileFramesLoop(handle, value ? 1 : 0);
            if (!value) Marshal.ThrowExceptionForHR(result);
            nativeLoop = value && result >= 0;
        }
        catch (EntryPointNotFoundException)
        {
            // An older native library has no loop entry point.
            nativeLoop = false;
        }
    }

    public void SetPlaying(bool value)
    {
        if (handle == 0 || playing == value) return;
        // The native call comes first, so a failure leaves playing and the Rendering subscription
        // unchanged.
        Marshal.ThrowExceptionForHR(FileFramesPlay(handle, value ? 1 : 0));
        playing = value;
        if (value)
        {
            opening = false;
            // Rendering is a static event; the handler is removed on pause and in Dispose.
            CompositionTarget.Rendering += Tick;
            if (IsVisible) PublishCurrent();
        }
        else
        {
            CompositionTarget.Rendering -= Tick;
            submittedTurn = null;
        }
    }

    public void Seek(long milliseconds)
    {
        if (handle == 0) return;
        // Milliseconds are converted to the seconds the decoder takes.
        Marshal.ThrowExceptionForHR(FileFramesSeek(handle, milliseconds / 1000.0));
        position = null;
        opening = false;
        submittedTurn = null;
        // A half-prepared bitmap is dropped; the next read decides the size afresh.
        nextBitmap = null;
        endReported = false;
        // Play is sent again after a seek made while playing.
        if (playing) Marshal.ThrowExceptionForHR(FileFramesPlay(handle, 1));
    }

    public void SetSpeed(double value)
    {
        // Values are cached only after the decoder accepts them, so a failed call is retried on
        // the next identical request.
        if (handle == 0 || rate == value) return;
        Marshal.ThrowExceptionForHR(FileFramesRate(handle, value));
        rate = value;
    }

    public void SetVolume(double value, bool mute)
    {
        if (handle == 0 || (volume == value && muted == mute)) return;
        Marshal.ThrowExceptionForHR(
            FileFramesVolume(handle, value, mute ? 1 : 0));
        volume = value;
        muted = mute;
    }

    /// <summary>
    /// Calling it again is harmless: the timers are detached and the method returns once handle is
    /// zero.
    /// </summary>
    public void Dispose()
    {
        prepareTimer.Stop();
        prepareTimer.Tick -= Tick;
        CompositionTarget.Rendering -= Tick;
        streamLife?.Cancel();
        if (handle == 0) return;
        submittedTurn = null;
        Source = null;
        nextBitmap = null;
        bitmap = null;
        // The stream token is cancelled before the decoder closes and disposed only after.
        FileFramesClose(handle);
        handle = 0;
        streamLife?.Dispose();
        streamLife = null;
    }
}
