namespace FlightDeck;

/// <summary>
/// Placement rules for the bottom launcher row of up to three slots: zone 0 is
/// the left slot, zone 1 the middle slot and zone 2 the right slot.
/// </summary>
public static class DockDropLayout
{
    public static string[] Arrange(IReadOnlyList<string> current, string primary, string app, int zone)
    {
        // Out-of-range zones leave the row unchanged.
        if (zone is < 0 or > 2) return current.ToArray();
        List<string> dock = current.Count > 0
            ? current.ToList()
            : new() { primary == "主页" ? app == "飞行" ? "检查单" : "飞行" : primary };
        // A single item has no middle slot to drop into.
        if (dock.Count == 1 && zone == 1) return dock.ToArray();
        int source = dock.IndexOf(app);
        if (source >= 0)
        {
            dock.RemoveAt(source);
            // After removal the middle slot is index 1 when anything remains, or 0 when the row
            // was just this app.
            dock.Insert(zone == 0 ? 0 : zone == 2 ? dock.Count : Math.Min(1, dock.Count), app);
        }
        else if (dock.Count < 3)
        {
            dock.Insert(zone == 0 ? 0 : zone == 2 ? dock.Count : 1, app);
        }
        else
        {
            // A full row replaces the app in the chosen slot, so the row stays at three.
            dock[zone] = app;
        }
        // Take(3) caps rows that arrived with more than three items.
        return dock.Take(3).ToArray();
    }
}
