/*
 * Models the launcher desktop's widgets and settings, and places widgets and home apps on a grid
 * of square cells at most 200 rows deep. Normalize coerces loaded state into the ranges
 * DesktopGrid relies on. Resolve computes each item's cell: it keeps stored positions that fit and
 * scans row by row for the first free slot for the rest. Move checks a drag against that resolved
 * layout before writing the position back into the model. DesktopLayoutGuides draws empty cell
 * outlines only for the rows inside the visible viewport.
 */
using System.Windows;
using System.Windows.Media;

namespace FlightDeck;

public sealed class DesktopLayoutState
{
    public int Columns { get; set; } = 8;
    public string Theme { get; set; } = "precision";
    public string Font { get; set; } = "Microsoft YaHei UI";
    public bool FreePlacement { get; set; }
    public List<DesktopWidget> Widgets { get; set; } = [];

    public void Normalize()
    {
        Columns = Math.Clamp(Columns, 4, 16);
        Theme = Theme is "precision" or "aviation" or "graphite" ? Theme : "precision";
        Font = string.IsNullOrWhiteSpace(Font) || Font.Length > 100 ? "Microsoft YaHei UI" : Font;
        Widgets ??= [];
        // Unknown kinds are dropped, and only the first 16 remaining widgets are kept, in their
        // saved order.
        Widgets = Widgets.Where(x => x.Kind is "clock" or "weather" or "route").Take(16).ToList();
        var ids = new HashSet<string>();
        foreach (var widget in Widgets)
        {
            // Blank or repeated IDs get a fresh GUID, because Resolve and Move look widgets up by
            // ID; the first holder of a duplicate ID keeps it.
            if (string.IsNullOrWhiteSpace(widget.Id) || !ids.Add(widget.Id))
            {
                widget.Id = Guid.NewGuid().ToString("N");
                ids.Add(widget.Id);
            }
            // Any size other than 4, such as 3 or 0, becomes 2.
            widget.Size = widget.Size == 4 ? 4 : 2;
            // An off-grid coordinate, for example CellX 16, clears both coordinates, so Resolve
            // finds the widget a new slot.
            if (widget.CellX is < 0 or > 15 || widget.CellY is < 0 or > 199)
                widget.CellX = widget.CellY = null;
        }
    }
}

public sealed class DesktopWidget
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "clock";
    public int Size { get; set; } = 2;
    public int? CellX { get; set; }
    public int? CellY { get; set; }
    public bool ShowDate { get; set; } = true;
    public bool ShowSeconds { get; set; }
    public bool ShowWeatherDetails { get; set; } = true;
    public bool ShowFlightDetails { get; set; } = true;
    public string WeatherAirport { get; set; } = "departure";
}

public sealed record DesktopCell(string Id, int X, int Y, int Size, bool Widget);

public static class DesktopGrid
{
    public const double CellPitch = 120, Gap = 14;

    /// <summary>
    /// A width of 1000 gives floor(1000/120) = 8 columns; widths below 480 count as 480 and give 4,
    /// and 2500 would give 20, which is clamped to 16.
    /// </summary>
    public static int ColumnsFor(double width) =>
        Math.Clamp((int)Math.Floor(Math.Max(480, width) / CellPitch), 4, 16);

    /// <summary>
    /// Uses half-open intervals, so edges that only touch do not overlap: a size-2 cell at X 0 and
    /// one at X 2 fail 0+2 &gt; 2.
    /// </summary>
    public static bool Overlaps(DesktopCell a, DesktopCell b) =>
        a.X < b.X + b.Size && a.X + a.Size > b.X && a.Y < b.Y + b.Size && a.Y + a.Size > b.Y;

    /// <summary>
    /// A cell with the same Id is ignored, so an item never blocks its own move.
    /// </summary>
    public static bool Fits(IEnumerable<DesktopCell> cells, DesktopCell candidate, int columns) =>
        candidate.X >= 0 && candidate.Y >= 0 && candidate.X + candidate.Size <= columns &&
        candidate.Y + candidate.Size <= 200 && !cells.Any(x => x.Id != candidate.Id && Overlaps(x, candidate));

