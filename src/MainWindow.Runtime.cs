/*
 * Runs the main window's runtime flow: picking what to send (screen, video, image, or pulling a
 * peer's screen), choosing target devices, keeping the device list and layout current, and
 * preparing media in the background. Choose resets the selection state and starts a preparation
 * task tied to a fresh CancellationTokenSource held in localPreparation. Later awaits compare
 * against that field and drop any result that has gone stale. RefreshUi is the central sync step:
 * it rebuilds the device rows in place, pushes availability to node, syncs tile playback and
 * rereads the network after 10 seconds. Shared state (page, kind, file, selectedIds, rows, tiles)
 * is read and written by nearly every handler here, and incoming screen requests reach the user
 * through OfferScreen.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Win32;
using Windows.Graphics.Capture;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using System.IO;

namespace TalriRel.Windows;

public partial class MainWindow
{
    private async Task ShowNetwork()
    {
        lastNetworkRead = Environment.TickCount64;
        // Each call takes a new generation number, so after any await a slower, older call sees a
        // mismatch and leaves the labels alone.
        var refresh = ++networkRefresh;
        try
        {
            // IPv4 sorts before IPv6 because false orders before true, then non-link-local, then
            // adapters with a real gateway. So an IPv4 address without a gateway still beats a
            // global IPv6 address with one. With no candidates, FirstOrDefault gives a tuple whose
            // Link and Address are null, which the lines below handle.
            var chosen = await Task.Run(() =>
                LanAddress.Interfaces()
                    .SelectMany(link =>
                    {
                        var properties = link.GetIPProperties();
                        // A gateway counts only if it is something other than 0.0.0.0.
                        var gateway = properties.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any));
                        return properties.UnicastAddresses
                            .Where(entry => LanAddress.IsUnicast(entry.Address))
                            .Select(entry => (Link: link, Address: entry.Address, Gateway: gateway));
                    })
                    .OrderBy(x => x.Address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetworkV6)
                    .ThenBy(x => x.Address.IsIPv6LinkLocal)
                    .ThenByDescending(x => x.Gateway)
                    .FirstOrDefault());
            if (closing || refresh != networkRefresh) return;
            NetworkIp.Text = chosen.Address is null ? "—" : LanAddress.Wire(chosen.Address);
            var wired = chosen.Link?.NetworkInterfaceType is
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet;
            var networkName = chosen.Link?.Name ?? T("local_network");
            // The SSID is read only for Wi-Fi adapters whose Id parses as a GUID; if the read is
            // blank, the adapter name stays.
            if (chosen.Link?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                Guid.TryParse(chosen.Link.Id, out var adapter))
            {
                var ssid = await Task.Run(() => WifiConnectionName.Read(adapter));
                if (closing || refresh != networkRefresh) return;
                if (!string.IsNullOrWhiteSpace(ssid)) networkName = ssid;
            }
            NetworkLabel.Text = networkName;
            // One of three path geometries is chosen: wired, Wi-Fi, or any other case, including
            // no adapter.
            NetworkGlyph.Data = Geometry.Parse(wired
                ? "M2,3 H20 V15 H2 Z M6,3 V7 M10,3 V7 M14,3 V7 M6,18 H16"
                : chosen.Link?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    ? "M1,7 Q11,-2 21,7 M5,11 Q11,5 17,11 M9,15 Q11,12 13,15 M11,18 L11,19"
                    : "M7,1 H15 V6 H7 Z M11,6 V11 M4,11 H18 M4,11 V15 M18,11 V15 M1,15 H7 V19 H1 Z M15,15 H21 V19 H15 Z");
        }
        catch (NetworkInformationException e)
        {
            // Only NetworkInformationException is caught; callers discard the task, so other
            // exceptions go unobserved.
            Trace.TraceWarning("Windows network information unavailable: {0}", e.Message);
        }
    }

    private void ShowPage(string next)
    {
        // The brand hold is reset only on a real page change; the banner hide and the visibility
        // updates run on every call.
        if (page != next)
        {
            brandHold.Stop();
            brandPressed = false;
            VersionLabel.Text = TalriRelText.Version;
        }
        page = next;
        HideFeedback(Banner);
        HomePage.Visibility = Visibility.Visible;
        HomeActions.Visibility = Visibility.Visible;
        WallPage.Visibility = next == "WALL" ? Visibility.Visible : Visibility.Collapsed;
        WallScrim.Visibility = next == "WALL" ? Visibility.Visible : Visibility.Collapsed;
        // The playback page shows only with no tiles, while the receive pane follows the tile
        // count on any page.
        PlaybackPage.Visibility = next == "PLAYING" && tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReceivePane.Visibility = tiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateMeetingLayout();
        if (next == "HOME") _ = ShowNetwork();
        Buttons();
    }

    private void DismissEditor(object sender, MouseButtonEventArgs e) => BackPage();

    /// <summary>
    /// Example: 800×600 gives true, since 800 ≥ 432 and 800 ≥ 750; 600×600 gives false, since 600
    /// &lt; 750; a zero height always gives false.
    /// </summary>
    internal static bool SideBySideHome(double width, double height) =>
        height > 0 && width >= 432 && width >= height * 1.25;

    private void UpdateMeetingLayout()
    {
        // Returns early while PlaybackPage is still null, so none of the other named elements are
        // touched then.
        if (PlaybackPage is null) return;
        // Live means tiles exist and the window is small or a tile is focused; the window controls
        // and home chrome are then hidden.
        var live = tiles.Count > 0 && (smallWindow || focusedTile is not null);
        WindowTitleControls.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        // The add-screen button also stays hidden while any tile belongs to a wall session.
        AddScreenButton.Visibility = page == "RECEIVING" && !live
            && !tiles.Values.Any(t => t.Cast.WallSession)
                ? Visibility.Visible : Visibility.Collapsed;
        var side = SideBySideHome(MeetingBody.ActualWidth, MeetingBody.ActualHeight);
        HomeHeader.Visibility = HomeActions.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        HomeDevicesFrame.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        // The stage always takes the star space. At most one of the devices column or row gets a
        // star share, and both are zero when live.
        StageCol.Width = StageRow.Height = new GridLength(1, GridUnitType.Star);
        DevicesCol.Width = side && !live ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        DevicesRow.Height = !side && !live ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(HomeDevicesFrame, side ? 1 : 0);
        Grid.SetRow(HomeDevicesFrame, side ? 0 : 1);
        FitDockModes();
        IdleCanvasLabel.Visibility = tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Notice(string key)
    {
        ShowFeedback(Banner, StatusText, T(key), true);
        // Restarting the timer gives each notice its full display time, even if a banner was
        // already showing.
        bannerTimer.Stop();
        bannerTimer.Start();
    }

    private void RefreshUi()
    {
        if (node is null || closing) return;
        SendWebAvailability();
        node.ScreenPromptAvailable = CanOfferScreen();
        var localReason = node.LocalCastBlock(DockMode);
        // Rereads the network when more than 10,000 ms of tick time have passed since the last
        // read.
        if (Environment.TickCount64 - lastNetworkRead > 10_000) _ = ShowNetwork();
        if (page is "HOME" or "QUICK" or "DEVICES" or "PLAYING" or "WALL" or "RECEIVING")
        {
            var livePeers = page == "PLAYING" && kind == "live" ? node.Meetings(true) : [];
            // Peers playing on the wall but not yet marked busy are copied with WallBusy set, so
            // their row reflects that.
            var current = node.Peers.Select(p => p.WallBusy || !node.PlayingOnWall(p.Node)
                ? p : p with { WallBusy = true }).Select(p =>
            {
                var reason = p.UnavailableReason(DockMode);
                var selected = selectedIds.Contains(p.Node);
                var peerLive = selected && livePeers.Any(l => l.Address.Equals(p.Address));
                // The fourth argument is true for a live selected peer. On QUICK, DEVICES or pull
                // RECEIVING it is also true when the peer is selected, or when neither the peer
                // nor this machine reports a block.
                return new DisplayRow(p, reason, selected, peerLive
                    || ((page is "QUICK" or "DEVICES" || page == "RECEIVING" && kind == "pull")
                        && (selected || (reason.Length == 0 && localReason.Length == 0))), peerLive);
            }).ToList();
            // ToDictionary throws if two peers share a Node.
            var byNode = current.ToDictionary(r => r.Peer.Node, StringComparer.Ordinal);
            // Walks backward so RemoveAt doesn't shift rows not yet visited. Each matched row
            // consumes its dictionary entry. A vanished peer is dropped unless selected, in which
            // case it stays checked and marked not_connected.
            for (var i = rows.Count - 1; i >= 0; i--)
            {
                if (!byNode.Remove(rows[i].Peer.Node, out var row))
                {
                    if (!selectedIds.Contains(rows[i].Peer.Node))
                    {
                        rows.RemoveAt(i);
                        continue;
                    }
                    row = rows[i] with
                    {
                        Availability = "not_connected",
                        Checked = true,
                        QuickEnabled = page is "QUICK" or "DEVICES" or "RECEIVING",
                        Settings = false,
                    };
                }
                // A row is replaced only when its key fields differ, so unchanged rows keep the
                // same instance in the list.
                if (!Equals(RowKey(rows[i]), RowKey(row))) rows[i] = row;
            }
            // Entries left in byNode are new peers, appended in the order node reports them.
            foreach (var row in current)
                if (byNode.ContainsKey(row.Peer.Node)) rows.Add(row);
            if (!ReferenceEquals(QuickDevices.ItemsSource, rows)) QuickDevices.ItemsSource = rows;
            Waiting.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (page is "DEVICES" or "WALL" or "QUICK") RefreshSelectedVideos();
        // The hint is cleared only if the text shown is still the one set here, so another message
        // isn't hidden.
        if (!sending && localReason.Length > 0)
        {
            localCastHint = $"{node.Name} · {T(localReason)}";
            ShowFeedback(CastHint, CastHint, localCastHint, false);
        }
        else if (localCastHint is not null)
        {
            if (CastHint.Text == localCastHint) HideFeedback(CastHint);
            localCastHint = null;
        }
        foreach (var tile in tiles.Values)
        {
            if (tile.Video is not { } video || !tile.Cast.Prepared) continue;
            ApplyPendingFileSeek(tile, video);
            // The 0.0001 tolerance avoids rewriting SpeedRatio over tiny floating-point
            // differences.
            if (Math.Abs(video.SpeedRatio - tile.Cast.Speed) > 0.0001)
                video.SpeedRatio = tile.Cast.Speed;
            SampleNativeFile(tile, video);
        }
        if (page == "PLAYING") ReadPlaybackState();
        if (activeMeeting is not null && !node.MeetingCurrent(activeMeeting))
            CloseLivePanel();
        Buttons();
    }

    /// <summary>
    /// The boxed value tuple compares field by field. A change to any peer field not listed here
    /// does not replace the row.
    /// </summary>
    private static object RowKey(DisplayRow row) => (
        row.Peer.Node, row.Address, row.Name, row.Banner, row.Availability,
        row.Peer.Width, row.Peer.Height, row.Checked, row.QuickEnabled, row.Settings);

    /// <summary>
    /// True only if no local block exists and every target is still present and not playing on the
    /// wall. A single requested live screen only needs the peer to be free of the wall; all other
    /// cases need an empty reason. An empty array yields true.
    /// </summary>
    private bool TargetsAvailable(Peer[] targets, string mode, bool requestedScreen = false)
    {
        if (node is null || node.LocalCastBlock(mode).Length > 0) return false;
        var current = node.Peers.ToDictionary(p => p.Node);
        return targets.All(target => current.TryGetValue(target.Node, out var peer)
            && (requestedScreen && mode == "live" && targets.Length == 1
                ? !peer.WallBusy : peer.UnavailableReason(mode).Length == 0)
            && !node.PlayingOnWall(peer.Node));
    }
    private void SelectScreen(object sender, RoutedEventArgs e)
    {
        // Does nothing while screen sharing is already the chosen kind; the prompt shows the
        // capture size in both languages.
        if (kind == "live") return;
        if (!LiveCodec.Available) { Notice("capture_start_error"); return; }
        var size = $"{screenWidth} × {screenHeight}";
        if (MessageBox.Show(this, L(
            "共享当前设备屏幕（" + size + "）？",
            "Share this screen (" + size + ")?"), T("live_screen"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            Choose("live", null);
    }

    /// <summary>
    /// The filter is a description/pattern pair followed by a catch-all *.* pair.
    /// </summary>
    private void SelectVideo(object sender, RoutedEventArgs e) => SelectFile(
        "video",
        T("video") + "|*.mp4;*.m4v;*.mov;*.avi;*.mkv;*.webm;*.wmv;*.mpeg;*.mpg;*.flv;*.ts;*.m2ts|*.*|*.*");

    private void SelectImage(object sender, RoutedEventArgs e) => SelectFile(
        "image",
        T("image") + "|" + MediaDetails.ImagePickerPattern + "|*.*|*.*");

    private void SelectFile(string selectedKind, string filter)
    {
        // Picking the same mode again while on QUICK acts as a toggle back to HOME.
        if (ClearRepeatedMode(selectedKind)) return;
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true,
            Title = T(selectedKind),
        };
        if (dialog.ShowDialog(this) == true)
            Choose(selectedKind, dialog.FileName);
    }

    private void Choose(string selectedKind, string? path)
    {
        // Refuses while a tile blocks outgoing casts, so an active incoming cast isn't displaced.
        if (!ready || sending || stopping || OutgoingBlockedByTile) return;
        node?.CancelScreenRequests();
        ReleaseLocalSources();
        extendMode = false;
        kind = selectedKind;
        if (node is not null) node.SelectedSender = kind;
        file = path;
        details = null;
        wall = null;
        // The new token source becomes the current preparation; earlier preparations see a
        // different reference and discard their results.
        var preparation = localPreparation = new CancellationTokenSource();
        if (kind == "live")
        { if (node?.SharedCapture is null) preparedCapture = PrepareCapture(preparation.Token); }
        else preparedDetails = PrepareFile(kind, file!, preparation);
        ShowPage("QUICK");
        RefreshUi();
        // Started after the page switch so its notices and button updates apply to the QUICK page.
        _ = ObservePreparation(preparation);
        node.Refresh();
    }

    private bool ClearRepeatedMode(string mode)
    {
        // Returns false unless the page is QUICK with the same kind, which leaves the caller to
        // proceed normally.
        if (page != "QUICK" || kind != mode) return false;
        ResetQuickMode();
        return true;
    }

    private void ResetQuickMode()
    {
        node?.CancelScreenRequests();
        kind = "";
        file = null;
        details = null;
        selectedIds.Clear();
        ReleaseLocalSources();
        ShowPage("HOME");
    }
    private void SelectIncoming(object sender, RoutedEventArgs e)
    {
        if (!ready || sending || stopping) return;
        // On RECEIVING, only the kind changes: sources are kept and the page stays.
        if (page == "RECEIVING")
        {
            kind = "pull";
            RefreshUi();
            return;
        }
        if (kind == "pull") return;
        ReleaseLocalSources();
        kind = "pull";
        file = null;
        ShowPage("QUICK");
        RefreshUi();
    }

    private void QuickDeviceClick(object sender, RoutedEventArgs e)
    {
        // The sender must be a button bound to a DisplayRow.
        if (sender is not Button { DataContext: DisplayRow row } || node is null || stopping) return;
        if (page == "PLAYING" && row.Settings)
        { OpenDeviceSettings(sender, e); return; }
        if (sending || page is not ("QUICK" or "DEVICES")
            && !(page == "RECEIVING" && kind == "pull")) return;
        HideFeedback(CastHint);
        // Remove returning true means the row was selected and is now cleared. Otherwise the peer
        // is added only if it can receive and nothing blocks local casting.
        if (!selectedIds.Remove(row.Peer.Node) && row.CanReceive
            && node.LocalCastBlock(DockMode).Length == 0)
            selectedIds.Add(row.Peer.Node);
        RefreshUi();
    }

    private async Task CastToOne(Peer viewer, string? returnTicket)
    {
        RefreshUi();
        // Boot must match too, so a restarted device with a new Boot is rejected. With a return
        // ticket, a row already casting is also accepted.
        if (rows.FirstOrDefault(row =>
            row.Peer.Node == viewer.Node && row.Peer.Boot == viewer.Boot
                && (row.CanReceive || returnTicket is not null
                    && row.Availability == "casting")) is null)
        {
            Notice("selected_device_unavailable");
            return;
        }
        // Narrows the selection to this one viewer before the cast starts.
        selectedIds.Clear();
        selectedIds.Add(viewer.Node);
        RefreshUi();
        await BeginCast(false, viewer, returnTicket);
    }

    private async Task RequestIncoming(Peer peer)
    {
        if (node is null) return;
        ShowFeedback(Banner, StatusText, T("quick_wait", peer.Name), true);
        bannerTimer.Stop();
        bannerTimer.Start();
        // A notice is shown only when the request fails and the window isn't closing.
        if (!await node.RequestScreen(peer) && !closing)
            Notice("quick_unavailable");
    }

    private void AddIncoming(object sender, RoutedEventArgs e)
    {
        if (node is null || page != "RECEIVING") return;
        var menu = ChoiceMenu(AddScreenButton, false);
        foreach (var peer in node.Peers)
        {
            var item = new MenuItem
            {
                Header = peer.Name,
                IsEnabled = node.LocalCastBlock("pull").Length == 0
                    && peer.UnavailableReason("pull").Length == 0,
            };
            // Each foreach iteration has its own peer variable, so every item requests its own
            // device.
            item.Click += async (_, _) => await RequestIncoming(peer);
            menu.Items.Add(item);
        }
        // A disabled placeholder item is shown when no peers are known.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem
            {
                Header = T("finding_devices"), IsEnabled = false,
            });
        menu.IsOpen = true;
    }

    private bool CanOfferScreen() => node is { } && ready && !closing && !askingToShare
        && !stopping
        && page is "HOME" or "QUICK" or "RECEIVING"
        && !node.IsSending && node.LocalCastBlock("live").Length == 0
        && LiveCodec.Available;

    private async void OfferScreen(Peer viewer, string ticket)
    {
        if (node is null) return;
        // When sharing isn't allowed, no prompt appears, but the peer still gets a refusal through
        // AnswerScreen.
        var allow = CanOfferScreen();
        bool accept = false;
        if (allow)
        {
            // While the modal box is open, askingToShare makes CanOfferScreen false, so a second
            // request can't open another prompt; finally restores the flag.
            askingToShare = true;
            node.ScreenPromptAvailable = false;
            try
            {
                accept = MessageBox.Show(this, T("quick_share_prompt", viewer.Name),
                    T("screen"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
                    == MessageBoxResult.OK;
            }
            finally
            {
                askingToShare = false;
                node.ScreenPromptAvailable = CanOfferScreen();
            }
        }
        var answer = await node.AnswerScreen(viewer, ticket, accept);
        // State is checked again after the await, since the window may have changed while the
        // answer was sent.
        if (!answer.Accepted || !accept || !CanOfferScreen()) return;
        Choose("live", null);
        if (page == "QUICK" && kind == "live") await CastToOne(viewer, answer.Return);
    }
    private async Task<LiveSource> PrepareCapture(CancellationToken token)
    {
        var capture = new LiveSource(screenWidth, screenHeight);
        try
        {
            // Any failure, cancellation included, disposes the capture and rethrows so
            // ObservePreparation sees it.
            await capture.Prepare(token).ConfigureAwait(false);
            return capture;
        }
        catch { await capture.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private async Task PrepareFile(string mediaKind, string path, CancellationTokenSource owner)
    {
        var token = owner.Token;
        var (width, height, duration, _) =
            await MediaDetails.ReadDimensions(path, token);
        // Results are dropped if a newer preparation started, the file changed, or the window is
        // closing.
        if (!ReferenceEquals(localPreparation, owner) || file != path || closing) return;
        // Zero or negative dimensions fail here, and ObservePreparation reports that as
        // read_content_dimensions_failed.
        if (width <= 0 || height <= 0) throw new IOException("Media dimensions unavailable.");
        // Details are set first without a poster, so the buttons can update before the slower
        // poster read.
        details = new MediaDetails(width, height, duration, null);
        Buttons();
        try
        {
            var poster = await MediaDetails.ReadPoster(
                mediaKind, path, width, height, token);
            if (!ReferenceEquals(localPreparation, owner) || file != path || closing
                || poster is null) return;
            details = new MediaDetails(width, height, duration, poster);
            PlaceDockPreview();
            if (page == "WALL" && wall is not null)
            { wallCanvas.Poster = poster; wallCanvas.Redraw(); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or FormatException or InvalidOperationException or NotSupportedException
            or COMException or Win32Exception or ArgumentException)
        { Trace.TraceWarning("Velsaren media poster: {0}", e.Message); }
    }

    private async Task ObservePreparation(CancellationTokenSource owner)
    {
        // Awaits the file task when one is set, otherwise the capture task; cancellation is
        // ignored silently.
        try { if (preparedDetails is { } media) await media; else if (preparedCapture is { } capture) await capture; }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (ReferenceEquals(localPreparation, owner) && !closing)
                if (page != "PLAYING" || kind == "live")
                    Notice(kind == "live"
                        ? "capture_start_error" : "read_content_dimensions_failed");
            Trace.TraceWarning("TalriRel source preparation: {0}", e.Message);
        }
        if (ReferenceEquals(localPreparation, owner) && !closing) Buttons();
    }

    private void RefreshSelectedVideos()
    {
        if (kind == "live" && !sending && !stopping && node is not null)
        {
            // Uses the prepared capture only once it completed successfully; otherwise node's
            // shared capture is passed.
            var source = preparedCapture is { IsCompletedSuccessfully: true } capture
                ? capture.Result : node.SharedCapture;
            node.SelectLive(source, extendMode, rows
                .Where(r => r.CanReceive && selectedIds.Contains(r.Peer.Node)).Select(r => r.Peer).ToArray());
        }
        // Only videos are pushed to node here; images and pull mode return early.
        if (kind != "video" || file is null || sending || stopping || node is null) return;
        node.UpdateSelectedVideos(file, rows
            .Where(row => row.CanReceive && selectedIds.Contains(row.Peer.Node))
            .Select(row => row.Peer).ToArray());
    }

    /// <summary>
    /// True when any tile has neither a requested screen nor a protocol; Choose refuses new sources
    /// while it holds.
    /// </summary>
    private bool OutgoingBlockedByTile => tiles.Values.Any(t =>
        !t.Cast.RequestedScreen && string.IsNullOrEmpty(t.Cast.Protocol));
}
