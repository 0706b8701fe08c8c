/*
 * Draws an attitude indicator: `Update` copies pitch, bank and the live flag from a snapshot, sets
 * the tooltip and calls `InvalidateVisual`, which makes WPF run `OnRender`. `OnRender` clips to a
 * circle and rotates the sky, ground and pitch marks about the centre, then draws the bezel and
 * aircraft symbol on top without rotation. When not live, the bank rotation is dropped and muted
 * colours are used.
 */
using System.Windows;
using System.Windows.Media;
namespace FlightDeck;
internal sealed class FlightInstrument : FrameworkElement
{
    double pitch, bank;
    bool live;
    public void Update(FlightSnapshot s, bool reduced) { live = s.Live; pitch = s.Pitch; bank = s.Bank; ToolTip = live ? $"姿态仪 · 俯仰 {pitch:0.0}° / 横滚 {bank:0.0}°" : "姿态仪 · 等待模拟器"; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 1; var c = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.PushClip(new EllipseGeometry(c, r, r));
        dc.PushTransform(new RotateTransform(live ? -bank : 0, c.X, c.Y));
        // Pitch is clamped to ±40° and scaled by 0.35 px per degree, so the horizon moves at most
        // 14 px. For example, a pitch of 10 puts it 3.5 px below centre.
        double yPitch = c.Y + Math.Clamp(pitch, -40, 40) * .35;
        dc.DrawRectangle(TabletUi.Brush(live ? "#5993B0" : "#506374"), null, new Rect(-50, -70, 150, yPitch + 70));
        dc.DrawRectangle(TabletUi.Brush(live ? "#574D43" : "#364856"), null, new Rect(-50, yPitch, 150, 120));
        dc.DrawLine(new Pen(TabletUi.Brush("#C2EAF1"), 1), new Point(-40, yPitch), new Point(100, yPitch));
        foreach (int step in new[] { -2, -1, 1, 2 }) dc.DrawLine(new Pen(TabletUi.Brush("#85DEF3"), .7), new Point(c.X - 5, yPitch + step * 6), new Point(c.X + 5, yPitch + step * 6));
        // Both the clip and the rotation are popped here, so the bezel and symbol below stay
        // upright and unclipped.
        dc.Pop(); dc.Pop();
        dc.DrawEllipse(null, new Pen(TabletUi.Brush("#B2D7E5"), 1), c, r, r);
        var pen = new Pen(TabletUi.Brush("#F5DF98"), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(pen, new Point(c.X - 13, c.Y), new Point(c.X - 4, c.Y)); dc.DrawLine(pen, new Point(c.X + 4, c.Y), new Point(c.X + 13, c.Y)); dc.DrawEllipse(TabletUi.Brush("#FFE7A3"), null, c, 2, 2);
    }
}
