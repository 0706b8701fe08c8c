/*
 * Runs the program's main window: a status bar, a page area, a home indicator and an edge strip
 * that can cover the whole window. The page area shows the home grid, a folder, a native page, an
 * app view or a browser. Preferences and the launcher layout are read from JSON files under the
 * user data root when the window is built, and written back after every change. Once the window
 * handle exists, each simulator snapshot goes through Changed, which updates the flight services
 * and pushes their combined state to every open app view. After a move the window snaps to a
 * screen edge; when docking is on, it collapses to the strip once the mouse has been away for the
 * configured delay.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace FlightDeck;

/// <summary>
/// The program's shell: a tablet-like desktop that hosts the apps, feeds the flight services from
/// the simulator and docks to a screen edge. Closing is guarded until PermitApplicationShutdown is
/// called or the user quits from the status bar.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Indented output keeps
    /// preferences.json readable by hand. Reading and saving share these options, so both sides use
    /// the same names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    readonly string preferencesFile = Path.Combine(App.UserDataRoot, "preferences.json");
    readonly string launcherFile = Path.Combine(App.UserDataRoot, "launcher.json");
    /// <summary>
    /// Assigned once in the constructor, then changed in place by the toggles. SavePreferences
    /// writes this same instance, so a change is lost on restart unless a save follows it.
    /// </summary>
    readonly ShellPreferences prefs;
    readonly AppCatalog catalog = new(App.UserDataRoot);
    readonly LauncherLayout layout;
    readonly FlightPlanning planning = new(App.UserDataRoot);
    readonly FlightPhaseTracker phaseTracker = new();
    readonly FlightAlertEngine alertEngine = new();
    readonly LandingAnalysis landingAnalysis = new();
    readonly TurbulenceObservation turbulence = new();
    readonly ChecklistSensing sensing = new();
    readonly FlightLocationResolver places = new();
    /// <summary>
    /// Open app views, keyed by manifest id. Every view stays a child of the page and only one is
    /// visible at a time, so switching apps does not rebuild them. Each view gets telemetry on
    /// every snapshot.
    /// </summary>
    readonly Dictionary<string, ModuleView> modules = new();
    /// <summary>
    /// Views hidden by Occlude while the window is docked. Only these are shown again when the
    /// window comes back.
    /// </summary>
    readonly List<ModuleView> occluded = [];
    /// <summary>
    /// Starts when the window is built. Its elapsed time goes to the edge strip.
    /// </summary>
    readonly System.Diagnostics.Stopwatch running = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Created in StartSimulator, so it is null until the window handle exists. Disposal on close
    /// uses null-conditional calls for that reason.
    /// </summary>
    FlightTelemetry? telemetry;
    SimPauseController? pauser;
    /// <summary>
    /// Starts as an empty snapshot, so widgets and app state have a value before the simulator
    /// reports anything.
    /// </summary>
    FlightSnapshot flight = new();
    /// <summary>
    /// These are the last results of the flight services. Changed compares fresh results against
    /// them to decide whether the apps need a full state push.
    /// </summary>
    FlightPhaseResult phase = FlightPhaseResult.Unknown();
    IReadOnlyList<FlightAlert> alerts = [];
    LandingReport? landing;
    RunwayAlert? runwayAlert;
    IReadOnlyList<TrainingRunway> runways = [];
    /// <summary>
    /// runwaysFor is the arrival code the runway list was last built for. Because it starts empty,
    /// the first runway lookup happens when a snapshot carries a different arrival. place holds the
    /// last resolved place name, or an empty string.
    /// </summary>
    string runwaysFor = "", place = "";
    /// <summary>
    /// shutdownPermitted decides whether Closing may go through. editing switches the home page
    /// into layout editing.
    /// </summary>
    bool shutdownPermitted, editing;

    readonly Grid page = new();
    readonly FlightInstrument instrument = new() { Width = 30, Height = 30, Margin = new Thickness(6, 0, 6, 0) };
    readonly FlightProgressView progressView = new() { Width = 320, Height = 30 };
    readonly HomeIndicatorMark indicator = new() { Width = 120, Height = 5, Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// With StaysOpen false, a click outside closes the popup. Transparency lets the rounded border
    /// show its corners.
    /// </summary>
    readonly Popup controlCentre = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
    /// <summary>
    /// Stays collapsed until Hide(true) docks the window. It spans all three rows of root, so it
    /// covers the status bar and the page.
    /// </summary>
    readonly EdgeInformationStripView strip = new() { Visibility = Visibility.Collapsed };
    readonly Grid root = new();
    /// <summary>
    /// Buttons and switches owned by the window. ApplyTheme walks these lists to restyle them.
    /// </summary>
    readonly List<StatusActionButton> buttons = [];
    readonly List<GlobalPillSwitch> switches = [];
    /// <summary>
    /// Works as a one-shot timer: started when the mouse leaves a docked window, stopped on its own
    /// tick or when the mouse comes back.
    /// </summary>
    readonly DispatcherTimer dockTimer = new();
    /// <summary>
    /// Holds the clock widgets on the home page now shown, with their text blocks. ShowHome clears
    /// and refills it, and the one-second timer rewrites each text.
    /// </summary>
    readonly List<(TextBlock Text, DesktopWidget Widget)> clocks = [];
    /// <summary>
    /// The edge the window last snapped to. None disables auto-hide.
    /// </summary>
    DockEdge edge = DockEdge.None;
    /// <summary>
    /// True while the window is collapsed to its strip.
    /// </summary>
    bool hidden;
    /// <summary>
    /// current is the name of the page shown, and "主页" means home. It decides whether a resize or a
    /// theme change rebuilds home, and whether a session change redraws 设置. tool is the app name
    /// last opened through Open, and it is passed to apps in the state.
    /// </summary>
    string current = "主页", tool = "";

    public MainWindow()
    {
        // Preferences and layout are read before any control is built, because the topmost flag,
        // the switches and the home page all read them.
        prefs = ReadPreferences();
        layout = ReadLayout();
        Title = QuavanoBrand.WindowTitle;
        Width = 1280; Height = 800; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = prefs.Topmost;

        var status = new DockPanel { LastChildFill = false, Height = 40, Margin = new Thickness(8, 0, 8, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Button("home", ShowHome, "主页"));
        left.Children.Add(Button("menu", () => Open("全部应用"), "全部应用"));
        left.Children.Add(Button("control", () => controlCentre.IsOpen = !controlCentre.IsOpen, "控制中心"));
        left.Children.Add(instrument);
        left.Children.Add(progressView);
        // Each status toggle saves at once and re-themes. ApplyTheme also pushes the full state to
        // every app view, so the apps follow night mode and reduced motion as well.
        right.Children.Add(Button("motion", () => { prefs.ReducedMotion = !prefs.ReducedMotion; SavePreferences(); ApplyTheme(); }, "减弱动态效果"));
        right.Children.Add(Button("sun", () => { prefs.Night = !prefs.Night; SavePreferences(); ApplyTheme(); }, "日间 / 夜间"));
        right.Children.Add(Button("pin", () => { Topmost = prefs.Topmost = !prefs.Topmost; SavePreferences(); }, "置顶"));
        right.Children.Add(Button("fullscreen", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized, "全屏"));
        right.Children.Add(Button("minimize", () => WindowState = WindowState.Minimized, "最小化"));
        right.Children.Add(Button("close", Quit, "退出"));
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        status.Children.Add(left);
        status.Children.Add(right);
        // The popup opens under the left group of status buttons. Each time it opens it is raised,
        // which matters when the window is topmost.
        controlCentre.PlacementTarget = left;
        controlCentre.Child = ControlCentre();
        controlCentre.Opened += (_, _) => RaisePopup(controlCentre);

        // Row 0 is the status bar (auto height), row 1 the page (fills the rest), row 2 the home
        // indicator (auto height).
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(status);
        Grid.SetRow(page, 1);
        root.Children.Add(page);
        // Attached once to the page grid. The grid itself is kept while its children are swapped.
        TabletDragScroll.Attach(page);
        Grid.SetRow(indicator, 2);
        indicator.MouseLeftButtonUp += (_, _) => ShowHome();
        root.Children.Add(indicator);
        Grid.SetRowSpan(strip, 3);
        root.Children.Add(strip);
        Content = root;

        // Fires once after the delay. If the pointer has come back by then, the window stays out;
        // otherwise it docks to the strip.
        dockTimer.Tick += (_, _) => { dockTimer.Stop(); if (!IsMouseOver) Hide(true); };
        // Only a window that has snapped to an edge, is not already hidden and has docking on
        // starts the countdown. A negative delay is clamped to zero, so -2 seconds hides on the
        // next tick.
        MouseLeave += (_, _) => { if (edge != DockEdge.None && !hidden && prefs.DockEnabled) { dockTimer.Interval = TimeSpan.FromSeconds(Math.Max(0, prefs.DockDelay)); dockTimer.Start(); } };
        // Any return of the pointer cancels a pending hide and brings a docked window back out.
        MouseEnter += (_, _) => { dockTimer.Stop(); if (hidden) Hide(false); };
        // Snaps only once a move has ended with the button released, and never while hidden,
        // because Hide moves the window itself and that move must not be treated as a user move.
        LocationChanged += (_, _) => { if (!hidden && Mouse.LeftButton == MouseButtonState.Released) Snap(); };
        // DragMove returns only when the button is released, so Snap runs once at the end of the
        // drag. Double-clicks are ignored, and a maximized or minimized window is not dragged.
        status.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1 && WindowState == WindowState.Normal) { DragMove(); Snap(); } };
        // The number of home columns depends on the width, so a resize rebuilds home while it is
        // shown.
        SizeChanged += (_, _) => { if (current == "主页") ShowHome(); };
        // The telemetry and pause services need the window handle, which exists only from
        // SourceInitialized on.
        SourceInitialized += (_, _) => StartSimulator();
        Closing += (_, e) =>
        {
            // Without permission, any close request only minimizes the window. The window, its
            // timers and its services keep running.
            if (!shutdownPermitted) { e.Cancel = true; WindowState = WindowState.Minimized; return; }
            // Services and app views are disposed only on a permitted close.
            telemetry?.Dispose(); pauser?.Dispose(); places.Dispose();
            foreach (var view in modules.Values) view.Dispose();
        };
        // Ticks every second for the window's whole life and rewrites the clocks currently listed.
        var clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clockTimer.Tick += (_, _) => { foreach (var (text, widget) in clocks) text.Text = ClockText(widget); };
        clockTimer.Start();
        // Activations, refreshes and a revoked session change the account and the preview apps, on any thread.
        App.Session!.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // The settings page is redrawn so it shows the current account. Then every app view
            // gets the full state, since State fills the preview values from the session.
            if (current == "设置") ShowNative("设置");
            foreach (var view in modules.Values) view.Push(full: true);
        });
        // Runs last, once every control exists. Because current starts as "主页", this also builds
        // the first home page.
        ApplyTheme();
    }

    /// <summary>Lets the window close: on a fatal error, when Windows ends the session, or on quit.</summary>
    public void PermitApplicationShutdown() => shutdownPermitted = true;

    void Quit()
    {
        // Any answer other than OK keeps the program running.
        if (MessageBox.Show(this, "退出云航·电子飞行包？", QuavanoBrand.WindowTitle, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        // Permission is set before Close, so the Closing handler lets this close through.
        PermitApplicationShutdown();
        Close();
    }

    ShellPreferences ReadPreferences()
    {
        try
        {
            if (File.Exists(preferencesFile))
            {
                // A file containing only null falls back to new preferences. The nested settings
                // are normalized or replaced so later code can use them without null checks.
                var saved = JsonSerializer.Deserialize<ShellPreferences>(File.ReadAllText(preferencesFile), Json) ?? new();
                saved.Edge = EdgeInformation.Normalize(saved.Edge);
                saved.Companion = CompanionPreferences.Normalize(saved.Companion ?? new());
                saved.Checklist ??= new();
                saved.Recent ??= [];
                return saved;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, access and JSON errors fall back to defaults. Any other exception escapes
            // the constructor.
            App.Log.Write("WARN", "Shell", "Preferences could not be read; defaults used", ex);
        }
        return new ShellPreferences();
    }

    /// <summary>A damaged launcher.json is logged and the default layout used, as preferences are.</summary>
    LauncherLayout ReadLayout()
    {
        // Load failures of the same three kinds give the default layout instead of stopping the
        // window.
        try { return LauncherLayout.Load(launcherFile); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            App.Log.Write("WARN", "Shell", "Launcher layout could not be read; default used", ex);
            return LauncherLayout.Default();
        }
    }

    void SavePreferences()
    {
        try
        {
            // The JSON is written to a temporary file and then moved over the old file with
            // overwrite, so a failed write leaves the previous preferences file in place.
            var temporary = preferencesFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(prefs, Json));
            File.Move(temporary, preferencesFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log.Write("WARN", "Shell", "Preferences could not be saved", ex);
        }
    }

    /// <summary>
    /// The window's own buttons and switches are kept for theme changes; a page's (own: false) are
    /// left to go with their page.
    /// </summary>
    StatusActionButton Button(string symbol, Action click, string tip, bool own = true)
    {
        // Night mode and reduced motion are passed as delegates over prefs, not as fixed values.
        // Foreground starts from the window's current brush.
        var button = new StatusActionButton(symbol, () => prefs.Night, () => prefs.ReducedMotion) { ToolTip = tip, Foreground = Foreground };
        button.Click += (_, _) => click();
        if (own) buttons.Add(button);
        return button;
    }

    /// <summary>
    /// The theme flag is handed to the switch unchanged. own decides whether ApplyTheme will
    /// refresh this switch later.
    /// </summary>
    GlobalPillSwitch Switch(Func<bool> value, Action toggle, bool theme = false, bool own = true)
    {
        var item = new GlobalPillSwitch(value, () => prefs.Night, () => prefs.ReducedMotion, theme);
        // After the toggle runs, the switch saves and re-themes. An owned switch is refreshed by
        // ApplyTheme's loop; a page's switch is not in that list, so it refreshes itself here.
        App.Guard(item, () => { toggle(); SavePreferences(); ApplyTheme(); if (!own) item.Refresh(!prefs.ReducedMotion); return Task.CompletedTask; });
        if (own) switches.Add(item);
        return item;
    }

    FrameworkElement Labelled(string label, FrameworkElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The row label also becomes the control's automation name, so accessibility tools name
        // the switch by its row text.
        System.Windows.Automation.AutomationProperties.SetName(control, label);
        // The control is docked right and added first, so the label, added last, fills the space
        // to its left.
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
        return row;
    }

    Border ControlCentre()
    {
        var panel = new StackPanel { Width = 260 };
        panel.Children.Add(Labelled("夜间模式", Switch(() => prefs.Night, () => prefs.Night = !prefs.Night, theme: true)));
        panel.Children.Add(Labelled("减弱动态效果", Switch(() => prefs.ReducedMotion, () => prefs.ReducedMotion = !prefs.ReducedMotion)));
        // Changing Topmost can leave the open popup below the window. RecoverPopup checks the
        // z-order and raises the popup when needed.
        panel.Children.Add(Labelled("窗口置顶", Switch(() => prefs.Topmost, () => { Topmost = prefs.Topmost = !prefs.Topmost; RecoverPopup(controlCentre); })));
        panel.Children.Add(Labelled("贴边自动隐藏", Switch(() => prefs.DockEnabled, () => prefs.DockEnabled = !prefs.DockEnabled)));
        panel.Children.Add(Labelled("隐藏应用侧栏", Switch(() => prefs.SidebarHidden, () => prefs.SidebarHidden = !prefs.SidebarHidden)));
        return new Border { Child = panel, Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
    }

    void ApplyTheme()
    {
        // The shared night flag and the scroll styles are set first, since the brushes and pages
        // built afterwards read them.
        var night = prefs.Night;
        TabletUi.Night = night;
        ScrollChrome.Apply(Resources, night);
        Background = TabletUi.Brush(night ? "#0F1820" : "#F3F6F7");
        Foreground = TabletUi.Brush(night ? "#E7EDF0" : "#233C46");
        // The control centre's border is created in the constructor before the first ApplyTheme,
        // so this branch always runs. The pattern only provides the typed variable.
        if (controlCentre.Child is Border centre)
        {
            centre.Background = TabletUi.Brush(night ? "#1A2630" : "#FFFFFF");
            centre.BorderBrush = TabletUi.Brush(night ? "#31434B" : "#DCE6E7");
            // Text inside the popup inherits this foreground, so the labels follow the theme.
            System.Windows.Documents.TextElement.SetForeground(centre, Foreground);
        }
        foreach (var button in buttons) { button.Foreground = Foreground; button.InvalidateVisual(); }
        foreach (var item in switches) item.Refresh(!prefs.ReducedMotion);
        instrument.InvalidateVisual();
        progressView.Night = strip.Night = night;
        // The bar is shown for any value other than false; only an explicit false hides it.
        progressView.Visibility = prefs.Edge.ShowStatusProgress != false ? Visibility.Visible : Visibility.Collapsed;
        progressView.InvalidateVisual();
        indicator.IsDark = !night;
        strip.Preferences = prefs.Edge;
        // Widgets and layout guides take their colours when they are built, so home is rebuilt
        // after the views get the new night flag.
        foreach (var view in modules.Values) view.Push(full: true);
        if (current == "主页") ShowHome();
    }

    // ---- Simulator and flight services ----

    void StartSimulator()
    {
        // With no HwndSource, no services start and telemetry stays null. The same handle is given
        // to both the telemetry and the pause services.
        if (PresentationSource.FromVisual(this) is not HwndSource source) return;
        telemetry = new FlightTelemetry(source, Changed);
        pauser = new SimPauseController(source);
        // Connects once here. Changed retries while the controller reports it is unavailable.
        pauser.Connect();
    }

    void Changed(FlightSnapshot snapshot)
    {
        flight = snapshot;
        var now = DateTimeOffset.UtcNow;
        // The previous results are captured as one tuple before any service runs, so the change
        // test below compares old with new. The turbulence value is read from the service, because
        // the service holds it in place.
        var before = (phase, alerts, landing, Turbulence: turbulence.Current, runwayAlert);
        // Each live snapshot retries the pause connection for as long as it is unavailable.
        if (snapshot.Live && pauser is { Available: false }) pauser.Connect();
        instrument.Update(snapshot, prefs.ReducedMotion);
        // The manual phase from the edge preferences is passed along, so a phase the user chose
        // can take part in tracking.
        phase = phaseTracker.Update(new FlightPhaseInput(snapshot.Aircraft, snapshot.Live, snapshot.OnGround, snapshot.Altitude, snapshot.Agl,
            snapshot.Airspeed, snapshot.GroundSpeed, snapshot.VerticalSpeed, snapshot.Engine, snapshot.ParkingBrake, snapshot.LandingLights), now, prefs.Edge.ManualPhase);
        // The alert engine gets the phase key just computed, and the planned route points, which
        // are null when there is no plan.
        alerts = alertEngine.Evaluate(new FlightAlertInput(snapshot.Live, snapshot.OnGround, snapshot.Paused, snapshot.Aircraft, phase.Key,
            snapshot.Agl, snapshot.Airspeed, snapshot.Pitch, snapshot.Bank, snapshot.Latitude, snapshot.Longitude,
            snapshot.StallWarning, snapshot.OverspeedWarning, RoutePoints()), prefs.Companion, now);
        // Landing analysis runs only on live snapshots that carry a time. When Observe returns
        // null, the previous report is kept, so a report stays until a newer one replaces it.
        if (snapshot.Live && snapshot.Updated is { } time)
            landing = landingAnalysis.Observe(new LandingSample(time, snapshot.Aircraft, snapshot.OnGround, snapshot.Agl, snapshot.Altitude,
                snapshot.VerticalSpeed, snapshot.Airspeed, snapshot.GroundSpeed, snapshot.Pitch, snapshot.Bank, snapshot.Heading,
                snapshot.Latitude, snapshot.Longitude, snapshot.Arrival)) ?? landing;
        turbulence.Observe(TurbulenceSample.From(snapshot));
        // The runway list is rebuilt only when the arrival code changes. runwaysFor is updated
        // before the lookup, so a code that fails is not retried on every snapshot. Only a
        // four-letter code with a loaded database is looked up; anything else gives an empty list.
        if (snapshot.Arrival != runwaysFor)
        {
            runwaysFor = snapshot.Arrival;
            try { runways = snapshot.Arrival.Length == 4 && planning.Database.Length > 0 ? FlightPlanning.TrainingRunways(planning.Database, snapshot.Arrival) : []; }
            catch (Exception ex) { runways = []; App.Log.Write("WARN", "Runway", "Runways unavailable for " + snapshot.Arrival, ex); }
        }
        // A runway alert needs a live snapshot with a position. Otherwise the alert is cleared to
        // null.
        runwayAlert = snapshot.Live && snapshot.Latitude is { } lat && snapshot.Longitude is { } lon
            ? RunwayAdvisory.Observe(runways, lat, lon, snapshot.Heading, snapshot.GroundSpeed) : null;
        // A true result from sensing counts as a change, just like a changed service result.
        var ticked = sensing.Observe(snapshot.Aircraft, snapshot.Live, snapshot.Updated, snapshot.Seatbelt, snapshot.Beacon);
        // The flight services' results travel in the full state, so it goes out whenever one changed.
        var changed = ticked || before.phase != phase || !before.alerts.SequenceEqual(alerts) || before.landing != landing
            || before.Turbulence != turbulence.Current || before.runwayAlert != runwayAlert;
        // The place, the progress and the strip are redrawn on every snapshot.
        ShowPlace(snapshot);
        foreach (var view in modules.Values)
        {
            // Telemetry goes to every view on every snapshot. The full state goes only when a
            // service result changed.
            view.PushTelemetry(snapshot);
            if (changed) view.Push(full: true);
        }
    }

    /// <summary>
    /// The place name, route progress and edge strip; a resolved place name redraws only these, so
    /// the flight services are not fed the same snapshot again.
    /// </summary>
    void ShowPlace(FlightSnapshot snapshot)
    {
        // With no position the place is empty. The callback given to Resolve redraws on the UI
        // thread using the newest snapshot in flight, not the one that started the lookup.
        place = snapshot.Latitude is { } latitude && snapshot.Longitude is { } longitude
            ? places.Resolve(latitude, longitude, prefs.Edge.LocationLevels, () => Dispatcher.BeginInvoke(() => ShowPlace(flight))) : "";
        var progress = RouteProgress.Fraction(planning.Result, snapshot.Latitude, snapshot.Longitude);
        progressView.Progress = progress;
        // Until a place name exists, the bar shows a waiting text instead of a blank.
        progressView.Place = place.Length > 0 ? place : "等待飞机定位";
        progressView.Departure = Code(snapshot.Departure);
        progressView.Arrival = Code(snapshot.Arrival);
        progressView.InvalidateVisual();
        // The strip shows "—" for an unknown place, just as Code does for blank airport codes.
        strip.Snapshot = new EdgeStripSnapshot(new EdgeInformationData(snapshot.Live, snapshot.Altitude, snapshot.Airspeed, snapshot.Heading,
            snapshot.GroundSpeed, snapshot.VerticalSpeed, snapshot.Agl, snapshot.Pitch, snapshot.Bank, phase.Label, snapshot.Eta, snapshot.Takeoff,
            snapshot.Duration, WidgetContent.PlannedTime(ofp, "est_on"), WidgetContent.PlannedTime(ofp, "est_off"), running.Elapsed, place.Length > 0 ? place : "—", phase.Source), Code(snapshot.Departure), Code(snapshot.Arrival), progress);
    }

    /// <summary>
    /// Null, empty or whitespace codes show as a dash. For example, "  " gives "—", while "ABCD"
    /// stays as it is.
    /// </summary>
    static string Code(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Null rather than an empty list when there is no plan result.
    /// </summary>
    IReadOnlyList<CompanionPoint>? RoutePoints() =>
        planning.Result?.Legs.Select(leg => new CompanionPoint(leg.Point.Ident, leg.Point.Latitude, leg.Point.Longitude)).ToList();

    /// <summary>The landing, turbulence and runway values belong to their preview tools and are filled only with its SKU.</summary>
    AppModuleState State()
    {
        // True only when a session exists and owns the tool's SKU. A null session counts as not
        // owning it.
        static bool Has(string name) => App.Session?.Has(PreviewAppProducts.Sku(name)) == true;
        // The score is taken from the same report, so it is null whenever the report is withheld.
        var landed = Has("着陆分析") ? landing : null;
        // Built fresh on every call, so each push reflects the current preferences, plan, results
        // and session.
        return new(flight, prefs.Night, prefs.SidebarHidden, planning.Snapshot(), phase, alerts, landed,
            landed?.EstimateScore().Score, Has("湍流观测") ? turbulence.Current : null, Has("跑道提醒") ? runwayAlert : null, checklist, ChecklistTicks(),
            LauncherLayout.Catalog.Where(Has).ToArray(), tool);
    }

    // ---- Home ----

    void ShowHome()
    {
        // Hides every app view and rebuilds the home page from scratch. The old clock text blocks
        // are dropped with the old page, so the list is cleared.
        current = "主页";
        Show(null);
        clocks.Clear();
        // ActualWidth is used once the window has a layout; before that (0) the requested Width is
        // used. The width is floored at 480 before the columns are chosen.
        var columns = DesktopGrid.ColumnsFor(Math.Max(480, ActualWidth > 0 ? ActualWidth : Width));
        var cells = DesktopGrid.Resolve(layout, columns);
        // The row count is the lowest bottom edge among the cells: a size-2 cell at Y 3 gives 5
        // rows. An empty layout counts 4 rows, and the canvas never has fewer than 4.
        var rows = cells.Count == 0 ? 4 : cells.Max(cell => cell.Y + cell.Size);
        // The canvas gets an explicit size from pitch times columns and rows, so the scroll viewer
        // can scroll tall layouts.
        var canvas = new Canvas { Width = columns * DesktopGrid.CellPitch, Height = Math.Max(4, rows) * DesktopGrid.CellPitch, Margin = new Thickness(24) };
        if (editing)
            canvas.Children.Add(new DesktopLayoutGuides { Columns = columns, Rows = Math.Max(4, rows), Night = prefs.Night, Width = canvas.Width, Height = canvas.Height, ViewHeight = canvas.Height });
        foreach (var cell in cells)
        {
            // Each cell id is looked up in the widgets or the home items. First has no fallback,
            // so every id from Resolve must exist in the layout.
            var element = cell.Widget ? Widget(layout.Desktop.Widgets.First(w => w.Id == cell.Id)) : Tile(layout.Home.First(i => i.Id == cell.Id));
            // Elements are square: the cell size in pitches minus one gap, so neighbours keep a
            // gap. A size-2 cell is two pitches minus one gap wide.
            element.Width = element.Height = cell.Size * DesktopGrid.CellPitch - DesktopGrid.Gap;
            Canvas.SetLeft(element, cell.X * DesktopGrid.CellPitch);
            Canvas.SetTop(element, cell.Y * DesktopGrid.CellPitch);
            // Grid dragging is wired only in edit mode. Outside edit mode, tiles use drag-and-drop
            // instead.
            if (editing) Draggable(element, canvas, cell, columns);
            canvas.Children.Add(element);
        }
        var dock = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8), AllowDrop = true };
        foreach (var item in layout.Dock) dock.Children.Add(Tile(item));
        dock.Drop += (_, e) =>
        {
            // Only plain app ids from a tile drag are accepted. Folders and unknown ids are
            // ignored.
            if (e.Data.GetData(typeof(string)) is not string id || Item(id) is not { } app) return;
            // The drop point picks one of three equal zones, 0 to 2. On a dock 300 wide, a drop at
            // x 250 gives 250/300×3 = 2.5, truncated to 2. A zero width counts as 1, so the
            // division stays defined.
            var zone = (int)Math.Clamp(e.GetPosition(dock).X / Math.Max(1, dock.ActualWidth) * 3, 0, 2);
            var names = DockDropLayout.Arrange(layout.Dock.Where(x => !x.Folder).Select(x => x.Name).ToList(), current, app.Name, zone);
            // The row arranges the dock's apps; its folders stay after them.
            layout.Dock = names.Select(name => layout.Dock.FirstOrDefault(x => !x.Folder && x.Name == name) ?? LauncherLayout.App(name))
                .Concat(layout.Dock.Where(x => x.Folder)).ToList();
            SaveLayout(); ShowHome();
        };
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 24, 0) };
        if (editing)
            foreach (var package in WidgetCatalog.Packages)
                foreach (var size in package.Sizes)
                {
                    // Offers one button per widget package and size, built only in edit mode.
                    var add = new Button { Content = $"添加{package.Name} {size}×{size}", ToolTip = package.Description, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
                    // Resolve places the new widget in the first free cell and keeps that cell.
                    add.Click += (_, _) => { layout.Desktop.Widgets.Add(new DesktopWidget { Kind = package.Id, Size = size }); layout.Desktop.Normalize(); SaveLayout(); ShowHome(); };
                    bar.Children.Add(add);
                }
        var edit = new Button { Content = editing ? "完成" : "编辑主屏幕", Padding = new Thickness(10, 4, 10, 4) };
        // Toggling edit mode rebuilds home, so the guides, the remove buttons and the drag
        // handlers appear or go.
        edit.Click += (_, _) => { editing = !editing; ShowHome(); };
        bar.Children.Add(edit);
        var scroll = new ScrollViewer { Content = canvas, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var home = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(dock, Dock.Bottom);
        home.Children.Add(bar);
        home.Children.Add(dock);
        // Added last, so the scroll viewer fills the space between the top bar and the bottom
        // dock.
        home.Children.Add(scroll);
        // Clearing the page also removes the app views from it, though they stay in modules.
        // OpenModule adds them all back.
        page.Children.Clear();
        page.Children.Add(home);
    }

    void Draggable(FrameworkElement element, Canvas canvas, DesktopCell cell, int columns)
    {
        Point? start = null;
        // A press on a button inside the element, such as 移除, is left to that button. Otherwise
        // the start is recorded and the mouse captured, so the release arrives even outside the
        // element.
        element.PreviewMouseLeftButtonDown += (_, e) => { if (e.Source is ButtonBase) return; start = e.GetPosition(canvas); element.CaptureMouse(); e.Handled = true; };
        element.PreviewMouseLeftButtonUp += (_, e) =>
        {
            element.ReleaseMouseCapture();
            // A release with no recorded press does nothing further.
            if (start is null) return;
            var end = e.GetPosition(canvas);
            start = null;
            // The target cell is the one under the pointer at release, not the element's corner.
            // With a pitch of 100, a release at (250, 130) targets cell (2, 1).
            var x = (int)Math.Floor(end.X / DesktopGrid.CellPitch);
            var y = (int)Math.Floor(end.Y / DesktopGrid.CellPitch);
            // Responsive mode re-flows apps, so there a dropped app takes the place of the app under it
            // (or goes last); cells are kept for widgets and for free placement.
            var moved = cell.Widget || layout.Desktop.FreePlacement
                ? DesktopGrid.Move(layout, cell.Id, cell.Widget, x, y, columns)
                : layout.Move(layout.Home, cell.Id, layout.Home, DesktopGrid.Resolve(layout, columns).FirstOrDefault(c => !c.Widget && c.X == x && c.Y == y)?.Id ?? "", merge: false);
            // Home is rebuilt even when nothing moved, so the element returns to its grid
            // position.
            if (moved) SaveLayout();
            ShowHome();
        };
    }

    void SaveLayout()
    {
        try { layout.Save(launcherFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log.Write("WARN", "Shell", "Launcher layout could not be saved", ex); }
    }

    /// <summary>A plain app item of Home or the dock, by the id a tile's drag carries.</summary>
    LauncherItem? Item(string id) => layout.Home.Concat(layout.Dock).FirstOrDefault(x => !x.Folder && x.Id == id);

    FrameworkElement Tile(LauncherItem item)
    {
        // Folders use the all-apps icon; apps use their own icon by name.
        var icon = item.Folder ? AviationVisuals.Icon("全部应用", 56) : AviationVisuals.Icon(item.Name, 56);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = item.Name, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        // The tooltip lists the item's apps joined with "、".
        var tile = new Border { Child = panel, Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = string.Join("、", item.Apps) };
        // Clicks do nothing in edit mode. Otherwise a folder opens its contents and an app opens
        // by name.
        tile.MouseLeftButtonUp += (_, _) => { if (!editing) { if (item.Folder) ShowFolder(item); else Open(item.Name); } };
        Point? pressed = null;
        // The press point is kept to measure the drag distance in MouseMove.
        tile.PreviewMouseLeftButtonDown += (_, e) => pressed = e.GetPosition(tile);
        tile.MouseMove += (_, e) =>
        {
            // A drag starts only outside edit mode, for a plain app, while the left button is held
            // after a press on this tile. pressed is cleared, so one press starts at most one
            // drag.
            if (editing || item.Folder || e.LeftButton != MouseButtonState.Pressed || pressed is not { } from) return;
            var moved = e.GetPosition(tile) - from;
            // The drag waits only while both axes stay under the system thresholds. Moving 10 px
            // sideways with a 4 px threshold starts the drag.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressed = null;
            // The data carried is the item id as a string, which the drop handlers read back.
            DragDrop.DoDragDrop(tile, item.Id, DragDropEffects.Move);
        };
        tile.AllowDrop = true;
        tile.Drop += (_, e) =>
        {
            // Drops of the tile onto itself, and of unknown or folder ids, are ignored.
            if (e.Data.GetData(typeof(string)) is not string id || id == item.Id || Item(id) is not { } source) return;
            // The source and target lists are taken from where each item sits. Unlike the grid
            // drop in Draggable, merge is true here.
            var list = layout.Home.Contains(source) ? layout.Home : layout.Dock;
            if (layout.Move(list, source.Id, layout.Home.Contains(item) ? layout.Home : layout.Dock, item.Id, merge: true)) { SaveLayout(); ShowHome(); }
            // Handled stops the drop from also reaching the dock's Drop handler when this tile
            // sits in the dock.
            e.Handled = true;
        };
        return tile;
    }

    void ShowFolder(LauncherItem folder)
    {
        var panel = new WrapPanel { Margin = new Thickness(24) };
        foreach (var app in folder.Apps.ToList())
        {
            var tile = Tile(LauncherLayout.App(app));
            var extract = new Button { Content = "移出", Margin = new Thickness(4) };
            // Extracting an app saves the layout and returns to home, which replaces the folder
            // page.
            extract.Click += (_, _) => { layout.Extract(folder, app); SaveLayout(); ShowHome(); };
            var cell = new StackPanel();
            cell.Children.Add(tile);
            cell.Children.Add(extract);
            panel.Children.Add(cell);
        }
        page.Children.Clear();
        // The folder page replaces the page content. The home button and the indicator lead back.
        page.Children.Add(new DockPanel { Children = { new TextBlock { Text = folder.Name, FontSize = 20, Margin = new Thickness(24, 16, 0, 0) }, panel } });
    }

    FrameworkElement Widget(DesktopWidget widget)
    {
        var ofp = CurrentPlan();
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
        switch (widget.Kind)
        {
            // The clock is registered so the one-second timer keeps its text current.
            case "clock":
                text.Text = ClockText(widget);
                clocks.Add((text, widget));
                break;
            case "weather":
                // "arrival" reads the plan's destination; any other value reads the origin.
                var weather = WidgetWeather.FromPlan(ofp, widget.WeatherAirport == "arrival" ? "destination" : "origin");
                text.Text = $"{weather.Airport}  {weather.Temperature}\n{weather.Condition}\n{weather.Wind}  {weather.Pressure}"
                    + (widget.ShowWeatherDetails ? "\n" + weather.Visibility : "");
                break;
            // Any kind other than clock and weather shows the route card.
            default:
                text.Text = $"{Code(WidgetContent.Field(ofp, "origin", "icao_code"))} → {Code(WidgetContent.Field(ofp, "destination", "icao_code"))}"
                    + (widget.ShowFlightDetails ? $"\n计划起飞 {WidgetContent.PlannedClock(ofp, "sched_out", "UTC")} UTC\n计划到达 {WidgetContent.PlannedClock(ofp, "sched_in", "UTC")} UTC\n飞行时长 {flight.Duration}" : "");
                break;
        }
        var card = new DockPanel();
        if (editing)
        {
            var remove = new Button { Content = "移除", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
            // Removing a widget saves the layout and rebuilds home, which frees its cell.
            remove.Click += (_, _) => { layout.Desktop.Widgets.Remove(widget); SaveLayout(); ShowHome(); };
            DockPanel.SetDock(remove, Dock.Top);
            card.Children.Add(remove);
        }
        card.Children.Add(text);
        return new Border { Child = card, CornerRadius = new CornerRadius(16), Background = TabletUi.Brush(prefs.Night ? "#1A2630" : "#FFFFFF"),
            ToolTip = WidgetCatalog.Packages.FirstOrDefault(p => p.Id == widget.Kind)?.Description };
    }

    /// <summary>
    /// Gives UTC and Asia/Shanghai times with their labels, plus the date when ShowDate is set.
    /// With seconds on at 08:05:09 UTC, the first line begins 08:05:09. The date comes from the
    /// machine's local clock, not from either zone.
    /// </summary>
    static string ClockText(DesktopWidget widget)
    {
        var format = widget.ShowSeconds ? "HH:mm:ss" : "HH:mm";
        return DisplayTime.Now("UTC").ToString(format) + " " + DisplayTime.Label("UTC")
            + "\n" + DisplayTime.Now("Asia/Shanghai").ToString(format) + " " + DisplayTime.Label("Asia/Shanghai")
            + (widget.ShowDate ? "\n" + DateTimeOffset.Now.ToString("yyyy-MM-dd ddd") : "");
    }

    // ---- Apps ----

    void Open(string name)
    {
        // Opening any app leaves home edit mode.
        current = name;
        editing = false;
        // The all-apps page is not recorded as recent. Any other name is moved to the front, so
        // opening A, then B, then A gives A, B.
        if (name != "全部应用")
        {
            App.Log.Action("打开应用 " + name);
            prefs.Recent.Remove(name);
            prefs.Recent.Insert(0, name);
            SavePreferences();
        }
        // These four names are native pages, so every app view is hidden before the page is drawn.
        if (name is "设置" or "应用商店" or "诊断中心" or "全部应用") { Show(null); ShowNative(name); return; }
        var manifest = catalog.Find(name);
        // Recorded before the choice below, so the state can tell the 飞行 package which tool was
        // asked for.
        tool = name;
        if (manifest is { Kind: "web" } && catalog.Installed(name)) { OpenModule(manifest); return; }
        // A built-in flight tool is a page of the installed 飞行 package, which the state tells which tool was asked for.
        if (manifest is { Kind: "builtin", Category: "飞行工具" } && catalog.Installed(name) && catalog.Find("飞行") is { Kind: "web" } flightApp && catalog.Installed("飞行"))
        { OpenModule(flightApp); return; }
        // Installed entertainment sites open in the in-app browser.
        if (EntertainmentApps.Sites.TryGetValue(name, out var site) && catalog.Installed(name)) { OpenBrowser(name, site); return; }
        // Anything not installed, or with no handler, shows a prompt to install it from the store.
        Show(null);
        page.Children.Clear();
        page.Children.Add(new TextBlock
        {
            Text = $"“{name}”需从应用商店安装。",
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 16
        });
    }

    /// <summary>Opens an app's view; a failed one is replaced by a new view.</summary>
    void OpenModule(AppManifest manifest)
    {
        // A view that reports a failure is closed and disposed, and a fresh one is made.
        if (modules.TryGetValue(manifest.Id, out var view) && view.Failure.Length > 0) { CloseModule(manifest.Id); view = null; }
        if (view is null)
        {
            // The view pulls state through State, and telemetry through a delegate that falls back
            // to the last snapshot. Commands look up the view in modules when each command
            // arrives.
            var created = view = new ModuleView(manifest, State, () => telemetry?.Current ?? flight, (action, message) => Command(modules[manifest.Id], manifest, action, message));
            // Each failure event queues a prompt; only one for the view still open acts.
            created.FailureChanged += () => Dispatcher.BeginInvoke(() =>
            {
                // Ignored if the failure has cleared, or if this view was replaced or closed
                // meanwhile.
                if (created.Failure.Length == 0 || modules.GetValueOrDefault(manifest.Id) != created) return;
                if (MessageBox.Show(this, created.Failure + "\n是否重新打开？", QuavanoBrand.WindowTitle, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // Checked again after the modal box, since the view may have changed while the box
                // was open.
                if (modules.GetValueOrDefault(manifest.Id) != created) return;
                current = manifest.Name;
                OpenModule(manifest);
            });
            // Registered before the page is refilled, so the loop below includes the new view.
            modules[manifest.Id] = view;
        }
        page.Children.Clear();
        // Every view is re-added, since home, folder and browser pages clear the page's children.
        foreach (var item in modules.Values) page.Children.Add(item);
        Show(view);
        // A full push gives the shown view the current state at once.
        view.Push(full: true);
    }

    void CloseModule(string id)
    {
        // An unknown id does nothing. A known view leaves the page before it is disposed.
        if (!modules.Remove(id, out var view)) return;
        page.Children.Remove(view);
        view.Dispose();
    }

    /// <summary>Shows one app view (or none) and hides the others; hidden views stop receiving.</summary>
    void Show(ModuleView? visible)
    {
        // Every view but the given one is collapsed; Show(null) collapses them all.
        foreach (var view in modules.Values) view.Visibility = view == visible ? Visibility.Visible : Visibility.Collapsed;
    }

    void OpenBrowser(string name, string address)
    {
        // A new browser is created on every open, and its toolbar buttons are not kept for
        // theming.
        var web = new WebView2();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
        bar.Children.Add(Button("back", () => { if (web.CanGoBack) web.GoBack(); }, "后退", own: false));
        bar.Children.Add(Button("forward", () => { if (web.CanGoForward) web.GoForward(); }, "前进", own: false));
        bar.Children.Add(Button("refresh", () => web.Reload(), "刷新", own: false));
        // Leaving the page ends the browser, and with it any page still playing.
        web.Unloaded += (_, _) => web.Dispose();
        bar.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        // Set up on Loaded with its own user-data folder under the user data root. The script is
        // added before navigating, so the first document gets it as well.
        web.Loaded += async (_, _) =>
        {
            try
            {
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(App.UserDataRoot, "BrowserWebView2"));
                await web.EnsureCoreWebView2Async(environment);
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TabletDragScroll.WebPagePolicy);
                web.CoreWebView2.Navigate(address);
            }
            catch (Exception ex) { App.Log.Write("WARN", "Browser", "Page could not be opened: " + name, ex); }
        };
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        panel.Children.Add(web);
        // This replaces the page content, so the app views leave the page until OpenModule re-adds
        // them.
        page.Children.Clear();
        page.Children.Add(panel);
    }

    /// <summary>A web view would paint over the edge strip, so the shown ones are hidden while docked and only those come back.</summary>
    void Occlude(bool covered)
    {
        // Only views visible at docking time are covered and remembered.
        if (covered)
            foreach (var view in modules.Values.Where(view => view.IsVisible)) { view.SetOccluded(true); occluded.Add(view); }
        else
        {
            // Views closed while the window was docked are skipped.
            foreach (var view in occluded.Where(modules.ContainsValue)) view.SetOccluded(false);
            occluded.Clear();
        }
    }

    /// <summary>
    /// Win32 calls for z-order: SetWindowPos places a window after another, and GetWindow walks the
    /// z-order.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    static extern nint GetWindow(nint window, uint command);

    /// <summary>Keeps a popup above this window when it is topmost, without taking focus.</summary>
    void RaisePopup(Popup popup)
    {
        // Does nothing until the popup's content has its own window handle.
        if (popup.Child is null || PresentationSource.FromVisual(popup.Child) is not HwndSource source) return;
        // The policy gives the insert-after handles for the window's active and topmost state. The
        // popup is placed after each one in turn, with the policy's fixed flags.
        foreach (var after in PopupOrderPolicy.RaiseSteps(IsActive, Topmost))
            SetWindowPos(source.Handle, after, 0, 0, 0, 0, PopupOrderPolicy.SafeShowFlags);
    }

    /// <summary>Raises an open popup again when the policy finds it below this window, as turning on 窗口置顶 leaves it.</summary>
    void RecoverPopup(Popup popup)
    {
        if (popup.Child is null || PresentationSource.FromVisual(popup.Child) is not HwndSource source) return;
        // This window's handle is what the z-order walk below looks for.
        var owner = new WindowInteropHelper(this).Handle;
        var ownerAbove = false;
        // GW_HWNDPREV (3) walks up the z-order from the popup; meeting this window means it is above.
        for (var window = GetWindow(source.Handle, 3); window != 0 && !ownerAbove; window = GetWindow(window, 3)) ownerAbove = window == owner;
        // The policy also weighs whether the window is visible and active and whether the popup is
        // open.
        if (PopupOrderPolicy.NeedsRecovery(IsVisible, IsActive, popup.IsOpen, ownerAbove)) RaisePopup(popup);
    }

    // ---- Edge dock ----

    Rect WindowRect => new(Left, Top, ActualWidth, ActualHeight);

    void Snap()
    {
        // Only a shown, normal window with docking on snaps. Otherwise the previous edge is kept.
        if (!prefs.DockEnabled || hidden || WindowState != WindowState.Normal) return;
        var work = SystemParameters.WorkArea;
        // The edge is stored even when it is None, which turns off auto-hide after the window is
        // moved away from every edge.
        edge = DockGeometry.Nearest(WindowRect, work);
        if (edge == DockEdge.None) return;
        // false asks for the fully shown position against that edge.
        var position = DockGeometry.Position(edge, work, new Size(ActualWidth, ActualHeight), new Point(Left, Top), false);
        Left = position.X; Top = position.Y;
    }

    /// <summary>Docks a normal window to its strip, or brings it back; native surfaces in the page would paint over the strip, so the page is hidden meanwhile.</summary>
    void Hide(bool hide)
    {
        // Nothing happens without an edge. Hiding also needs a normal window; bringing the window
        // back works in any state.
        if (edge == DockEdge.None || hide && WindowState != WindowState.Normal) return;
        // Left and right edges give a vertical strip.
        var vertical = edge is DockEdge.Left or DockEdge.Right;
        var work = SystemParameters.WorkArea;
        var thickness = EdgeStripMetrics.Thickness(prefs.Edge, vertical);
        // Set before the window moves, so the LocationChanged handler does not snap while hiding.
        hidden = hide;
        strip.Vertical = vertical;
        // The strip sits on the side away from the docked edge: docked left, it hugs the window's
        // right side.
        strip.HorizontalAlignment = edge == DockEdge.Left ? HorizontalAlignment.Right : edge == DockEdge.Right ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        strip.VerticalAlignment = edge == DockEdge.Top ? VerticalAlignment.Bottom : edge == DockEdge.Bottom ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        // NaN lets the strip stretch along the edge while its thickness stays fixed.
        strip.Width = vertical ? thickness : double.NaN;
        strip.Height = vertical ? double.NaN : thickness;
        strip.Visibility = hide ? Visibility.Visible : Visibility.Collapsed;
        Occlude(hide);
        // Hidden rather than collapsed, so the page keeps its layout while the strip shows.
        page.Visibility = hide && NativeSurfacePolicy.ContainsNativeSurface(page) ? Visibility.Hidden : Visibility.Visible;
        // The hide flag and the strip thickness decide how much of the window stays on the screen.
        var position = DockGeometry.Position(edge, work, new Size(ActualWidth, ActualHeight), new Point(Left, Top), hide, thickness);
        Left = position.X; Top = position.Y;
    }
}
