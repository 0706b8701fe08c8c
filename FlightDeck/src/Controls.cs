/*
 * Defines two self-drawn WPF controls: a 50×30 toggle switch built on Button and a pill-shaped
 * indicator mark built on Border. The switch keeps no copy of its state; it reads the on/off
 * value, night mode and reduced motion through caller-supplied delegates on every render, so
 * callers must call Refresh after the state changes. Refresh moves a private Position value
 * between 0 and 1, and OnRender uses it to place the thumb. In high contrast, system brushes
 * replace all colours and the thumb jumps without animating.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FlightDeck;

/// <summary>50×30 toggle capsule that never renders on/off words inside the capsule.</summary>
public sealed class GlobalPillSwitch : Button
{
    /// <summary>
    /// Position is 0 for off and 1 for on. AffectsRender makes every animated frame redraw the
    /// thumb.
    /// </summary>
    private static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
        "Position", typeof(double), typeof(GlobalPillSwitch),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    private readonly Func<bool> value;
    private readonly Func<bool> night;
    private readonly Func<bool> reduced;
    /// <summary>
    /// When true, the switch acts as a day/night theme switch: it draws sun/moon symbols, reports
    /// day/night status, and its fill ignores the on/off value.
    /// </summary>
    private readonly bool theme;
    public GlobalPillSwitch(Func<bool> value, Func<bool> night, Func<bool> reduced, bool theme = false)
    {
        this.value = value; this.night = night; this.reduced = reduced; this.theme = theme;
        Width = 50; Height = 30; MinWidth = 50; MinHeight = 30; Padding = new Thickness(0);
        // Clearing the style and using a bare transparent Border template stops the default button
        // chrome and content from drawing, so OnRender paints everything.
        Style = null; Background = Brushes.Transparent; BorderThickness = new Thickness(0);
        Cursor = Cursors.Arrow;
        var visualTree = new FrameworkElementFactory(typeof(Border));
        visualTree.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        Template = new ControlTemplate(typeof(Button)) { VisualTree = visualTree };
        // The starting position matches the current value without animating.
        SetValue(PositionProperty, value() ? 1d : 0d);
    }
    public void Refresh(bool animate = true)
    {
        double target = value() ? 1d : 0d;
        // Screen-reader item status uses day/night words for a theme switch and on/off words
        // otherwise.
        AutomationProperties.SetItemStatus(this, theme ? (value() ? "夜间" : "日间") : (value() ? "已开启" : "已关闭"));
        InvalidateVisual();
        if (!animate || reduced() || SystemParameters.HighContrast)
        {
            // A running animation would override the local value set next, so it is removed first.
            BeginAnimation(PositionProperty, null);
            SetValue(PositionProperty, target);
            return;
        }
        // Repeated refreshes never restart the animation of a capsule that is already at its target.
        if (Math.Abs((double)GetValue(PositionProperty) - target) < .001d) { return; }
        // The 180 ms ease-out starts from the current position, even mid-slide.
        BeginAnimation(PositionProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsKeyboardFocusedProperty || e.Property == IsMouseOverProperty || e.Property == ButtonBase.IsPressedProperty)
        {
            // Every hover, pressed or focus change redraws the capsule.
            InvalidateVisual();
        }
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        bool dark = night(), hc = SystemParameters.HighContrast, on = value();
        double pos = (double)GetValue(PositionProperty);
        // A theme switch picks its fill from night mode alone; a plain switch picks from on/off
        // and then night mode.
        var fill = hc ? SystemColors.ControlBrush : TabletUi.Brush(theme ? dark ? "#34454F" : "#E7EFED" : on ? dark ? "#315A50" : "#3B8C7C" : dark ? "#3C4854" : "#D9E2E5");
        var ring = hc ? SystemColors.WindowTextBrush : TabletUi.Brush(dark ? "#5B6A74" : "#CBD8D7");
        // The 46×24 capsule with radius 12 has fully round ends inside the 50×30 bounds.
        dc.DrawRoundedRectangle(fill, new Pen(ring, .8), new Rect(2, 3, 46, 24), 12, 12);
        if (theme)
        {
            var symbol = hc ? SystemColors.WindowTextBrush : TabletUi.Brush(dark ? "#CBDBDE" : "#607A7D");
            var pen = new Pen(symbol, 1.1);
            // Each symbol sits on the side away from the thumb and swaps at the halfway point. For
            // example, at pos 1 the thumb is at x 35 and the sun at x 13.
            if (pos > .5)
            {
                dc.DrawEllipse(null, pen, new Point(13, 15), 3, 3);
                for (int i = 0; i < 8; i++)
                {
                    // Eight rays at 45° steps run from radius 4.5 to 6 around the sun.
                    double a = i * Math.PI / 4;
                    dc.DrawLine(pen, new Point(13 + 4.5 * Math.Cos(a), 15 + 4.5 * Math.Sin(a)),
                        new Point(13 + 6 * Math.Cos(a), 15 + 6 * Math.Sin(a)));
                }
            }
            else
            {
                var crescent = Geometry.Parse("M36,9 C29,10 30,20 37,21 C32,22 28,18 29,14 C29,11 32,9 36,9 Z");
                dc.DrawGeometry(symbol, null, crescent);
            }
        }
        var thumb = hc ? SystemColors.WindowTextBrush : TabletUi.Brush(dark ? "#E5EFF0" : "#FFFFFF");
        // Thumb x is 15 + pos × 20, so off gives 15, on gives 35 and pos 0.5 gives 25. It shrinks
        // slightly while pressed.
        dc.DrawEllipse(thumb, null, new Point(15 + pos * 20, 15), IsPressed ? 8.2 : 9, IsPressed ? 8.2 : 9);
    }
}

/// <summary>Rounded black/light-translucent home indicator mark.</summary>
public sealed class HomeIndicatorMark : Border
{
    public static readonly DependencyProperty IsDarkProperty = DependencyProperty.Register(
        nameof(IsDark), typeof(bool), typeof(HomeIndicatorMark),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Frozen brushes can be shared by all instances. Alpha 191 and 173 make them translucent.
    /// </summary>
    private static readonly Brush Light = Frozen(Color.FromArgb(191, 255, 255, 255));
    private static readonly Brush Dark = Frozen(Color.FromArgb(173, 17, 24, 32));
    public bool IsDark { get => (bool)GetValue(IsDarkProperty); set => SetValue(IsDarkProperty, value); }
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) { return; }
        // A radius of half the height gives semicircular ends at any size.
        dc.DrawRoundedRectangle(SystemParameters.HighContrast ? SystemColors.WindowTextBrush : IsDark ? Dark : Light, null,
            new Rect(0, 0, ActualWidth, ActualHeight), ActualHeight / 2, ActualHeight / 2);
    }
}
