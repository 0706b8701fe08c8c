/*
 * Hosts one app package in its own WebView2, served from a per-app virtual https host and kept on
 * it. When the control loads, it builds a separate browser profile, configures it and navigates to
 * the manifest's entry page. The page then posts "ready", which opens the gate for state delivery.
 * Later page messages go to the command callback, usually followed by a fresh full state push.
 * Outgoing state and telemetry pass through a lazily built message pump that checks CanSend and
 * posts work to the dispatcher, and failure or disposal closes that gate.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FlightDeck;

public sealed class ModuleView : WebView2
{
    private readonly AppManifest manifest;
    /// <summary>
    /// Callbacks from the owner: state builds the full AppModuleState, telemetry yields the latest
    /// snapshot for partial pushes, and command runs any page action not handled here.
    /// </summary>
    private readonly Func<AppModuleState> state;
    private readonly Func<FlightSnapshot> telemetry;
    private readonly Func<string, JsonElement, Task> command;
    /// <summary>
    /// ready is set by the page's "ready" message and cleared by MapSounds before its reload;
    /// disposed is set in Dispose and checked after each await, so late callbacks do nothing.
    /// </summary>
    private bool ready, disposed;
    private bool initializing;
    private LatestMessagePump<AppModuleState, FlightSnapshot>? messagePump;
    /// <summary>
    /// Gate for all pump delivery: the page must have announced itself, the view must not have
    /// failed or been disposed, and it must be visible, except the announcer app, which keeps
    /// receiving while hidden.
    /// </summary>
    private bool CanSend => ready && !disposed && Failure.Length == 0 && (IsVisible || manifest.Id == "announcer") && CoreWebView2 is not null;
    /// <summary>
    /// Built on first use: the pump reads the gate, captures full state, takes Flight from it for
    /// telemetry and sends through SendMessage. Each queued action runs on the UI dispatcher at
    /// background priority, and a throwing delivery is logged instead of escaping the dispatcher.
    /// </summary>
    private LatestMessagePump<AppModuleState, FlightSnapshot> MessagePump => messagePump ??=
        new LatestMessagePump<AppModuleState, FlightSnapshot>(
            () => CanSend, CaptureState, s => s.Flight, SendMessage,
            action => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try { action(); }
                catch (Exception ex) { App.Log.Write("WARN", "Module", $"State delivery failed: {manifest.Id}", ex); }
            })));

    /// <summary>
    /// Outgoing messages use camelCase names, so a property Flight is sent as flight.
    /// </summary>
    private static readonly JsonSerializerOptions messageJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public event Action? SurfaceChanged;
    public event Action? FailureChanged;
    /// <summary>
    /// A non-empty Failure also closes CanSend and makes SetOccluded keep the view hidden.
    /// </summary>
    private void Fail(string message) { Failure = message; FailureChanged?.Invoke(); }
    public string Failure { get; private set; } = "";

    public ModuleView(AppManifest manifest, Func<AppModuleState> state, Func<FlightSnapshot> telemetry,
        Func<string, JsonElement, Task> command)
    {
        this.manifest = manifest;
        this.state = state;
        this.telemetry = telemetry;
        this.command = command;
        GotFocus += (_, _) => SurfaceChanged?.Invoke();
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(245, 246, 248);
        // The guard stops a repeated Loaded from creating a second environment while the first is
        // still awaiting or after the core view exists.
        Loaded += async (_, _) =>
        {
            if (initializing || CoreWebView2 is not null || disposed) return;
            initializing = true;
            try
            {
                // Each app gets its own user data folder keyed by manifest id, so browser profiles
                // are not shared between apps.
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(App.UserDataRoot, "AppsWebView2", manifest.Id));
                // The control can be disposed during an await; these checks stop setup on a dead
                // control.
                if (disposed) return;
                await EnsureCoreWebView2Async(environment);
                if (disposed) return;
                var view = CoreWebView2 ?? throw new InvalidOperationException("WebView2 not ready");
                // With host objects off, web messages are the only bridge between page and shell.
                view.Settings.AreHostObjectsAllowed = false;
                view.Settings.IsWebMessageEnabled = true;
                view.Settings.AreDefaultContextMenusEnabled = false;
                view.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppCatalog.Packages, manifest.Id),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                view.SetVirtualHostNameToFolderMapping("flightdeck-map.local", MapAssets.Folder,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                try
                {
                    // If the drag-scroll script cannot be installed, the error is logged and the
                    // app still loads without it.
                    await view.AddScriptToExecuteOnDocumentCreatedAsync(TabletDragScroll.WebPagePolicy);
                }
                catch (Exception ex) { App.Log.Write("WARN", "Module", "Could not configure scroll gestures: " + manifest.Id, ex); }
                if (disposed) return;
                view.NavigationStarting += (_, e) =>
                {
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                        uri.Host != Host) e.Cancel = true;
                };
                // Popups are marked handled, so no new window opens.
                view.NewWindowRequested += (_, e) => e.Handled = true;
                view.WebMessageReceived += async (_, e) =>
                {
                    // Only documents on the app host are heard; messages from any other origin are
                    // dropped silently.
                    if (disposed || !Uri.TryCreate(e.Source, UriKind.Absolute, out var uri) || uri.Host != Host) return;
                    try
                    {
                        using var message = JsonDocument.Parse(e.WebMessageAsJson);
                        // A message without an action property throws here and lands in the catch,
                        // which answers the page with an error message.
                        string action = message.RootElement.GetProperty("action").GetString() ?? "";
                        // Other than ready and shell-applied, each action goes to the command
                        // callback, and a full state push follows unless NeedsStateAfter marks the
                        // action as data-only.
                        if (action == "ready")
                        {
                            ready = true;
                            // The first full push waits until the page has said it can listen; the
                            // announcer also receives its sound pack list.
                            Push(full: true);
                            if (manifest.Id == "announcer") SendPack(AnnouncerPack.List());
                        }
                        else if (action == "shell-applied")
                            App.Log.Write("INFO", "ShellState", "App acknowledged shell state: " + manifest.Id +
                                " / " + message.RootElement.GetProperty("night") + " / sidebar=" +
                                message.RootElement.GetProperty("sidebarHidden"));
                        else { await command(action, message.RootElement); if (!disposed && NeedsStateAfter(action)) Push(full: true); }
                    }
                    catch (Exception ex)
                    {
                        // Errors after disposal are ignored because no reply can be delivered.
                        if (disposed) return;
                        App.Log.Write("WARN", "Module", "App message failed: " + manifest.Id, ex);
                        SendMessage(new { type = "error", message = "操作未完成，请在设置的诊断与反馈中查看日志。" });
                    }
                };
                view.ProcessFailed += (_, e) =>
                {
                    App.Log.Write("ERROR", "Module", "App process failed: " + manifest.Id + " / " + e.ProcessFailedKind);
                    // Only process exits and an unresponsive renderer mark the view failed; other
                    // failure kinds are just logged.
                    if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or
                        CoreWebView2ProcessFailedKind.RenderProcessExited or
                        CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                        Fail("应用页面暂时失去响应，可单独重新打开，其他应用继续运行。");
                };
                view.NavigationCompleted += (_, e) =>
                {
                    // Every completed navigation, failed loads included, tells the owner the
                    // surface may have changed.
                    SurfaceChanged?.Invoke();
                    if (!e.IsSuccess) App.Log.Write("WARN", "Module", "App load failed: " + manifest.Id + " / " + e.WebErrorStatus);
                };
                if (manifest.Id == "announcer")
                {
                    // The overrides folder is created so its mapping always has a target, while
                    // the pack folder below is mapped only if it already exists.
                    Directory.CreateDirectory(AnnouncerPack.OverrideFolder);
                    view.SetVirtualHostNameToFolderMapping("overrides.flightdeck.local",
                        AnnouncerPack.OverrideFolder, CoreWebView2HostResourceAccessKind.Allow);
                }
                if (manifest.Id == "announcer" && Directory.Exists(AnnouncerPack.Folder))
                    view.SetVirtualHostNameToFolderMapping("sounds.flightdeck.local", AnnouncerPack.Folder,
                        CoreWebView2HostResourceAccessKind.Allow);
                // Navigation starts only after all mappings and handlers are in place, so the
                // first request already meets the host check.
                view.Navigate($"https://{Host}/{manifest.Entry}");
                App.Log.Write("INFO", "Module", $"Loaded app package: {manifest.Id} @ {manifest.Version}");
            }
            catch (Exception ex)
            {
                // Any setup error marks this view failed instead of escaping the Loaded handler,
                // so other apps keep running.
                App.Log.Write("ERROR", "Module", $"Could not initialize app package: {manifest.Id}", ex);
                Fail("应用加载失败，可单独重新打开；日志已记录错误。");
            }
        };
        // A visibility change requests a full push; while hidden, the gate drops it unless this is
        // the announcer.
        IsVisibleChanged += (_, _) => Push(full: true);
    }

    public void PushTelemetry(FlightSnapshot snapshot) => MessagePump.Telemetry(snapshot);

    /// <summary>
    /// A partial push sends only the current telemetry snapshot, and a full push lets the pump
    /// capture the whole AppModuleState.
    /// </summary>
    public void Push(bool full = false)
    {
        if (!full)
            PushTelemetry(telemetry());
        else
            MessagePump.Full();
    }

    /// <summary>
    /// Actions that only fetch or report data skip the follow-up full push; any other action is
    /// assumed to change shell state.
    /// </summary>
    private static bool NeedsStateAfter(string action) =>
        action is not ("audio-log" or "map-error" or "map-data" or "flight-service" or "nav-procedures" or "map-nav" or
            "nav-airports" or "plan-preview" or "nav-search" or "procedure-preview");
    /// <summary>
    /// The page picks up the new sound folder only after a reload; clearing ready pauses delivery
    /// until the reloaded page posts ready again.
    /// </summary>
    public void MapSounds(string folder)
    {
        if (CoreWebView2 is null) return;
        CoreWebView2.SetVirtualHostNameToFolderMapping("sounds.flightdeck.local", folder,
            CoreWebView2HostResourceAccessKind.Allow);
        ready = false;
        CoreWebView2.Reload();
    }

    private string Host => $"app-{manifest.Id}.flightdeck.local";
    private AppModuleState CaptureState()
    {
        // Times the state callback for trace logging.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var value = state();
        App.Log.Trace("AppBridge", $"app={manifest.Id}; fullStateMs={System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2}");
        return value;
    }
    public void SendMessage(object data)
    {
        // Messages are dropped quietly after disposal or before the core view exists.
        if (disposed) return;
        var view = CoreWebView2;
        if (view is null) return;
        try
        {
            var sentAt = System.Diagnostics.Stopwatch.GetTimestamp();
            string json = JsonSerializer.Serialize(data, messageJson);
            view.PostWebMessageAsJson(json);
            App.Log.Trace("AppBridge", $"app={manifest.Id}; messageChars={json.Length}; deliveryMs={System.Diagnostics.Stopwatch.GetElapsedTime(sentAt).TotalMilliseconds:F2}");
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Sends that fail while the view is being torn down are logged only if the control is
            // still live.
            if (!disposed) App.Log.Write("WARN", "AppBridge", "Receiver unavailable: " + manifest.Id, ex);
        }
    }
    /// <summary>
    /// Wraps pack data as {type:"pack", data}.
    /// </summary>
    public void SendPack(object data) => SendMessage(new { type = "pack", data });

    public void SetOccluded(bool hidden)
    {
        // A failed view stays hidden even when not occluded, and unhiding pushes full state.
        Visibility = hidden || Failure.Length > 0 ? Visibility.Hidden : Visibility.Visible;
        if (!hidden) Push(full: true);
    }
    /// <summary>
    /// The flag is raised before base disposal so async handlers still in flight see it.
    /// </summary>
    protected override void Dispose(bool disposing) { disposed = true; base.Dispose(disposing); }
}

/// <summary>
/// The state the shell sends to a web app as {type:"state", value}, in camelCase JSON.
/// Beside the shell's own Flight, Night and SidebarHidden it carries what the main window keeps for
/// the apps: the planner's snapshot, the flight phase, alerts, the last landing and its score, the
/// turbulence reading, the runway alert, the checklist in use with its ticks, the preview apps the
/// run grant includes, and the tool the user opened the app for. A preview tool's values are null
/// without its SKU.
/// </summary>
public sealed record AppModuleState(FlightSnapshot Flight, bool Night, bool SidebarHidden, object Plan, FlightPhaseResult Phase,
    IReadOnlyList<FlightAlert> Alerts, object? Landing, int? LandingScore, object? Turbulence, object? RunwayAlert,
    ChecklistPack? Checklist, IReadOnlyDictionary<string, bool> ChecklistTicks, string[] PreviewApps, string Tool);
