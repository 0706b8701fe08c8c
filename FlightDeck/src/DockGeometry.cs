using System.Windows;

namespace FlightDeck;

/// <summary>
/// Pure Windows desktop geometry for Auto Hide.</summary>
public static class DockGeometry
{
    /// <summary>
    /// When hidden, only a strip of the window stays on screen, e.g. Left with width 300 and strip
    /// 14 gives X = work.Left − 286. The other axis is clamped inside the work area, and Max keeps
    /// a window larger than that area pinned to the top or left edge.
    /// </summary>
    public static Point Position(DockEdge edge, Rect work, Size size, Point current, bool hidden,
                                 double strip = 14)
        => edge switch
        {
            DockEdge.Left => new(hidden ? work.Left - size.Width + strip : work.Left,
                                 Math.Clamp(current.Y, work.Top, Math.Max(work.Top, work.Bottom - size.Height))),
            DockEdge.Right => new(hidden ? work.Right - strip : work.Right - size.Width,
                                 Math.Clamp(current.Y, work.Top, Math.Max(work.Top, work.Bottom - size.Height))),
            DockEdge.Top => new(Math.Clamp(current.X, work.Left, Math.Max(work.Left, work.Right - size.Width)),
                                hidden ? work.Top - size.Height + strip : work.Top),
            DockEdge.Bottom => new(Math.Clamp(current.X, work.Left, Math.Max(work.Left, work.Right - size.Width)),
                                   hidden ? work.Bottom - strip : work.Bottom - size.Height),
            _ => current
        };

    /// <summary>
    /// The edge nearest to the window's matching side wins, and only within the threshold; a tie
    /// goes to the edge that comes first in the list.
    /// </summary>
    public static DockEdge Nearest(Rect window, Rect work, double threshold = 24)
    {
        var (edge, distance) = new[]
        {
            (DockEdge.Left, Math.Abs(window.Left - work.Left)), (DockEdge.Right, Math.Abs(window.Right - work.Right)),
            (DockEdge.Top, Math.Abs(window.Top - work.Top)), (DockEdge.Bottom, Math.Abs(window.Bottom - work.Bottom))
        }.MinBy(x => x.Item2);
        return distance <= threshold ? edge : DockEdge.None;
    }
}
