/*
 * Exercises the flight-side logic on hand-built inputs: aircraft identification from simulator
 * titles, parsing a JSON5 checklist and ticking its items from cockpit signals, the flight-phase
 * state machine over a whole flight, delayed alerts and route deviation, touchdown detection and
 * scoring, and runway and glide-path geometry. Each stateful object is driven with a clock the
 * test advances itself from the Unix epoch, so timing thresholds are checked in exact seconds. The
 * shared Runway sits at latitude and longitude zero with heading 090, which turns distances into
 * simple multiples of one minute of longitude.
 */
using System.Net;

namespace FlightDeck.Tests;

public class FlightServiceTests
{
    [Fact]
    public void AircraftIsIdentifiedFromTheSimulatorTitle()
    {
        // Known titles map to an id and developer pair; the local Id helper folds the catalog
        // result into a nullable tuple so one Assert.Equal covers both fields.
        Assert.Equal(("a320neo", "FlyByWire"), Id("FlyByWire A320neo A32NX"));
        Assert.Equal(("a320", "Fenix"), Id("FNXA320-231 Fenix Edition"));
        Assert.Equal("a359", Id("iniBuilds A359 Airbus House")!.Value.Id);
        Assert.Equal("a359ulr", Id("iniBuilds A350 900 ULR")!.Value.Id);
        // An unrecognised title and a 257-character title both yield no aircraft.
        Assert.Null(Id("Generic glider"));
        Assert.Null(Id(new string('A', 257)));
        static (string Id, string Developer)? Id(string title) => ChecklistAircraftCatalog.Identify(title) is { } a ? (a.Id, a.Developer) : null;
    }

    /// <summary>
    /// JSON5 sample with a comment, unquoted keys, single quotes and trailing commas; two items
    /// carry conditions, one is a separator line and the last has no condition.
    /// </summary>
    const string A32nx = """
        // FlyByWire checklist (JSON5)
        { checklists: [ { name: 'BEFORE START', items: [
            { item: 'SEAT BELTS', result: 'ON', condition: [ { varName: 'CABIN SEATBELTS ALERT SWITCH', result: 1 } ] },
            { item: 'BEACON', result: 'ON', condition: [ { varName: 'LIGHT BEACON', comp: 'EQ', result: 1 } ] },
            { type: 'LINE' },
            { item: 'PARKING BRAKE', result: 'SET' },
        ] } ] }
        """;

    [Fact]
    public void FlyByWireChecklistAndItsAutomaticTicks()
    {
        var file = Path.Combine(TestSupport.TempFolder(), "checklists.json5");
        // A byte-order mark is prepended so the reader is shown to cope with it.
        File.WriteAllText(file, "\uFEFF" + A32nx);
        var pack = ChecklistCatalog.ReadA32nx(file);
        var items = pack.Groups.Single().Items;
        Assert.StartsWith("flybywire-a32nx/", pack.Identity);
        // Only the items whose condition names the seat-belt or beacon variable get a signal; the
        // LINE separator and the unconditioned parking brake get none.
        Assert.Equal([ChecklistCatalog.SeatBelt, ChecklistCatalog.Beacon, null, null], items.Select(i => i.Signal).ToArray());
        Assert.False(items[2].IsCheckable);
        // An empty checklists array and a non-hex second argument are both rejected as invalid
        // data.
        Assert.Throws<InvalidDataException>(() => ChecklistCatalog.ParseA32nx("{ checklists: [] }", "ABCDEF12"));
        Assert.Throws<InvalidDataException>(() => ChecklistCatalog.ParseA32nx(A32nx, "not-hex"));

        var sensing = new ChecklistSensing();
        const string title = "FlyByWire A320neo A32NX";
        var t = DateTimeOffset.UnixEpoch;
        // The first two observations at the same instant report no change; the third, one second
        // later with the belt signal still on, reports a change and ticks the seat-belt item, so a
        // signal must hold for a second before it counts.
        Assert.False(sensing.Observe(title, true, t, beltSignal: true, beaconSignal: false));
        Assert.False(sensing.Observe(title, true, t, true, false));
        Assert.True(sensing.Observe(title, true, t.AddSeconds(1), true, false));
        Assert.True(sensing.Checked(items[0]));
        Assert.False(sensing.Checked(items[1]));
        // Seven seconds later the belt signal drops, which reports a change and unticks the item.
        Assert.True(sensing.Observe(title, true, t.AddSeconds(8), false, false));
        Assert.False(sensing.Checked(items[0]));
        // A title that does not identify the same aircraft reports no change even with both
        // signals on.
        Assert.False(sensing.Observe("Fenix A320", true, t.AddSeconds(9), true, true));
    }

