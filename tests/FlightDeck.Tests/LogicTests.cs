/*
 * Covers the non-flight logic: turbulence rating from load-factor runs, assembling a taxi graph
 * from binary facility packets, the JSON shape of error-report batches, rate limiting of TLS
 * transport log lines, checklist loading from package folders, the local-path rule, package
 * scanning for conflicts, launcher layout repair, edge-field reordering, pause-flag matching and
 * flight-plan endpoints. The packet helpers write little-endian bytes by hand, nesting Point and
 * Path_ inside Child inside Packet so each layer fills only its own offsets. Time-dependent pieces
 * take an injected clock, letting a test step it to the exact limit.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace FlightDeck.Tests;

public class LogicTests
{
    /// <summary>
    /// Feeds eight samples one second apart, taking load factor from load(i), and returns the
    /// rating after the last; starting from observation.Current gives a defined value before any
    /// sample.
    /// </summary>
    static TurbulenceReading Rate(TurbulenceObservation observation, Func<int, double> load, bool onGround = false, double bank = 2)
    {
        var start = DateTimeOffset.UnixEpoch;
        TurbulenceReading reading = observation.Current;
        for (var i = 0; i < 8; i++)
            reading = observation.Observe(TurbulenceSample.From(new FlightSnapshot(Aircraft: "A320", Live: true, OnGround: onGround,
                Updated: start.AddSeconds(i), GForce: load(i), Pitch: 2, Bank: bank)));
        return reading;
    }

    [Fact]
    public void TurbulenceIsRatedFromARunOfSamples()
    {
        // Alternating 1.00 and 1.02 g rates smooth; alternating 1.0 and 1.5 g rates high and
        // counts 7 samples from 8 observations.
        Assert.Equal(TurbulenceStatus.Smooth, Rate(new(), i => 1 + i % 2 * .02).Status);
        var high = Rate(new(), i => 1 + i % 2 * .5);
        Assert.Equal(TurbulenceStatus.High, high.Status);
        Assert.Equal(7, high.Samples);
        // On the ground or in a 25° bank the rating reports ground motion or manoeuvring instead
        // of turbulence, and a snapshot with no load factor is unsupported.
        Assert.Equal(TurbulenceStatus.GroundMotion, Rate(new(), _ => 1, onGround: true).Status);
        Assert.Equal(TurbulenceStatus.Maneuver, Rate(new(), _ => 1, bank: 25).Status);
        Assert.Equal(TurbulenceStatus.Unsupported, new TurbulenceObservation().Observe(TurbulenceSample.From(
            new FlightSnapshot(Aircraft: "A320", Live: true, OnGround: false, Updated: DateTimeOffset.UnixEpoch))).Status);
    }

    /// <summary>
    /// Allocates a 16-byte header for kind 29 and 40 bytes otherwise, plus payload; writes the
    /// total length at offset 0, the kind at 8 and the request id at 12, leaving bytes 4–7 zero,
    /// then lets fill write the rest.
    /// </summary>
    static byte[] Packet(uint kind, uint request, int payload, Action<byte[]> fill)
    {
        var packet = new byte[(kind == 29 ? 16 : 40) + payload];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), kind);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), request);
        fill(packet);
        return packet;
    }

    /// <summary>
    /// Wraps a kind-28 packet for request 7: offset 16 gets a value unique per type and index (100
    /// + type × 10 + index, e.g. 141 for type 14 index 1), 20 the same 42 the header packet writes,
    /// 24 the type, 28 a 1, 32 the index and 36 the total, with record data from 40.
    /// </summary>
    static byte[] Child(uint type, int index, int total, int size, Action<Span<byte>> data) => Packet(28, 7, size, packet =>
    {
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16), (uint)(100 + type * 10 + index));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(20), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(24), type);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(28), 1);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(32), index);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(36), total);
        data(packet.AsSpan(40));
    });

    /// <summary>
    /// A type-14 record of 12 bytes: floats x and z then an int type; total is fixed at 3.
    /// </summary>
    static byte[] Point(int index, float x, float z, int type) => Child(14, index, 3, 12, d =>
    {
        BinaryPrimitives.WriteSingleLittleEndian(d, x); BinaryPrimitives.WriteSingleLittleEndian(d[4..], z); BinaryPrimitives.WriteInt32LittleEndian(d[8..], type);
    });

    /// <summary>
    /// A type-16 record of 20 bytes: type, start, end and name ints, then a float of 23.
    /// </summary>
    static byte[] Path_(int index, int type, int start, int end, int name) => Child(16, index, 3, 20, d =>
    {
        BinaryPrimitives.WriteInt32LittleEndian(d, type); BinaryPrimitives.WriteInt32LittleEndian(d[4..], start);
        BinaryPrimitives.WriteInt32LittleEndian(d[8..], end); BinaryPrimitives.WriteInt32LittleEndian(d[12..], name);
        BinaryPrimitives.WriteSingleLittleEndian(d[16..], 23);
    });

    [Fact]
    public void TaxiLayoutIsBuiltFromFacilityPackets()
    {
        var packets = new TaxiFacilityPackets("ZSPD", 7);
        // The header packet carries the airport ident at 40, a position at 48 and 56, and at 64–76
        // the counts 3, 1, 3, 1 matching the three type-14 points, one type-15 record, three paths
        // and one name record that follow; none of these completes the set.
        Assert.False(packets.Accept(Packet(28, 7, 40, packet =>
        {
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(16), 42);
            Encoding.ASCII.GetBytes("ZSPD").CopyTo(packet, 40);
            BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(48), 31.14);
            BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(56), 121.8);
            foreach (var (offset, count) in new[] { (64, 3), (68, 1), (72, 3), (76, 1) })
                BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(offset), (uint)count);
        })));
        foreach (var packet in new[] { Point(0, 0, 0, 1), Point(1, 30, 40, 2), Point(2, 30, 140, 1),
                     Child(15, 0, 1, 20, d => { BinaryPrimitives.WriteSingleLittleEndian(d, 90); BinaryPrimitives.WriteSingleLittleEndian(d[4..], 120); BinaryPrimitives.WriteInt32LittleEndian(d[12..], 12); }),
                     Path_(0, 1, 0, 1, 0), Path_(1, 2, 1, 2, 0), Path_(2, 3, 1, 0, 0),
                     Child(17, 0, 1, 32, d => Encoding.ASCII.GetBytes("A").CopyTo(d)) })
            Assert.False(packets.Accept(packet));
        // Only the kind-29 packet for the same request finishes it.
        Assert.True(packets.Accept(Packet(29, 7, 0, _ => { })));

        var layout = packets.Complete();

        var edges = layout.Edges.ToList();
        Assert.Equal(3, edges.Count);
        // Edge 0 joins (0,0) and (30,40), a 3-4-5 triangle scaled to 50, and takes name index 0,
        // the type-17 record reading A.
        Assert.Equal(("A", 50.0, true), (edges[0].Name, edges[0].Length, edges[0].Routable));
        // Edge 1 is the type-2 path and is expected to cross the runway and be unroutable.
        Assert.True(edges[1].CrossesRunway);
        Assert.False(edges[1].Routable);
        // Edge 2, the type-3 path, ends at node 3, the node after the three points; its length of
        // 100 is the distance from (30,40) to the type-15 record's (90,120).
        Assert.Equal((1, 3, true), (edges[2].From, edges[2].To, edges[2].Routable));
        Assert.Equal(100, edges[2].Length, 3);
        // A second end packet after completion is rejected.
        Assert.Throws<InvalidDataException>(() => packets.Accept(Packet(29, 7, 0, _ => { })));
    }

    [Fact]
    public void ErrorReportBatchTravelsAsReports()
    {
        var report = new AutoDiagnosticReport("c1", DateTimeOffset.UnixEpoch, "ERROR", "UI", "failed", null, "1.0.0");
        // Serialises with the client's shared options, which are expected to put the array under
        // reports and name fields in camel case.
        using var body = JsonDocument.Parse(JsonSerializer.Serialize(new Envelope<AutoDiagnosticReport[]>([report]), PlatformClient.Json));
        Assert.Equal("c1", body.RootElement.GetProperty("reports")[0].GetProperty("clientId").GetString());
    }

    [Fact]
    public void TlsFailureLinesAreRateLimitedPerKind()
    {
        // The provider takes a line sink and a millisecond clock, so the test controls time
        // through now.
        long now = 0;
        var lines = new List<string>();
        var provider = new RelayTransportLog(lines.Add, () => now);
        var logger = provider.CreateLogger(RelayTransportLog.Category);
        void Log(int id, string name) => logger.Log(LogLevel.Debug, new EventId(id, name), "state", null, (s, _) => s);

        Log(1, "AuthenticationFailed");
        Log(2, "AuthenticationTimedOut");
        // Just inside the interval a repeat of the same failure is dropped while a different event
        // still passes; at exactly the interval the failure is written again, so the window is per
        // event kind and its end is inclusive.
        now = RelayTransportLog.FailureIntervalMilliseconds - 1;
        Log(1, "AuthenticationFailed");
        Log(3, "HttpsConnectionEstablished");
        now = RelayTransportLog.FailureIntervalMilliseconds;
        Log(1, "AuthenticationFailed");

        // Each line begins with TLS event= and the event name up to the first semicolon; the
        // prefix is stripped to compare names.
        Assert.Equal(["AuthenticationFailed", "AuthenticationTimedOut", "HttpsConnectionEstablished", "AuthenticationFailed"],
            lines.Select(line => line.Split(';')[0]["TLS event=".Length..]).ToArray());
    }

    [Fact]
    public void ChecklistLoadsFromAPackageFolder()
    {
        var root = TestSupport.TempFolder();
        // Mirrors a package layout under a Community folder so the preview entry can find
        // checklist.xml by walking the package tree.
        var folder = Path.Combine(root, "Community", "fs24-asobo-aircraft-cj4", "content", "html_ui", "airplanes", "asobo_cj4", "checklist");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "checklist.xml"), """
            <Checklist><Group><List name="BEFORE START">
              <Item type="title"><Text>Cabin</Text></Item>
              <Item type="actionable"><LabelText>Parking brake</LabelText><ActionText>SET</ActionText></Item>
            </List></Group></Checklist>
            """);

        var pack = ChecklistSources.Load(ChecklistSources.Previews["cj4"], "", root, preview: true);

        var items = Assert.Single(pack!.Groups).Items;
        // Keys join list index and item index with a colon; the title item is kept for display but
        // is not checkable.
        Assert.Equal(("0:1", "Parking brake", "SET", true), (items[1].Key, items[1].Text, items[1].Result, items[1].IsCheckable));
        Assert.False(items[0].IsCheckable);
        // A network root yields no pack rather than being searched.
        Assert.Null(ChecklistSources.Load(ChecklistSources.Previews["cj4"], "", "//server/share", preview: true));
    }

    [Fact]
    public void LocalPathRuleRefusesNetworkDeviceAndRelativePaths()
    {
        // The temp folder is accepted; the rejected list covers empty, relative, both UNC
        // spellings, extended-length and device prefixes, and a path containing a newline.
        Assert.True(PluginInventory.SafeLocalPath(Path.GetTempPath()));
        foreach (var path in new[] { "", "relative/folder", "//server/share/x", @"\\server\share\x", @"\\?\C:\x", @"\\.\pipe\x", "/tmp/a\nb" })
            Assert.False(PluginInventory.SafeLocalPath(path), path);
    }

    [Fact]
    public void PluginScanFindsPackagesAndSharedAssets()
    {
        var community = Path.Combine(TestSupport.TempFolder(), "Community");
        // Two livery packages ship the same file path; only the first declares a dependency, on a
        // package that is not installed.
        foreach (var (id, title, dependency) in new[] { ("liveries-a", "Livery A", "base-pack"), ("liveries-b", "Livery B", "") })
        {
            Directory.CreateDirectory(Path.Combine(community, id));
            File.WriteAllText(Path.Combine(community, id, "manifest.json"), JsonSerializer.Serialize(new
            {
                title, creator = "Test", content_type = "LIVERY", package_version = "1.0.0",
                dependencies = dependency.Length > 0 ? new[] { new { name = dependency, package_version = "1.0.0" } } : []
            }));
            File.WriteAllText(Path.Combine(community, id, "layout.json"), """{"content":[{"path":"SimObjects/Airplanes/A320/texture/a.dds","size":1,"date":1}]}""");
        }

        // The second root does not exist.
        var scan = PluginInventory.Scan([community, Path.Combine(community, "..", "Other")]);

        Assert.Equal(["Livery A", "Livery B"], scan.Packages.Select(p => p.Title).ToArray());
        // The shared path gives a conflict naming both packages, the missing dependency gives its
        // own conflict, and exactly one notice is expected.
        Assert.Contains(scan.Conflicts, c => c.Kind == "同路径资源" && c.Packages.Count == 2);
        Assert.Contains(scan.Conflicts, c => c.Kind == "社区未检出依赖");
        Assert.Single(scan.Notices);
    }

    [Fact]
    public void LauncherLayoutIsRepairedWhenLoaded()
    {
        var file = Path.Combine(TestSupport.TempFolder(), "launcher.json");
        // The stored file has duplicate ids, a null entry, null Apps and null Dock and Desktop.
        File.WriteAllText(file, """
            {"Home":[{"Id":"same","Name":"飞行","Apps":["飞行"]},null,{"Id":"same","Name":"我的网页应用","Apps":null}],
             "Dock":null,"Desktop":null}
            """);

        // Loading, saving and loading again checks that the repairs survive a round trip: the null
        // entry is dropped, the second id made distinct, null lists become empty and the desktop
        // gets 8 columns.
        var layout = LauncherLayout.Load(file);
        layout.Save(file);
        var again = LauncherLayout.Load(file);

        Assert.Equal(["飞行", "我的网页应用"], again.Home.Select(x => x.Name).ToArray());
        Assert.Equal(2, again.Home.Select(x => x.Id).Distinct().Count());
        Assert.Empty(again.Home[1].Apps);
        Assert.Empty(again.Dock);
        Assert.Equal(8, again.Desktop.Columns);
    }

    [Fact]
    public void LauncherItemWithNeitherNameNorAppsIsDropped()
    {
        // The first Home item has a blank name and only an empty app, so it carries nothing and is
        // removed; a Dock item with apps but no name stays.
        var layout = new LauncherLayout { Home = [new() { Name = " ", Apps = [""] }, LauncherLayout.App("检查单")], Dock = [new() { Apps = ["飞行"] }] };

        layout.Normalize();

        Assert.Equal(["检查单"], layout.Home.Select(x => x.Name).ToArray());
        Assert.Equal(["飞行"], layout.Dock.Single().Apps);
    }

    [Fact]
    public void EdgeFieldMovedLaterWithinItsSideLandsAtTheDropSlot()
    {
        var prefs = new EdgeInformationPreferences { Left = ["altitude", "airspeed", "heading"], Right = [] };
        // Dropped between "airspeed" and "heading": the slot is counted with "altitude" still in place.
        Assert.True(EdgeInformation.Move(prefs, "altitude", false, 2));
        Assert.Equal(["airspeed", "altitude", "heading"], prefs.Left);
        // Index 0 puts the field first; moving to the other side with an out-of-range index
        // appends it there and removes it from this side.
        Assert.True(EdgeInformation.Move(prefs, "heading", false, 0));
        Assert.Equal(["heading", "airspeed", "altitude"], prefs.Left);
        Assert.True(EdgeInformation.Move(prefs, "airspeed", true, 99));
        Assert.Equal(["heading", "altitude"], prefs.Left);
        Assert.Equal(["airspeed"], prefs.Right);
        // An unknown field leaves the preferences unchanged and returns false.
        Assert.False(EdgeInformation.Move(prefs, "unknown", true, 0));
    }

    [Fact]
    public void SimulatorPauseFlagsAndPlanEndpoints()
    {
        // Expected results of Matches for the shown flag values, under both true and false first
        // arguments.
        Assert.True(SimPauseController.Matches(true, 1));
        Assert.True(SimPauseController.Matches(true, 8));
        Assert.False(SimPauseController.Matches(true, 4));
        Assert.True(SimPauseController.Matches(false, 0));
        Assert.False(SimPauseController.Matches(false, 4));

        var plan = XDocument.Parse("""
            <SimBase.Document Type="AceXML" version="1,0"><FlightPlan.FlightPlan>
              <DepartureID> zspd </DepartureID><DestinationID>ZBAA/X</DestinationID>
            </FlightPlan.FlightPlan></SimBase.Document>
            """);
        // The departure ident is trimmed and upper-cased; a destination containing a non-ident
        // character comes back empty rather than partly used.
        Assert.Equal(("ZSPD", ""), FlightTelemetry.PlanEndpoints(plan));
    }
}
