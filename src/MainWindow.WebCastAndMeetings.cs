/*
 * Handles choosing a local photo or video to cast, running an embedded web-cast receiver page in a
 * WebView2 control, running a local live-tools meeting page, and starting a cast to chosen peers.
 * The receiver flow runs ConnectWeb, whose page messages go to OnWebMessage; that shows the
 * approval card, answers through WebCommand, and turns an allowed request into an incoming stream
 * on node. The meeting flow runs StartMeeting, whose page messages and readiness drive
 * SendMeetingControl, while CloseLivePanel tears it down and tells the display. State is shared
 * through fields such as castWeb, webPending, webSession, activeMeeting, toolsWeb and startEpoch,
 * so the asynchronous starts re-check them after awaiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace TalriRel.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a file picker whose first filter combines the image pattern from MediaDetails with a
    /// fixed list of video extensions; the last pair, "*.*|*.*", uses the pattern as its own label.
    /// A confirmed choice goes to the "image" channel when MediaDetails.IsImagePath accepts the
    /// path and to "video" otherwise, so an unrecognised file picked through the all-files filter
    /// is treated as video.
    /// </summary>
    private void SelectMedia()
    {
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Title = L("选择媒体", "Choose media"),
            Filter = L("图片和视频", "Photos and videos") +
                "|" + MediaDetails.ImagePickerPattern +
                ";*.mp4;*.m4v;*.mov;*.avi;*.mkv;*.webm;*.wmv;*.mpeg;*.mpg;*.flv;*.ts;*.m2ts" +
                "|*.*|*.*",
        };
        if (dialog.ShowDialog(this) == true) SelectDockChannel(MediaDetails.IsImagePath(dialog.FileName) ? "image" : "video", dialog.FileName);
    }
    /// <summary>
    /// Per-user folder under local application data; its "browser" subfolder is the WebView2 user
    /// data folder shared by the receiver view and the live-tools view.
    /// </summary>
    private static string WebDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Muplex", "WebCast");

    private static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> WebEnvironment()
    {
        // The parent must exist before WebView2 creates its user data folder inside it;
        // CreateDirectory does nothing when the folder is already there. Passing null as the
        // browser folder lets WebView2 use the installed runtime.
        Directory.CreateDirectory(WebDirectory);
        return await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
            null, Path.Combine(WebDirectory, "browser"));
    }

    /// <summary>
    /// Makes the web-cast button visible and refreshes the shown code, then starts a receiver
    /// connection only when none exists and a node is running; the connect task is not awaited.
    /// </summary>
    private void RestoreWebCast()
    {
        WebCastButton.Visibility = Visibility.Visible;
        UpdateWebCode();
        if (castWeb == null && node != null) _ = ConnectWeb();
    }

    /// <summary>
    /// Shows a dash until the receiver page has registered a code.
    /// </summary>
    private void UpdateWebCode() =>
        WebDeviceCode.Text = "Device ID: " + (webCode.Length > 0 ? webCode : "—");

    /// <summary>
    /// Pushes the wall-receiving state to the receiver page only when it differs from the last
    /// state sent. webWallBusy changes only when a script is actually sent, so a change that
    /// arrives before the view has a core is retried on the next call; the page function is checked
    /// for existence before it is called.
    /// </summary>
    private void SendWebAvailability()
    {
        bool busy = node?.ReceivingWall ?? false;
        if (webWallBusy != busy && castWeb?.CoreWebView2 is { } core)
        {
            webWallBusy = busy;
            core.ExecuteScriptAsync("window.webCastSetBusy && window.webCastSetBusy(" + (busy ? "true" : "false") + ")");
        }
    }

    /// <summary>
    /// Rebuilds a small menu under the button on every click, after restoring the receiver; the
    /// copy entry is disabled while no code is registered.
    /// </summary>
    private void OpenWebCast(object sender, RoutedEventArgs e)
    {
        RestoreWebCast();
        ContextMenu menu = new() { PlacementTarget = WebCastButton };
        menu.Items.Add(new MenuItem { Header = "cast.example", IsEnabled = false });
        MenuItem copy = new() { Header = "Device ID: " + (webCode.Length == 0 ? "—" : webCode),
            IsEnabled = webCode.Length > 0 };
        copy.Click += (_, _) =>
        {
            // Failures surfacing as ExternalException, the base of the COM errors a busy clipboard
            // raises, are swallowed so the click never throws.
            try { Clipboard.SetText(webCode); } catch (ExternalException) { }
        };
        menu.Items.Add(copy);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Locks down a WebView2 core used by both pages: no developer tools, no default context menu,
    /// new-window requests are marked handled without supplying a window so popups never open, and
    /// every download is cancelled.
    /// </summary>
    private static void RestrictBrowser(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
    }

    /// <summary>
    /// Calls a page function by name with optional chaining, so a page that hasn't defined it
    /// ignores the call. The id and optional flag are JSON-serialised, so quotes in the id cannot
    /// break the script: WebCommand("webCastDecision", "a\"b", true) runs
    /// window.webCastDecision?.("a\"b",true). The function name is inserted as given, so callers
    /// pass fixed names. Nothing runs without a core or with an empty id, and the script result is
    /// not awaited.
    /// </summary>
    private void WebCommand(string function, string id, bool? argument = null)
    {
        if (castWeb?.CoreWebView2 is { } core && id.Length > 0)
        {
            string value = argument == null
                ? "" : "," + JsonSerializer.Serialize(argument.Value);
            _ = core.ExecuteScriptAsync(
                $"window.{function}?.({JsonSerializer.Serialize(id)}{value})");
        }
    }

    /// <summary>
    /// With no pending request webPending is empty and WebCommand sends nothing.
    /// </summary>
    private void DeclineWebRequest() => WebCommand("webCastDecision", webPending, false);

    private void ClickWebDecision(object sender, RoutedEventArgs args)
    {
        // Disabling the action row blocks a second answer until the page sends retryDecision or a
        // new approval is shown.
        if (webPending.Length == 0 || !WebActions.IsEnabled) return;
        WebActions.IsEnabled = false;
        // Accept sends true; any other sender sends false.
        WebCommand("webCastDecision", webPending, sender == WebAccept);
    }

    /// <summary>
    /// Sizes the approval card from its host: width is the smallest of 310, 89% of the host width
    /// and 47% of its height, never below 1, and height is 1.28 times width. For a 600-wide,
    /// 800-high host: min(310, 534, 376) = 310, height 396.8. The top margin puts the card's bottom
    /// edge at two thirds of the height plus the bottom padding, half the action row and one unit,
    /// but never past the host's bottom or above its top.
    /// </summary>
    private void SizeWebApproval(object? sender, SizeChangedEventArgs? e)
    {
        // Returns while the card isn't built yet or the host has no layout size, since the sizes
        // below would then be zero or undefined.
        if (WebApprovalCard == null || WebCastHost.ActualHeight < 1 || WebCastHost.ActualWidth < 1) return;
        double height = WebCastHost.ActualHeight;
        double width = Math.Max(1, Math.Min(310,
            Math.Min(WebCastHost.ActualWidth * 0.89, height * 0.47)));
        WebApprovalCard.Width = width;
        WebApprovalCard.Height = width * 1.28;
        WebApprovalCard.Margin = new Thickness(0, Math.Max(0, Math.Min(
            height - WebApprovalCard.Height,
            height * 2 / 3 - WebApprovalCard.Height + WebApprovalCard.Padding.Bottom +
                WebActions.Height / 2 + 1)), 0, 0);
    }

    /// <summary>
    /// Fills and shows the approval card for the pending request. Page-supplied texts are used only
    /// when they are 1 to 200 characters long; anything else falls back to the built-in wording.
    /// </summary>
    private void ShowWebApproval(JsonNode packet)
    {
        string Word(string key, string fallback)
        {
            string? value = packet[key]?.GetValue<string>();
            return value is { Length: > 0 and <= 200 } ? value : fallback;
        }
        string pin = (string?)packet["pin"] ?? "";
        // The code must be exactly three ASCII digits: "042" is shown, while "42" or "4a2"
        // declines the request at once without showing anything.
        if (pin.Length != 3 || !pin.All(char.IsAsciiDigit))
        {
            DeclineWebRequest();
            return;
        }
        WebApprovalTitle.Text = Word("prompt", L("允许投到此屏？", "Allow screen sharing?"));
        WebSenderName.Text = Word("name", "Muplex");
        var blue = new SolidColorBrush(Color.FromRgb(33, 79, 168));

        WebPinHint.Text = Word("hint", L("也可在电脑上输入本次验证码", "Or enter this code on the computer."));
        WebAccept.Content = Word("accept", L("接受", "Accept"));
        WebDecline.Content = Word("decline", L("拒绝", "Decline"));
        WebPinCells.Children.Clear();
        // Each digit gets its own rounded cell, rebuilt from scratch on every call.
        foreach (char digit in pin)
        {
            WebPinCells.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(232, 240, 255)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(9, 1, 9, 2),
                Child = new TextBlock
                { Text=digit.ToString(), FontWeight=FontWeights.SemiBold, FontSize=26,
                  Foreground=blue }
            });
        }
        // Buttons are re-enabled here because ClickWebDecision disables them after an answer.
        WebActions.IsEnabled = true;
        WebCastHost.Visibility = Visibility.Visible;
        SizeWebApproval(null, null);
        // The 180 ms fade-in runs only when the system enables client-area animation.
        if (SystemParameters.ClientAreaAnimation)
            WebCastHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(180)));
        // A minimized window is restored, and focus goes to Decline, so Enter or Space declines
        // rather than accepts.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        WebDecline.Focus();
    }

    /// <summary>
    /// Re-parents the single receiver view: it is first removed from whichever Panel or Border
    /// holds it, because a WPF element can have only one parent, then placed in the tile when
    /// given, otherwise in target. With both null the view is left detached.
    /// </summary>
    private void MoveWeb(Grid? target, Border? tile = null)
    {
        var view = castWeb;
        if (view == null) return;
        if (view.Parent is Panel oldPanel) oldPanel.Children.Remove(view);
        else if (view.Parent is Border oldTile) oldTile.Child = null;
        if (tile != null) tile.Child = view;
        else target?.Children.Add(view);
        // Only inside WebCastHost does the view take mouse and keyboard input; when parked or in a
        // tile it can't be clicked or focused.
        bool foreground = ReferenceEquals(target, WebCastHost);
        view.IsHitTestVisible = foreground;
        view.Focusable = foreground;
    }

    /// <summary>
    /// Parks the receiver view in WebCastView, which also turns off its input, and hides the
    /// approval host.
    /// </summary>
    private void ParkWeb()
    {
        MoveWeb(WebCastView);
        WebCastHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Dispatches receiver page messages. "registered" and "disconnected" update the device code;
    /// every other event needs an id of 1 to 80 characters and a running node.
    /// </summary>
    private void OnWebMessage(JsonNode packet)
    {
        string eventName = (string?)packet["event"] ?? "";
        string id = (string?)packet["id"] ?? "";
        if (eventName == "registered")
        {
            string code = (string?)packet["code"] ?? "";
            // A code is accepted when it is three or four ASCII letters or digits, or six ASCII
            // digits: "A7K" and "123456" pass, "12345" does not; a rejected code leaves the
            // previous one in place.
            if (code.Length is 3 or 4 && code.All(char.IsAsciiLetterOrDigit)
                || code.Length == 6 && code.All(char.IsAsciiDigit))
            {
                webCode = code;
                UpdateWebCode();
            }
            return;
        }
        if (eventName == "disconnected")
        {
            webCode = "";
            UpdateWebCode();
            return;
        }
        if (id.Length is 0 or > 80 || node == null) return;
        switch (eventName)
        {
            case "request":
                // A request is declined at once while a wall is being received, another web cast
                // is already incoming or another request awaits approval, so at most one approval
                // or session exists at a time.
                if (node.ReceivingWall || webIncoming != null || webPending != "")
                    WebCommand("webCastDecision", id, false);
                else
                {
                    webPending = id;
                    ShowWebApproval(packet);
                }
                break;
            // The page asks for the answer again, so the buttons come back.
            case "retryDecision" when id == webPending:
                WebActions.IsEnabled = true;
                break;
            // Only the pending request can be allowed: the card is hidden and a loopback "live"
            // incoming stream is opened; if none opens, the page is told to end, otherwise the id
            // becomes webSession and the stream is presented.
            case "allowed" when id == webPending:
                webPending = "";
                ParkWeb();
                webIncoming = node.OpenExternal("WebCast", IPAddress.Loopback, "live");
                if (webIncoming == null) WebCommand("webCastEnd", id);
                else
                {
                    webSession = id;
                    node.PresentExternal(webIncoming);
                }
                break;
            // The first "playing" for the current session marks its tile as showing a picture and
            // the stream as prepared and moving, and bumps the live frame count atomically.
            case "playing" when id == webSession && webIncoming != null &&
                    tiles.TryGetValue(webIncoming, out ReceivedTile? receivedTile):
                FirstPicture(receivedTile);
                webIncoming.Prepared = webIncoming.Moving = true;
                Interlocked.Increment(ref webIncoming.LiveFrames);
                break;
            // Idle ends either stage: a request still awaiting approval is cleared and its card
            // hidden, and a running session closes its incoming stream.
            case "idle":
                if (webPending == id)
                {
                    webPending = "";
                    ParkWeb();
                }
                if (webSession == id && webIncoming != null) node.CloseIncoming(webIncoming);
                break;
        }
    }

    /// <summary>
    /// Creates the receiver view once and loads the receiver page. castWeb is set before the first
    /// await, so a second call during startup returns at the guard; after the await the view is
    /// abandoned when castWeb no longer refers to it.
    /// </summary>
    private async Task ConnectWeb()
    {
        if (node == null || closing || castWeb != null) return;
        Uri origin = WebCastOrigin;
        WebView2CompositionControl view = castWeb = new()
        {
            DefaultBackgroundColor = System.Drawing.Color.Transparent
        };
        MoveWeb(WebCastView);
        try
        {
            await view.EnsureCoreWebView2Async(await WebEnvironment());
            if (!ReferenceEquals(view, castWeb)) return;
            Microsoft.Web.WebView2.Core.CoreWebView2 core = view.CoreWebView2;
            RestrictBrowser(core);
            core.NavigationStarting += (_, requested) =>
            {
                string root = origin.GetLeftPart(UriPartial.Authority);
                if (!requested.Uri.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
                    && !requested.Uri.Equals(root, StringComparison.OrdinalIgnoreCase))
                    requested.Cancel = true;
            };
            core.NavigationCompleted += (_, done) =>
            {
                // A failed load leaves the view in place and only marks the page with an "offline"
                // class; no reconnect is started from here.
                if (!done.IsSuccess) _ = view.CoreWebView2.ExecuteScriptAsync(
                    "document.documentElement.classList.add('offline')");
            };
            // Every permission request from the receiver page is denied, whatever its kind.
            core.PermissionRequested += (_, requested) =>
                requested.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += (_, message) =>
            {
                // Malformed JSON from the page is dropped silently.
                try { OnWebMessage(JsonNode.Parse(message.WebMessageAsJson)!); }
                catch (JsonException) { }
            };
            // The receiver path is resolved against the origin; the tile mode, the escaped node
            // name and the install id travel in the fragment, which the browser does not send to
            // the server.
            core.Navigate(new Uri(origin, "receiver").AbsoluteUri + "#embed=tile&name=" +
                Uri.EscapeDataString(node.Name) + "&instance=" + node.InstallId);
        }
        catch (Exception error)
        {
            // On failure, a view that is still current is removed and disposed, and after 8
            // seconds a new connection is tried unless the window is closing or another view was
            // created meanwhile.
            Trace.WriteLine("WebCast receiver: " + error.Message);
            if (!ReferenceEquals(view, castWeb) || closing) return;
            WebCastView.Children.Remove(view);
            view.Dispose();
            castWeb = null;
            await Task.Delay(TimeSpan.FromSeconds(8));
            if (!closing && castWeb == null) _ = ConnectWeb();
        }
    }

    /// <summary>
    /// A device button either reopens the meeting already linked to that device's address or, with
    /// none, shows a read-only menu with the device name, address and detail.
    /// </summary>
    private void OpenDeviceSettings(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: DisplayRow row } button || node == null) return;
        MeetingLink? existing = node.Meetings(true).FirstOrDefault(link =>
            link.Address.Equals(row.Peer.Address));
        if (existing != null)
        {
            _ = StartMeeting(existing);
            return;
        }
        ContextMenu menu = new() { PlacementTarget = button };
        menu.Items.Add(new MenuItem { Header = row.Name, IsEnabled = false });
        menu.Items.Add(new MenuItem
        {
            Header = row.Address + "  ·  " + row.Detail,
            IsEnabled = false
        });
        menu.IsOpen = true;
    }
    /// <summary>
    /// Handles a host turning this computer's camera on or off, only for a meeting node still
    /// counts as current. Turning off clears any open offer and switches the camera off if this is
    /// the active meeting. Turning on is ignored while another meeting is active or an offer is
    /// already open.
    /// </summary>
    private void CameraFromHost(MeetingLink link, bool enable)
    {
        if (node?.MeetingCurrent(link) != true) return;
        if (!enable)
        {
            offeredCamera = null;
            if (link == activeMeeting) SetMeetingCamera(false);
            return;
        }
        if (activeMeeting != null && link != activeMeeting || offeredCamera != null) return;
        // The token is stored before the modal question because other messages are still handled
        // while it is open; if a disable clears offeredCamera meanwhile, the answer is discarded.
        offeredCamera = link.Token;
        bool permit = MessageBox.Show(this,
            L("允许这位主播查看本机摄像头？", "Allow this host to see your camera?"),
            link.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (offeredCamera != link.Token) return;
        offeredCamera = null;
        // The meeting may have ended during the question, so it is checked again. Yes opens the
        // panel and asks for the camera, which waits until the page has loaded; No tells the host.
        if (!node.MeetingCurrent(link)) return;
        if (permit)
        {
            _ = StartMeeting(link);
            SetMeetingCamera(true);
        }
        else _ = SendCameraDecline(link);
    }

    /// <summary>
    /// Sends the decline with an empty window key; network failures and cancellations are ignored
    /// since nobody awaits this task.
    /// </summary>
    private async Task SendCameraDecline(MeetingLink link)
    {
        try
        {
            if (node != null) await node.MeetingSend(link, "", new JsonObject
                { ["op"] = "cameraDeclined" });
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
    }

    /// <summary>
    /// Records the wanted camera state and applies it at once only when the tools page has finished
    /// loading. Example: StartMeeting then SetMeetingCamera(true) leaves pendingMeetingCamera true
    /// until NavigationCompleted calls this again and the script runs.
    /// </summary>
    private void SetMeetingCamera(bool enable)
    {
        pendingMeetingCamera = enable;
        if (meetingReady && toolsWeb?.CoreWebView2 is {} web)
        {
            pendingMeetingCamera = null;
            _ = web.ExecuteScriptAsync("window.meetingCamera(" +
                (enable ? "true" : "false") + ")");
        }
    }

    /// <summary>Sends the panel's message to the meeting's display, from this panel's window.</summary>
    private async Task SendMeetingControl(MeetingLink link, JsonObject message)
    {
        try
        {
            // meetingWindow is read when the send happens, so it names the panel current at that
            // moment; network errors and cancellations are ignored.
            if (node != null) await node.MeetingSend(link, meetingWindow, message);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
    }

    /// <summary>
    /// Offers the display control of this computer as the page asked for it: the document and the
    /// control it named, and the pairing by which the display confirms it.
    /// </summary>
    private Task AssistedControl(MeetingLink link, string document, string control, bool confirmed, JsonNode? pairing) =>
        SendMeetingControl(link, new JsonObject
        {
            ["op"] = "assistedControl", ["doc"] = document, ["control"] = control,
            ["confirmed"] = confirmed, ["pairing"] = pairing?.DeepClone()
        });

    /// <summary>The live tools page may use the camera; nothing else is granted.</summary>
    private void MeetingPermissionRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e) =>
        e.State = e.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Camera
            && e.Uri.StartsWith(new Uri(LocalTools).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
            ? Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow
            : Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;

    /// <summary>
    /// Opens the live-tools panel for a meeting. Asking again for the active meeting just shows the
    /// panel; otherwise the previous panel is closed, which tells its meeting to close, and a fresh
    /// view and window key are made.
    /// </summary>
    private async Task StartMeeting(MeetingLink link)
    {
        if (link == activeMeeting)
        {
            LiveToolsHost.Visibility = Visibility.Visible;
            return;
        }
        CloseLivePanel();
        activeMeeting = link;
        // The key is a new GUID in "N" form, 32 hex digits without hyphens, and the handlers below
        // capture it.
        string window = meetingWindow = System.Guid.NewGuid().ToString("N");
        WebView2 view = toolsWeb = new WebView2();
        LiveToolsView.Children.Clear();
        LiveToolsView.Children.Add(view);
        LiveToolsHost.Visibility = Visibility.Visible;
        try
        {
            await view.EnsureCoreWebView2Async(await WebEnvironment());
            if (view != toolsWeb) return;
            Microsoft.Web.WebView2.Core.CoreWebView2 core = view.CoreWebView2;
            RestrictBrowser(core);
            // Serves the conversation folder beside the program under a virtual host name, with
            // cross-origin requests denied.
            core.SetVirtualHostNameToFolderMapping("conversation.muplex.invalid",
                Path.Combine(AppContext.BaseDirectory, "conversation"),
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, requested) =>
            {
                // Only the exact tools address may be loaded; every other navigation, even within
                // the same host, is cancelled.
                if (requested.Uri != LocalTools) requested.Cancel = true;
            };
            core.PermissionRequested += MeetingPermissionRequested;
            core.WebMessageReceived += async (_, message) =>
            {
                JsonNode? packet;
                try { packet = JsonNode.Parse(message.WebMessageAsJson); }
                catch (JsonException) { packet = null; }
                // The only message handled is "needsControl". Without permission for this link and
                // window key, or without string doc and control fields, the display is told
                // control was denied.
                if (packet?["event"]?.GetValue<string>() != "needsControl" || node == null) return;
                if (!node.Permits(link, window) ||
                    packet["doc"]?.GetValue<string>() is not {} document ||
                    packet["control"]?.GetValue<string>() is not {} control)
                {
                    _ = SendMeetingControl(link, new JsonObject { ["op"] = "controlDenied" });
                    return;
                }
                // The pairing is deep-cloned because a JsonNode that still has a parent cannot be
                // placed in another object. The panel closes before the unconfirmed
                // assisted-control offer is sent.
                JsonNode? pairing = packet["pairing"]?.DeepClone();
                if (pairing != null) controlPermit = pairing;
                CloseLivePanel();
                await AssistedControl(link, document, control, false, pairing);
            };
            core.NavigationCompleted += (_, done) =>
            {
                // Ignored when the view was replaced or the load failed, so meetingReady stays
                // false.
                if (view != toolsWeb || !done.IsSuccess) return;
                // The page is ready: a camera asked for while it loaded is applied now, and the
                // display learns that this panel answers for the meeting.
                meetingReady = true;
                if (pendingMeetingCamera is { } camera) SetMeetingCamera(camera);
                _ = SendMeetingControl(link, new JsonObject { ["op"] = "ready" });
            };
            core.Navigate(LocalTools);
        }
        catch (Exception error)
        {
            // Errors from a view already replaced are ignored; a current one is closed and the
            // message shown.
            if (view == toolsWeb)
            {
                CloseLivePanel();
                MessageBox.Show(this, error.Message, T("live_tools"));
            }
        }
    }

    /// <summary>
    /// Tears down the live-tools panel and can be called when none is open. The link and window key
    /// are copied before the fields are reset, so the close message reaches the old meeting even if
    /// a new one starts right after.
    /// </summary>
    private void CloseLivePanel()
    {
        LiveToolsHost.MaxHeight = 322;
        MeetingLink? link = activeMeeting;
        string window = meetingWindow;
        activeMeeting = null; controlPermit = null; meetingReady = false; pendingMeetingCamera = null;
        // The close is sent without waiting; the view is then removed and disposed.
        if (link != null && node != null) _ = LeaveMeeting(node, link, window);
        LiveToolsView.Children.Clear();
        toolsWeb?.Dispose();
        toolsWeb = null;
        LiveToolsHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Takes node and key as arguments so later field changes can't redirect the close; every
    /// failure is swallowed.
    /// </summary>
    private static async Task LeaveMeeting(TalriRelNode node, MeetingLink link, string key)
    {
        try
        {
            await node.MeetingSend(link, key, new JsonObject { ["op"] = "close" });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Async void click handlers: false casts the selected devices or the quick page, true casts to
    /// the wall.
    /// </summary>
    private async void Cast(object sender, RoutedEventArgs e) => await BeginCast(false);

    private async void ConfirmWall(object sender, RoutedEventArgs e) => await BeginCast(true);

    /// <summary>
    /// Starts a cast from the current page. It needs a node and no cast starting or stopping; the
    /// wall needs the WALL page with play enabled, other casts need DEVICES or QUICK, and DEVICES
    /// needs DockPlay enabled.
    /// </summary>
    private async Task BeginCast(bool isWall, Peer? requestedViewer = null,
        string? returnTicket = null)
    {
        if (node == null || sending || stopping ||
            (isWall ? page != "WALL" || !WallPlayButton.IsEnabled
                : page is not ("DEVICES" or "QUICK") ||
                    (page == "DEVICES" && !DockPlay.IsEnabled))) return;
        // Targets are the single requested viewer if given, else the wall's displays, else the
        // selected device rows.
        Peer[] peers = requestedViewer != null ? [requestedViewer] : isWall ? wall.Displays :
            rows.Where(r => selectedIds.Contains(r.Peer.Node)).Select(r => r.Peer).ToArray();
        // A wall is checked as kind "extend"; the last argument says whether a return ticket was
        // given.
        if (!TargetsAvailable(peers, isWall ? "extend" : kind, returnTicket != null))
        {
            Notice("selected_device_unavailable");
            return;
        }
        // The quick page also refuses pull, a blocked outgoing tile, live without a prepared or
        // shared capture, and other kinds without a file.
        if (peers.Length == 0 || page == "QUICK" &&
            (kind == "pull" || OutgoingBlockedByTile ||
             kind == "live" && preparedCapture == null && node.SharedCapture == null ||
             kind != "live" && file == null)) return;
        var layout = isWall ? wall.Assignments()
            : new Dictionary<string, WallTile>();
        TalriRelNode.Numbering? exactNumbers = numbering;
        // Each start takes a new epoch; after every await the call quits when a later start
        // changed startEpoch or sending was cleared. Example: epoch 5 waits on its capture,
        // sending is cleared meanwhile, and the call disposes that capture and returns.
        int epoch = ++startEpoch;
        sending = true;
        replyPending = true;
        castReturn = page;
        issueSignature = "";
        Issues.Children.Clear();
        IssuePanel.Visibility = Visibility.Collapsed;
        WifiAdvice.Visibility = Visibility.Collapsed;
        // Video controls show only for video, and a flowing backdrop is created only for live
        // casts.
        VideoControls.Visibility = kind == "video" ? Visibility.Visible : Visibility.Collapsed;
        pendingPlay = true;
        PlaybackHeading.Text = T("preparing");
        StartProgress.Visibility = Visibility.Visible;
        PlaybackPage.Background = Brushes.Transparent;
        PlaybackHeading.Foreground = new SolidColorBrush(Color.FromRgb(20, 48, 76));
        HomeFlow.Children.Clear();
        PlaybackVisual.Children.Clear();
        if (kind == "live")
        {
            backdrop = new FlowBackdrop();
            HomeFlow.Children.Add(backdrop);
        }
        ShowPage("PLAYING");
        LiveSource? live = null;
        try
        {
            if (kind == "live" && preparedCapture is { } preparedTask)
            {
                live = await preparedTask;
                preparedCapture = null;
            }
            if (epoch != startEpoch || !sending)
            {
                // The node's shared capture is never disposed here, only a capture prepared for
                // this cast.
                if (live != null && live != node?.SharedCapture)
                    await live.DisposeAsync();
                return;
            }
            if (kind == "live") live ??= node.SharedCapture;
            Task<int> starting = node.Send(file, kind, peers, layout, videoMode, live, exactNumbers,
                returnTicket);
            // live is cleared right after handing it to Send, so the catch block won't dispose a
            // source already passed on; it stays set if Send throws before returning a task.
            live = null;
            // The local preview starts from position 0 before the peers' reply arrives.
            if (kind == "video" && file != null) StartPreview(0);
            int accepted = await starting;
            if (epoch != startEpoch || !sending) return;
            replyPending = false;
            // The reserved numbering is released and cleared only when at least one peer accepted.
            if (accepted > 0 && exactNumbers != null)
            {
                numbering = null;
                node.CloseNumbers(exactNumbers);
            }
            ReadPlaybackState();
        }
        catch (Exception error)
        {
            if (live != null && live != node?.SharedCapture) await live.DisposeAsync();
            // Only the current start reports the failure; if the node isn't sending anything, the
            // playback page is undone and the page the cast started from returns, otherwise the
            // playback state is read as usual.
            if (epoch == startEpoch && sending)
            {
                replyPending = false;
                Notice("start_failed");
                if (node == null || !node.IsSending)
                {
                    sending = false;
                    backdrop?.Dispose(); backdrop = null;
                    HomeFlow.Children.Clear();
                    PlaybackVisual.Children.Clear();
                    ShowPage(castReturn);
                }
                else ReadPlaybackState();
            }
            // Every failure is traced, stale ones included.
            Trace.TraceWarning("TalriRel casting: {0}", error);
        }
    }
}