    /// <summary>
    /// Builds a live A320 input with the engine running; agl fills both altitude slots, and the
    /// defaults describe a stationary aircraft on the ground with landing lights on.
    /// </summary>
    static FlightPhaseInput Sample(bool ground, double gs, double agl = 0, double vs = 0, double ias = 0, bool brake = false, bool lights = true) =>
        new("A320", true, ground, agl, agl, ias, gs, vs, Engine: true, ParkingBrake: brake, LandingLights: lights);

    [Fact]
    public void FlightPhaseFollowsAWholeFlightAndTheNextDeparture()
    {
        var tracker = new FlightPhaseTracker();
        var now = DateTimeOffset.UnixEpoch;
        // Feeds the same input seconds plus one times, moving the shared clock one second before
        // each update, and returns the key after the last one; with the default of 10 that is
        // eleven updates over eleven seconds.
        string Hold(FlightPhaseInput input, int seconds = 10)
        {
            FlightPhaseResult result = FlightPhaseResult.Unknown();
            for (var i = 0; i <= seconds; i++) result = tracker.Update(input, now = now.AddSeconds(1));
            return result.Key;
        }
        Assert.Equal("taxi", Hold(Sample(true, 15)));
        Assert.Equal("takeoff", Hold(Sample(true, 120, ias: 120)));
        Assert.Equal("climb", Hold(Sample(false, 250, agl: 5000, vs: 2000, ias: 250)));
        Assert.Equal("cruise", Hold(Sample(false, 450, agl: 30000, ias: 280)));
        Assert.Equal("landing", Hold(Sample(true, 120, ias: 120)));
        Assert.Equal("taxiIn", Hold(Sample(true, 15)));
        // After parking with the brake set, taxiing again starts a new departure (taxi) instead of
        // returning to taxiIn.
        Assert.Equal("parked", Hold(Sample(true, 0, brake: true)));
        Assert.Equal("taxi", Hold(Sample(true, 15)));
        Assert.Equal("takeoff", Hold(Sample(true, 120, ias: 120)));
        // A manual phase overrides what the taxi input would give.
        Assert.Equal("cruise", tracker.Update(Sample(true, 15), now, manual: "cruise").Key);
        // A sample that is not live yields unknown whatever the other fields hold.
        Assert.Equal("unknown", tracker.Update(Sample(true, 15) with { Live = false }, now).Key);
    }

