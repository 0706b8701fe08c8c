using System.Collections.Concurrent;
using System.Windows.Media;

namespace FlightDeck;

/// <summary>
/// The shell's theme and its brushes. Brush is called inside OnRender, so each colour is parsed
/// once and handed out as a cached, frozen brush.
/// </summary>
internal static class TabletUi
{
    static readonly ConcurrentDictionary<string, Brush> brushes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The shell's theme, set by the main window.</summary>
    public static bool Night { get; set; }
    /// <summary>A frozen brush for "#RRGGBB" or "#AARRGGBB".</summary>
    public static Brush Brush(string hex) => brushes.GetOrAdd(hex, value =>
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    });
}
