using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace TalriRel.Windows;

public partial class MainWindow
{
    // ---- Target-first cast dock -------------------------------------------
    private async Task SelectDockChannel(string choice, string? pickedFile = null)
    {
        if (node is null || !ready || stopping) return;
        // Re-selecting the active mode does not switch anything. While sending, it only bounces
        // the play button. A file passed in is applied. An image or video mode with no file opens
        // the picker. Any other repeat does nothing.
        if (choice == DockMode) { if (sending) BounceStop(); else if (pickedFile is not null) UseDockFile(choice, pickedFile); else if ((choice == "video" || choice == "image") && file is null) PickDockFile(choice); return; }

        var previousMode = DockMode;
        // The outgoing mode's file and details are saved as a draft, so switching back restores
        // them. When no mode was active yet (empty DockMode), nothing is stored.
        if (previousMode.Length > 0) dockDrafts[previousMode] = new(file, details);
        startEpoch++;
        // The release task is only awaited further down. The page switch and UI refresh happen at
        // once, and the follow-up preparation waits until local sources are freed.
        var releasing = ReleaseLocalSources();
        StopPreview();
        node.SelectedSender = choice;
        // "extend" is cast as kind "live" with extendMode set. Every other choice is used as the
        // kind unchanged.
        kind = choice == "extend" ? "live" : choice;
        extendMode = choice == "extend";
        // A mode never visited has no draft, so file and details become null for it.
        var draft = dockDrafts.GetValueOrDefault(choice);
        file = draft?.File;
        details = draft?.Details;
        sending = node.SendingMode(choice);
        replyPending = pendingPlay = stopping = false;
        backdrop?.Dispose(); backdrop = null;
        HomeFlow.Children.Clear();
        PlaybackVisual.Children.Clear();
        ShowPage(sending ? "PLAYING" : "QUICK");
        if (sending)
        {
            ReadPlaybackState();
            // The preview of a video already being sent resumes at the passive reference's
            // position. A missing reference or a negative position starts it at 0.
            if (kind == "video") StartPreview(Math.Max(0, node.PassiveVideoReference?.Now ?? 0));
        }
        HideFeedback(CastHint);
        RefreshUi();
        await releasing;
        // State may have changed during the await: another mode picked, the window closing, the
        // mode now sending, or the node blocking local casting. Any of these abandons the
        // follow-up work.
        if (DockMode != choice || closing || sending || node.LocalCastBlock(choice).Length > 0) return;
        // The branches are tried in order. A passed file wins; then a missing file opens the
        // picker; then a file without a poster starts preparation; then live mode asks to prepare
        // capture.
        if ((choice == "image" || choice == "video") && pickedFile is not null) UseDockFile(choice, pickedFile);
        else if ((choice == "image" || choice == "video") && file is null) PickDockFile(choice);
        else if ((choice == "image" || choice == "video") && details?.Poster is null)
        {
            // The same token source is kept in localPreparation and given to PrepareFile. The
            // resulting task is kept in preparedDetails.
            var preparing = localPreparation = new CancellationTokenSource();
            preparedDetails = PrepareFile(kind, file!, preparing);
            ObservePreparation(preparing);
        }
        else if (kind == "live") PrepareDockCapture();
        Buttons();
    }
    private bool PrepareDockCapture()
    {
        // An existing shared capture or pending preparation counts as success, so repeated calls
        // never ask for consent again.
        if (node?.SharedCapture is not null || preparedCapture is not null) return true;
        if (!LiveCodec.Available) { Notice("capture_start_error"); return false; }
        // Cancelling the consent prompt returns false, and ExecuteDock then stops before casting.
        if (MessageBox.Show(this, L("共享当前设备屏幕？", "Share this screen?"), T("live_screen"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return false;
        var preparing = localPreparation = new();
        // GuideCast later inspects this task, reporting "preparing" until it has completed
        // successfully.
        preparedCapture = PrepareCapture(preparing.Token);
        ObservePreparation(preparing);
        return true;
    }
    private void PickDockFile(string mediaKind)
    {
        // The filter string holds two entries, the media patterns and an all-files entry, as
        // label|patterns pairs.
        var filter = mediaKind == "image"
            ? "*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.heic;*.avif"
            : "*.mp4;*.mkv;*.mov;*.avi;*.m4v;*.webm;*.ts";
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{T(mediaKind)}|{filter}|{L("所有文件", "All files")}|*.*",
            CheckFileExists = true,
            Title = T(mediaKind),
        };
        // ShowDialog returns a nullable bool. Only true applies the file, so cancelling leaves
        // mode and file untouched.
        if (dialog.ShowDialog(this) is true) UseDockFile(mediaKind, dialog.FileName);
    }
    private void UseDockFile(string mediaKind, string path) => Choose(mediaKind, path);
    private void ReplaceDockMedia(object sender, RoutedEventArgs e)
    {
        // Replacing media is refused while sending and in modes other than image or video.
        if (!sending && kind is "image" or "video") PickDockFile(kind);
    }
    private void PlaceDockPreview()
    {
        if (DockPreviewLayer is null) return;
        // The preview appears only for image or video with a file, not while stopping, with
        // HomeActions visible and outside the WALL page.
        var visible = kind is "image" or "video" && file is not null && !stopping
            && HomeActions.Visibility == Visibility.Visible && page != "WALL";
        DockPreviewButton.IsEnabled = !sending;
        // A generated preview bitmap takes precedence over the poster in details.
        DockPreviewImage.Source = visible ? previewBitmap ?? details?.Poster : null;
        DockPreviewLayer.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The device list's bottom margin grows by the preview layer height so the preview never
        // covers it. For example, a layer 72 high gives a bottom margin of 88.
        var reservedBottom = new Thickness(16, 16, 16, 16 + (visible ? DockPreviewLayer.Height : 0));
        // The margin is only assigned when it differs, so repeated calls leave layout alone.
        if (QuickDevices.Margin != reservedBottom) QuickDevices.Margin = reservedBottom;
        if (visible) PositionDockPreview();
    }
    private void PositionDockPreview()
    {
        if (!DockPreviewLayer.IsVisible || DockPreviewLayer.ActualWidth <= 0) return;
        // The preview anchors to DockPlay when no modes are inline. Otherwise it anchors to
        // MediaButton if shown, else MoreModes.
        var owner = inlineModes == 0 ? DockPlay : MediaButton.IsVisible ? MediaButton : MoreModes;
        if (!owner.IsVisible) return;
        var center = owner.TranslatePoint(new(owner.ActualWidth / 2, 0), DockPreviewLayer).X;
        // The button is centred on the anchor and clamped inside the layer. With a layer 300 wide
        // and a button 60 wide, center 20 gives -10, clamped to 0, and center 290 gives 260,
        // clamped to 240. Math.Max keeps the upper bound from falling below 0, which Math.Clamp
        // would reject.
        var left = Math.Clamp(center - DockPreviewButton.Width / 2, 0, Math.Max(0, DockPreviewLayer.ActualWidth - DockPreviewButton.Width));
        if (Canvas.GetLeft(DockPreviewButton) != left) Canvas.SetLeft(DockPreviewButton, left);
    }

    // Rejection uses shape, not a red error color.
    private static void NudgeChoice(FrameworkElement element)
    {
        if (!SystemParameters.ClientAreaAnimation || !element.IsVisible) return;
        var shake = new TranslateTransform();
        // Any existing RenderTransform on the element is replaced.
        element.RenderTransform = shake;
        // FillBehavior.Stop drops the animation at its end, so the offset returns to its base
        // value of 0.
        var nudge = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        // The shake is damped over 330 ms: -3.5, +3, -1.8, then back to 0 px.
        foreach (var (ms, x) in new (int ms, double x)[] { (0, 0), (65, -3.5), (140, 3), (215, -1.8), (330, 0) })
            nudge.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
        shake.BeginAnimation(TranslateTransform.XProperty, nudge);
    }
    private static Button? CardButton(DependencyObject parent)
    {
        // This is a depth-first search that returns the first Button, including the parent itself,
        // or null when none exists.
        if (parent is Button button) return button;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (CardButton(VisualTreeHelper.GetChild(parent, i)) is { } child) return child;
        return null;
    }
    private void RejectedChoice(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement scope || !SystemParameters.ClientAreaAnimation) return;
        // The walk goes from the hit visual up to, but not including, the scope. The first
        // disabled Button or MenuItem met is nudged and ends the walk. Anything else is passed
        // over.
        for (DependencyObject? source = VisualTreeHelper.HitTest(scope, e.GetPosition(scope))?.VisualHit;
            source is not null && !ReferenceEquals(source, scope);
            source = VisualTreeHelper.GetParent(source))
        {
            if (source is Button { IsEnabled: false } disabledButton)
                NudgeChoice(disabledButton);
            else if (source is MenuItem { IsEnabled: false } disabledItem)
                NudgeChoice(disabledItem);
            else continue;
            return;
        }
    }
    // Long-lived feedback slots appear, then remove layout space after a short
    // fade. A repeated message while visible does not restart the animation.
    private void ShowFeedback(FrameworkElement panel, TextBlock text, string message, bool repeat = false)
    {
        var wasVisible = panel.Visibility == Visibility.Visible;
        // Removing the panel from fadingFeedback also disarms a running fade's Completed handler,
        // so a new message keeps the panel visible.
        var wasFading = fadingFeedback.Remove(panel);
        // The same text already fully shown is left alone unless repeat forces the animation
        // again.
        if (wasVisible && !wasFading && text.Text == message && !repeat) return;
        text.Text = message;
        // Clearing the opacity animation stops any fade in progress and lets Opacity return to its
        // base value.
        panel.BeginAnimation(UIElement.OpacityProperty, null);
        panel.Visibility = Visibility.Visible;
        if (SystemParameters.ClientAreaAnimation)
        {
            panel.RenderTransform = new TranslateTransform();
            // A new panel slides up from 5 px and fades in from 0. A visible panel gets a smaller
            // 2 px lift from 0.7 opacity.
            panel.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(wasVisible ? 2 : 5, 0, TimeSpan.FromMilliseconds(160)) { FillBehavior = FillBehavior.Stop });
            panel.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(wasVisible ? 0.7 : 0, 1, TimeSpan.FromMilliseconds(150)) { FillBehavior = FillBehavior.Stop });
        }
        // Raising LiveRegionChanged lets assistive technology announce the new message.
        UIElementAutomationPeer.FromElement(text)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    private void HideFeedback(FrameworkElement panel)
    {
        // Returns early if the panel is already hidden, or if it is already fading, since Add
        // returns false for a panel already in the set.
        if (panel.Visibility != Visibility.Visible || !fadingFeedback.Add(panel)) return;
        // Without animations, the panel collapses at once and leaves the fading set.
        if (!SystemParameters.ClientAreaAnimation) { fadingFeedback.Remove(panel); panel.Visibility = Visibility.Collapsed; return; }
        // The fade starts from the current opacity, so a panel still fading in does not jump.
        var fade = new DoubleAnimation(panel.Opacity, 0, TimeSpan.FromMilliseconds(110));
        fade.Completed += (_, _) =>
        {
            if (!fadingFeedback.Remove(panel)) return; // a later message owns the panel
            panel.Visibility = Visibility.Collapsed;
            // The held animation is cleared so the next ShowFeedback starts from base opacity.
            panel.BeginAnimation(UIElement.OpacityProperty, null);
        };
        panel.BeginAnimation(UIElement.OpacityProperty, fade);
    }
    private void MarkChoice(DisplayRow row, bool shake)
    {
        // Use the generated container, not its left edge.
        if (!SystemParameters.ClientAreaAnimation ||
            QuickDevices.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement item ||
            CardButton(item) is not { } button || !button.IsEnabled) return;
        // Shake signals a missing required choice; Rebound draws attention.
        if (shake) NudgeChoice(button); else Rebound(button);
    }