    /// <summary>
    /// Only placed cells are returned; an item with no free slot anywhere is left out.
    /// </summary>
    public static IReadOnlyList<DesktopCell> Resolve(LauncherLayout layout, int responsiveColumns)
    {
        var free = layout.Desktop.FreePlacement;
        var columns = free ? layout.Desktop.Columns : Math.Clamp(responsiveColumns, 4, 16);
        var cells = new List<DesktopCell>();
        var pending = new List<(DesktopCell cell, Action<int, int> save)>();
        foreach (var widget in layout.Desktop.Widgets)
        {
            // In responsive mode a widget that already has stored coordinates gets no save
            // callback. For example, a size-2 widget stored at X 7 fails 7+2 <= 8 on 8 columns and
            // is placed elsewhere, but it keeps X 7 for wider grids.
            Action<int, int>? save = !free && widget.CellX is not null && widget.CellY is not null
                ? null : (x, y) => { widget.CellX = x; widget.CellY = y; };
            // Missing coordinates become -1, which Fits rejects, so the item is queued.
            Add(new DesktopCell(widget.Id, widget.CellX ?? -1, widget.CellY ?? -1, widget.Size, true), save);
        }
        foreach (var app in layout.Home)
        {
            var cell = new DesktopCell(app.Id, app.CellX ?? -1, app.CellY ?? -1, 1, false);
            // In responsive mode every app is queued and placed in the first free slot, ignoring
            // and never saving its stored cell.
            if (free) Add(cell, (x, y) => { app.CellX = x; app.CellY = y; });
            else pending.Add((cell, null!));
        }

        void Add(DesktopCell cell, Action<int, int>? save)
        {
            if (Fits(cells, cell, columns))
            {
                cells.Add(cell);
                return;
            }
            pending.Add((cell, save!));
        }

        // OrderBy is stable: free mode keeps the queue order, while responsive mode places apps
        // before widgets that missed their stored cell.
        foreach (var (cell, save) in pending.OrderBy(x => free || !x.cell.Widget ? 0 : 1))
        {
            var placed = false;
            // The scan runs row by row from the top-left, and the first fitting cell wins.
            for (var y = 0; y <= 200 - cell.Size && !placed; y++)
                for (var x = 0; x <= columns - cell.Size; x++)
                {
                    var next = cell with { X = x, Y = y };
                    if (!Fits(cells, next, columns)) continue;
                    cells.Add(next);
                    save?.Invoke(x, y);
                    placed = true;
                    break;
                }
        }
        return cells;
    }

    public static bool Move(LauncherLayout layout, string id, bool widget, int x, int y, int columns)
    {
        var cells = Resolve(layout, columns);
        var current = cells.FirstOrDefault(c => c.Id == id && c.Widget == widget);
        if (current is null) return false;
        var next = current with { X = x, Y = y };
        var limit = layout.Desktop.FreePlacement ? layout.Desktop.Columns : columns;
        // In responsive mode a widget is checked only against other widgets, because apps flow
        // around widgets on the next Resolve.
        var domain = widget && !layout.Desktop.FreePlacement ? cells.Where(c => c.Widget) : cells;
        if (!Fits(domain, next, limit)) return false;
        if (widget)
        {
            var item = layout.Desktop.Widgets.First(w => w.Id == id);
            item.CellX = x;
            item.CellY = y;
        }
        else
        {
            var app = layout.Home.First(w => w.Id == id);
            app.CellX = x;
            app.CellY = y;
        }
        return true;
    }
}

public sealed class DesktopLayoutGuides : FrameworkElement
{
    /// <summary>
    /// Frozen brushes and pens are immutable, so these static instances are shared by all guides.
    /// </summary>
    private static readonly Brush LightFill = Frozen(Color.FromArgb(8, 100, 149, 137));
    private static readonly Brush DarkFill = Frozen(Color.FromArgb(12, 139, 195, 176));
    private static readonly Pen LightLine = Line(Color.FromArgb(82, 105, 137, 128));
    private static readonly Pen DarkLine = Line(Color.FromArgb(101, 124, 154, 148));

    public int Columns { get; set; } = 8;
    public int Rows { get; set; } = 4;
    public double Pitch { get; set; } = DesktopGrid.CellPitch;
    public double ViewTop { get; set; }
    public double ViewHeight { get; set; } = 800;
    public bool Night { get; set; }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen Line(Color color)
    {
        var pen = new Pen(Frozen(color), .75);
        pen.Freeze();
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Pitch <= 0) return;
        // For ViewTop 250, ViewHeight 800 and Pitch 120, rows run from floor(238/120) = 1 up to
        // ceil(1170/120) = 10, capped at Rows.
        var top = Math.Clamp((int)Math.Floor(Math.Max(0, ViewTop - 12) / Pitch), 0, Rows);
        var bottom = Math.Clamp((int)Math.Ceiling((ViewTop + ViewHeight + Pitch) / Pitch), top, Rows);
        for (var y = top; y < bottom; y++)
            for (var x = 0; x < Columns; x++)
            {
                // Each cell is inset 5 pixels per side, so a 120 pitch draws 110-pixel squares.
                var rect = new Rect(x * Pitch + 5, y * Pitch + 5, Pitch - 10, Pitch - 10);
                dc.DrawRoundedRectangle(Night ? DarkFill : LightFill, Night ? DarkLine : LightLine, rect, 14, 14);
            }
    }
}
