/*
 * Runs the sender's playback screen and the receiver's window and tile controls. ReadPlaybackState
 * polls the node's sender displays to set the heading, progress indicator and button states. It
 * rebuilds the per-device issue list only when the set of left or failed devices changes. A local
 * preview decoder draws the file being sent into a 960x540 bitmap on the dispatcher. StartPreview,
 * StopPreview and RestartPreview share previewWork and previewTask, so a new decoder starts only
 * after the old one's fields are cleared. Stop tears down sending and either returns to the page a
 * pending start came from or releases local sources, while the receiver methods save and restore
 * window state as tiles and number presentations come and go.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Channels;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers.Binary;

namespace TalriRel.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Returns early while stopping so the teardown UI set by Stop is not overwritten. Playing
    /// outranks preparing, and replyPending counts as preparing even when no display reports it.
    /// </summary>
    void ReadPlaybackState()
    {
        if (node is null || stopping) return;
        var active = node.SenderDisplays;
        bool playing = active.Any(s => s.State == "Playing");
        bool preparing = replyPending || active.Any(s => s.State == "Preparing");
        PlaybackHeading.Text = T(playing ? (kind == "live" ? "screen_is_being_viewed" : "casting") : preparing ? "preparing" : "paused");
        // The spinner and pendingPlay both mean "starting, nothing playing yet"; Stop reads
        // pendingPlay to decide whether it is cancelling a start and should go back to castReturn.
        StartProgress.Visibility = !playing && preparing ? Visibility.Visible : Visibility.Collapsed;
        pendingPlay = !playing && preparing;
        // Replay and mode stay disabled only while a start is pending with nothing playing.
        ReplayButton.IsEnabled = !preparing || playing;
        ModeButton.IsEnabled = ReplayButton.IsEnabled;
        if (backdrop is not null) backdrop.Playing = playing;
        WifiAdvice.Text = T("wifi_stall_advice");
        WifiAdvice.Visibility = node.ShowWifiAdvice ? Visibility.Visible : Visibility.Collapsed;
        // With several displays or a wall, the preview is resynced at most once per 2000 ms. The
        // passive reference clock wins; otherwise the first playing display with a known position
        // is used.
        if (kind == "video" && (castReturn == "WALL" || active.Length > 1) && System.Environment.TickCount64 - lastPreviewFollow >= 2000)
        {
            lastPreviewFollow = System.Environment.TickCount64;
            long? position = node.PassiveVideoReference?.Now
                ?? active.FirstOrDefault(d => d.State == "Playing" && d.PositionMs >= 0)?.PositionMs;
            // A restart happens only for more than 500 ms of drift. For example, with
            // previewPosition 10000, a display at 10400 is ignored and one at 10600 restarts at
            // 10600. If previewWork is null, no preview is running and nothing restarts.
            if (position is >= 0 && Math.Abs(position.Value - previewPosition) > 500 && previewWork is not null)
            {
                _ = RestartPreview(position.Value);
            }
        }
        // The signature joins Id and State of every left or failed display, so an unchanged set
        // skips the rebuild and the retry buttons are not recreated on each poll.
        var bad = active.Where(s => s.State is "Left" or "Failed").ToArray();
        string signature = string.Join("|", bad.Select(d => d.Id + d.State));
        if (signature == issueSignature) return;
        issueSignature = signature;
        Issues.Children.Clear();
        IssuePanel.Visibility = bad.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var device in bad)
        {
            var row = new DockPanel { Margin = new Thickness(6, 5, 6, 5) };
            // Only failed devices get a retry button, which carries the device id in Tag for
            // Retry. It is docked right before the text is added so the text fills the rest of the
            // row.
            if (device.State == "Failed")
            {
                var retry = new Button { Style = (Style)FindResource("IconAction"), Content = "↻",
                    Tag = device.Id, ToolTip = T("retry") };
                retry.Click += Retry;
                DockPanel.SetDock(retry, Dock.Right);
                row.Children.Add(retry);
            }
            row.Children.Add(new TextBlock { Text = T(device.State == "Left" ? "device_left" : "playback_devices_failed", device.Name),
                Foreground = Brushes.White, FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
            Issues.Children.Add(row);
        }
    }

    /// <summary>
    /// Disables the button while node.RetryDisplay runs and spins the glyph once, over 430 ms, when
    /// animations are enabled. It then refreshes, which redraws the rows only if the failure set
    /// changed.
    /// </summary>
    async void Retry(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string id || node is null) return;
        button.IsEnabled = false;
        var turn = new RotateTransform(); button.RenderTransformOrigin = new Point(.5, .5); button.RenderTransform = turn;
        if (SystemParameters.ClientAreaAnimation)
            turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(430))));
        await node.RetryDisplay(id);
        button.IsEnabled = true;
        ReadPlaybackState();
    }

    async void Replay(object sender, RoutedEventArgs e)
    {
        if (node is null) return;
        // The preview restart to position 0 is not awaited, so it runs alongside the node's replay
        // command.
        _ = RestartPreview(0);
        await node.SetVideoMode("replay");
    }

    void LoopOnce(object sender, RoutedEventArgs e)
    {
        if (node is null) return;
        // The menu is built on each click with one checkable item per mode. A click updates the
        // local mode, the label and the preview's loop flag before telling the node.
        var menu = new ContextMenu();
        foreach (var mode in new[] { "loop", "once" })
        {
            var item = new MenuItem { Header = T(mode), IsCheckable = true, IsChecked = videoMode == mode };
            item.Click += async (_, _) => {
                videoMode = mode;
                ModeButton.Content = T(mode);
                if (previewCast is not null) { previewCast.Loop = mode == "loop"; previewCast.NotifyFileControl(); }
                await node.SetVideoMode(mode);
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget = ModeButton;
        menu.IsOpen = true;
    }

    async void Stop(object sender, RoutedEventArgs e)
    {
        // Runs only while sending and not already stopping. A pending start is cancelled back to
        // castReturn, which must be set whenever pendingPlay is true; otherwise the target is
        // HOME.
        if (node is null || stopping || !sending) return;
        bool cancellingReturn = pendingPlay;
        string target = cancellingReturn ? castReturn! : "HOME";
        startEpoch++;
        sending = false; stopping = true; replyPending = false;
        // A real stop of a file or image cast drops its draft and selected file; cancelling a
        // pending start keeps them for the page it returns to.
        if (!cancellingReturn && kind is "video" or "image")
        {
            dockDrafts.Remove(DockMode); file = null; details = null;
        }
        PlaceDockPreview();
        DockPlay.IsEnabled = false; UpdateDockFace();
        StartProgress.Visibility = Visibility.Visible;
        if (backdrop is not null) backdrop.Playing = false;
        // The fade delay is 260 ms with animations and 0 without, so through WhenAll teardown
        // lasts at least that long while the preview and the node stop in parallel.
        var fadeout = Task.Delay(SystemParameters.ClientAreaAnimation ? 260 : 0);
        await Task.WhenAll(StopPreview(), node.StopSending(), fadeout);
        backdrop?.Dispose(); backdrop = null;
        HomeFlow.Children.Clear();
        PlaybackVisual.Children.Clear();
        // A stop bound for HOME releases local sources and then lands on QUICK, with the wall
        // cleared.
        if (target == "HOME")
        {
            await ReleaseLocalSources();
            target = "QUICK"; wall = null;
        }
        stopping = false;
        // For live casts, capture preparation restarts in the background, reusing
        // localPreparation, when neither the node nor this window holds one.
        if (kind == "live" && node.SharedCapture is null && preparedCapture is null)
        {
            var preparation = localPreparation ??= new CancellationTokenSource();
            preparedCapture = PrepareCapture(preparation.Token);
            ObservePreparation(preparation);
        }
        ShowPage(target);
        // Returning to the wall page numbers its displays again if no numbering is active.
        if (target == "WALL" && numbering is null && wall is not null)
            numbering = node.NumberDisplays(wall.Displays, kind == "video");
    }

    /// <summary>
    /// Clears the node's selections, then detaches every field before awaiting, so new preparation
    /// can begin without touching the old objects. The token is cancelled before the capture and
    /// details tasks are awaited, and their failures are only traced. The token source is disposed
    /// after both finish, since they may still observe it.
    /// </summary>
    async Task ReleaseLocalSources()
    {
        node?.UpdateSelectedVideos(null, Array.Empty<Peer>());
        node?.SelectLive(null, extendMode, Array.Empty<Peer>());
        var oldNumbers = numbering; numbering = null;
        // Leaving playback invalidates the concurrent media and detail reader.
        var oldPreparation = localPreparation; localPreparation = null;
        var oldCapture = preparedCapture; preparedCapture = null;
        var oldDetails = preparedDetails; preparedDetails = null;
        oldPreparation?.Cancel();
        if (oldCapture is not null)
        {
            try { await (await oldCapture).DisposeAsync(); }
            catch (Exception ex) { Trace.TraceInformation(ex.Message); }
        }
        if (oldDetails is not null)
        {
            try { await oldDetails; }
            catch (Exception ex) { Trace.TraceInformation(ex.Message); }
        }
        oldPreparation?.Dispose();
        if (node is not null) await node.CloseNumbers(oldNumbers);
    }

    async Task RestartPreview(long position)
    {
        // Does nothing when no preview is running or sending has ended.
        if (previewWork is null || !sending) return;
        await StopPreview();
        // Another user command can intentionally cancel; never overlap decoders.
        if (sending) StartPreview(position);
    }

    void StartPreview(long position)
    {
        // Needs a file, an available codec and no running preview. The preview is a loopback
        // Incoming for the file that uses the current loop mode.
        if (file is null || !LiveCodec.Available || previewWork is not null) return;
        var cancellation = previewWork = new CancellationTokenSource();
        var cast = previewCast = new Incoming(0, "video", new Uri(file), null, videoMode == "loop", false, IPAddress.Loopback, 0, null);
        previewPosition = position;
        // framePending is a 0/1 gate that keeps at most one frame queued on the dispatcher.
        int framePending = 0;
        var image = new WriteableBitmap(960, 540, 96, 96, PixelFormats.Bgra32, null);
        previewTask = FileVideo.Play(cast, (bytes, at) =>
        {
            // Interlocked.Exchange sets and tests the gate atomically. A frame arriving while one
            // is queued, or after cancellation, is dropped and its pooled buffer returned.
            if (cancellation.IsCancellationRequested ||
                Interlocked.Exchange(ref framePending, 1) != 0)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Frames arriving after cancellation or away from the PLAYING page are
                    // discarded, but the finally block still reopens the gate and returns the
                    // buffer. The write assumes 960x540 BGRA, a stride of 960 * 4 bytes.
                    if (cancellation.IsCancellationRequested || page != "PLAYING") return;
                    image.WritePixels(new Int32Rect(0, 0, 960, 540), bytes, 960 * 4, 0);
                    previewPosition = at;
                    // The bitmap is placed in the dock only on this preview's first frame; later
                    // frames update it in place.
                    if (!ReferenceEquals(previewBitmap, image))
                    {
                        previewBitmap = image;
                        PlaceDockPreview();
                    }
                }
                finally
                {
                    Volatile.Write(ref framePending, 0);
                    System.Buffers.ArrayPool<byte>.Shared.Return(bytes);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }, cancellation.Token, position);
    }

    async Task StopPreview()
    {
        // The fields are cleared before cancelling and awaiting, so a second call during the await
        // finds nothing to stop. The token source is disposed only after the decoder task ends.
        var cancellation = previewWork;
        previewWork = null;
        var decoder = previewTask;
        previewTask = null;
        cancellation?.Cancel();
        previewBitmap = null;
        try { if (decoder is not null) await decoder; }
        catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException or InvalidOperationException)
        {
            // A superseded preview is not an error during an intentional seek,
            // play/pause or close.
        }
        finally { cancellation?.Dispose(); }
    }

    void FirstPicture(ReceivedTile tile)
    {
        // A video that arrived paused and hidden shows at its first picture once it plays; a
        // hidden join reveals itself when it reaches the sender.
        if (tile.Cast.Play && tile.JoiningFileRender == null) tile.Media.Opacity = 1;
        if (tile.ArrivalAnnounced) return;
        tile.ArrivalAnnounced = true;
        if (!closing && !smallWindow && focusedTile is null && NumberPage.Visibility != Visibility.Visible
            && WindowState != WindowState.Minimized && HomeHeader.IsVisible)
            MediaTiles.FirstPicture(tile.Frame);
    }

    /// <summary>
    /// A number shows the presentation and null hides it. The prior page and window state are saved
    /// only when it first appears, so back-to-back numbers do not record Maximized as the state to
    /// return to.
    /// </summary>
    void ShowNumber(int? number)
    {
        if (closing) return;
        bool wasShowing = NumberPage.Visibility == Visibility.Visible;
        if (number is { } value)
        {
            // A number presentation replaces the arrival cache.
            MediaTiles.ClearArrivals();
            if (!wasShowing)
            { previousNumberPage = page; priorNumberState = WindowState; }
            NumberText.Text = value.ToString(CultureInfo.CurrentCulture);
            NumberPage.Visibility = Visibility.Visible;
            WindowState = WindowState.Maximized; Activate();
        }
        else
        {
            NumberPage.Visibility = Visibility.Collapsed;
            // A cast can replace this number presentation. Never undo that newer page.
            if (wasShowing && tiles.Count == 0)
            {
                // A minimized prior state comes back as Normal.
                WindowState = priorNumberState == WindowState.Minimized ? WindowState.Normal : priorNumberState;
                if (page != previousNumberPage && !sending) ShowPage(previousNumberPage);
            }
        }
    }

    void EnterReceiver(Incoming cast)
    {
        // A count of 1 means the first tile. Its prior state is taken from before the number page
        // when that page is showing, since the window was maximized for it. Bounds and minimum
        // size are saved for ExitReceiver.
        if (tiles.Count == 1)
        {
            priorReceiverState = NumberPage.Visibility == Visibility.Visible ? priorNumberState : WindowState;
            normalBounds = RestoreBounds; normalMinimum = new Size(MinWidth, MinHeight);
        }
        bool wallSession = tiles.Values.Any(t => t.Cast.WallSession);
        AddScreenButton.Visibility = wallSession ? Visibility.Collapsed : Visibility.Visible;
        NumberPage.Visibility = Visibility.Collapsed;
        if (tiles.Count > 1)
        {
            SetTileFocus(focusedTile);
        }
        else
        {
            // The first tile switches to RECEIVING only when nothing is being set up locally. A
            // window that was minimized goes to the small view instead.
            ShowPage(kind.Length == 0 ? "RECEIVING" : page);
            SetTileFocus(null);
            if (priorReceiverState == WindowState.Minimized) SmallView(this, new RoutedEventArgs());
            else if (WindowState != priorReceiverState) WindowState = priorReceiverState;
        }
    }

    void ExitReceiver()
    {
        // Bounds are restored only if the window was small, focused on a tile or minimized before.
        // The page becomes PLAYING while sending, QUICK when a kind is chosen, and otherwise HOME.
        bool wasSmall = smallWindow || focusedTile is not null || priorReceiverState == WindowState.Minimized;
        focusedTile = null; MediaTiles.FocusedTile = null;
        smallWindow = false; Topmost = false;
        MinWidth = normalMinimum.Width; MinHeight = normalMinimum.Height;
        if (wasSmall) RestoreReceiverWindow(priorReceiverState, normalBounds);
        if (kind == "pull") node?.CancelScreenRequests();
        ShowPage(sending ? "PLAYING" : kind.Length > 0 ? "QUICK" : "HOME");
        RefreshUi();
    }

    void AttachReceiverControls(ReceivedTile tile)
    {
        // Media and the controls overlay share a grid, with the controls hidden at the bottom
        // right. Only live and video tiles get a sound button. Expand leaves the small view first,
        // then toggles focus on this tile.
        var layer = new Grid(); layer.Children.Add(tile.Media);
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (tile.Cast.Kind is "live" or "video")
        {
            stack.Children.Add(CreateAnimatedSoundButton(tile));
        }
        var stop = new Button { Style = (Style)FindResource("Caption"), Content = "×",
            ToolTip = T("end_playback"), Margin = new Thickness(4, 0, 0, 0) };
        var expand = new Button { Style = (Style)FindResource("Caption"), Content = "□",
            ToolTip = T("fullscreen") };
        tile.Expand = expand;
        tile.Small = new Button { Style = (Style)FindResource("Caption"), Content = "▣", Margin = new Thickness(4, 0, 0, 0) };
        expand.Click += (_, _) => {
            if (smallWindow) SmallView(this, new RoutedEventArgs());
            SetTileFocus(ReferenceEquals(focusedTile, tile.Cast) ? null : tile.Cast);
        };
        tile.Small.Click += (_, _) => SmallView(this, new RoutedEventArgs());
        stop.Click += async (_, _) => { if (node is not null) await node.CloseIncoming(tile.Cast); };
        stack.Children.Add(expand); stack.Children.Add(tile.Small); stack.Children.Add(stop);
        tile.Controls = new Border
        {
            Child = stack, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 15, 13),
            Visibility = Visibility.Collapsed
        };
        layer.Children.Add(tile.Controls);
        tile.Frame.Child = layer;

        // The controls hide 3 seconds after being revealed; clicks on a button inside the frame do
        // not reveal them.
        tile.HideControls = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        tile.HideControls.Tick += (_, _) => {
            tile.HideControls.Stop(); tile.Controls.Visibility = Visibility.Collapsed;
        };
        tile.Frame.MouseLeftButtonDown += (_, e) => {
            if (e.OriginalSource is DependencyObject source && IsInsideButton(source, tile.Frame)) return;
            RevealTileControls(tile);
        };
    }

    Button CreateAnimatedSoundButton(ReceivedTile tile)
    {
        // The glyph starts in the muted look, with the waves invisible at 0.3 scale and the slash
        // fully drawn. The dash length 15.6 matches the slash length, about sqrt(11² + 11²) ≈
        // 15.56, so animating the dash offset draws or erases it.
        var glyph = new Canvas { Width = 16, Height = 16, IsHitTestVisible = false };
        var speakerScale = new ScaleTransform(1, 1, 8, 8); glyph.RenderTransform = speakerScale;
        var speaker = new Path { Data = Geometry.Parse("M 2,6 H 4.8 L 8.2,3.2 V 12.8 L 4.8,10 H 2 Z"),
            Stroke = Brushes.White, StrokeThickness = 1.4,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round };
        var wave1Scale = new ScaleTransform(.3, .3, 8.2, 8);
        var wave1 = new Path { Data = Geometry.Parse("M 10.3,5.6 A 3.4,3.4 0 0 1 10.3,10.4"),
            Stroke = Brushes.White, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Opacity = 0,
            RenderTransform = wave1Scale };
        var wave2Scale = new ScaleTransform(.3, .3, 8.2, 8);
        var wave2 = new Path { Data = Geometry.Parse("M 12.4,3.8 A 5.6,5.6 0 0 1 12.4,12.2"),
            Stroke = Brushes.White, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Opacity = 0,
            RenderTransform = wave2Scale };
        var slash = new Line { X1 = 2.5, Y1 = 2.5, X2 = 13.5, Y2 = 13.5,
            Stroke = Brushes.White, StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { 15.6, 15.6 },
            StrokeDashOffset = 0, Opacity = 1 };
        glyph.Children.Add(speaker); glyph.Children.Add(wave1);
        glyph.Children.Add(wave2); glyph.Children.Add(slash);
        var button = new Button { Style = (Style)FindResource("Caption"), Content = glyph,
            ToolTip = T("unmute_audio"), Margin = new Thickness(0, 0, 4, 0) };
        AutomationProperties.SetName(button, T("unmute_audio"));
        // The toggle reaches every audio path the tile may have. Effective mute is the local flag
        // OR the sender's StreamMuted, and the hide timer restarts so controls stay 3 seconds
        // after the click.
        button.Click += (_, _) => {
            tile.Muted = !tile.Muted;
            if (ReferenceEquals(tile.Cast, webIncoming))
                WebCommand("webCastSetMuted", webSession, tile.Muted);
            tile.Cast.MirrorStream?.Mute(tile.Muted);
            tile.DecoderAudio?.Volume(tile.Muted || tile.Cast.StreamMuted, tile.Cast.StreamVolume);
            if (tile.Video is not null) tile.Video.IsMuted = tile.Muted || tile.Cast.StreamMuted;
            if (tile.FileFrames is not null) UpdatePlayback(tile.Cast, "volume");
            button.ToolTip = T(tile.Muted ? "unmute_audio" : "mute_audio");
            AutomationProperties.SetName(button, button.ToolTip as string);
            AnimateSoundGlyph(tile.Muted, speakerScale, wave1, wave1Scale, wave2, wave2Scale,
                slash, 15.6);
            tile.HideControls?.Stop(); tile.HideControls?.Start();
        };
        return button;
    }
}
