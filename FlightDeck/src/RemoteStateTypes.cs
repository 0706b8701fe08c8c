namespace FlightDeck;

// One record per snapshot the remote console reads. Properties are `init`;
// an optional piece of state is null when absent.
public record RemoteState(string Page, string Overlay, bool Fullscreen,
bool Topmost, bool ReducedMotion, double Brightness, string[] Recent,
string Session, bool Recovered, string LogError, string[]? SplitApps = null,
int ActivePane = 0, string FlightCategory = "飞行计划",
bool DockEnabled = true, double DockDelay = 2, IReadOnlyDictionary<string, string>? FlightDraft = null,
int FlightSection = 0, FlightSnapshot? Flight = null,
LauncherLayout? Launcher = null, string? FolderId = null, object? Module = null,
string[]? InstalledApps = null, string TimeZone = "UTC");

// A controller action. A command names its action; the rest are the parameters
// that action takes, each null when the action doesn't use it.
public record RemoteCommand(string Action, string? Page = null,
bool? Value = null, double? Brightness = null, int? Panes = null, int? Pane = null,
string? Field = null, string? Text = null, double? Delay = null, string? Id = null,
string? Target = null, string? Source = null, string? Destination = null);
