/*
 * Runs a read-only SimConnect session that is pumped through a window message hook, and turns each
 * accepted user-aircraft sample into an immutable FlightSnapshot. Each snapshot is stored in
 * Current and passed to the changed callback. A one-second timer retries Connect every fifth tick
 * while there is no client. While connected, it re-polls the simulation and plan state every fifth
 * tick and marks the data stale after five seconds without a sample. FlightClock supplies the
 * takeoff and duration text, and ReadPlan takes the departure and arrival from the active .pln
 * file. Disconnect clears all per-connection state and publishes a placeholder.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.FlightSimulator.SimConnect;

namespace FlightDeck;

public sealed class FlightTelemetry : IDisposable
{
    private enum Definition { Aircraft }
    /// <summary>
    /// Callbacks compare these values, cast to uint, with dwRequestID to tell the Sim state reply
    /// from the FlightPlan reply and the aircraft data.
    /// </summary>
    private enum Request { Aircraft, Simulation, Plan }
    private enum Event { PlanChanged, PlanRemoved, SimStart, SimStop, Pause }
    /// <summary>
    /// This is the custom window message the client posts when data is waiting; Hook matches it and
    /// calls ReceiveMessage. 0x0400 is WM_USER.
    /// </summary>
    private const int Message = 0x0400 + 0x4D;
    private readonly HwndSource source;
    private readonly Action<FlightSnapshot> changed;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly FlightClock clock = new();
    private SimConnect? client;
    /// <summary>
    /// This stays null until a pause event arrives, and becomes null again after Disconnect, so
    /// snapshots can carry an unknown pause state.
    /// </summary>
    private bool? paused;
    /// <summary>
    /// Receive drops every sample unless running was set by a nonzero Sim state reply or by a
    /// SimStart event.
    /// </summary>
    private bool disposed, running;
    /// <summary>
    /// The tick count keeps running across the connected and disconnected phases; every fifth tick
    /// triggers either a reconnect or a state poll.
    /// </summary>
    private int tick;
    /// <summary>
    /// This holds the hex HResult of the last connection failure, so the same failure repeating
    /// every five seconds is logged only once. Opened clears it.
    /// </summary>
    private string lastError = "";
    public FlightSnapshot Current { get; private set; } = new("等待模拟器", "", false, 0, 0, 0, 0, 0, 0,
                                                             true, "", "", "—", "—", "—", null, null, null, 0, 0,
                                                             false, false, false, false, false, false,
                                                             null, null, null, null);
    /// <summary>
    /// ReadPlan uses loadedPlan together with loadedPlanWrite to skip re-parsing an unchanged file.
    /// </summary>
    private string departure = "", arrival = "", loadedPlan = "";
    private DateTime loadedPlanWrite;
    /// <summary>
    /// This is the time of the last accepted sample, which Tick compares against the five-second
    /// staleness limit.
    /// </summary>
    private DateTimeOffset received;

    public FlightTelemetry(HwndSource source, Action<FlightSnapshot> changed)
    {
        this.source = source;
        this.changed = changed;
        // The hook is attached before Connect, so messages the new client posts to this window are
        // pumped from the start.
        source.AddHook(Hook);
        timer.Tick += Tick;
        timer.Start();
        Connect();
    }

    /// <summary>
    /// Current and the changed callback always receive the same snapshot.
    /// </summary>
    private void Publish(FlightSnapshot state)
    {
        Current = state;
        changed(state);
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (disposed) return;
        // While disconnected, nothing else runs; a reconnect is attempted about every five
        // seconds.
        if (client is null) { if (++tick % 5 == 0) Connect(); return; }
        else if (++tick % 5 == 0)
        {
            try
            {
                // The replies arrive in OnRecvSystemState. A throw here is treated as a lost
                // connection.
                client.RequestSystemState(Request.Simulation, "Sim");
                client.RequestSystemState(Request.Plan, "FlightPlan");
            }
            catch (Exception ex) { Disconnect("连接已断开", ex); }
        }
        // A snapshot that is still live but has had no sample for more than five seconds is
        // republished as not live, keeping its other fields.
        if (Current.Live && DateTimeOffset.UtcNow - received > TimeSpan.FromSeconds(5))
            Publish(Current with { Live = false, Connection = "数据已暂停" });
    }

    private void Connect()
    {
        // This makes repeated calls harmless after Dispose or while a client exists.
        if (disposed || client is not null) return;
        try
        {
            client = new("FlightDeck read-only telemetry", source.Handle, Message, null, 0);
            client.OnRecvOpen += (_, _) => Opened();
            client.OnRecvQuit += (_, _) => Disconnect("模拟器已退出");
            client.OnRecvException += (_, e) =>
                App.Log.Write("WARN", "SimConnect", $"SDK exception {e.dwException}; packet={e.dwSendID}, index={e.dwIndex}");
            client.OnRecvSimobjectData += (_, e) =>
            {
                // Only data from the aircraft request is accepted, and only when it marshals to
                // AircraftTelemetry.
                if (e.dwRequestID == (uint)Request.Aircraft && e.dwData.Length > 0 &&
                    e.dwData[0] is AircraftTelemetry data)
                    Receive(data);
            };
            client.OnRecvSystemState += (_, e) =>
            {
                if (e.dwRequestID == (uint)Request.Simulation)
                {
                    running = e.dwInteger != 0;
                    // When the simulation stops, the last values are kept on screen, but the
                    // snapshot is marked not live.
                    if (!running) Publish(Current with { Live = false, Connection = "模拟器已连接 · 等待飞行" });
                }
                else if (e.dwRequestID == (uint)Request.Plan)
                    ReadPlan(e.szString);
            };
            client.OnRecvEventFilename += (_, e) =>
            {
                if (e.uEventID == (uint)Event.PlanChanged) ReadPlan(e.szFileName);
            };
            client.OnRecvEvent += (_, e) =>
            {
                // Clearing loadedPlan also forces the next ReadPlan of the same file to parse it
                // again.
                if (e.uEventID == (uint)Event.PlanRemoved)
                    loadedPlan = departure = arrival = "";
                else if (e.uEventID == (uint)Event.Pause)
                {
                    // The value is stored as well as published, so later sample snapshots carry
                    // the same pause state.
                    paused = e.dwData != 0;
                    Publish(Current with { Paused = paused });
                }
                else if (e.uEventID == (uint)Event.SimStart) running = true;
                else if (e.uEventID == (uint)Event.SimStop)
                {
                    running = false;
                    Publish(Current with { Live = false, Connection = "模拟器已暂停" });
                }
            };
        }
        catch (Exception ex)
        {
            // The partly built client is released, so Tick sees null and schedules another
            // attempt.
            client?.Dispose();
            client = null;
            var code = ex.HResult.ToString("X8");
            if (code != lastError)
            {
                lastError = code;
                App.Log.Write("WARN", "SimConnect", $"Connection unavailable; retrying every 5 seconds (0x{code})", ex);
            }
            Publish(new("等待模拟器连接", "", false, 0, 0, 0, 0, 0, 0, true, "", "", "—", "—", "—",
                        null, null, null, 0, 0, false, false, false, false, false, false,
                        null, null, null, null));
        }
    }

    private void Opened()
    {
        if (client is null) return;
        lastError = "";
        App.Log.Write("INFO", "SimConnect", "Connected to simulator (read-only)");
        try
        {
            // RegisterDataDefineStruct marshals fields by position, so the order here must match
            // AircraftTelemetry: TITLE first, then the list in order, and G FORCE last.
            client.AddToDataDefinition(Definition.Aircraft, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0,
                                       SimConnect.SIMCONNECT_UNUSED);
            foreach (var (name, units) in new[]
            {
                ("PLANE PITCH DEGREES", "degrees"), ("PLANE BANK DEGREES", "degrees"),
                ("PLANE HEADING DEGREES TRUE", "degrees"), ("PLANE ALTITUDE", "feet"),
                ("AIRSPEED INDICATED", "knots"), ("VERTICAL SPEED", "feet per minute"),
                ("SIM ON GROUND", "bool"), ("GPS IS ACTIVE FLIGHT PLAN", "bool"),
                ("GPS ETE", "seconds"), ("ZULU TIME", "seconds"), ("ABSOLUTE TIME", "seconds"),
                ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"),
                ("PLANE ALT ABOVE GROUND", "feet"), ("GROUND VELOCITY", "knots"),
                ("LIGHT LOGO", "bool"), ("LIGHT BEACON", "bool"), ("LIGHT LANDING", "bool"),
                ("GENERAL ENG COMBUSTION:1", "bool"), ("BRAKE PARKING POSITION", "bool"),
                ("CABIN SEATBELTS ALERT SWITCH", "bool"),
                ("STALL WARNING", "bool"), ("OVERSPEED WARNING", "bool") })
                client.AddToDataDefinition(Definition.Aircraft, name, units,
                                           SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            client.AddToDataDefinition(Definition.Aircraft, "G FORCE", "GForce",
                                       SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            client.RegisterDataDefineStruct<AircraftTelemetry>(Definition.Aircraft);
            // The SECOND period delivers about one sample per second to OnRecvSimobjectData.
            client.RequestDataOnSimObject(Request.Aircraft, Definition.Aircraft,
                                          SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                          SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
            client.SubscribeToSystemEvent(Event.PlanChanged, "FlightPlanActivated");
            client.SubscribeToSystemEvent(Event.PlanRemoved, "FlightPlanDeactivated");
            client.SubscribeToSystemEvent(Event.Pause, "Pause_EX1");
            client.SubscribeToSystemEvent(Event.SimStart, "SimStart");
            client.SubscribeToSystemEvent(Event.SimStop, "SimStop");
            // The initial state requests set running and the plan endpoints without waiting for an
            // event or the next five-second poll.
            client.RequestSystemState(Request.Simulation, "Sim");
            client.RequestSystemState(Request.Plan, "FlightPlan");
            Publish(new("模拟器已连接 · 等待飞机", "", false, 0, 0, 0, 0, 0, 0, true, "", "", "—", "—", "—",
                        null, null, null, 0, 0, false, false, false, false, false, false,
                        null, null, null, null));
        }
        catch (Exception ex) { Disconnect("飞行数据订阅失败", ex); }
    }

    private void Receive(AircraftTelemetry data)
    {
        // A skipped sample leaves Current and received unchanged. This lets the stale check in
        // Tick fire if samples keep being rejected.
        if (!running || string.IsNullOrWhiteSpace(data.Title)) return;
        if (!new[] { data.Pitch, data.Bank, data.Heading, data.Altitude, data.Airspeed, data.VerticalSpeed,
                     data.Zulu, data.Absolute }.All(double.IsFinite))
            return;
        if (Current.Aircraft != data.Title)
            App.Log.Write("INFO", "SimConnect", "Aircraft identified: " + data.Title);
        // Comparing the Takeoff text before and after Update shows whether the clock's latched
        // state changed on this sample.
        var previousTakeoff = clock.Takeoff;
        clock.Update(data);
        if (clock.Takeoff != previousTakeoff)
            App.Log.Write("INFO", "Flight", "Observed takeoff; flight clock started");

        received = DateTimeOffset.UtcNow;
        var hasPosition = MapPosition.Valid(data.Latitude, data.Longitude);
        // Pitch is sign-flipped for display, and the heading is normalised into the range 0 to
        // 360; for example, -10 becomes 350.
        Publish(new("实时连接", data.Title, true, -data.Pitch, data.Bank,
                    ((data.Heading % 360) + 360) % 360, data.Altitude, data.Airspeed, data.VerticalSpeed,
                    data.Ground > .5, departure,
                    arrival,
                    data.PlanActive > .5 && double.IsFinite(data.Ete) && data.Ete is > 0 and < 172_800
                        ? FlightClock.UtcTime(data.Zulu + data.Ete) : "—",
                    clock.Takeoff, clock.Duration(data.Absolute), received,
                    hasPosition ? data.Latitude : null, hasPosition ? data.Longitude : null,
                    data.Agl, data.GroundSpeed, data.Logo > .5, data.Beacon > .5, data.LandingLights > .5,
                    data.Engine > .5, data.ParkingBrake > .5, data.Seatbelt > .5,
                    double.IsFinite(data.StallWarning) ? data.StallWarning > .5 : null,
                    double.IsFinite(data.OverspeedWarning) ? data.OverspeedWarning > .5 : null,
                    paused, double.IsFinite(data.GForce) ? data.GForce : null));
    }

    private void ReadPlan(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            loadedPlan = departure = arrival = "";
            return;
        }
        // Paths that are relative, are not .pln files or do not exist leave the previous endpoints
        // in place.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".pln", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
            return;
        var written = DateTime.MinValue;
        try
        {
            written = File.GetLastWriteTimeUtc(path);
            // The same path with the same write time means the endpoints already reflect this
            // file.
            if (path == loadedPlan && written == loadedPlanWrite) return;
            // DTDs are prohibited, no external resolver is used, and documents over 8 Mi
            // characters are rejected.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                                                   XmlResolver = null,
                                                   MaxCharactersInDocument = 8 * 1024 * 1024 };
            using var reader = XmlReader.Create(path, settings);
            (departure, arrival) = PlanEndpoints(XDocument.Load(reader));
            loadedPlan = path;
            loadedPlanWrite = written;
            App.Log.Write("INFO", "Flight", "Simulator flight plan endpoints updated");
        }
        catch (Exception ex)
        {
            // On failure the path and write time are still recorded, so the same broken file is
            // not parsed again on every five-second poll.
            departure = arrival = "";
            loadedPlan = path;
            loadedPlanWrite = written;
            App.Log.Write("WARN", "Flight", "Could not read simulator flight plan endpoints", ex);
        }
    }

    public static (string From, string To) PlanEndpoints(XDocument plan)
    {
        // Field takes the first element anywhere in the document with the given local name, trims
        // it and uppercases it. It keeps the value only if it has at most 16 ASCII letters, digits
        // or hyphens; for example, " klax " becomes "KLAX", and "K LAX" becomes an empty string.
        string Field(string key)
        {
            var value = plan.Descendants().FirstOrDefault(x => x.Name.LocalName == key)?.Value.Trim().ToUpperInvariant() ?? "";
            return value.Length <= 16 && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? value : "";
        }
        return (Field("DepartureID"), Field("DestinationID"));
    }

    private IntPtr Hook(IntPtr hwnd, int message, IntPtr w, IntPtr l, ref bool handled)
    {
        // Other messages pass through unhandled, and the hook returns zero in either case.
        if (message == Message)
        {
            try { client?.ReceiveMessage(); }
            catch (Exception ex) { Disconnect("连接读取失败", ex); }
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Clearing the clock, pause state, plan and running state means a later reconnect starts
    /// fresh. Because client is left null, Tick retries the connection.
    /// </summary>
    private void Disconnect(string reason, Exception? error = null)
    {
        try { client?.Dispose(); } catch { }
        client = null;
        paused = null;
        running = false;
        clock.Reset();
        departure = arrival = loadedPlan = "";
        App.Log.Write(error is null ? "INFO" : "WARN", "SimConnect", reason, error);
        Publish(new(reason, "", false, 0, 0, 0, 0, 0, 0, true, "", "", "—", "—", "—",
                    null, null, null, 0, 0, false, false, false, false, false, false,
                    null, null, null, null));
    }

    /// <summary>
    /// The timer is stopped and the hook removed before the client is released, so no further tick
    /// or message reaches it. The disposed flag also turns Tick and Connect into no-ops.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        source.RemoveHook(Hook);
        try { client?.Dispose(); } catch { }
        client = null;
    }
}