    [Fact]
    public void AlertsWaitForTheirDelayAndRouteDeviationIsMeasured()
    {
        var engine = new FlightAlertEngine();
        // Normalize is applied so the engine sees preferences in their repaired form; the route
        // limit is 5 nm.
        var prefs = CompanionPreferences.Normalize(new CompanionPreferences { SpeedEnabled = true, RouteEnabled = true, MaximumRouteDeviationNm = 5 });
        var route = new List<CompanionPoint> { new("A", 30, 120), new("B", 31, 120) };
        var start = DateTimeOffset.UnixEpoch;
        // Builds a cruise input at 30000 feet and latitude 30.5, varying only airspeed and
        // longitude against a route that runs north along longitude 120.
        FlightAlertInput Input(double ias, double lon) => new(true, false, false, "A320", "cruise", 30000, ias, 2, 5, 30.5, lon, Route: route);

        // At 100 knots the speed check is breached, but the alert only appears once the breach has
        // lasted 8 seconds; it is not out at 7, and StartedUtc reports when the breach began.
        Assert.Empty(engine.Evaluate(Input(100, 120), prefs, start));
        Assert.Empty(engine.Evaluate(Input(100, 120), prefs, start.AddSeconds(7)));
        var speed = Assert.Single(engine.Evaluate(Input(100, 120), prefs, start.AddSeconds(8)));
        Assert.Equal(("speed", start), (speed.Kind, speed.StartedUtc));
        // Recovering to 250 knots clears it at once.
        Assert.Empty(engine.Evaluate(Input(250, 120), prefs, start.AddSeconds(9)));
        // Moving half a degree of longitude off the route starts the route timer at 10 seconds;
        // the alert is expected by 22 seconds.
        engine.Evaluate(Input(250, 120.5), prefs, start.AddSeconds(10));
        Assert.Equal("route", Assert.Single(engine.Evaluate(Input(250, 120.5), prefs, start.AddSeconds(22))).Kind);
        // Turning alerts off empties the result even while the deviation persists.
        Assert.Empty(engine.Evaluate(Input(250, 120.5), prefs with { AlertsEnabled = false }, start.AddSeconds(23)));

        Assert.Equal(0, FlightAlertEngine.RouteDistance(30.5, 120, route)!.Value, 3);
        // Worked number: half a degree of longitude at latitude 30.5 is 0.5 × 60 × cos 30.5° ≈
        // 25.85 nm, well over the 5 nm limit.
        Assert.Equal(25.8, FlightAlertEngine.RouteDistance(30.5, 120.5, route)!.Value, 0);
        // No latitude, or a route with a single point, gives no distance.
        Assert.Null(FlightAlertEngine.RouteDistance(null, 120, route));
        Assert.Null(FlightAlertEngine.RouteDistance(30.5, 120, route.Take(1).ToList()));

        // Normalize repairs inconsistent limits: a maximum IAS below the minimum becomes minimum
        // plus 20 (500 → 520), and a NaN bank and a 90° pitch both come back as 45.
        var normalized = CompanionPreferences.Normalize(new CompanionPreferences { MinimumIas = 500, MaximumIas = 300, MaximumBank = double.NaN, MaximumPitch = 90 });
        Assert.Equal((500, 520, 45, 45), (normalized.MinimumIas, normalized.MaximumIas, normalized.MaximumBank, normalized.MaximumPitch));
    }

    /// <summary>
    /// Each sample is the given number of seconds after the epoch at a fixed position; only ground
    /// state, AGL, vertical speed and bank vary, and the second altitude is 100 feet above the AGL.
    /// </summary>
    static LandingSample Landing(double seconds, bool ground, double agl, double vs, double bank = 1) =>
        new(DateTimeOffset.UnixEpoch.AddSeconds(seconds), "A320", ground, agl, 100 + agl, vs, 135, 135, 3, bank, 90, 31.2, 121.3);

    [Fact]
    public void LandingIsDetectedAndScored()
    {
        var analysis = new LandingAnalysis();
        LandingReport? report = null;
        // A descent from 40 feet to touchdown at 3 seconds; the ?? keeps the last report produced,
        // since Observe returns null on samples that finish nothing.
        foreach (var sample in new[] { Landing(0, false, 40, -600), Landing(1, false, 25, -400), Landing(2, false, 10, -300), Landing(3, true, 0, -100, 2), Landing(4, true, 0, 0) })
            report = analysis.Observe(sample) ?? report;

        Assert.NotNull(report);
        // The report pairs the last airborne sample (10 ft at 2 s) with the first on the ground,
        // and scores it 69.
        Assert.Equal((10.0, 0.0), (report!.LastAirborne.AglFeet, report.FirstGround.AglFeet));
        Assert.Equal(69, report.EstimateScore().Score);
        // Moving touchdown two seconds later, leaving a three-second gap after the last airborne
        // sample, makes the score unavailable.
        Assert.Null((report with { FirstGround = report.FirstGround with { Time = report.FirstGround.Time.AddSeconds(2) } }).EstimateScore().Score);

        var bounced = new LandingAnalysis();
        // With only one airborne sample before the ground, no report is expected.
        Assert.Null(new[] { Landing(0, false, 40, -600), Landing(1, true, 0, -100), Landing(2, true, 0, 0) }.Select(bounced.Observe).LastOrDefault(r => r is not null));
    }

