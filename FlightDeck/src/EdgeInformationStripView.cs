/*
 * Draws a WPF strip along a screen edge, laid out horizontally or vertically. It shows two lanes
 * of data fields on either side of a centre block, which holds departure and arrival labels and a
 * plane marker, plus an optional progress line. Property setters queue a new measure or render
 * pass, so OnRender always draws from the stored preferences and snapshot. Regions splits the
 * current size into left, centre and right rectangles, and OnRender, DropSlot and FieldAt all use
 * that split, so tooltips and drag-and-drop targets match what is drawn.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace FlightDeck;

public sealed class EdgeInformationStripView : FrameworkElement
{
    private EdgeInformationPreferences preferences = new();
    private bool vertical;
    private bool night;
    private bool preview;
    /// <summary>
    /// Placeholder snapshot so rendering and tooltips have data to format before the first real
    /// snapshot is assigned.
    /// </summary>
    private EdgeStripSnapshot snapshot = new(new(false, 0, 0, 0, 0, 0, 0, 0, 0, "—", "—", "—", "—", null, null, TimeSpan.Zero, "—", ""), "—", "—", null);
    private EdgeDropSlot? drop;
    private static readonly Typeface Labels = new("Microsoft YaHei UI");
    private static readonly Typeface Values = new("Bahnschrift, Microsoft YaHei UI");
    private static readonly Geometry Plane = Geometry.Parse("M0,-6 L1.6,-1.4 7,1 7,2 1.5,1.2 1.2,4.6 3,6 3,7 0,6 -3,7 -3,6 -1.2,4.6 -1.5,1.2 -7,2 -7,1 -1.6,-1.4 Z");
    private static readonly Dictionary<string, Geometry> Icons = new(){
        ["altitude"]=Geometry.Parse("M2,12 L8,2 14,12 M8,2 L8,14 M5,14 L11,14"),["airspeed"]=Geometry.Parse("M2,12 A6,6 0 1 1 14,12 M8,9 L12,4"),["heading"]=Geometry.Parse("M8,1 L13,13 8,10 3,13 Z"),["phase"]=Geometry.Parse("M2,10 L6,10 8,3 10,13 12,7 15,7"),["location"]=Geometry.Parse("M8,15 C6,12 2,9 2,6 A6,6 0 0 1 14,6 C14,9 10,12 8,15 M8,4 A2,2 0 1 0 8,8 A2,2 0 1 0 8,4"),["clock"]=Geometry.Parse("M8,1 A7,7 0 1 0 8,15 A7,7 0 1 0 8,1 M8,4 L8,8 11,10"),["groundSpeed"]=Geometry.Parse("M1,8 L14,8 M10,4 L14,8 10,12"),["verticalSpeed"]=Geometry.Parse("M4,2 L4,14 M1,5 L4,2 7,5 M12,2 L12,14 M9,11 L12,14 15,11")};
    /// <summary>
    /// Preferences change the strip thickness through EdgeStripMetrics, so both measure and render
    /// are invalidated; Night and Preview only need a redraw.
    /// </summary>
    public EdgeInformationPreferences Preferences { get => preferences; set { preferences = value; InvalidateMeasure(); InvalidateVisual(); } }
    /// <summary>
    /// When the new value is equal to the current one by the type's == operator, no redraw is
    /// queued.
    /// </summary>
    public EdgeStripSnapshot Snapshot { get => snapshot; set { if (snapshot == value) return; snapshot = value; InvalidateVisual(); } }
    public bool Vertical { get => vertical; set { vertical = value; InvalidateMeasure(); InvalidateVisual(); } }
    public bool Night { get => night; set { night = value; InvalidateVisual(); } }
    public bool Preview { get => preview; set { preview = value; InvalidateVisual(); } }
    public EdgeDropSlot? Highlight { get => drop; set { if (drop == value) return; drop = value; InvalidateVisual(); } }
    public EdgeInformationStripView()
    {
        UseLayoutRounding = SnapsToDevicePixels = true; ClipToBounds = true; Cursor = Cursors.Arrow;
        // The tooltip is rebuilt on every mouse move. Outside any field it shows a fixed hint;
        // over the phase field it adds the phase source on a second line.
        MouseMove += (_, e) => { var field=FieldAt(e.GetPosition(this)); ToolTip=field is null ? "移入展开云航·电子飞行包" : $"{EdgeInformation.Fields[field]} · {EdgeInformation.Format(field,snapshot.Information,DateTimeOffset.UtcNow)}{(field=="phase"?$"\n{snapshot.Information.PhaseSource}":"")}"; };
    }

    /// <summary>
    /// An unbounded available size falls back to 760 tall when vertical or 1280 wide when
    /// horizontal.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    => Vertical
        ? new(EdgeStripMetrics.Thickness(preferences, true), double.IsInfinity(available.Height) ? 760 : available.Height)
        : new(double.IsInfinity(available.Width) ? 1280 : available.Width, EdgeStripMetrics.Thickness(preferences, false));

    /// <summary>
    /// Brushes are frozen, and a new one is built on every render call.
    /// </summary>
    private static Brush Brush(string value) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); brush.Freeze(); return brush; }
    /// <summary>
    /// Worked example, horizontal at 100% scale, 1000 wide: pad 10, centre clamp(190,132,210)=190,
    /// lateral (1000-190-40)/2=385, giving left x=10, centre x=405, right x=605 ending at 990. When
    /// vertical, the centre is a fixed 80 tall and the sides share what is left.
    /// </summary>
    private (Rect Left, Rect Centre, Rect Right, double Phase) Regions()
    {
        var pad = 10 * preferences.ScalePercent / 100.0;
        // A progress band is reserved above or before the lanes only when the strip is enabled and
        // progress is shown.
        var phaseHeight = preferences.Enabled && preferences.ShowFlightProgress ? 20 * preferences.ScalePercent / 100.0 : 0;
        if (vertical)
        {
            var start = pad + phaseHeight;
            var width = Math.Max(0, ActualWidth - pad * 2);
            // The side height is clamped at zero when the strip is too short for the 80-unit
            // centre plus padding.
            var side = Math.Max(0, (ActualHeight - phaseHeight - 80 - pad * 2) / 2);
            return (new(pad, start, width, side), new(pad, start + side, width, 80), new(pad, start + side + 80, width, side), phaseHeight);
        }
        var center = Math.Clamp(ActualWidth * .19, 132, 210);
        var lateral = Math.Max(0, (ActualWidth - center - pad * 4) / 2);
        return (new(pad, phaseHeight, lateral, Math.Max(0, ActualHeight - phaseHeight)), new(pad * 2 + lateral, phaseHeight, center, Math.Max(0, ActualHeight - phaseHeight)), new(pad * 3 + lateral + center, phaseHeight, lateral, Math.Max(0, ActualHeight - phaseHeight)), phaseHeight);
    }

    /// <summary>
    /// Returns an insertion index into the full stored lane list, not the visible one. Example: 3
    /// visible fields, lane 300 long, point 160 along: 1.6 rounds to 2, so the slot is the stored
    /// index of visible[2]. A result equal to the visible count appends at the end.
    /// </summary>
    public EdgeDropSlot? DropSlot(Point point)
    {
        if (!preferences.Enabled) return null;
        foreach (var lane in new[] { (Area: Regions().Left, Right: false, Fields: preferences.Left), (Area: Regions().Right, Right: true, Fields: preferences.Right) })
        {
            if (!lane.Area.Contains(point)) continue;
            var visible = DisplayFields(lane.Fields);
            var along = vertical ? point.Y - lane.Area.Top : point.X - lane.Area.Left;
            var length = vertical ? lane.Area.Height : lane.Area.Width;
            var visiblePosition = Math.Clamp((int)Math.Round(along / Math.Max(1, length) * visible.Count), 0, visible.Count);
            var position = visiblePosition == visible.Count ? lane.Fields.Count : lane.Fields.IndexOf(visible[visiblePosition]);
            return new EdgeDropSlot(lane.Right, position);
        }
        return null;
    }

    /// <summary>
    /// Truncates rather than rounds, so the point picks the cell it lies in. Example: 3 fields over
    /// 300, point at 299 gives 2.99, which becomes 2. The clamp keeps the far edge in range.
    /// </summary>
    public string? FieldAt(Point point)
    {
        if (!preferences.Enabled) return null;
        foreach (var lane in new[] { (Area: Regions().Left, Fields: DisplayFields(preferences.Left)), (Area: Regions().Right, Fields: DisplayFields(preferences.Right)) })
        {
            // Empty lanes are skipped; the clamp below needs at least one field.
            if (!lane.Area.Contains(point) || lane.Fields.Count == 0) continue;
            var along = vertical ? point.Y - lane.Area.Top : point.X - lane.Area.Left;
            var length = vertical ? lane.Area.Height : lane.Area.Width;
            return lane.Fields[Math.Clamp((int)(along / Math.Max(1, length) * lane.Fields.Count), 0, lane.Fields.Count - 1)];
        }
        return null;
    }

    /// <summary>
    /// Returns the lane list itself when the phase is shown, otherwise a filtered copy without
    /// "phase".
    /// </summary>
    private IReadOnlyList<string> DisplayFields(List<string> lane) => preferences.ShowFlightPhase ? lane : lane.Where(field=>field!="phase").ToArray();

    protected override void OnRender(DrawingContext dc)
    {
        // In high-contrast mode, system brushes are used and muted, accent and rule all collapse
        // to the text colour.
        var highContrast = SystemParameters.HighContrast;
        Brush background = highContrast ? SystemColors.WindowBrush : Brush(night ? "#131F27" : "#FAFCFC"), ink = highContrast ? SystemColors.WindowTextBrush : Brush(night ? "#E7EDF0" : "#233C46"), muted = highContrast ? ink : Brush(night ? "#92A7AF" : "#6C838A"), accent = highContrast ? ink : Brush(night ? "#9FD5C8" : "#287D70"), rule = highContrast ? ink : Brush(night ? "#31434B" : "#DCE6E7");
        var pen = new Pen(rule, 1);
        dc.DrawRoundedRectangle(background, pen, new(0, 0, ActualWidth, ActualHeight), preview ? 9 : 0, preview ? 9 : 0);
        // When disabled, only a centred accent line is drawn; Math.Max keeps its end from falling
        // before its start on tiny sizes.
        if (!preferences.Enabled)
        {
            if (vertical) dc.DrawLine(new(accent, 1.5), new(ActualWidth / 2, 8), new(ActualWidth / 2, Math.Max(8, ActualHeight - 8)));
            else dc.DrawLine(new(accent, 1.5), new(8, ActualHeight / 2), new(Math.Max(8, ActualWidth - 8), ActualHeight / 2));
            return;
        }
        var scale = preferences.ScalePercent / 100.0;
        // The font factor compounds both percentages, e.g. 120% font at 150% scale gives 1.8.
        var font = preferences.FontPercent / 100.0 * scale;
        var regions = Regions();
        Text(regions.Left, DisplayFields(preferences.Left), false, dc, pen, muted, accent, ink, font);
        Text(regions.Right, DisplayFields(preferences.Right), true, dc, pen, muted, accent, ink, font);

        var centre = regions.Centre;
        if (vertical)
        {
            var y = centre.Top;
            // Vertical: the departure label sits above the arrival label, with the plane between
            // them, rotated 180.
            Label(dc, snapshot.Departure, new(centre.Left, y + 8), 13 * font, accent, centre.Width, Values);
            Label(dc, snapshot.Arrival, new(centre.Left, y + 48), 13 * font, accent, centre.Width, Values);
            DrawPlane(dc, new(centre.Left + centre.Width / 2, y + 35), accent, .65 * scale, 180);
        }
        else
        {
            // Horizontal: each label takes an outer 40% of the centre, and the plane sits in the
            // middle, rotated 90.
            var y = centre.Top + centre.Height / 2;
            Label(dc, snapshot.Departure, new(centre.Left, y - 8 * font), 13 * font, accent, centre.Width * .4, Values);
            Label(dc, snapshot.Arrival, new(centre.Left + centre.Width * .6, y - 8 * font), 13 * font, accent, centre.Width * .4, Values);
            DrawPlane(dc, new(centre.Left + centre.Width / 2, y), accent, .7 * scale, 90);
        }
        if (preferences.ShowFlightProgress)
        {
            // The progress track is centred in the band, inset 12 when vertical and 24 when
            // horizontal.
            var y = regions.Phase / 2; var start = vertical ? 12 : 24; var end = ActualWidth - (vertical ? 12 : 24);
            dc.DrawLine(new(rule, 2), new(start, y), new(end, y));
            // A null or non-finite progress draws only the track. Example: width 1000, progress .4
            // gives a position of 24+.4*952=404.8.
            if (snapshot.Progress is { } progress && double.IsFinite(progress))
            {
                var position = start + Math.Clamp(progress, 0, 1) * (end - start);
                dc.DrawLine(new(accent, 2), new(start, y), new(position, y));
                DrawPlane(dc, new(position, y), accent, .5 * scale, 90);
            }
        }
    }

    /// <summary>
    /// Transforms are pushed translate, rotate, scale, so the path is scaled, then rotated about
    /// its origin, then moved to the point; the three Pops restore the context.
    /// </summary>
    private static void DrawPlane(DrawingContext dc, Point point, Brush colour, double scale, double rotate)
    {
        dc.PushTransform(new TranslateTransform(point.X, point.Y));
        dc.PushTransform(new RotateTransform(rotate));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(colour, null, Plane);
        dc.Pop(); dc.Pop(); dc.Pop();
    }

    /// <summary>
    /// Draws one lane: a preview placeholder, the drop highlight, then equal-sized cells with
    /// label, icon, value and separators.
    /// </summary>
    private void Text(Rect area, IReadOnlyList<string> fields, bool right, DrawingContext dc, Pen pen, Brush muted, Brush accent, Brush ink, double font)
    {
        if (preview && fields.Count == 0) Label(dc, right ? "右侧 · 拖入字段" : "左侧 · 拖入字段", new(area.Left, area.Top + Math.Max(0, (area.Height - 14) / 2)), 10 * font, muted, area.Width);
        // The highlight and insertion line appear only on the lane whose side matches the current
        // drop slot.
        if (drop?.Right == right)
        {
            var fill = new SolidColorBrush(((SolidColorBrush)accent).Color) { Opacity = .10 };
            dc.DrawRoundedRectangle(fill, new(accent, 1), area, 5, 5);
            var positions = right ? preferences.Right : preferences.Left;
            // Maps the stored insertion index to a visible fraction by counting the visible fields
            // before it. Example: stored [a, phase, b] with phase hidden and Position 2 gives 1
            // visible of 2, so the ratio is .5. An empty lane uses the middle.
            var ratio = fields.Count == 0 ? .5 : (double)DisplayFields(positions.Take(drop.Position).ToList()).Count / fields.Count;
            if (vertical) { var y = area.Top + area.Height * ratio; dc.DrawLine(new(accent, 2), new(area.Left + 4, y), new(area.Right - 4, y)); }
            else { var x = area.Left + area.Width * ratio; dc.DrawLine(new(accent, 2), new(x, area.Top + 5), new(x, area.Bottom - 5)); }
        }
        for (var index = 0; index < fields.Count; index++)
        {
            var row = vertical
                ? new Rect(area.Left, area.Top + index * area.Height / fields.Count, area.Width, area.Height / fields.Count)
                : new Rect(area.Left + index * area.Width / fields.Count, area.Top, area.Width / fields.Count, area.Height);
            // Vertically centres a block 31*font tall that holds the small label and the value
            // below it.
            var baseline = row.Top + Math.Max(0, (row.Height - 31 * font) / 2); var width = Math.Max(1, row.Width - 4); var field = fields[index];
            Label(dc, EdgeInformation.Fields[field], new(row.Left + 2, baseline), 8.5 * font, muted, width);
            // The icon sits 28*font left of the cell centre, but never closer than 3 to the cell's
            // left edge.
            Icon(field, new(row.Left + Math.Max(3, row.Width / 2 - 28 * font), baseline - .1 * font), dc, muted, font);
            // The phase value is drawn in the accent colour; other values use the ink colour.
            Label(dc, EdgeInformation.Format(field, snapshot.Information, DateTimeOffset.UtcNow), new(row.Left + 2, baseline + 14 * font), 13.5 * font, field=="phase" ? accent : ink, width, Values);
            // Separators go before every cell except the first, inset 25% or 28% from the cell
            // ends.
            if (index > 0)
            {
                if (vertical) dc.DrawLine(pen, new(row.Left + row.Width * .25, row.Top), new(row.Right - row.Width * .25, row.Top));
                else dc.DrawLine(pen, new(row.Left, row.Top + row.Height * .28), new(row.Left, row.Bottom - row.Height * .28));
            }

        }
    }

    private void Icon(string field, Point point, DrawingContext dc, Brush muted, double font)
    {
        // Fields without their own icon fall back to the clock icon.
        var icon = Icons.GetValueOrDefault(field, Icons["clock"]);
        dc.PushTransform(new TranslateTransform(point.X, point.Y));
        dc.PushTransform(new ScaleTransform(.58 * font, .58 * font));
        // Stroke width is divided by the font factor to offset the scale transform; the .6 floor
        // limits how thick it gets at small sizes.
        dc.DrawGeometry(null, new(muted, 1.2 / Math.Max(.6, font)), icon);
        dc.Pop(); dc.Pop();
    }

    private void Label(DrawingContext dc, string text, Point point, double size, Brush colour, double width, Typeface? face = null)
    {
        // Text is skipped when there is no usable width; otherwise it is one centred line, trimmed
        // with an ellipsis, with a minimum size of 6.
        if (width <= 1) return;
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face ?? Labels, Math.Max(6, size), colour, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, width), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
        dc.DrawText(formatted, point);
    }
}
