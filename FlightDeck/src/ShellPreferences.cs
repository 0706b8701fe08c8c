namespace FlightDeck;

/// <summary>
/// Preferences that have no other home, kept as preferences.json under App.UserDataRoot. The dock
/// defaults are the ones RemoteState carries: on, with a 2-second delay. Recent lists the opened
/// apps, latest first, for the "最近使用" order.
/// </summary>
public sealed class ShellPreferences
{
    public bool Night { get; set; }
    public bool ReducedMotion { get; set; }
    public bool Topmost { get; set; }
    public bool SidebarHidden { get; set; }
    public bool DockEnabled { get; set; } = true;
    public double DockDelay { get; set; } = 2;
    public EdgeInformationPreferences Edge { get; set; } = new();
    public CompanionPreferences Companion { get; set; } = new();
    public ChecklistPreferences Checklist { get; set; } = new();
    public List<string> Recent { get; set; } = [];
}