    /// <summary>
    /// Test runway at the origin with heading 90, so east is along the runway and south is to its
    /// right; its 100 and 50 values sum to the 150 ft base of the approach path used below.
    /// </summary>
    static readonly TrainingRunway Runway = new("TEST", "09", 0, 0, 90, 100, 50, 6000, 150, 0);

    [Fact]
    public void RunwayAdvisoriesOnAndApproachingTheRunway()
    {
        // 0.01° east is 0.6 nm, about 3646 ft, down the 6000 ft runway, so the aircraft is on it
        // with distance 0.
        Assert.Equal(new RunwayAlert("09", true, 0), RunwayAdvisory.Observe([Runway], 0, 0.01, 90, 20));
        // 0.0005° west of the threshold is 0.03 nm, about 182 ft short, so it is approaching
        // rather than on.
        var approaching = RunwayAdvisory.Observe([Runway], 0, -0.0005, 90, 20);
        Assert.False(approaching!.Value.OnRunway);
        Assert.Equal(182, approaching.Value.DistanceFeet, 0);
        // No advisory when 0.6 nm short, when the last argument is 120 instead of 20, when the
        // heading is NaN, or for a runway only 10 ft wide.
        Assert.Null(RunwayAdvisory.Observe([Runway], 0, -0.01, 90, 20));
        Assert.Null(RunwayAdvisory.Observe([Runway], 0, -0.0005, 90, 120));
        Assert.Null(RunwayAdvisory.Observe([Runway], 0, 0.01, double.NaN, 20));
        Assert.Null(RunwayAdvisory.Observe([Runway with { WidthFeet = 10 }], 0, 0.01, 90, 20));
    }

    [Fact]
    public void ApproachGeometryAlongTheGlidePath()
    {
        // A 10 nm start on a 3° path lies 10/60 of a degree of longitude west of the threshold,
        // since one nautical mile is one minute of longitude at the equator.
        var start = ApproachGeometry.Start(Runway, 10, 3);
        Assert.Equal(0, start.Latitude, 6);
        Assert.Equal(-10 / 60.0, start.Longitude, 3);
        Assert.Equal(100 + 50 + 10 * ApproachGeometry.FeetPerNm * Math.Tan(3 * Math.PI / 180), start.AltitudeFeet, 3);
        // Raising the aircraft 200 ft above the start point shows up as 10 nm along, 0 nm right
        // and +200 ft.
        var deviation = ApproachGeometry.Deviation(Runway, start.Latitude, start.Longitude, start.AltitudeFeet + 200, 3)!.Value;
        Assert.Equal((10, 0, 200), (Math.Round(deviation.AlongNm, 2), Math.Round(deviation.RightNm, 2), Math.Round(deviation.AltitudeFeet)));
        // 0.05° south is 3 nm, which is to the right of an eastbound runway.
        Assert.True(ApproachGeometry.Project(Runway, -0.05, -0.1, 25)!.Value.RightNm > 2.9);
        // A point 3 nm beyond the threshold and one 60 nm out both give no result.
        Assert.Null(ApproachGeometry.Deviation(Runway, 0, 0.05, 500, 3));
        Assert.Null(ApproachGeometry.Project(Runway, 0, -1, 25));
    }
}
