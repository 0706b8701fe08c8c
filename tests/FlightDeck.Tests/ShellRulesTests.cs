/*
 * Covers the shell's smaller rule sets, mostly through static helpers or small classes that take
 * their dependencies as delegates or handlers. The areas are route weather parsing, map queries,
 * place-name lookup, the flight clock and time display, the edge information strip, the
 * latest-message pump, the desktop grid and dock row, and weather preset files. They also include
 * plan widgets, performance requests, cache refresh, SimBrief addresses, diagnostics redaction,
 * update packages and version ordering, install folders, plugin handling and a few small policies.
 * HTTP work runs through FakeHandler and file work through temporary folders.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FlightDeck.Tests;

public class ShellRulesTests
{
    [Fact]
    public void RouteWeatherDecoding()
    {
        using var query = JsonDocument.Parse("""{"points":[{"ident":" aaa ","lat":31,"lon":121},{"ident":"bad","lat":95,"lon":0},{"lat":"x","lon":1}]}""");
        // Only the first point survives, with its ident trimmed and upper-cased. The second has
        // latitude 95, outside the valid range, and the third has a non-numeric latitude.
        Assert.Equal([new WaypointWeatherPoint("AAA", 31, 121)], WaypointWeather.ReadPoints(query.RootElement));
        // 501 points is over the accepted count, and the whole read throws rather than keeping the
        // first points.
        using var tooMany = JsonDocument.Parse("{\"points\":[" + string.Join(",", Enumerable.Repeat("{\"lat\":1,\"lon\":1}", 501)) + "]}");
        Assert.Throws<InvalidOperationException>(() => WaypointWeather.ReadPoints(tooMany.RootElement));

        // A Q group gives hPa directly. A2992 is inches of mercury: 29.92 × 33.8639 ≈ 1013.21 hPa.
        // Q0700 is rejected and gives null.
        Assert.Equal(1013, WaypointWeather.PressureHpa("ZSPD 150600Z 07006MPS 9999 12/08 Q1013 NOSIG"));
        Assert.Equal(1013.21, WaypointWeather.PressureHpa("KJFK 150551Z 31010KT 10SM A2992"));
        Assert.Null(WaypointWeather.PressureHpa("ZSPD 150600Z Q0700"));

        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        JsonElement Report(long observed, string metar) => JsonSerializer.SerializeToElement(new { icaoId = "zspd", rawOb = metar, lat = 31.14, lon = 121.8, obsTime = observed, altim = 1009.5 });
        // Observation times are measured against a fixed now. The station id comes back
        // upper-cased, and QNH is taken from the altim field, since this METAR has no Q group.
        var decoded = WaypointWeather.DecodeObservation(Report(now.ToUnixTimeSeconds() - 600, "ZSPD 150600Z 12/08 NOSIG"), now)!;
        Assert.Equal(("ZSPD", 1009.5), (decoded.StationIcao, decoded.QnhHpa));
        // An observation four hours old, or one stamped an hour in the future, decodes to null.
        Assert.Null(WaypointWeather.DecodeObservation(Report(now.ToUnixTimeSeconds() - 4 * 3600, "ZSPD Q1013"), now));
        Assert.Null(WaypointWeather.DecodeObservation(Report(now.ToUnixTimeSeconds() + 3600, "ZSPD Q1013"), now));
    }

    [Fact]
    public async Task MapDataRefusesBadQueriesBeforeAnyRequest()
    {
        // Every query fails validation and throws: an unknown kind, this taxi box, latitude 91,
        // and a body of 1001 characters.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MapDataSources.Query("""{"kind":"other"}"""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MapDataSources.Query("""{"kind":"taxi","south":31,"north":31.5,"west":121,"east":121.1}"""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MapDataSources.Query("""{"kind":"real","lat":91,"lon":0,"radius":10}"""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MapDataSources.Query(new string(' ', 1001)));
    }

    [Fact]
    public async Task PlaceNameIsResolvedAndFormatted()
    {
        // The handler gives every request the same address parts. The first Resolve starts a
        // lookup and calls back when it ends, which the TaskCompletionSource waits for, with a
        // ten-second limit.
        var handler = new FakeHandler(_ => FakeHandler.Text("""{"address":{"country":"中国","state":"上海市","city":"上海市","suburb":"张江镇","road":"科苑路"}}""", type: "application/json"));
        using var resolver = new FlightLocationResolver(new HttpClient(handler));
        var fetched = new TaskCompletionSource();

        resolver.Resolve(31.2, 121.6, ["country", "state", "city"], () => fetched.TrySetResult());
        await fetched.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The second Resolve at the same point is answered from the finished lookup without a new
        // request. Levels come out in the fixed order country, state, city, the unknown name is
        // dropped, and the city, equal to the state, appears once.
        Assert.Equal("中国 · 上海市", resolver.Resolve(31.2, 121.6, ["city", "state", "country", "nonsense"], () => { }));
        // Coordinates are sent with five decimal places: 31.2 becomes 31.20000.
        Assert.Contains("lat=31.20000", handler.Requests[0].RequestUri!.Query);
        // A point with no finished lookup shows the unavailable text, and NaN shows the
        // unknown-location text. The handler has still seen a single request when the test ends.
        Assert.Equal("位置详情不可用", resolver.Resolve(40, 116, null, () => { }));
        Assert.Equal("位置未知", resolver.Resolve(double.NaN, 0, null, () => { }));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public void TakeoffClockAndTimeDisplay()
    {
        var clock = new FlightClock();
        // Ground is 1 on the ground and 0 airborne, absolute is seconds on the sim clock, and zulu
        // is absolute seconds modulo one day.
        AircraftTelemetry Sample(double ground, double absolute) => new() { Title = "A320", Ground = ground, Absolute = absolute, Zulu = absolute % 86400 };
        // Starting airborne records no takeoff; only a change from ground 1 to 0 does, at absolute
        // 36000, shown as 10:00Z.
        clock.Update(Sample(0, 1000));
        Assert.Equal("—", clock.Takeoff);
        clock.Update(Sample(1, 1010));
        clock.Update(Sample(0, 3600 * 10));
        Assert.Equal("10:00Z", clock.Takeoff);
        // Duration counts from the takeoff's absolute time: 39605 − 36000 = 3605 s, shown as
        // 01:00:05.
        Assert.Equal("01:00:05", clock.Duration(3600 * 11 + 5));
        // Touching down at 43200 fixes the duration at 43200 − 36000 = 7200 s, so a later query
        // still shows 02:00:00.
        clock.Update(Sample(1, 3600 * 12));
        Assert.Equal("02:00:00", clock.Duration(3600 * 20));
        // After the absolute time jumps back to 5, no duration is shown.
        clock.Update(Sample(1, 5));
        Assert.Equal("—", clock.Duration(10));
        // Negative seconds wrap into the previous day, so −3600 gives 23:00Z.
        Assert.Equal("23:00Z", FlightClock.UtcTime(-3600));

        // An HH:mmZ value is converted into the named zone: 20:00Z plus eight hours is 04:00 in
        // Shanghai, with a local label. Other text such as 20:00 UTC or late passes through
        // unchanged, and blank text becomes a dash.
        Assert.Equal("04:00 北京时间", DisplayTime.Clock("20:00Z", "Asia/Shanghai"));
        Assert.Equal("20:00 UTC", DisplayTime.Clock("20:00 UTC", "Europe/Paris"));
        Assert.Equal("late", DisplayTime.Clock("late", "UTC"));
        Assert.Equal("—", DisplayTime.Clock(" ", "UTC"));
    }

    [Fact]
    public void EdgeStripFieldsAndPreferences()
    {
        var now = new DateTimeOffset(2026, 12, 15, 20, 30, 0, TimeSpan.Zero);
        var live = new EdgeInformationData(true, 12345.6, 250, -10, VerticalSpeed: -800, Eta: "21:40");
        // Altitude is rounded with a thousands separator (12345.6 gives 12,346), a heading of −10
        // wraps to 350°, and vertical speed keeps its sign.
        Assert.Equal("12,346 ft", EdgeInformation.Format("altitude", live, now));
        Assert.Equal("350°", EdgeInformation.Format("heading", live, now));
        Assert.Equal("-800 ft/m", EdgeInformation.Format("verticalSpeed", live, now));
        // Beijing fields add eight hours to UTC: ETA 21:40 gives 05:40, and now at 20:30 gives
        // 04:30. A strip that is not live shows a dash.
        Assert.Equal("05:40", EdgeInformation.Format("etaBeijing", live, now));
        Assert.Equal("04:30", EdgeInformation.Format("beijing", live, now));
        Assert.Equal("—", EdgeInformation.Format("altitude", live with { Live = false }, now));
        // Duration prints total hours, so one day, two hours, five minutes and nine seconds is
        // 26:05:09.
        Assert.Equal("26:05:09", EdgeInformation.Duration(new TimeSpan(1, 2, 5, 9)));

        // Normalize drops unknown and repeated fields, and removes phase from Right because Left
        // already has it. It clamps scale 500 down to 150 and font 10 up to 80. It sorts location
        // levels from broad to narrow, drops unknown ones, and keeps a valid manual phase;
        // ShowStatusProgress comes out true.
        var normalized = EdgeInformation.Normalize(new EdgeInformationPreferences
        {
            Left = ["altitude", "unknown", "altitude", "phase"], Right = ["phase", "heading"], ScalePercent = 500, FontPercent = 10,
            LocationLevels = ["street", "country", "bogus"], ManualPhase = "cruise"
        });
        Assert.Equal(["altitude", "phase"], normalized.Left);
        Assert.Equal(["heading"], normalized.Right);
        Assert.Equal((150, 80, true), (normalized.ScalePercent, normalized.FontPercent, normalized.ShowStatusProgress));
        Assert.Equal(["country", "street"], normalized.LocationLevels);
        Assert.Equal("cruise", normalized.ManualPhase);
        // A disabled strip reserves less thickness than an enabled one with the same preferences.
        Assert.True(EdgeStripMetrics.Thickness(normalized, false) > EdgeStripMetrics.Thickness(normalized with { Enabled = false }, false));
    }

    [Fact]
    public void MessagePumpSendsOnlyTheLatestState()
    {
        var sent = new List<string>();
        var scheduled = new List<Action>();
        var available = true;
        var state = (Flight: 1, Name: "a");
        // The scheduler only queues callbacks, so the test decides when the deferred full-state
        // send runs; the gate, state getter and key function are plain locals the test changes
        // between calls.
        var pump = new LatestMessagePump<(int Flight, string Name), int>(() => available, () => state, s => s.Flight,
            message => sent.Add(JsonSerializer.Serialize(message)), scheduled.Add);

        // The repeated telemetry 1 and the second Full are not sent again, since only one callback
        // gets scheduled. Of telemetry 2 and 3 only 3 goes out. Once available is false, telemetry
        // 4 is not sent.
        pump.Telemetry(1);
        pump.Telemetry(1);
        pump.Full();
        pump.Full();
        state = (2, "b");
        scheduled.Single()();
        pump.Telemetry(2);
        pump.Telemetry(3);
        available = false;
        pump.Telemetry(4);

        // The state value serializes as {} because a value tuple's members are fields, which
        // System.Text.Json skips by default.
        Assert.Equal(["""{"type":"telemetry","value":1}""", """{"type":"state","value":{}}""", """{"type":"telemetry","value":3}"""], sent);
    }

    [Fact]
    public void DesktopGridPlacesMovesAndRepairs()
    {
        var layout = LauncherLayout.Default();
        layout.Desktop.Widgets.Add(new DesktopWidget { Id = "clock", Kind = "clock", Size = 2 });
        // At width 1000 the grid has 8 columns, and at 100 it has 4. Resolving gives one cell per
        // home item plus the widget, which lands at column 0, row 1, and no two cells overlap.
        var cells = DesktopGrid.Resolve(layout, DesktopGrid.ColumnsFor(1000));
        Assert.Equal(8, DesktopGrid.ColumnsFor(1000));
        Assert.Equal(4, DesktopGrid.ColumnsFor(100));
        Assert.Equal(layout.Home.Count + 1, cells.Count);
        Assert.Equal((0, 1), cells.Where(c => c.Widget).Select(c => (c.X, c.Y)).Single());
        Assert.DoesNotContain(cells, a => cells.Any(b => a != b && DesktopGrid.Overlaps(a, b)));
        // The size-2 widget can move to column 6 of 8, but a move to column 7 is refused.
        Assert.True(DesktopGrid.Move(layout, "clock", true, 6, 0, 8));
        Assert.Equal((6, 0), (layout.Desktop.Widgets[0].CellX, layout.Desktop.Widgets[0].CellY));
        Assert.False(DesktopGrid.Move(layout, "clock", true, 7, 0, 8));

        // Normalize clamps 40 columns to 16 and replaces the unknown theme and the empty font with
        // defaults. It keeps two distinct ids among the three widgets sharing id x. The first
        // widget ends with size 2 and no cell.
        var state = new DesktopLayoutState { Columns = 40, Theme = "neon", Font = "", Widgets = [new() { Id = "x", Kind = "radar" }, new() { Id = "x", Size = 3, CellX = 99 }, new() { Id = "x", Kind = "route" }] };
        state.Normalize();
        Assert.Equal((16, "precision", "Microsoft YaHei UI"), (state.Columns, state.Theme, state.Font));
        Assert.Equal(2, state.Widgets.Select(w => w.Id).Distinct().Count());
        Assert.Equal((2, (int?)null), (state.Widgets[0].Size, state.Widgets[0].CellX));
    }

    [Fact]
    public void DockRowArrangement()
    {
        // A new item is inserted at the drop index and an existing one is moved there: flight
        // notes go to the front, and flight moves to the end. Dropping the checklist into a
        // one-item row, or settings anywhere, leaves the row unchanged.
        Assert.Equal(["飞行", "检查单"], DockDropLayout.Arrange([], "飞行", "检查单", 2));
        Assert.Equal(["飞行便签", "飞行", "检查单"], DockDropLayout.Arrange(["飞行", "检查单"], "主页", "飞行便签", 0));
        Assert.Equal(["检查单", "飞行便签", "飞行"], DockDropLayout.Arrange(["飞行", "检查单", "飞行便签"], "主页", "飞行", 2));
        Assert.Equal(["飞行"], DockDropLayout.Arrange(["飞行"], "主页", "检查单", 1));
        Assert.Equal(["飞行", "检查单"], DockDropLayout.Arrange(["飞行", "检查单"], "主页", "设置", 5));
    }

    [Fact]
    public void WeatherPresetIsWrittenAsASimulatorDocument()
    {
        var preset = new WeatherPreset("  晴天 ", false, 1013.25m, 15, 0, WeatherPrecipitation.Rain, 0,
            new WeatherCloudLayer(1000, 2000, 0.3m, 0.5m), new WeatherWindLayer(0, 270, 12));
        var file = Path.Combine(TestSupport.TempFolder(), "clear.WPR");

        // The name is trimmed, and pressure 1013.25 hPa is written in pascals as 101325.00. Save
        // leaves only the target file in the folder. An empty name or a wind direction of 400 is
        // refused when the document is built.
        WeatherPreset.Save(preset.ToDocument(), file);

        var root = XDocument.Load(file).Root!;
        Assert.Equal("WeatherPreset", root.Attribute("Type")!.Value);
        Assert.Equal("晴天", root.Descendants("Name").Single().Value);
        Assert.Equal("101325.00", root.Descendants("MSLPressure").Single().Attribute("Value")?.Value);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
        Assert.Throws<ArgumentException>(() => (preset with { Name = "" }).ToDocument());
        Assert.Throws<ArgumentException>(() => (preset with { Wind = new WeatherWindLayer(0, 400, 12) }).ToDocument());
    }

    [Fact]
    public void WidgetsReadThePlan()
    {
        var plan = JsonDocument.Parse("""
            {"origin":{"icao_code":"ZSPD","metar":"ZSPD 150600Z 07006MPS 9999 -RA BKN020 M05/M08 Q1021"},
             "destination":{"icao_code":"ZBAA","metar":""},"times":{"sched_out":1800000000,"sched_in":"x"},"general":{"cruise_tas":450.50}}
            """).RootElement;
        // Fields come back as their raw JSON text, so 450.50 keeps its trailing zero, and a null
        // plan gives an empty string.
        Assert.Equal("ZSPD", WidgetContent.Field(plan, "origin", "icao_code"));
        Assert.Equal("450.50", WidgetContent.Field(plan, "general", "cruise_tas"));
        Assert.Equal("", WidgetContent.Field(null, "origin", "icao_code"));
        // sched_out in Unix seconds is shown in the requested zone as 16:00 Shanghai time; the
        // non-numeric sched_in gives a dash.
        Assert.Equal("16:00", WidgetContent.PlannedClock(plan, "sched_out", "Asia/Shanghai"));
        Assert.Equal("—", WidgetContent.PlannedClock(plan, "sched_in", "UTC"));
        var weather = WidgetWeather.FromPlan(plan, "origin");
        // Decoded from the origin METAR: M05 gives −5° with a true minus sign, -RA gives rain,
        // 07006MPS gives 070° at 06 m/s, Q1021 gives 1021 hPa, and 9999 gives visibility of at
        // least 10 km. An empty METAR gives the no-weather text.
        Assert.Equal(("−5°", "降雨", "070° · 06 m/s", "1021 hPa", "能见度 ≥10 km"), (weather.Temperature, weather.Condition, weather.Wind, weather.Pressure, weather.Visibility));
        Assert.Equal("尚无计划气象", WidgetWeather.FromPlan(plan, "destination").Condition);
    }

    [Fact]
    public void PerformanceRequestValidation()
    {
        // Starts from a complete, valid departure request and overrides only the properties passed
        // in changes.
        JsonElement Query(object changes)
        {
            var values = new Dictionary<string, object?> { ["weight"] = 64321.6, ["wind"] = 10, ["direction"] = 170, ["temperature"] = 15, ["qnh"] = 1013,
                ["length"] = 3800, ["elevation"] = 13, ["heading"] = 170, ["aircraft"] = "a320", ["phase"] = "departure", ["surface"] = "dry", ["airport"] = "zspd", ["runway"] = "17l" };
            foreach (var property in JsonSerializer.SerializeToElement(changes).EnumerateObject()) values[property.Name] = property.Value;
            return JsonSerializer.SerializeToElement(values);
        }
        var (endpoint, body) = FlightServices.PerformanceRequest(Query(new { }));
        var json = JsonSerializer.SerializeToElement(body);
        // Departure uses the vspeeds endpoint, rounds weight 64321.6 to 64322, upper-cases the
        // airport and sends flap 1. Arrival uses ldr.
        Assert.Equal(("vspeeds", 64322, "ZSPD", 1), (endpoint, json.GetProperty("takeoff_weight").GetProperty("value").GetInt32(), json.GetProperty("departure_icao").GetString(), json.GetProperty("flap").GetInt32()));
        Assert.Equal("ldr", FlightServices.PerformanceRequest(Query(new { phase = "arrival", weight = 62500 })).Endpoint);
        // QNH 800, an unsupported aircraft, phase cruise and an arrival at 94000 each throw
        // InvalidOperationException. A request missing its other fields throws
        // KeyNotFoundException.
        Assert.Throws<InvalidOperationException>(() => FlightServices.PerformanceRequest(Query(new { qnh = 800 })));
        Assert.Throws<InvalidOperationException>(() => FlightServices.PerformanceRequest(Query(new { aircraft = "B738" })));
        Assert.Throws<InvalidOperationException>(() => FlightServices.PerformanceRequest(Query(new { phase = "cruise" })));
        Assert.Throws<InvalidOperationException>(() => FlightServices.PerformanceRequest(Query(new { phase = "arrival", weight = 94000 })));
        Assert.Throws<KeyNotFoundException>(() => FlightServices.PerformanceRequest(JsonSerializer.SerializeToElement(new { weight = 60000 })));
    }

    [Fact]
    public async Task FenixCacheIsRefreshedOncePerPlan()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        // The second delegate returns a completed task at once, so the refresh never waits.
        using var refresh = new FenixCacheRefresh(handler, (_, _) => Task.CompletedTask);
        var revision = refresh.Invalidate();
        var relayed = 0;

        Assert.True(refresh.NeedsAutomaticRefresh(42, "plan-1"));
        // The first refresh for gateway 42 and plan-1 posts once to the import path, reports HTTP
        // 200, and records that the relay callback ran.
        var result = await refresh.RefreshAsync(revision, 42, "plan-1", () => true, () => relayed++);
        Assert.Equal((FenixCacheStatus.Prepared, 200, true), (result.Status, result.HttpStatus, result.RelayObserved));
        Assert.Equal("/fenix/simbrief/import", handler.Requests[0].RequestUri!.AbsolutePath);
        // The same plan then needs no automatic refresh and reports AlreadyPrepared. An older
        // revision is Superseded, gateway 0 is NoGateway, and a redirect check returning false is
        // RedirectNotReady, none of them sending another request.
        Assert.False(refresh.NeedsAutomaticRefresh(42, "plan-1"));
        Assert.Equal(FenixCacheStatus.AlreadyPrepared, (await refresh.RefreshAsync(revision, 42, "plan-1", () => true, () => 0)).Status);
        Assert.Equal(FenixCacheStatus.Superseded, (await refresh.RefreshAsync(revision - 1, 42, "plan-2", () => true, () => 0)).Status);
        Assert.Equal(FenixCacheStatus.NoGateway, (await refresh.RefreshAsync(revision, 0, "plan-2", () => true, () => 0)).Status);
        Assert.Equal(FenixCacheStatus.RedirectNotReady, (await refresh.RefreshAsync(revision, 42, "plan-2", () => false, () => 0)).Status);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public void SimBriefAddresses()
    {
        // Host matching ignores case and refuses a host that merely begins with the domain.
        Assert.True(SimBriefTransport.Allowed("WWW.SimBrief.com"));
        Assert.False(SimBriefTransport.Allowed("simbrief.com.example.net"));
        // A numeric user id asks for json v2. A username is percent-escaped, and with an empty
        // second argument gets no json parameter.
        Assert.Equal("/api/xml.fetcher.php?userid=12345&json=v2", SimBriefTransport.PlanPath("12345"));
        Assert.Equal("/api/xml.fetcher.php?username=pilot%20one", SimBriefTransport.PlanPath("pilot one", ""));
    }

    [Fact]
    public async Task LogIsRedactedReadBackExportedAndRecovered()
    {
        // Structured text with a password is replaced as a whole; in plain text the address, the
        // host and the token value are removed.
        Assert.Equal("[sensitive structured content omitted]", DiagnosticPrivacy.Redact("""{"password":"x"}"""));
        var redacted = DiagnosticPrivacy.Redact("sent to pilot@example.com via https://api.example.com/x token=abcdef");
        Assert.DoesNotContain("pilot@example.com", redacted);
        Assert.DoesNotContain("api.example.com", redacted);
        Assert.DoesNotContain("abcdef", redacted);

        var root = TestSupport.TempFolder();
        // A first log in a fresh folder is not recovered. FlushAsync must complete before Read
        // sees the entry, whose address and route text have been removed.
        var log = new Diagnostics(root);
        Assert.False(log.Recovered);
        log.Write("WARN", "Flight", "plan ZSPD → ZBAA rejected for pilot@example.com");
        Assert.True(await log.FlushAsync(TimeSpan.FromSeconds(5)));
        var entry = log.Read().First(e => e.Area == "Flight");
        Assert.DoesNotContain("pilot@example.com", entry.Message);
        Assert.DoesNotContain("ZSPD → ZBAA", entry.Message);

        // Export writes a zip holding the redacted log lines and an environment file, and the
        // address is absent there too.
        var archive = log.Export(Path.Combine(root, "diagnostics.zip"));
        using (var zip = ZipFile.OpenRead(archive))
        {
            using var reader = new StreamReader(zip.GetEntry("logs/redacted.jsonl")!.Open());
            var text = reader.ReadToEnd();
            Assert.Contains("\"Area\":\"Flight\"", text);
            Assert.DoesNotContain("pilot@example.com", text);
            Assert.NotNull(zip.GetEntry("environment.json"));
        }
        // The previous run never disposed its log, as after a crash.
        using var next = new Diagnostics(root);
        Assert.True(next.Recovered);
    }

    /// <summary>
    /// Builds a manifest entry from the content: its length, upper-case hex SHA-256, and the
    /// package file URL with each path segment escaped.
    /// </summary>
    static UpdateFile File_(string path, byte[] content, string id = "flight", string version = "1.0.0") =>
        new(path, content.Length, Convert.ToHexString(SHA256.HashData(content)), $"/api/v1/packages/{id}/{version}/files/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)));

    [Fact]
    public async Task VerifiedPackageRules()
    {
        var content = Encoding.UTF8.GetBytes("<html></html>");
        var file = File_("web/index.html", content);
        // The valid manifest's total equals the file length. Each bad one breaks one rule: wrong
        // total, URL not the file's own path, a Data folder path, a parent segment, a duplicate
        // file, or a two-part version.
        VerifiedPackageClient.Validate(new UpdateManifest("flight", "1.0.0", "0.1.0", [file], content.Length), "flight", "1.0.0");
        foreach (var bad in new[]
        {
            new UpdateManifest("flight", "1.0.0", "0.1.0", [file], content.Length + 1),
            new UpdateManifest("flight", "1.0.0", "0.1.0", [file with { Url = "/elsewhere" }], content.Length),
            new UpdateManifest("flight", "1.0.0", "0.1.0", [File_("Data/x.html", content)], content.Length),
            new UpdateManifest("flight", "1.0.0", "0.1.0", [File_("../x.html", content)], content.Length),
            new UpdateManifest("flight", "1.0.0", "0.1.0", [file, file], content.Length * 2),
            new UpdateManifest("flight", "1.0", "0.1.0", [file], content.Length),
        })
            Assert.Throws<InvalidDataException>(() => VerifiedPackageClient.Validate(bad, "flight", bad.Version));

        var root = TestSupport.TempFolder();
        // In maps a package path under the root and refuses one that climbs out. Matches compares
        // the file with the entry's size and hash, so an appended space or a missing file fails.
        var path = VerifiedPackageClient.In(root, "web/index.html");
        Assert.Equal(Path.Combine(root, "web", "index.html"), path);
        Assert.Throws<InvalidDataException>(() => VerifiedPackageClient.In(root, "web/../../x"));
        VerifiedPackageClient.EnsureParent(path);
        File.WriteAllBytes(path, content);
        Assert.True(await VerifiedPackageClient.Matches(path, file));
        File.AppendAllText(path, " ");
        Assert.False(await VerifiedPackageClient.Matches(path, file));
        Assert.False(await VerifiedPackageClient.Matches(Path.Combine(root, "missing"), file));

        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, Path.Combine(root, "web"));
        // A path that passes through a directory symbolic link is refused with IOException.
        Assert.Throws<IOException>(() => VerifiedPackageClient.RejectLinks(Path.Combine(link, "index.html")));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest("flight", "1.0.0", "0.1.0", [file], content.Length), PlatformClient.Json));
        var signature = Convert.ToBase64String(other.SignData(PlatformTrust.Decode(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // An envelope signed by an unrelated P-256 key fails with CryptographicException.
        Assert.Throws<CryptographicException>(() => VerifiedPackageClient.ReadEnvelope(new SignedUpdate(payload, signature)));
    }

    [Fact]
    public void VersionsCompareAsReleasesThenSuffixes()
    {
        // Release parts compare as numbers (10 beats 9), and a release beats its prerelease.
        // Numeric suffix parts compare as numbers, more parts win when the rest are equal, and
        // numeric parts sort before text. A two-part version throws.
        Assert.True(HostUpdateService.Compare("1.10.0", "1.9.0") > 0);
        Assert.True(HostUpdateService.Compare("1.2.0", "1.2.0-beta.1") > 0);
        Assert.True(HostUpdateService.Compare("1.2.0-beta.10", "1.2.0-beta.9") > 0);
        Assert.True(HostUpdateService.Compare("1.2.0-beta.1.1", "1.2.0-beta.1") > 0);
        Assert.True(HostUpdateService.Compare("1.2.0-1", "1.2.0-alpha") < 0);
        Assert.Equal(0, HostUpdateService.Compare("1.2.0", "1.2.0"));
        Assert.Throws<InvalidDataException>(() => HostUpdateService.Compare("1.2", "1.2.0"));
        // Display drops build metadata after + and appends a label for alpha prereleases. The
        // public version must pass package validation and forms the user agent.
        Assert.Equal("1.2.3-alpha.4 · 内测 Alpha 4", ProductVersion.DisplayFor("1.2.3-alpha.4+abc"));
        Assert.Equal("1.2.3", ProductVersion.DisplayFor("1.2.3"));
        Assert.True(VerifiedPackageClient.ValidVersion(ProductVersion.PublicVersion));
        Assert.Equal("FlightDeck/" + ProductVersion.PublicVersion, ProductVersion.UserAgent);
    }

    [Fact]
    public void DataFoldersFollowTheInstall()
    {
        var install = TestSupport.TempFolder();
        // Data goes in a Data folder under the install, and packages in an Apps folder beside the
        // running program. Within needs a true path prefix, so installX is not inside install.
        // Once the marker file exists the install counts as protected, and data moves to a fixed
        // folder outside it.
        Assert.Equal(Path.Combine(install, "Data"), InstallLocations.DataFor(install));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Apps"), InstallLocations.PackageRoot);
        Assert.True(InstallLocations.Within(Path.Combine(install, "Data"), install));
        Assert.False(InstallLocations.Within(install + "X", install));
        File.WriteAllText(Path.Combine(install, "quavano-installed.marker"), "");
        Assert.True(InstallLocations.ProtectedInstall(install));
        Assert.EndsWith(Path.Combine("QUAVANO", "EFB"), InstallLocations.DataFor(install));
    }

    [Fact]
    public void PluginsAreHeldRestoredAndOrdered()
    {
        var community = Path.Combine(TestSupport.TempFolder(), "Community");
        Directory.CreateDirectory(Path.Combine(community, "scenery-a"));
        File.WriteAllText(Path.Combine(community, "scenery-a", "manifest.json"), "{}");

        // Moving out throws while the callback returns true. With false the folder moves away and
        // Held lists it, a name with a parent segment is refused, and moving back restores the
        // manifest and empties the held list.
        Assert.Throws<InvalidOperationException>(() => PluginPackageState.Move(community, "scenery-a", false, () => true));
        PluginPackageState.Move(community, "scenery-a", false, () => false);
        Assert.False(Directory.Exists(Path.Combine(community, "scenery-a")));
        Assert.Equal("scenery-a", Assert.Single(PluginPackageState.Held([community])).Folder);
        Assert.Throws<InvalidDataException>(() => PluginPackageState.Move(community, "../scenery-a", true, () => false));
        PluginPackageState.Move(community, "scenery-a", true, () => false);
        Assert.True(File.Exists(Path.Combine(community, "scenery-a", "manifest.json")));
        Assert.Empty(PluginPackageState.Held([community]));

        CommunityPlugin Plugin(string id, string hint, params string[] dependencies) =>
            new(id, "Community", "/c/" + id, id, "", "SCENERY", "1.0.0", hint, dependencies.Select(d => new PluginDependency(d, "1.0.0")).ToArray(), false, null);
        // PreviewOrder groups packages by hint in hint order, leaves out the package with an empty
        // hint, and puts each dependency before its dependents, so b comes before a.
        // PreviewDependents of lib lists both direct and indirect dependents, b and a.
        var scan = new PluginScan(["/c"], [Plugin("lib", "z"), Plugin("b", "a", "lib"), Plugin("a", "a", "b"), Plugin("c", "")], [], [], 0, 0);
        Assert.Equal([("a", "a,b"), ("z", "lib")], PluginInventory.PreviewOrder(scan).Select(g => (g.Hint, string.Join(",", g.Packages.Select(p => p.Id)))).ToArray());
        Assert.Equal(["a", "b"], PluginInventory.PreviewDependents(scan, scan.Packages[0]).Select(p => p.Id).ToArray());
    }

    [Fact]
    public void PasswordsSitesPopupsAndPreviewProducts()
    {
        // A valid password has eight characters mixing letters and digits; the last case slices
        // the mixed string to its first seven characters.
        Assert.True(ConsumerPassword.IsValid("abc12345"));
        foreach (var password in new[] { "abc1234", "abcdefgh", "12345678", "密码密码密码12a" [..7] })
            Assert.False(ConsumerPassword.IsValid(password), password);

        // Browser apps are matched regardless of case, and every configured site address starts
        // with https.
        Assert.True(EntertainmentApps.IsBrowser("bilibili"));
        Assert.True(EntertainmentApps.IsBrowser("SIMBRIEF"));
        Assert.False(EntertainmentApps.IsBrowser("检查单"));
        Assert.All(EntertainmentApps.Sites.Values, site => Assert.StartsWith("https://", site));

        // A foreground, topmost owner gives the single step −1, a foreground owner that is not
        // topmost gives −2 then 0, and a background owner gives none.
        Assert.Equal([new nint(-1)], PopupOrderPolicy.RaiseSteps(ownerForeground: true, ownerTopmost: true));
        Assert.Equal([new nint(-2), 0], PopupOrderPolicy.RaiseSteps(true, false));
        Assert.Empty(PopupOrderPolicy.RaiseSteps(false, true));
        Assert.True(PopupOrderPolicy.NeedsRecovery(true, true, false, false));
        Assert.False(PopupOrderPolicy.NeedsRecovery(true, false, false, true));

        // Preview apps map from display names to SKUs, and the planning SKU is not a preview
        // product. Action names resolve to their app's SKU, with none for plan-check.
        Assert.Equal("quavano.preview.turbulence", PreviewAppProducts.Sku("湍流观测"));
        Assert.Null(PreviewAppProducts.Sku("检查单"));
        Assert.True(PreviewAppProducts.Known("quavano.preview.turbulence"));
        Assert.False(PreviewAppProducts.Known(PlatformSession.PlanningSku));
        Assert.Equal(PreviewAppProducts.Sku("插件管理"), PreviewAppProducts.ActionSku("plugin-move"));
        Assert.Equal(PreviewAppProducts.Sku("五边训练"), PreviewAppProducts.ActionSku("approach-deviation"));
        Assert.Null(PreviewAppProducts.ActionSku("plan-check"));
    }
}
