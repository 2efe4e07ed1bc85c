/*
 * Small forwarding methods that move callbacks onto the window's UI thread, either through
 * Dispatch or Dispatcher.InvokeAsync, before calling the matching handler. It also defines the
 * shared glyph shapes, the mutable state kept for each received cast tile, and the bound view
 * model for one peer row. Only Remove and WaitingNumber return tasks, so their callers can await
 * the UI-thread work.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Windows.Graphics.Capture;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Window = System.Windows.Window;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;

namespace TalriRel.Windows;

public partial class MainWindow : Window
{
    static readonly Geometry PlayShape = CombinedCastGlyph();
    static readonly Geometry StopShape = new RectangleGeometry(new Rect(6, 3, 16, 16), 2.8, 2.8);
    static readonly Uri WebCastOrigin = new("https://cast.example");
    static readonly Geometry MaximizeGlyph = Geometry.Parse("M 2,2 H 12 V 12 H 2 Z");
    /// <summary>
    /// The restore glyph draws two overlapping squares offset by 3 units, whereas the maximize
    /// glyph draws a single square.
    /// </summary>
    static readonly Geometry RestoreGlyph = Geometry.Parse("M 5,5 V 2 H 12 V 9 H 9 M 2,5 H 9 V 12 H 2 Z");
    void AnnounceLive(MeetingLink link, bool enable) => Dispatch(() => CameraFromHost(link, enable));
    void AnswerQuick(Peer viewer, string ticket) => Dispatch(() => OfferScreen(viewer, ticket));
    void RejectQuick() => Dispatch(() => Notice("quick_unavailable"));
    void Show(Incoming cast) => Dispatch(() => ShowIncoming(cast));
    void Prepare(TalriRelNode.ReceivedOpening opening) => Dispatch(() => PrepareSelectedVideo(opening));
    void Retire(TalriRelNode.ReceivedOpening opening) => Dispatch(() => RetireSelectedVideo(opening));
    /// <summary>
    /// RemoveIncoming returns a Task. Unwrap makes the returned task finish when that inner task
    /// finishes, not merely when the dispatcher has started it.
    /// </summary>
    Task Remove(Incoming cast) => Dispatcher.InvokeAsync(() => RemoveIncoming(cast)).Task.Unwrap();
    void Report(Incoming cast, string command) => Dispatch(() => UpdatePlayback(cast, command));
    /// <summary>
    /// The task completes once ShowNumber has run on the UI thread.
    /// </summary>
    Task WaitingNumber(int? number) => Dispatcher.InvokeAsync(() => ShowNumber(number)).Task;
    void StartFailed() => Dispatch(() =>
    {
        // This only acts while a send is in progress and not already stopping, so a late or
        // repeated failure does nothing.
        if (!sending || stopping) return;
        // After bumping startEpoch, it clears both send flags, drops the backdrop, and empties
        // both panels before showing the notice and returning to castReturn.
        startEpoch++;
        sending = replyPending = false;
        backdrop?.Dispose();
        backdrop = null;
        HomeFlow.Children.Clear();
        PlaybackVisual.Children.Clear();
        Notice("start_failed");
        ShowPage(castReturn);
    });
    sealed record CastDraft(string File, MediaDetails Details);
    /// <summary>
    /// Holds the mutable state for one received cast's tile, all touched on the UI thread by the
    /// handlers above. Work gives the tile its own cancellation source.
    /// </summary>
    sealed class ReceivedTile(Incoming cast, Border frame)
    {
        public Incoming Cast { get; } = cast;
        public Border Frame { get; } = frame;
        public MediaElement? Video;
        public FileFramePlayer? FileFrames;
        public FrameworkElement? Picture;
        public Border? Controls;
        public Button? Expand, Small;
        public Border Media { get; } = new() { ClipToBounds = true };
        public CancellationTokenSource Work { get; } = new();
        public WallTile Layout = cast.Wall;
        /// <summary>
        /// New tiles start muted.
        /// </summary>
        public bool Muted = true;
        public ReceiverAudio? DecoderAudio;
        public bool LiveUpdatePending;
        public bool ArrivalAnnounced;
        public Action? NativeFirstPicture;
        public (WriteableBitmap Bitmap, byte[] Bytes, long? Position, int Seek)? PendingDecodedFrame;
        public System.Windows.Threading.DispatcherOperation? PendingFrameDraw;
        /// <summary>
        /// Starts at -1, so it cannot match the 0 that AppliedSeek starts with.
        /// </summary>
        public int PaintedFileSeek = -1;
        public Task? LiveTask;
        public Task? FileTiming;
        public int AppliedSeek;
        public long AppliedPlaybackRevision;
        public EventHandler? JoiningFileRender;
        public System.Windows.Threading.DispatcherTimer? HideControls;
    }
    sealed partial record DisplayRow(Peer Peer, string Availability, bool Checked = false, bool QuickEnabled = true, bool Settings = false)
    {
        public string Name => Peer.Name;
        public Visibility CheckVisibility => Checked ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SettingsVisibility => Settings ? Visibility.Visible : Visibility.Collapsed;
        public Thickness DetailMargin => new(Checked ? 31 : 0, 0, 25, 0);
        public string SelectName => T("selected") + " · " + Name;
        public string SettingsName => T("live_tools") + " · " + Name;
        public string Address => Peer.Address.ToString();
        public string Detail => $"{Peer.Width} × {Peer.Height}";
        /// <summary>
        /// Both sides are floored at 1 to avoid division by zero, then clamped. For example,
        /// 1920×1080 gives 1.778, so IconWidth is min(100, 96) = 96 and IconHeight is min(54,
        /// 56.25) = 54. A width of 0 clamps to 0.045, which gives an icon of 4×54.
        /// </summary>
        double Aspect => Math.Clamp((double)Math.Max(1, Peer.Width) / Math.Max(1, Peer.Height), 0.045, 24);
        public double IconWidth => Math.Max(4, Math.Min(100, 54 * Aspect));
        public double IconHeight => Math.Max(3, Math.Min(54, 100 / Aspect));
        /// <summary>
        /// Requires at least 1920×1080 and an aspect within 0.025 of 16:9. So 2560×1440 qualifies,
        /// but 1920×1200 (1.6) does not.
        /// </summary>
        public Visibility Television => Peer.Width >= 1920 && Peer.Height >= 1080 && Math.Abs(Aspect - 16.0 / 9) < .025 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Checks run in order: not_connected, then wall busy, then casting, then receiving content
        /// (any incoming cast or ScreenRequestState 2). If none apply, the result is empty and the
        /// banner is hidden.
        /// </summary>
        string Activity => Availability == "not_connected" ? Availability : Peer.WallBusy ? "wall_busy" : Peer.Sending ? "casting" :
            Peer.IncomingCount > 0 || Peer.ScreenRequestState == 2 ? "receiving_content" : "";
        public string Banner => Activity.Length == 0 ? "" : TalriRelText.Get(Activity);
        public Visibility BannerVisibility => Activity.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Only an empty or null availability counts as able to receive.
        /// </summary>
        public bool CanReceive => string.IsNullOrEmpty(Availability);
    }
}
