/*
 * Shows one line of text that, when wider than its slot, gets the full text as tooltip and is
 * either trimmed with an ellipsis or, with the system's client-area animation on, slid sideways in
 * a loop. Measure records the text's unclipped width. Arrange compares that width with the given
 * width and either trims or starts the slide on the inner TextBlock's transform. Text, visibility,
 * load and animation-setting changes clear the slide so the next arrange rebuilds it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalriRel.Windows;

public sealed class OverflowText : Decorator
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(OverflowText),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure, (d, e) => ((OverflowText)d).ChangeText((string)e.NewValue!)));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private readonly TranslateTransform slide = new();
    private readonly TextBlock line = new() { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Overflow distance the running slide was built for; -1 means none runs, so the next animating
    /// arrange builds one.
    /// </summary>
    private double lastTravel = -1;

    public OverflowText()
    {
        Child = line;
        ClipToBounds = true;
        Focusable      = false;
        ToolTipService.SetShowOnDisabled(this, true);
        line.RenderTransform = slide;
        // The static event is unsubscribed on unload so it does not keep the control alive.
        Loaded += (_, _) => { SystemParameters.StaticPropertyChanged += MotionPreferenceChanged; InvalidateArrange(); };
        Unloaded += (_, _) => { SystemParameters.StaticPropertyChanged -= MotionPreferenceChanged; ResetMotion(); };
        IsVisibleChanged += (_, _) => { if (!IsVisible) ResetMotion(); InvalidateArrange(); };
    }

    private void ChangeText(string text)
    {
        line.Text = text ?? "";
        ResetMotion();
    }

    private void MotionPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            ResetMotion();
            InvalidateArrange();
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        // Measured with unlimited width so DesiredSize holds the full text width, from which
        // arrange computes the overflow.
        line.Measure(new Size(double.PositiveInfinity, available.Height));
        return new Size(Math.Min(available.Width, line.DesiredSize.Width), line.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size size)
    {
        double width = line.DesiredSize.Width;
        double travel = width - size.Width;
        // Overflow must reach one device pixel to count, e.g. 0.67 DIP at 150% scaling.
        bool clipped = size.Width > 0 && travel >= 1 / VisualTreeHelper.GetDpi(this).DpiScaleX;
        string? tooltip = clipped ? Text : null;
        if (!Equals(ToolTip, tooltip)) SetCurrentValue(ToolTipProperty, tooltip);

        bool animate = IsLoaded && IsVisible && clipped && SystemParameters.ClientAreaAnimation;
        // While sliding, the text gets its full width so no ellipsis shows; otherwise the slot
        // width makes the TextBlock trim.
        line.Arrange(new Rect(0, 0, animate ? width : size.Width, size.Height));
        if (!animate)
        {
            if (lastTravel >= 0) ResetMotion();
            return size;
        }
        // Repeated arranges with the same overflow keep the running slide instead of restarting
        // it.
        if (lastTravel == travel) return size;
        lastTravel = travel;

        // Timeline: rest at 0 for 1.4 s, slide at 32 DIP per second, rest at the end for 1.8 s,
        // then jump back. E.g. travel 64 slides from 1.4 s to 3.4 s in a 5.2 s cycle.
        double pause = 1.4 + travel / 32;
        var motion = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(pause + 1.8),
            RepeatBehavior = RepeatBehavior.Forever
        };
        motion.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        motion.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.4))));
        motion.KeyFrames.Add(new LinearDoubleKeyFrame(-travel, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(pause))));
        slide.BeginAnimation(TranslateTransform.XProperty, motion);
        return size;
    }

    private void ResetMotion()
    {
        lastTravel = -1;
        slide.BeginAnimation(TranslateTransform.XProperty, null);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LabelPeer(this);
    /// <summary>
    /// Presents the control to UI Automation as one text element named by Text, with the inner
    /// TextBlock hidden as a child.
    /// </summary>
    private sealed class LabelPeer(OverflowText owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string? GetClassNameCore() => "TextBlock";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override string? GetNameCore() => owner.Text;
        protected override List<AutomationPeer>? GetChildrenCore() => null;
    }
}
