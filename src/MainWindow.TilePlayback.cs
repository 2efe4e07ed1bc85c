/*
 * Carries decoded video frames and playback commands from each received cast onto its tile in the
 * window, and tears tiles down when a cast ends or the window closes. Decoder threads hand frames
 * to QueueDecodedFrame, which keeps only the newest one per tile and schedules a single dispatcher
 * draw; DrawQueuedFrame paints it and records either the file position sample or live-frame timing
 * on the cast. Seek sequence numbers and playback revisions on the cast mark stale frames and
 * stale seeks, which are then dropped. The native MediaElement path uses ApplyPendingFileSeek and
 * a per-frame join watcher instead of decoded frames. Pooled pixel buffers are returned on every
 * path.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TalriRel.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on decoder threads. At most one decoded frame waits per tile, and at most one
        /// dispatcher draw is scheduled for it, so a slow UI thread skips frames instead of piling
        /// up buffers. The tile lock guards the pending frame and the draw operation against
        /// DrawQueuedFrame and RemoveIncoming.
        /// </summary>
        void QueueDecodedFrame(ReceivedTile tile, WriteableBitmap bitmap, byte[] bytes,
            long? position = null, int seek = 0)
        {
            lock (tile)
            {
                // A file frame decoded for an earlier seek than the cast's current one is dropped
                // here, and its buffer goes back to the pool because nothing else will return it.
                if (tile.Work.IsCancellationRequested || position != null &&
                    seek != Volatile.Read(in tile.Cast.SeekSequence)) {
                    ArrayPool<byte>.Shared.Return(bytes);
                    return;
                }
                var old = tile.PendingDecodedFrame;
                ///新解码绘制便替掉旧帧原有的缓冲。
                tile.PendingDecodedFrame = (bitmap, bytes, position, seek);
                if (old is { } replaced) ArrayPool<byte>.Shared.Return(replaced.Bytes);
                /// 新位置必须显示；不落后的旧帧没有绘制回调时再安排。
                var priority = position != null && tile.PaintedFileSeek != seek
                    ? DispatcherPriority.Render : DispatcherPriority.Background;
                // An already scheduled draw will pick up the replacement frame; it is only
                // promoted from Background to Render, never lowered.
                var draw = tile.PendingFrameDraw;
                if (draw == null)
                    tile.PendingFrameDraw = Dispatcher.BeginInvoke(new Action(() => DrawQueuedFrame(tile)), priority);
                else if (priority == DispatcherPriority.Render &&
                         draw.Priority == DispatcherPriority.Background)
                    draw.Priority = priority;
            }
        }
        /// <summary>
        /// Dispatcher callback scheduled by QueueDecodedFrame. It takes the pending frame under the
        /// tile lock and clears the draw handle first, so a frame queued while this runs schedules
        /// a new draw. The finally block returns the buffer on every exit, including the early
        /// returns.
        /// </summary>
        void DrawQueuedFrame(ReceivedTile tile)
        {
            (WriteableBitmap Bitmap, byte[] Bytes, long? Position, int Seek) frame;
            lock (tile)
            {
                tile.PendingFrameDraw = null;
                if (tile.PendingDecodedFrame is not { } queued) return;
                frame = queued;
                tile.PendingDecodedFrame = null;
            }
            try
            {
                // Frames arriving while the window is closing, hidden or minimized, or for a
                // removed or invisible tile, are discarded; the live timing is reset so unpainted
                // frames are not counted as displayed.
                if (closing || !IsVisible || WindowState == WindowState.Minimized ||
                    !tile.Frame.IsVisible || !tiles.ContainsKey(tile.Cast))
                {
                    ClearLiveObservation(tile.Cast);
                    return;
                }
                // Checked again because a seek may have arrived between queueing and drawing.
                if (frame.Position != null && frame.Seek != Volatile.Read(in tile.Cast.SeekSequence))
                    return;
                // Frames are fixed at 960×540 in 4-byte pixels, so the stride is 960 × 4 = 3840
                // bytes.
                frame.Bitmap.WritePixels(new Int32Rect(0, 0, 960, 540), frame.Bytes, 3840, 0);
                if (frame.Position == null || tile.Cast.Play) FirstPicture(tile);
                if (frame.Position is { } position)
                {
                    ///暂停、最后一帧和切换中的解码不能覆盖已经登记的样本。
                    lock (tile.Cast) {
                        if (frame.Seek != Volatile.Read(in tile.Cast.SeekSequence)) return;
                        Interlocked.Exchange(ref tile.Cast.Position, position);
                        Interlocked.Exchange(ref tile.Cast.SampledAt,
                            TalriRelNode.MonotonicNs());
                        tile.Cast.SampledSpeed = tile.Cast.Speed;
                        Interlocked.Exchange(ref tile.Cast.SampledPlaybackRevision,
                            Interlocked.Read(in tile.Cast.EffectivePlaybackRevision));
                    }
                    lock (tile) tile.PaintedFileSeek = frame.Seek;
                    tile.DecoderAudio?.FollowFile(tile.Cast, position);
                }
                else
                {
                    // Live frames update the display counters: paintedAt is the previous paint
                    // time and inputs − inputsAtPaint is the number of inputs received since that
                    // paint, which SustainedInputGap judges for a visible stall.
                    Interlocked.Increment(ref tile.Cast.LiveFrames);
                    var now = Environment.TickCount64;
                    var paintedAt = Interlocked.Exchange(ref tile.Cast.LastLiveFrameMs, now);
                    var inputs = Interlocked.Read(in tile.Cast.LiveInputs);
                    var inputsAtPaint = Interlocked.Exchange(ref tile.Cast.InputsAtDisplay, inputs);
                    var lastInput = Interlocked.Read(in tile.Cast.LastInputMs);
                    if (TalriRelNode.SustainedInputGap(tile.Cast, paintedAt, lastInput,
                            inputs - inputsAtPaint))
                        Interlocked.Exchange(ref tile.Cast.LastVisibleStallMs, lastInput);
                }
                // Reached only by a frame that was actually painted, so Prepared and the moving
                // state reflect a visible picture.
                tile.Cast.Prepared = true;
                if (frame.Position != null) tile.Cast.SetFileMoving(tile.Cast.Play);
                else tile.Cast.Moving = tile.Cast.Play;
                StatusText.Text = frame.Position != null
                    ? L("正在接收视频", "Receiving video")
                    : L("正在接收屏幕", "Receiving screen");
            }
            finally { ArrayPool<byte>.Shared.Return(frame.Bytes); }
        }
        /// <summary>
        /// Zeroes the last-painted and last-stall times, so live stall tracking starts over from
        /// the next painted frame.
        /// </summary>
        static void ClearLiveObservation(Incoming cast)
        {
            Interlocked.Exchange(ref cast.LastLiveFrameMs, 0);
            Interlocked.Exchange(ref cast.LastVisibleStallMs, 0);
        }
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Minimized windows paint nothing, so every tile's live observation is reset.
            if (WindowState == WindowState.Minimized && tiles != null)
                foreach (var tile in tiles.Values) ClearLiveObservation(tile.Cast);
        }
        /// <summary>
        /// Starts at most one timing read per tile and returns the existing task on later calls;
        /// RemoveIncoming awaits it before disposing the token source.
        /// </summary>
        static Task StartFileTiming(ReceivedTile tile)
        {
            CancellationToken token;
            lock (tile)
            {
                token = tile.Work.Token;
                if (tile.FileTiming is { } current) return current;
                return tile.FileTiming = Task.Run(() => ReadFileTiming(tile.Cast, token));
            }
        }
        /// <summary>
        /// Reads duration and frame rate from the cast's file with the probe tool, giving up after
        /// four seconds or on cancellation. Duration is written only while it is still 0, so an
        /// earlier value wins; the frame rate is overwritten. The listed failures are swallowed and
        /// leave both values unchanged.
        /// </summary>
        static async Task ReadFileTiming(Incoming cast, CancellationToken token)
        {
            if (token.IsCancellationRequested || LiveCodec.Probe is not { } probe ||
                !File.Exists(probe)) return;
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(token);
            bound.CancelAfter(TimeSpan.FromSeconds(4));
            try
            {
                var (_, _, duration, fileFrameRate) = await MediaDetails
                    .ReadDimensions(FileVideo.Input(cast), bound.Token)
                    .ConfigureAwait(false);
                if (duration > 0) Interlocked.CompareExchange(ref cast.Duration, duration, 0);
                if (fileFrameRate > 0) Volatile.Write(ref cast.FileFrameRate, fileFrameRate);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                OperationCanceledException or System.Text.Json.JsonException or
                Win32Exception or InvalidOperationException) { }
        }
        /// <summary>
        /// Replaces the tile's picture element and re-applies the wall placement to it.
        /// </summary>
        void SetPicture(ReceivedTile tile, FrameworkElement element)
        {
            tile.Picture = element;
            tile.Media.Child = element;
            Place(tile);
        }
        /// <summary>
        /// Does nothing until the tile has both a picture and a wall layout.
        /// </summary>
        static void Place(ReceivedTile tile)
        {
            if (tile.Picture is { } element && tile.Layout is { } wall)
                PlaceWallPicture(tile.Media, element, wall);
        }
        /// <summary>
        /// Fits the rotated screen area into the viewport and crops the content to it. Example:
        /// viewport 800×600, screen 1920×1080 rotated 90 gives dw = 1080, dh = 1920, scale =
        /// min(0.741, 0.3125) = 0.3125, and bounds 337.5×600 at (231.25, 0). Nothing is placed
        /// before layout gives the viewport a size.
        /// </summary>
        internal static void PlaceWallPicture(Border viewport, FrameworkElement element, WallTile wall)
        {
            double width = viewport.ActualWidth, height = viewport.ActualHeight;
            if (width <= 0 || height <= 0) return;
            bool swap = wall.Rotation is 90 or 270;
            double dw = swap ? wall.Screen.H : wall.Screen.W;
            double dh = swap ? wall.Screen.W : wall.Screen.H;
            double scale = Math.Min(width / dw, height / dh);
            var bounds = new Rect((width - dw * scale) / 2, (height - dh * scale) / 2, dw * scale, dh * scale);
            if (element is Image image) image.Stretch = Stretch.Fill;
            if (element is MediaElement media) media.Stretch = Stretch.Fill;
            // The element is first stretched to the viewport and then scaled to the content size,
            // offset from the screen's origin, rotated, shifted back into positive space, fitted
            // by scale and centred. The order of these steps matters.
            var matrix = new Matrix(wall.Content.W / width, 0, 0, wall.Content.H / height,
                wall.Content.X - wall.Screen.X, wall.Content.Y - wall.Screen.Y);
            // In WPF, Rotate(-90) maps (x, y) to (y, −x), so y falls in [−W, 0]; the next
            // translate by dh (W when swapped) moves it back into positive space. At 180 both axes
            // are negated and at 270 x is, matching the offsets added.
            matrix.Rotate(-wall.Rotation);
            matrix.Translate(wall.Rotation is 180 or 270 ? dw : 0, wall.Rotation is 90 or 180 ? dh : 0);
            matrix.Scale(scale, scale);
            matrix.Translate(bounds.X, bounds.Y);
            // The clip hides the parts of the content that fall outside the screen's fitted
            // rectangle.
            viewport.Clip = new RectangleGeometry(bounds);
            // The frame player receives the matrix and viewport size rather than a
            // RenderTransform.
            if (element is FileFramePlayer player)
                player.SetWallPlacement(matrix, width, height, wall);
            else element.RenderTransform = new MatrixTransform(matrix);
        }
        /// <summary>
        /// Applies the cast's state after a command of its sender to the tile's player: the frame
        /// player follows play, loop, speed, seek and volume; the system player plays or pauses and
        /// takes the seek at once.
        /// </summary>
        void UpdatePlayback(Incoming cast, string command)
        {
            if (!tiles.TryGetValue(cast, out var tile)) return;
            // Volume is applied to every player kind the tile has; a "volume" command changes
            // nothing else.
            bool muted = tile.Muted || cast.StreamMuted;
            tile.DecoderAudio?.Volume(muted, cast.StreamVolume);
            if (tile.Video is { } video) { video.Volume = cast.StreamVolume; video.IsMuted = muted; }
            tile.FileFrames?.SetVolume(cast.StreamVolume, muted);
            if (command == "volume") return;
            // Recording the revision first lets ApplyPendingFileSeek and the join watcher tell
            // whether the cast has moved on since this update.
            tile.AppliedPlaybackRevision = Interlocked.Read(in cast.EffectivePlaybackRevision);
            if (tile.FileFrames is { } frames)
            {
                frames.SetLoop(cast.Loop);
                frames.SetSpeed(cast.Speed);
                // Seeks are applied only when the sequence changed. While playing with a start
                // point from this revision, the target is extrapolated to now, so a late joiner
                // lands where the sender currently is; otherwise the stored seek position is used,
                // clamped to at least 0.
                if (tile.AppliedSeek != cast.SeekSequence)
                {
                    long position;
                    lock (cast)
                    {
                        tile.AppliedSeek = cast.SeekSequence;
                        position = cast.Play && cast.FileStart is { } start && start.Revision == tile.AppliedPlaybackRevision
                            ? TalriRelNode.FilePositionAt(start.Position, start.At, TalriRelNode.MonotonicNs(), cast.Duration, cast.Loop)
                            : cast.SeekPosition;
                    }
                    frames.Seek(Math.Max(0, position));
                }
                frames.SetPlaying(cast.Play && !cast.Completed);
            }
            else if (tile.Video is { } player)
            {
                if (cast.Play) player.Play(); else player.Pause();
                ApplyPendingFileSeek(tile, player);
            }
        }
        /// <summary>
        /// Publishes the native player's position as the cast's sample, except while a hidden join
        /// is still positioning the video. The first-picture callback fires once, when the video is
        /// playing, sized and not buffering.
        /// </summary>
        static void SampleNativeFile(ReceivedTile tile, MediaElement video)
        {
            if (tile.JoiningFileRender != null) return;
            var position = (long)video.Position.TotalMilliseconds;
            var stampedAt = TalriRelNode.MonotonicNs();
            tile.Cast.SampleNativeFilePosition(position, stampedAt, (float)video.SpeedRatio,
                tile.AppliedPlaybackRevision, video.IsBuffering);
            if (tile.NativeFirstPicture != null && tile.Cast.Play && tile.Cast.Moving &&
                video.NaturalVideoWidth > 0 && !video.IsBuffering)
            {
                tile.NativeFirstPicture();
                tile.NativeFirstPicture = null;
            }
        }
        /// <summary>
        /// Seeks the native player when the cast has a seek this tile has not applied and the tile
        /// is on the cast's current revision. A join into a playing, still hidden tile at a
        /// position inside the file is handed to WatchJoiningFile instead of being seeked at once.
        /// </summary>
        static void ApplyPendingFileSeek(ReceivedTile tile, MediaElement video)
        {
            Incoming cast = tile.Cast; int seek; bool joinHidden; long position;
            lock (cast)
            {
                seek = cast.SeekSequence;
                if (seek == tile.AppliedSeek ||
                    tile.AppliedPlaybackRevision != cast.EffectivePlaybackRevision)
                    return;
                position = cast.SeekPosition;
                bool joining = cast.Play && seek == cast.JoinSeekSequence;
                if (cast.Play && cast.FileStart is { Revision: var revision } start &&
                    revision == tile.AppliedPlaybackRevision)
                    position = TalriRelNode.FilePositionAt(start.Position, start.At,
                        TalriRelNode.MonotonicNs(), cast.Duration, cast.Loop);
                joinHidden = joining && position > 0 && (cast.Loop || position < cast.Duration) &&
                    tile.Media.Opacity == 0;
            }
            // Any earlier watcher is stopped before the new seek is recorded, so only one
            // per-frame handler exists per tile.
            StopWatchingJoiningFile(tile);
            tile.AppliedSeek = seek;
            if (joinHidden)
                WatchJoiningFile(tile, video, seek, position);
            else
                video.Position = TimeSpan.FromMilliseconds(position);
        }
        /// <summary>
        /// Per-frame handler for a hidden join. It waits until the video actually advances, then
        /// seeks to the target extrapolated to that moment, and reveals the tile once playback
        /// passes the target, wraps around a loop, or ends. It removes itself when the video, seek
        /// or revision changes or the tile's work is cancelled.
        /// </summary>
        static void WatchJoiningFile(ReceivedTile tile, MediaElement video, int seek, long position)
        {
            long revision = tile.AppliedPlaybackRevision;
            long requestedAt = TalriRelNode.MonotonicNs();
            long firstPosition = (long)video.Position.TotalMilliseconds;
            bool seeking = false;
            tile.JoiningFileRender = (_, _) =>
            {
                var cast = tile.Cast;
                if (!ReferenceEquals(tile.Video, video) || tile.Work.IsCancellationRequested ||
                    Volatile.Read(in cast.SeekSequence) != seek ||
                    Interlocked.Read(in cast.EffectivePlaybackRevision) != revision)
                {
                    StopWatchingJoiningFile(tile);
                    return;
                }
                var currentPosition = (long)video.Position.TotalMilliseconds;
                if (!seeking && !cast.Completed)
                {
                    // Seeking before the player is running would be lost, so the first phase waits
                    // for a change from the starting position.
                    if (video.IsBuffering || currentPosition == firstPosition) return;
                    lock (cast)
                    {
                        if (cast.SeekSequence != seek || cast.EffectivePlaybackRevision != revision)
                            return;
                        if (cast.FileStart is { Revision: var startRevision } start && startRevision == revision)
                            position = TalriRelNode.FilePositionAt(start.Position, start.At,
                                TalriRelNode.MonotonicNs(), cast.Duration, cast.Loop);
                    }
                    video.Position = TimeSpan.FromMilliseconds(position);
                    requestedAt = TalriRelNode.MonotonicNs();
                    seeking = true;
                    // A target past the end of a non-looping file skips the wait; finished below
                    // then reveals at once.
                    if (cast.Loop || position < cast.Duration) return;
                }
                // Example: duration 10000 ms, target 9500; a looping video now at 200 counts as
                // wrapped once at least 500 ms have passed since the seek.
                bool wrapped = cast.Loop && currentPosition > 0 && currentPosition < position &&
                    (TalriRelNode.MonotonicNs() - requestedAt) / 1_000_000 >=
                        cast.Duration - position;
                bool finished = !cast.Loop && cast.Duration > 0 && position >= cast.Duration;
                if (!cast.Completed && !finished && (video.IsBuffering ||
                        currentPosition <= position && !wrapped))
                    return;
                // Unhooked before revealing, so the sample below is not skipped by the join check.
                StopWatchingJoiningFile(tile);
                tile.Media.Opacity = 1;
                SampleNativeFile(tile, video);
            };
            CompositionTarget.Rendering += tile.JoiningFileRender;
        }
        static void StopWatchingJoiningFile(ReceivedTile tile)
        {
            if (tile.JoiningFileRender == null) return;
            CompositionTarget.Rendering -= tile.JoiningFileRender;
            tile.JoiningFileRender = null;
        }
        /// <summary>
        /// Marks the cast as failed and stopped and reports it in the status bar.
        /// </summary>
        void PlaybackFailed(ReceivedTile tile)
        {
            tile.Cast.Failed = true;
            tile.Cast.Moving = false;
            StatusText.Text = L("此内容暂时无法在这台电脑上播放", "This content could not be played on this PC");
        }
            /// <summary>
            /// Tears down a cast's tile. A web cast first clears its session and sends the end
            /// command with the old session. The tile's work is cancelled before the decoder audio
            /// and frame player are disposed; from then on QueueDecodedFrame returns new buffers
            /// itself, and the pending one is returned here under the same lock.
            /// </summary>
            async Task RemoveIncoming(Incoming cast)
            {
                if (cast == webIncoming)
                {
                    var closingSession = webSession; webSession = "";
                    webIncoming = null; ParkWeb();
                    WebCommand("webCastEnd", closingSession);
                }
                // A cast without a tile (already removed) stops here, after the web cleanup.
                var tile = tiles.Remove(cast, out var existing) ? existing : null;
                if (tile == null) return;
                StopWatchingJoiningFile(tile);
                Volatile.Write(ref tile.Cast.RefreshFileSample, null);
                tile.Cast.NotifyFilePicture();
                tile.HideControls?.Stop();
                tile.Work.Cancel();
                tile.DecoderAudio?.Dispose();
                lock (tile)
                    if (tile.PendingDecodedFrame is { } pending)
                    {
                        tile.PendingDecodedFrame = null;
                        ArrayPool<byte>.Shared.Return(pending.Bytes);
                    }
                tile.FileFrames?.Dispose();
                tile.Video?.Close();
                MediaTiles.RemoveArrival(tile.Frame);
                MediaTiles.Children.Remove(tile.Frame);
                // Removing the last tile leaves receiver mode; otherwise a focus on this cast is
                // cleared.
                if (tiles.Count == 0) ExitReceiver();
                else if (focusedTile == cast) SetTileFocus(null);
                try
                {
                    // The token source is disposed only after the live and timing tasks have
                    // ended, even if they fault.
                    await Task.WhenAll(tile.LiveTask ?? Task.CompletedTask, tile.FileTiming ?? Task.CompletedTask);
                }
                finally { tile.Work.Dispose(); }
            }
        /// <summary>
        /// Closing handler that runs teardown once. The first call cancels the close and sets
        /// closing; a repeat while closing stays cancelled; the final Close, after shutDown is set,
        /// passes through.
        /// </summary>
        async void Shutdown(object? sender, CancelEventArgs e)
        {
            if (shutDown) return;
            e.Cancel = true;
            if (closing) return; closing = true;
            deviceBadge?.Close(); deviceBadge = null;
            CloseLivePanel();
            WebCastView.Children.Clear();
            castWeb?.Dispose(); castWeb = null;
            if (selectedPlayer is { } preview) RetireSelectedVideo(preview.Opening);
            if (selectedFrames is { } frames) RetireSelectedVideo(frames.Opening);
            timer.Stop();
            // Lets dispatcher work queued above Background priority run before teardown starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            try
            {
                try
                {
                    backdrop?.Dispose();
                    await StopPreview();
                    await ReleaseLocalSources();
                    // Keys are copied because RemoveIncoming removes entries from the dictionary;
                    // all tiles are torn down concurrently.
                    await Task.WhenAll(tiles.Keys.ToArray().Select(RemoveIncoming));
                }
                finally
                {
                    // The node's startup is awaited with its exceptions suppressed before the node
                    // is disposed.
                    if (nodeStartup != null)
                        await nodeStartup.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext |
                            ConfigureAwaitOptions.SuppressThrowing);
                    if (node != null) await node.DisposeAsync();
                }
            }
            catch (Exception exception)
            { Trace.TraceWarning("TalriRel shutdown: {0}", exception); }
            finally
            {
                // Set before Close so the re-entered handler lets the window close, even after a
                // failed teardown.
                shutDown = true;
                Close();
            }
        }
    }
}
