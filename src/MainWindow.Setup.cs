/*
 * Builds and drives the main window around a node started on load. The constructor fills labels,
 * wires size and state handlers and starts several dispatcher timers. Received tiles can be
 * focused (maximizing the window) or shown in a small topmost window, with each change routed
 * through SetTileFocus. A wall editor is opened from two or more selected devices and edited with
 * undo, scale and direction buttons, where a press-and-hold or drag moves the selection
 * continuously. Node callbacks reach the UI through Dispatch, which drops work once closing starts
 * or once its generation of received media is no longer shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Windows.UI;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;

namespace TalriRel.Windows;

public partial class MainWindow {
    readonly Dictionary<string,CastDraft> dockDrafts = new();
    int inlineModes=-1;
    double lastHighlight=double.NaN;
    string currentPlayLabel="";
    readonly HashSet<FrameworkElement> fadingFeedback=[];
    string webPending="";
    string webSession="";
    string meetingWindow="";
    string webCode="";
    string castReturn="DEVICES";
    string issueSignature="";
    string previousNumberPage="HOME";
    readonly HashSet<Button> skipDirectionClick=[];
    /// <summary>
    /// Ticks every 350 ms once Start has brought the node up, refreshing the UI and polling
    /// DesktopUpdates.
    /// </summary>
    readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(350)};
    /// <summary>
    /// One-shot: each tick stops the timer and hides the banner, so the banner stays up about two
    /// seconds after a restart.
    /// </summary>
    readonly DispatcherTimer bannerTimer=new(){Interval=TimeSpan.FromSeconds(2)};
    readonly DesktopUpdates updates=new();
    readonly Dictionary<Incoming,ReceivedTile> tiles=new();
    /// <summary>
    /// Ordinal comparison, so node ids must match exactly, including case.
    /// </summary>
    readonly HashSet<string> selectedIds=new(StringComparer.Ordinal);
    readonly WallCanvas wallCanvas=new();
    string page="HOME";
    string kind="";
    string videoMode="loop";
    readonly ObservableCollection<DisplayRow> rows=new();
    /// <summary>
    /// One-shot long-press detector for the brand area; the constructor's handler stops it on its
    /// first tick.
    /// </summary>
    readonly DispatcherTimer brandHold=new(){Interval=TimeSpan.FromMilliseconds(550)};

    /// <summary>
    /// With client-area animation off, final values are set at once. Otherwise the speaker pops to
    /// 1.1 at 95 ms and settles at 1 by 220 ms, the waves fade and shrink to 0.3 when muting, and
    /// the outer wave lags 40 ms only when unmuting. A dash offset of 0 draws the whole slash; an
    /// offset of slashLength hides it.
    /// </summary>
    static void AnimateSoundGlyph(bool muted,ScaleTransform speakerScale,Path wave1,ScaleTransform wave1Scale,Path wave2,ScaleTransform wave2Scale,Line slash,double slashLength){
        if(!SystemParameters.ClientAreaAnimation){
            wave1.Opacity=muted?0:1; wave1Scale.ScaleX=wave1Scale.ScaleY=muted?.3:1;
            wave2.Opacity=muted?0:.92; wave2Scale.ScaleX=wave2Scale.ScaleY=muted?.3:1;
            slash.Opacity=muted?1:0; slash.StrokeDashOffset=muted?0:slashLength;
            return;
        }
        var overshoot=new DoubleAnimationUsingKeyFrames();
        overshoot.KeyFrames.Add(new LinearDoubleKeyFrame(1.1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(95))));
        overshoot.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220))));
        speakerScale.BeginAnimation(ScaleTransform.ScaleXProperty,overshoot); speakerScale.BeginAnimation(ScaleTransform.ScaleYProperty,overshoot);
        CubicEase ease=new(); ease.EasingMode=EasingMode.EaseOut;
        var duration=new Duration(TimeSpan.FromMilliseconds(220)); var slow=new Duration(TimeSpan.FromMilliseconds(240));
        wave1.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(muted?0:1,duration){EasingFunction=ease});
        wave1Scale.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(muted?.3:1,duration){EasingFunction=ease});
        wave1Scale.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(muted?.3:1,duration){EasingFunction=ease});
        var delay=muted?TimeSpan.Zero:TimeSpan.FromMilliseconds(40);
        wave2.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(muted?0:.92,slow){BeginTime=delay,EasingFunction=ease});
        wave2Scale.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(muted?.3:1,slow){BeginTime=delay,EasingFunction=ease});
        wave2Scale.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(muted?.3:1,slow){BeginTime=delay,EasingFunction=ease});
        slash.BeginAnimation(Shape.StrokeDashOffsetProperty,new DoubleAnimation(muted?0:slashLength,duration){EasingFunction=ease});
        slash.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(muted?1:0,duration){EasingFunction=ease});
    }

    /// <summary>
    /// Walks up from element to boundary, excluding boundary itself, using visual parents for
    /// Visuals and logical parents for anything else, such as text elements. A null element returns
    /// false.
    /// </summary>
    static bool IsInsideButton(DependencyObject? element,DependencyObject boundary){
        for(var current=element;current!=null&&current!=boundary;current=current is Visual?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))
            if(current is Button) return true;
        return false;
    }
    /// <summary>
    /// Tiles without a control overlay are skipped. Restarting HideControls lengthens the visible
    /// period on every call; buttons bounce only when the overlay was already showing.
    /// </summary>
    void RevealTileControls(ReceivedTile tile){
        if(tile.Controls==null) return;
        bool focused=focusedTile==tile.Cast;
        tile.Expand.Content=focused?"▦":"□";
        AssignTitleButtonName(tile.Expand,T(focused?"show_all_screens":"fullscreen"));
        // The small-window button shows only on the focused tile, or on all tiles while the window
        // is small.
        tile.Small.Visibility=focused||smallWindow?Visibility.Visible:Visibility.Collapsed;
        tile.Small.Content=smallWindow?"□":"▣";
        AssignTitleButtonName(tile.Small,T(smallWindow?"fullscreen":"pip_playback"));
        bool wasVisible=tile.Controls.Visibility==Visibility.Visible;
        tile.Controls.Visibility=Visibility.Visible;
        tile.HideControls.Stop(); tile.HideControls.Start();
        if(wasVisible&&SystemParameters.ClientAreaAnimation)
            foreach(var button in ((StackPanel)tile.Controls.Child).Children.OfType<Button>()) Rebound(button);
    }
    /// <summary>
    /// A fresh ScaleTransform replaces the button's RenderTransform on every call. The button pops
    /// to 1.11 at 85 ms and returns to 1 at 235 ms; the content inside its template's first child
    /// repeats this 45 ms later. If the template does not have that shape, only the outer pop runs.
    /// </summary>
    static void Rebound(Button button){
        var scale=new ScaleTransform(1,1); button.RenderTransformOrigin=new Point(.5,.5); button.RenderTransform=scale;
        var overshoot=new DoubleAnimationUsingKeyFrames();
        overshoot.KeyFrames.Add(new LinearDoubleKeyFrame(1.11,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(85))));
        overshoot.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(235))));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,overshoot); scale.BeginAnimation(ScaleTransform.ScaleYProperty,overshoot);
        if(VisualTreeHelper.GetChildrenCount(button)==0||VisualTreeHelper.GetChild(button,0) is not FrameworkElement border||VisualTreeHelper.GetChildrenCount(border)==0||VisualTreeHelper.GetChild(border,0) is not FrameworkElement content) return;
        var innerScale=new ScaleTransform(1,1); content.RenderTransformOrigin=new Point(.5,.5); content.RenderTransform=innerScale;
        var innerOvershoot=overshoot.Clone(); innerOvershoot.BeginTime=TimeSpan.FromMilliseconds(45);
        innerScale.BeginAnimation(ScaleTransform.ScaleXProperty,innerOvershoot); innerScale.BeginAnimation(ScaleTransform.ScaleYProperty,innerOvershoot);
    }
    /// <summary>
    /// Moving from no focus to a tile saves the window state and restore bounds and then maximizes;
    /// moving back to none restores them. Switching between two tiles or acting in the small window
    /// touches neither. A focused key missing from tiles leaves MediaTiles.FocusedTile null.
    /// </summary>
    void SetTileFocus(Incoming? focused){
        if(focusedTile==null&&focused!=null&&!smallWindow){stateBeforeFocus=WindowState;boundsBeforeFocus=RestoreBounds;WindowState=WindowState.Maximized;}
        else if(focusedTile!=null&&focused==null&&!smallWindow)RestoreReceiverWindow(stateBeforeFocus,boundsBeforeFocus);
        if(focused!=null||smallWindow)MediaTiles.ClearArrivals();
        focusedTile=focused;
        MediaTiles.FocusedTile=focused!=null&&tiles.TryGetValue(focused,out var focusedState)?focusedState.Frame:null;
        if(MediaTiles.FocusedTile!=null)MediaTiles.MainTile=MediaTiles.FocusedTile;
        UpdateMeetingLayout();
        foreach(var tile in tiles.Values){
            bool own=focused==tile.Cast;
            // While a tile is focused, only that tile takes mouse input.
            tile.Frame.IsHitTestVisible=focused==null||own;
            // The focused tile goes to Z 1 and others to 0, except that a tile already at Z 2
            // keeps it unless it is the focused one.
            if(own||Panel.GetZIndex(tile.Frame)!=2)Panel.SetZIndex(tile.Frame,own?1:0);
            tile.HideControls?.Stop();if(tile.Controls!=null)tile.Controls.Visibility=Visibility.Collapsed;
            if(own)RevealTileControls(tile);
        }
    }
    void ShowAllViews(object sender,RoutedEventArgs e)=>SetTileFocus(null);
    /// <summary>
    /// Bounds are applied only when non-empty with positive size, and only after dropping to
    /// Normal, since Width, Height, Left and Top set the normal-state bounds. The saved state is
    /// applied last in every case.
    /// </summary>
    void RestoreReceiverWindow(WindowState state,Rect bounds){if(!bounds.IsEmpty&&bounds.Width>0&&bounds.Height>0){if(WindowState!=WindowState.Normal)WindowState=WindowState.Normal;Width=bounds.Width;Height=bounds.Height;Left=bounds.Left;Top=bounds.Top;}WindowState=state;}
    /// <summary>
    /// Ignored with no tiles or while the number page is shown.
    /// </summary>
    void SmallView(object sender,RoutedEventArgs e){
        if(tiles.Count==0||NumberPage.Visibility==Visibility.Visible) return;
        smallWindow=!smallWindow; Topmost=smallWindow;
        if(!smallWindow){
            MinWidth=normalMinimum.Width; MinHeight=normalMinimum.Height;
            RestoreReceiverWindow(stateBeforeSmall,boundsBeforeSmall);
        }else{
            // A minimized window is saved as Maximized or Normal from priorReceiverState, so
            // leaving the small view never restores to minimized.
            stateBeforeSmall=WindowState==WindowState.Minimized?(priorReceiverState==WindowState.Maximized?WindowState.Maximized:WindowState.Normal):WindowState;
            boundsBeforeSmall=RestoreBounds;
            WindowState=WindowState.Normal; MinWidth=Math.Min(MinWidth,350); MinHeight=Math.Min(MinHeight,245);
            // On a 1920x1040 work area, 56% gives 1075x582, so the size is capped at 470x285, with
            // the window placed 17 px from the right and 16 px from the bottom.
            var desktop=SystemParameters.WorkArea; Width=Math.Min(470,desktop.Width*.56); Height=Math.Min(285,desktop.Height*.56);
            Left=desktop.Right-Width-17; Top=desktop.Bottom-Height-16;
        }
        // Passing the current focus re-applies controls, z-order and layout for the new window
        // mode without changing focus.
        SetTileFocus(focusedTile);
    }
    void CastWall(object sender,RoutedEventArgs e)=>BeginWall();
    void BeginWall(){
        // Requires a started node, an enabled dock play button, the DEVICES or QUICK page and at
        // least two selected devices. The wall uses the media details' size, or the screen size
        // when there are none.
        if(node==null||!DockPlay.IsEnabled||page is not("DEVICES"or"QUICK")) return;
        var targets=rows.Where(r=>selectedIds.Contains(r.Peer.Node)).Select(r=>r.Peer).ToArray();
        if(targets.Length<2) return;
        if(!TargetsAvailable(targets,"extend",false)){Notice("selected_device_unavailable");return;}
        wall=new(targets,details?.Width??screenWidth,details?.Height??screenHeight);
        wallCanvas.Caption=kind=="live"?T("current_device_screen"):"";
        wallCanvas.Poster=details?.Poster;
        wallCanvas.Document=wall;
        ShowPage("WALL");
        numbering=node.NumberDisplays(targets,kind=="video");
    }
    void WallSelectionChanged(){
        UndoButton.IsEnabled=wall?.CanUndo==true;
        RedoButton.IsEnabled=wall?.CanRedo==true;
        bool selected=wall?.Selected!=null;
        // Scale buttons are Hidden so they keep their space; direction buttons are Collapsed.
        ScaleButtons.Visibility=selected?Visibility.Visible:Visibility.Hidden;
        DirectionButtons.Visibility=selected?Visibility.Visible:Visibility.Collapsed;
    }
    void UndoWall(object sender,RoutedEventArgs e){wall?.Undo();wallCanvas.Redraw();}
    void RedoWall(object sender,RoutedEventArgs e){wall?.Redo();wallCanvas.Redraw();}
    void ResetWall(object sender,RoutedEventArgs e){wall?.Reset(false);wallCanvas.Fit();}
    /// <summary>
    /// Each click scales the selection by 1%.
    /// </summary>
    void ShrinkWall(object sender,RoutedEventArgs e){wall?.Scale(.99);wallCanvas.Redraw();}
    void GrowWall(object sender,RoutedEventArgs e){wall?.Scale(1.01);wallCanvas.Redraw();}
    void ActualWall(object sender,RoutedEventArgs e){wall?.ActualPixels();wallCanvas.Redraw();}
    void ShowWallOptions(object sender,RoutedEventArgs e){
        var menu=new ContextMenu();
        // Builds one item per arrangement; each resets the wall in that direction and refits the
        // canvas.
        foreach(bool vertical in new[]{false,true}){
            var item=new MenuItem{Header=T(vertical?"arrange_vertical":"arrange_horizontal")};
            item.Click+=(_,_)=>{wall?.Reset(vertical);wallCanvas.Fit();};menu.Items.Add(item);
        }
        menu.PlacementTarget=LayoutButton;menu.IsOpen=true;
    }
    /// <summary>
    /// Reads Tag as "x,y" with invariant culture, so "-1,0" gives (-1,0). A missing or malformed
    /// Tag throws.
    /// </summary>
    static (int X,int Y) Direction(Button button){
        var parts=((string)button.Tag).Split(',');
        return(int.Parse(parts[0],CultureInfo.InvariantCulture),int.Parse(parts[1],CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// The timer, stopwatch, points, remainder and gesture flag are captured per button, so each
    /// direction button has its own gesture state.
    /// </summary>
    void SetupDirection(Button button){
        DispatcherTimer hold=new(){Interval=TimeSpan.FromMilliseconds(16)};
        Stopwatch time=new();
        Point start=new(),prior=new();
        double remainder=0;
        bool gesture=false;
        (int X,int Y) axis=Direction(button);
        hold.Tick+=(_,_)=>{
            if(wall==null)return;
            if(!gesture){if(time.ElapsedMilliseconds<350)return;gesture=true;}
            // One repeat step is five device pixels, at least 1: PixelsPerDip 1.25 gives 6.25,
            // rounded to 6.
            double step=Math.Max(1,Math.Round(wallCanvas.PixelsPerDip*5));
            wall.Move(axis.X*step,axis.Y*step);wallCanvas.Redraw();
        };
        // Presses are ignored while nothing on the wall is selected.
        button.PreviewMouseLeftButtonDown+=(_,e)=>{
            if(wall?.Selected==null)return;
            start=e.GetPosition(wallCanvas);prior=start;remainder=0;gesture=false;
            // The press is left to the button as well, so a quick tap still ends in its Click.
            time.Restart();button.CaptureMouse();hold.Start();
        };
        button.PreviewMouseMove+=(_,e)=>{
            if(!button.IsMouseCaptured)return;
            Point current=e.GetPosition(wallCanvas);double distance=Math.Abs(current.X-start.X)+Math.Abs(current.Y-start.Y);
            // A press becomes a drag gesture after 350 ms or after more than 8 pixels of Manhattan
            // distance. Only then does the 16 ms repeat timer, running since the press, move
            // anything, so a quick tap stays a plain click.
            if(!gesture&&(time.ElapsedMilliseconds>=350||distance>8)){gesture=true;hold.Start();}
            if(gesture&&wall!=null){
                double scale=wallCanvas.PixelsPerDip,fine=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?.25:1;
                // Pointer motion is projected onto the button's axis and converted from pixels to
                // DIPs, with Shift giving quarter speed. The fractional remainder carries over so
                // slow motion still adds up.
                remainder+=((current.X-prior.X)*axis.X+(current.Y-prior.Y)*axis.Y)/scale*fine;
                int steps=(int)Math.Round(remainder);
                // Whole steps are multiplied by the largest distance from the press point in DIPs,
                // so movement speeds up the farther the drag goes. At scale 1, a 3 px move while
                // 20 px from start on the right button gives Move(60,0). An axis whose coordinate
                // has not left the start keeps a factor of 1.
                if(steps!=0){remainder-=steps;int distanceSteps=Math.Max(1,(int)Math.Round(Math.Max(Math.Abs(current.X-start.X),Math.Abs(current.Y-start.Y))/scale));wall.Move(axis.X*steps*(current.X==start.X?1:distanceSteps),axis.Y*steps*(current.Y==start.Y?1:distanceSteps));wallCanvas.Redraw();}
            }
            prior=current;
        };
        button.PreviewMouseLeftButtonUp+=(_,e)=>{
            hold.Stop();time.Stop();
            // A tap goes on to the button's Click, which nudges once. After a press-and-hold that
            // Click would nudge once more. The button is marked here so NudgeWall skips it, and
            // the mark is dropped at Background priority in case no Click arrives.
            if(!gesture)return;
            // Marking the event handled and setting the skip flag keeps a press-and-hold from also
            // nudging once through Click.
            button.ReleaseMouseCapture();e.Handled=true;skipDirectionClick.Add(button);
            Dispatcher.BeginInvoke(()=>skipDirectionClick.Remove(button),System.Windows.Threading.DispatcherPriority.Background);
        };
        // Stops repeating if capture is lost by any path other than release.
        button.LostMouseCapture+=(_,_)=>{hold.Stop();time.Stop();};
    }
    void NudgeWall(object sender,RoutedEventArgs e){
        // Remove both tests and consumes the skip mark, so only the Click that follows a gesture
        // is dropped.
        if(sender is not Button button||wall==null||skipDirectionClick.Remove(button))return;
        var axis=Direction(button);
        double step=Math.Max(1,Math.Round(wallCanvas.PixelsPerDip*5));
        wall.Move(axis.X*step,axis.Y*step);wallCanvas.Redraw();
    }

    public MainWindow() {
        InitializeComponent();
        var primary=DesktopWindowSize.Primary();
        screenWidth=primary.DisplayWidth;screenHeight=primary.DisplayHeight;
        // Minimums are clamped so they never exceed the initial size taken from the primary
        // display.
        MinWidth=Math.Min(MinWidth,primary.Size.Width);
        MinHeight=Math.Min(MinHeight,primary.Size.Height);
        Width=primary.Size.Width;Height=primary.Size.Height;
        HomeActions.SizeChanged+=(_,_)=>FitDockModes();
        MeetingBody.SizeChanged+=(_,_)=>UpdateMeetingLayout();
        SizeChanged+=(_,_)=>{
            UpdateWindowInsets();
            UpdateMeetingLayout();
            // Content shrinks uniformly below 520x440: a 390x440 window gives min(0.75,1), so
            // 0.75. A zero size yields scale 0, which uses Identity.
            double scale=Math.Min(1,Math.Min(ActualWidth/520,ActualHeight/440));
            PageContent.LayoutTransform=scale>0&&scale<1?new ScaleTransform(scale,scale):Transform.Identity;
            // The issue list can take at most 30% of the window height.
            IssueScroll.MaxHeight=ActualHeight*.3;
        };
        Waiting.Text=T("finding_devices");NetworkLabel.Text=T("local_network");NetworkIp.Text="—";
        VersionLabel.Text=TalriRelText.Version;
        // Fires only if the brand is still pressed with the left button held after 550 ms. It
        // marks a long press, clears the tap count and toggles between the short and full version
        // text.
        brandHold.Tick+=(_,_)=>{brandHold.Stop();if(!brandPressed||Mouse.LeftButton!=MouseButtonState.Pressed)return;
            brandLongPress=true;brandTaps=0;
            VersionLabel.Text=VersionLabel.Text==TalriRelText.Version?TalriRelText.FullVersion:TalriRelText.Version;};
        ScreenButton.Content=L("镜像","Mirror");MultipleButton.Content=L("扩展","Extend");
        PullButton.Content=L("点名","Invite a screen");MediaButton.Content=L("媒体","Media");
        MoreModes.ToolTip=L("更多投屏模式","More cast modes");
        LayoutMenuButton.Content=LayoutSymbol("auto",32,null);
        LayoutMenuButton.ToolTip=L("接收画面布局","Receiver layout");
        IdleCanvasLabel.Text=L("正在等待内容投进来","Waiting for incoming content");
        AddScreenButton.Content=T("quick_add_screen");ConnectButton.Content=T("done");
        AddressButton.ToolTip=T("more");
        WallHeading.Text=T("wall_title");WallPlayButton.Content=T("wall_play");
        ReplayButton.Content=T("replay");ModeButton.Content=T("loop");
        UndoButton.ToolTip=T("undo");RedoButton.ToolTip=T("redo");ResetButton.ToolTip=T("reset");
        WallViewport.Child=wallCanvas;wallCanvas.Changed+=WallSelectionChanged;
        foreach(var button in DirectionButtons.Children.OfType<Button>()) SetupDirection(button);
        timer.Tick+=(_,_)=>{
            RefreshUi();
            // Update checks are told the app is idle only while ready, active, visible, not in the
            // small window, with nothing sending, pending or stopping, no received tiles, and the
            // page on HOME or QUICK.
            if(!closing)updates.Tick(this,ready&&IsActive&&IsVisible&&!smallWindow&&!sending&&!pendingPlay&&!replyPending&&!stopping&&node?.IsSending==false&&tiles.Count==0&&(page=="HOME"||page=="QUICK"));
        };
        bannerTimer.Tick+=(_,_)=>{bannerTimer.Stop();HideFeedback(Banner);};
        SourceInitialized+=(_,_)=>UpdateTitleControls();
        AssignTitleButtonName(DockPreviewButton,L("更换图片或视频","Change photo or video"));
        DockPreviewLayer.LayoutUpdated+=(_,_)=>PositionDockPreview();
        StateChanged+=(_,_)=>{UpdateTitleControls();
            // Minimizing while tiles are shown switches to the small view instead. The switch is
            // deferred and the condition checked again, so a state that changes back in between is
            // left alone.
            if(WindowState==WindowState.Minimized&&tiles.Count>0&&!smallWindow)Dispatcher.BeginInvoke(()=>{if(WindowState==WindowState.Minimized&&tiles.Count>0&&!smallWindow)SmallView(this,new());});};
        LocationChanged+=(_,_)=>UpdateWindowInsets();
        UpdateTitleControls();
        Loaded+=Start;Closing+=Shutdown;Buttons();
    }
    static string T(string key,params object[] args)=>TalriRelText.Get(key,args);
    /// <summary>
    /// Returns zh only when the UI language's two-letter code is "zh"; every other culture gets
    /// English.
    /// </summary>
    static string L(string zh,string en)=>System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="zh"?zh:en;
    /// <summary>
    /// The node receives the window's callbacks. The update timer starts only after node startup
    /// succeeds, and any failure in this sequence is shown in the waiting text instead of being
    /// thrown.
    /// </summary>
    async void Start(object sender,RoutedEventArgs e){
        try{
            node=new TalriRelNode(screenWidth,screenHeight,Show,Remove,Report,Prepare,Retire,WaitingNumber,
                AnswerQuick,RejectQuick,AnnounceLive,StartFailed);
            await (nodeStartup=node.Start());
            ready=true;
            timer.Start();
            // ShowNetwork is started without waiting for it.
            _=ShowNetwork();
            RestoreWebCast();
            ShowDeviceBadge(node.Name);
            await node.Refresh();
        }catch(Exception ex){Waiting.Text=ex.Message;}}
    /// <summary>
    /// Queued work checks closing when it runs, not when it is queued.
    /// </summary>
    void Dispatch(Action work)=>Dispatcher.BeginInvoke(()=>{if(!closing)work();});
    /// <summary>
    /// Work for a received file runs only while that file, or the opening it came from, is still
    /// shown; work for an older generation is dropped.
    /// </summary>
    void Dispatch(long? generation,Action work)=>Dispatch(()=>{if(CurrentGeneration(generation))work();});
    /// <summary>
    /// Awaitable form; a token cancelled before the work runs stops it from running.
    /// </summary>
    Task Dispatch(long? generation,Action work,CancellationToken token)=>
        Dispatcher.InvokeAsync(()=>{if(!closing&&CurrentGeneration(generation))work();},DispatcherPriority.Normal,token).Task;
    /// <summary>
    /// A null generation always counts as current. Otherwise it must match a shown tile's media
    /// file, or the opening of the selected player or frames.
    /// </summary>
    bool CurrentGeneration(long? generation)=>generation is null||tiles.Keys.Any(c=>c.MediaFile.Generation==generation)
        ||selectedPlayer?.Opening.Generation==generation||selectedFrames?.Opening.Generation==generation;
}
