/*
 * Builds the brand's vector mark and title strings. Mark draws into a 48-unit square and freezes
 * the drawing. Logo wraps that drawing in a sized, uniformly stretched Image that carries a
 * tooltip and an accessible name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace FlightDeck;

/// <summary>
/// QUAVANO brand mark. It is drawn natively and scales crisply at every size.
/// </summary>
internal static class QuavanoBrand
{
    public const string ChineseName = "云航·电子飞行包";
    public const string EnglishName = "QUAVANO EFB";
    public const string Tagline = "Your Flight.Your Navigation.";
    public const string WindowTitle = ChineseName + " | " + EnglishName;

    /// <summary>Mark as a DrawingImage for WPF hosts.</summary>
    public static DrawingImage Mark(Brush? color = null)
    {
        // A null brush falls back to the default brand color.
        color ??= (Brush)new BrushConverter().ConvertFromString("#168D7D")!;
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // The transparent square fixes the drawing bounds at 48x48, so the shape keeps its
            // margins and stays centered when scaled.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 48, 48));
            // F0 selects even-odd fill, so the inner triangle cuts a hole in the outer arrow
            // instead of filling it.
            dc.DrawGeometry(color, null, Geometry.Parse("F0 M24,7 L38,37 24,30 10,37 Z M24,16 L18,29 24,26 30,29 Z"));
            var track = new Pen(color, 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // This is a stroked half-circle of radius 15 centered at (24,25), running below the
            // arrow from x 9 to x 39.
            dc.DrawGeometry(null, track, Geometry.Parse("M9,25 A15,15 0 0 0 39,25"));
        }
        // Freezing makes the drawing immutable, so it can be shared across threads and rendered
        // without change tracking.
        group.Freeze();
        return new DrawingImage(group);
    }

    /// <summary>App logo element for UI hosts.</summary>
    public static Image Logo(double size, Brush? color = null)
    {
        var logo = new Image
        {
            Width = size,
            Height = size,
            Source = Mark(color),
            Stretch = Stretch.Uniform,
            ToolTip = WindowTitle
        };
        // This gives screen readers a name, because the image itself has no text.
        AutomationProperties.SetName(logo, WindowTitle + " LOGO");
        return logo;
    }
}