    // Returns true when it consumed invalid input.
    private bool GuideCast()
    {
        // Only rows whose peer node is in selectedIds count as selected.
        var selected = rows.Where(r => selectedIds.Contains(r.Peer.Node)).ToArray();
        string message;
        // The checks are ordered, and the first failing one supplies the message. Returning false
        // means Cast may proceed.
        if (kind.Length == 0)
        {
            // Cast cannot know which mode the user intended.
            message = L("先选择投屏方式", "Choose a cast mode");
            // With no inline mode buttons, the cast menu opens from DockPlay so a mode can be
            // chosen.
            if (inlineModes == 0) OpenCastMenu(DockPlay, new());
            else if (SystemParameters.ClientAreaAnimation)
                foreach (var button in Modes.Append(MoreModes).Where(b => b.IsVisible && b.IsEnabled)) Rebound(button);
        }
        else if (node?.LocalCastBlock(DockMode) is { Length: > 0 } castBlock)
        {
            // The selected destination can itself forbid send.
            // Report this before asking for media.
            message = $"{node.Name} · {T(castBlock)}";
        }
        else if (kind is "image" or "video" && file is null)
        {
            message = L("请选择要投出的文件", "Choose a file to cast");
            if (SystemParameters.ClientAreaAnimation) Rebound(MediaButton.IsVisible ? MediaButton : MoreModes.IsVisible ? MoreModes : DockPlay);
            // The file picker opens right away, so the hint and the chooser appear together.
            PickDockFile(kind);
        }
        else if (kind == "pull" && selected.Any(r => r.CanReceive)) return false;
        else if (selected.Any(r => !r.CanReceive))
        {
            message = L("请取消勾选已不可用的设备", "Deselect the unavailable screen");
            foreach (var row in selected.Where(r => !r.CanReceive)) MarkChoice(row, false);
        }
        else if (selected.Length < (extendMode ? 2 : 1))
        {
            var proposed = false;
            // Every available unchecked screen is highlighted. In extend mode it shakes, otherwise
            // it rebounds.
            foreach (var row in rows.Where(r => r.CanReceive && !r.Checked))
            {
                proposed = true;
                MarkChoice(row, extendMode);
            }
            if (!proposed && AddressButton.IsVisible && AddressButton.IsEnabled && SystemParameters.ClientAreaAnimation)
                Rebound(AddressButton);
            message = !proposed
                ? L("正在查找更多可用设备", "Looking for available screens")
                : extendMode ? L("扩展需要选择两台可用设备", "Select two available screens to extend")
                : L("请选择一台可用设备", "Select an available screen");
        }
        // With no preparation at all, Cast goes on to the consent prompt that starts one.
        else if (kind == "live" && node?.SharedCapture is null && preparedCapture is { IsCompletedSuccessfully: false })
            message = L("正在准备屏幕采集", "Preparing screen capture");
        else return false;
        NudgeChoice(DockPlay);
        // repeat: true re-animates the hint even when the message is unchanged, so each failed
        // press gets feedback.
        ShowFeedback(CastHint, CastHint, message, repeat: true);
        return true;
    }
    private void BounceStop()
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        // Each element holds scale 1 until its delay, peaks 85 ms later, dips to 0.98 and settles
        // at 1 by delay+260 ms. One animation drives both axes, so scaling is uniform.
        static void Bounce(FrameworkElement element, int delay, double peak)
        {
            var scale = new ScaleTransform(1, 1);
            element.RenderTransform = scale;
            var bounce = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            foreach (var (ms, x) in new (int ms, double x)[] { (0, 1), (delay, 1), (delay + 85, peak), (delay + 165, .98), (delay + 260, 1) })
                bounce.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
        }
        // PlayFace starts 35 ms after DockPlay with a smaller peak, giving a staggered bounce.
        Bounce(DockPlay, 0, 1.08); Bounce(PlayFace, 35, 1.035);
    }

    private void PlayDock(object sender, RoutedEventArgs e)
    {
        // Without inline modes, the play button first offers the mode menu.
        if (inlineModes == 0) { OpenCastMenu(DockPlay, e); return; }
        ExecuteDock(sender, e);
    }
    private async void ExecuteDock(object sender, RoutedEventArgs e)
    {
        // While sending, the same button acts as Stop.
        if (sending) { Stop(sender, e); return; }
        if (stopping || node is null) return;
        RefreshUi();
        if (GuideCast()) return;
        // Validation did not cross an await. Start the required source now so
        // true screen capture starts with Cast, not with showing a chooser.
        if (kind == "live" && !PrepareDockCapture()) return;
        HideFeedback(CastHint);
        if (kind == "pull")
        {
            // Only selected screens that can receive are asked, all at once. The method waits for
            // every request.
            var batch = rows.Where(r => r.CanReceive && selectedIds.Contains(r.Peer.Node)).Select(r => r.Peer).ToArray();
            await Task.WhenAll(batch.Select(RequestIncoming));
        }
        else if (extendMode) BeginWall();
        else await BeginCast(false);
    }
    /// <summary>
    /// A menu of choices under its owner, or above it: the dock's menus open above, toward the
    /// page, since the dock lies at the window's foot.
    /// </summary>
    private ContextMenu ChoiceMenu(FrameworkElement? owner, bool above) => new()
    {
        PlacementTarget = owner,
        Placement = above ? PlacementMode.Top : PlacementMode.Bottom,
    };
    private void OpenCastMenu(object sender, RoutedEventArgs e)
    {
        // The sender must be a Button, since it anchors the menu.
        var owner = (Button)sender;
        var menu = ChoiceMenu(owner, true);
        // The chosen mode button is the one whose Tag equals DockButtonMode.
        var chosen = Modes.FirstOrDefault(b => (string?)b.Tag == DockButtonMode);
        // Opened from DockPlay with a mode chosen, the menu leads with a play item. Its label
        // names the mode, or the current kind for the shared "media" button.
        if (owner == DockPlay && chosen is not null)
        {
            var playItem = new MenuItem
            {
                Header = $"{currentPlayLabel} · {(DockButtonMode == "media" ? T(kind) : chosen.Content)}",
                IsEnabled = DockPlay.IsEnabled,
            };
            playItem.Click += (_, args) => ExecuteDock(DockPlay, args);
            menu.Items.Add(playItem);
            menu.Items.Add(new Separator());
        }
        // From MoreModes only the overflow modes past the inline count are listed. Other owners
        // list every mode.
        foreach (var button in owner == MoreModes ? Modes.Skip(Math.Max(0, inlineModes)) : Modes)
        {
            var modeItem = new MenuItem
            {
                Header = button.Content,
                IsEnabled = button.IsEnabled,
                IsChecked = (string?)button.Tag == DockButtonMode,
            };
            // Each item forwards the menu's original event args to PickDockMode.
            modeItem.Click += (_, _) => PickDockMode(button, e);
            menu.Items.Add(modeItem);
        }
        menu.IsOpen = true;
    }
    private void BeginModeDrag(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(ModeTrack);
    }
    private void TrackModeDrag(object sender, MouseEventArgs e)
    {
        if (dragStart is not { } start || e.LeftButton != MouseButtonState.Pressed || draggingMode) return;
        var position = e.GetPosition(ModeTrack);
        // A drag begins only after horizontal movement past the system minimum. Vertical movement
        // never starts one.
        if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance) return;
        draggingMode = true;
        // Capturing the track keeps the release arriving even if the pointer leaves it.
        Mouse.Capture(ModeTrack);
    }
    private void FinishModeDrag(object sender, MouseButtonEventArgs e)
    {
        // Every release clears the start point. A press without a drag falls through as an
        // ordinary click.
        dragStart = null;
        if (!draggingMode) return;
        draggingMode = false;
        var x = e.GetPosition(ModeTrack).X;
        Mouse.Capture(null);
        e.Handled = true;
        var hits = Modes.Take(inlineModes).ToList();
        if (MoreModes.IsVisible) hits.Add(MoreModes);
        if (hits.Count == 0) return;
        // Do not scan visual-tree edge coordinates. Entry padding, bounce
        // transforms, hover work, and focus rings all make that unstable.
        double end = 0;
        // The target is found by summing declared widths. For widths 80, 80, 60 and x=150, the
        // sums are 80 (no) and 160 (yes), so the second button is picked. An x past the total
        // picks the last entry.
        var target = hits.FirstOrDefault(button => x < (end += button.Width)) ?? hits[^1];
        // MoreModes opens its menu; a disabled mode is ignored.
        if (target == MoreModes) OpenCastMenu(target, e);
        else if (target.IsEnabled) PickDockMode(target, e);
    }
    private void LoseModeDrag(object sender, MouseEventArgs e)
    {
        // Drag state is reset only when the track itself lost capture, so a stale draggingMode
        // cannot block later drags.
        if (ReferenceEquals(e.OriginalSource, ModeTrack) && !ModeTrack.IsMouseCaptured)
            (draggingMode, dragStart) = (false, null);
    }
    private void OpenMediaButton()
    {
        if (node is null) return;
        // A channel is offered when it is sending or holds a file. The active mode is checked
        // through the live file field and the others through their saved drafts.
        var standbyChannels = new[] { "video", "image" }.Where(type => node.SendingMode(type) ||
            (type == DockMode ? file is not null : dockDrafts.GetValueOrDefault(type)?.File is not null)).ToArray();
        // With nothing on standby, the media chooser opens directly.
        if (standbyChannels.Length == 0) { SelectMedia(); return; }
        var owner = MediaButton.IsVisible ? MediaButton : MoreModes.IsVisible ? MoreModes : DockPlay;
        var menu = ChoiceMenu(owner, true);
        foreach (var type in standbyChannels)
        {
            var channelItem = new MenuItem
            {
                Header = (node.SendingMode(type) ? "▶ " : "") + T(type),
                IsChecked = type == DockMode,
            };
            channelItem.Click += async (_, _) => await SelectDockChannel(type);
            menu.Items.Add(channelItem);
        }
        // The menu always ends with an item for choosing new media.
        var chooseItem = new MenuItem { Header = L("选择媒体…", "Choose media…") };
        chooseItem.Click += (_, _) => SelectMedia();
        menu.Items.Add(chooseItem);
        menu.IsOpen = true;
    }
}
