/*
 * A WPF button with no chrome that draws its own icon and its hover, press and focus feedback in
 * OnRender. Two private dependency properties, hover and press amounts from 0 to 1, are animated
 * on mouse and pressed-state changes. They are registered AffectsRender, so each animation step
 * redraws. The night and reduced callbacks are read at draw and animation time, so theme and
 * motion preferences apply on the next render without rebuilding the button. High-contrast mode
 * switches to system brushes and skips animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FlightDeck;

internal sealed class StatusActionButton : Button
{
    /// <summary>
    /// 0 at rest and 1 fully hovered; it sets the opacity of the rounded background.
    /// </summary>
    static readonly DependencyProperty HoverAmountProperty = DependencyProperty.Register(
        "HoverAmount", typeof(double), typeof(StatusActionButton),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// At 1 the whole drawing shrinks by 3.5% about its centre.
    /// </summary>
    static readonly DependencyProperty PressAmountProperty = DependencyProperty.Register(
        "PressAmount", typeof(double), typeof(StatusActionButton),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    static Geometry Icon(string path)
    {
        var geometry = Geometry.Parse(path);
        // Freezing makes the geometry immutable, so the one static instance can be shared by every
        // button.
        geometry.Freeze();
        return geometry;
    }

    static Brush Brush(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Path data sits in a 24-unit box that is drawn at 0.75 scale into an 18-pixel square. An
    /// unknown symbol falls back to the menu icon.
    /// </summary>
    static readonly IReadOnlyDictionary<string, Geometry> Icons = new Dictionary<string, Geometry>
    {
        ["home"] = Icon("M3,10.5 L12,3.5 21,10.5 M5.5,9.5 L5.5,20 9.5,20 9.5,13.5 14.5,13.5 14.5,20 18.5,20 18.5,9.5"),
        ["menu"] = Icon("M3,6 L21,6 M3,12 L21,12 M3,18 L21,18"),
        ["control"] = Icon("M3,7 L8,7 M12,7 L21,7 M3,17 L14,17 M18,17 L21,17 M10,4.5 A2.5,2.5 0 1 0 10,9.5 A2.5,2.5 0 1 0 10,4.5 M16,14.5 A2.5,2.5 0 1 0 16,19.5 A2.5,2.5 0 1 0 16,14.5"),
        ["minimize"] = Icon("M4,15 L20,15"),
        ["close"] = Icon("M5.5,5.5 L18.5,18.5 M18.5,5.5 L5.5,18.5"),
        ["pin"] = Icon("M8,3 L16,3 M9,3 L9,9 6,13 18,13 15,9 15,3 M12,13 L12,21"),
        ["fullscreen"] = Icon("M4,9 L4,4 9,4 M15,4 L20,4 20,9 M20,15 L20,20 15,20 M9,20 L4,20 4,15"),
        ["motion"] = Icon("M4,7 L13,7 M4,12 L10,12 M4,17 L13,17 M16,5 L21,12 16,19"),
        ["sun"] = Icon("M8,12 A4,4 0 1 0 16,12 A4,4 0 1 0 8,12 M12,2 L12,4 M12,20 L12,22 M2,12 L4,12 M20,12 L22,12 M5,5 L6.5,6.5 M17.5,17.5 L19,19 M19,5 L17.5,6.5 M6.5,17.5 L5,19"),
        ["back"] = Icon("M15,5 L8,12 15,19"),
        ["forward"] = Icon("M9,5 L16,12 9,19"),
        ["refresh"] = Icon("M20,10 A8,8 0 1 0 20,15 M20,4 L20,10 14,10"),
        ["more"] = Icon("M4,12 L4.1,12 M12,12 L12.1,12 M20,12 L20.1,12"),
    };

    static readonly Brush DayHover = Brush("#E8EEEF");
    static readonly Brush NightHover = Brush("#263741");
    /// <summary>
    /// The close button uses its own background pair, plus danger colours for its glyph on hover.
    /// </summary>
    static readonly Brush DayClose = Brush("#F9ECEE");
    static readonly Brush NightClose = Brush("#392A31");
    static readonly Brush DayDanger = Brush("#AB5260");
    static readonly Brush NightDanger = Brush("#E4A7B3");

    readonly string symbol;
    readonly Func<bool> night;
    readonly Func<bool> reduced;

    public StatusActionButton(string symbol, Func<bool> night, Func<bool> reduced)
    {
        this.symbol = symbol; this.night = night; this.reduced = reduced;
        // Clearing Style removes the theme chrome. The bare transparent Border template keeps the
        // whole area hit-testable while OnRender does all the drawing.
        Style = null; FocusVisualStyle = null; BorderThickness = new(0); Padding = new(0);
        Background = Brushes.Transparent; Cursor = Cursors.Arrow; IsTabStop = true;
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    void Animate(DependencyProperty property, double target)
    {
        // Removing the running animation first matters: otherwise it would keep overriding the
        // value set directly.
        if (reduced() || SystemParameters.HighContrast)
        {
            BeginAnimation(property, null);
            SetValue(property, target);
            return;
        }
        // Press runs 85 ms and hover 110 ms; each animation starts from the current animated
        // value.
        BeginAnimation(property, new DoubleAnimation(target,
            TimeSpan.FromMilliseconds(property == PressAmountProperty ? 85 : 110))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    { base.OnMouseEnter(e); Animate(HoverAmountProperty, 1); }

    protected override void OnMouseLeave(MouseEventArgs e)
    { base.OnMouseLeave(e); Animate(HoverAmountProperty, 0); }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsPressedProperty)
            Animate(PressAmountProperty, IsPressed ? 1 : 0);
        // These properties change what OnRender draws but are not render-affecting on their own,
        // so a redraw is forced.
        if (e.Property == ForegroundProperty || e.Property == IsKeyboardFocusedProperty ||
            e.Property == IsEnabledProperty)
            InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var hover = (double)GetValue(HoverAmountProperty);
        var press = (double)GetValue(PressAmountProperty);
        var dark = night();
        var close = symbol == "close";
        var highContrast = SystemParameters.HighContrast;
        // Inset by 1 pixel on each side and clamped at zero for tiny sizes.
        var focus = new Rect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2));
        // Full press gives a scale of 0.965 about the centre.
        dc.PushTransform(new ScaleTransform(1 - .035 * press, 1 - .035 * press,
            ActualWidth / 2, ActualHeight / 2));
        // Keyboard focus alone shows the background at 0.65 opacity.
        var opacity = Math.Max(Math.Max(hover, press), IsKeyboardFocused ? .65 : 0);
        if (opacity > 0)
        {
            dc.PushOpacity(opacity);
            dc.DrawRoundedRectangle(highContrast ? SystemColors.HighlightBrush :
                close ? (dark ? NightClose : DayClose) :
                (dark ? NightHover : DayHover), null, focus, 7, 7);
            dc.Pop();
        }
        // The close glyph turns to the danger colour once hover passes 0.1. In high contrast,
        // highlight text is used over a filled background.
        Brush foreground = !highContrast ? (close && hover > .1 ? (dark ? NightDanger : DayDanger) : Foreground) :
            opacity > 0 ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush;
        var pen = new Pen(foreground, 1.65)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
          LineJoin = PenLineJoin.Round };
        dc.PushOpacity(IsEnabled ? .92 : .35);
        // Centres the 18-pixel icon box (24 × 0.75) in the button.
        dc.PushTransform(new TranslateTransform((ActualWidth - 18) / 2,
            (ActualHeight - 18) / 2));
        dc.PushTransform(new ScaleTransform(.75, .75));
        dc.DrawGeometry(null, pen, Icons.GetValueOrDefault(symbol, Icons["menu"]));
        // Pops the four remaining pushes: the icon scale, the translation, the opacity and the
        // press scale.
        dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
    }
}
