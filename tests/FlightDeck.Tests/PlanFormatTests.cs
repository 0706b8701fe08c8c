/*
 * Checks the plan formats the planner produces and reads back. A draft of form fields becomes a
 * managed JSON payload shaped like an OFP. That payload converts to OFP XML, and the XML converts
 * to a JSON v1 document that must describe the same plan. An imported plan is the same payload
 * stripped of the program's local marks; ImportedFlightPlan reconciles it with edits, patching
 * identity fields in place and calling the generator only when the route changes.
 * PayloadConsistency's identity, validation, freight-unit and published-file migration rules run
 * against these same plans, all built from the one draft in Planner.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace FlightDeck.Tests;

public class PlanFormatTests
{
    /// <summary>
    /// Builds a planner on a temporary folder with the test navigation database selected, together
    /// with the draft every test starts from. The tests below expect route AAA A1 CCC to expand to
    /// the fixes AAA, BBB and CCC.
    /// </summary>
    static (FlightPlanning Planning, Dictionary<string, string> Draft) Planner()
    {
        var planning = new FlightPlanning(TestSupport.TempFolder());
        planning.SelectDatabase(NavDatabase.Path_);
        return (planning, new()
        {
            ["airline"] = "CCA", ["flightNo"] = "1501", ["departure"] = "ZSPD", ["arrival"] = "ZBAA", ["aircraft"] = "A320",
            ["route"] = "AAA A1 CCC", ["cruise"] = "35000", ["speedKts"] = "450", ["passengers"] = "150", ["cargoKg"] = "1000", ["fuelKg"] = "9000",
        });
    }

    /// <summary>A plan as SimBrief would hand it over: the planner's OFP without the program's own marks.</summary>
    static JsonElement Imported(JsonElement managed)
    {
        // JsonElement is read-only, so the plan goes through a mutable JsonNode and back. Dropping
        // the two local keys is what later makes Normalize report the plan as not managed.
        var plan = JsonNode.Parse(managed.GetRawText())!.AsObject();
        plan.Remove("flightdeck_local");
        plan.Remove("flightdeck_airframe_variant");
        return JsonSerializer.SerializeToElement(plan);
    }

    [Fact]
    public void SimBriefShapedPlanAndItsXmlAndJson()
    {
        var (planning, draft) = Planner();

        var payload = planning.SimBriefPayload(draft);

        Assert.Equal(("ZSPD", "ZBAA"), (FlightPlanning.OfpField(payload, "origin", "icao_code"), FlightPlanning.OfpField(payload, "destination", "icao_code")));
        // The generated payload points xml_file at the relay address, while SimBriefJsonV1 writes
        // whatever file name it is handed, here relay.xml.
        Assert.Equal(FlightPlanning.RelayXmlUrl, FlightPlanning.OfpField(payload, "params", "xml_file"));
        var xml = FlightPlanning.SimBriefXml(payload);
        var ofp = XDocument.Parse(xml).Root!;
        Assert.Equal("OFP", ofp.Name.LocalName);
        // The navlog holds the three route fixes followed by the arrival airport as its last fix,
        // so both the XML and the JSON v1 arrays have four entries.
        Assert.Equal(["AAA", "BBB", "CCC", "ZBAA"], ofp.Element("navlog")!.Elements("fix").Select(f => f.Element("ident")!.Value).ToArray());
        using var json = JsonDocument.Parse(FlightPlanning.SimBriefJsonV1(xml, "relay.xml"));
        Assert.Equal("relay.xml", json.RootElement.GetProperty("params").GetProperty("xml_file").GetString());
        Assert.Equal(4, json.RootElement.GetProperty("navlog").GetProperty("fix").GetArrayLength());
        // AssertSamePlan throws when the XML describes a different plan, so reaching this line
        // means payload and XML agree.
        PayloadConsistency.AssertSamePlan(payload, xml);
    }

    [Fact]
    public void ImportedPlanIsReconciledWithEdits()
    {
        var (planning, draft) = Planner();
        var plan = Imported(planning.SimBriefPayload(draft));
        var baseline = ImportedFlightPlan.Draft(plan);
        Assert.Equal(("CCA", "1501", "ZSPD", "ZBAA", "AAA A1 CCC"), (baseline["airline"], baseline["flightNo"], baseline["departure"], baseline["arrival"], baseline["route"]));
        // Counts generator calls so the test can tell which edits patch the imported plan and
        // which rebuild it; Generate always returns a plan routed AAA DCT CCC.
        var generated = 0;
        JsonElement Generate() { generated++; return planning.SimBriefPayload(new Dictionary<string, string>(draft) { ["route"] = "AAA DCT CCC" }); }

        // Applying the unchanged baseline keeps the imported plan's identity.
        Assert.True(PayloadConsistency.SameIdentity(plan, ImportedFlightPlan.Apply(plan, baseline, Generate)));
        // A flight-number edit is patched in: flight_number becomes 1999 and the callsign becomes
        // airline plus number, CCA + 1999 = CCA1999. The imported route stays, and the generator
        // is never called.
        var renumbered = ImportedFlightPlan.Apply(plan, new Dictionary<string, string>(baseline) { ["flightNo"] = "1999" }, Generate);
        Assert.Equal(("1999", "CCA1999", "AAA A1 CCC"), (FlightPlanning.OfpField(renumbered, "general", "flight_number"), FlightPlanning.OfpField(renumbered, "atc", "callsign"), FlightPlanning.OfpField(renumbered, "general", "route")));
        Assert.Equal(0, generated);
        // A route edit cannot be patched, so Apply calls the generator exactly once and returns
        // its managed payload carrying the new route.
        var rerouted = ImportedFlightPlan.Apply(plan, new Dictionary<string, string>(baseline) { ["route"] = "AAA DCT CCC" }, Generate);
        Assert.Equal(1, generated);
        Assert.True(PayloadConsistency.Managed(rerouted));
        Assert.Equal("AAA DCT CCC", FlightPlanning.OfpField(rerouted, "general", "route"));

        var xml = FlightPlanning.SimBriefXml(plan);
        // With no edit, Xml hands back the very same string instance. With a flight-number edit it
        // rewrites the XML to match the renumbered JSON.
        Assert.Same(xml, ImportedFlightPlan.Xml(plan, baseline, xml, plan));
        var patched = XDocument.Parse(ImportedFlightPlan.Xml(plan, new Dictionary<string, string>(baseline) { ["flightNo"] = "1999" }, xml, renumbered));
        Assert.Equal("1999", patched.Root!.Element("general")!.Element("flight_number")!.Value);
        // Schedule times written as dates move in the XML as they do in the JSON plan.
        var dated = JsonNode.Parse(plan.GetRawText())!.AsObject();
        // est_out is rewritten as an ISO timestamp string, so the test covers dated times and not
        // only numeric ones.
        dated["times"]!["est_out"] = "2026-12-16T08:00:00Z";
        var datedPlan = JsonSerializer.SerializeToElement(dated);
        var later = new Dictionary<string, string>(ImportedFlightPlan.Draft(datedPlan));
        // departureUtc in the draft is Unix seconds, so adding 3600 moves departure one hour
        // later. est_out must then read one hour later in the JSON, and the XML must carry the
        // identical string.
        later["departureUtc"] = (long.Parse(later["departureUtc"]) + 3600).ToString();
        var moved = ImportedFlightPlan.Apply(datedPlan, later, Generate);
        var movedXml = XDocument.Parse(ImportedFlightPlan.Xml(datedPlan, later, FlightPlanning.SimBriefXml(datedPlan), moved));
        Assert.Equal(DateTimeOffset.Parse("2026-12-16T09:00:00Z"), DateTimeOffset.Parse(FlightPlanning.OfpField(moved, "times", "est_out")));
        Assert.Equal(FlightPlanning.OfpField(moved, "times", "est_out"), movedXml.Root!.Element("times")!.Element("est_out")!.Value);

        // ForRelay points xml_file at the relay address. It keeps an imported plan's request_id
        // but gives a generated plan a new one.
        var relayed = ImportedFlightPlan.ForRelay(plan);
        Assert.Equal(FlightPlanning.RelayXmlUrl, FlightPlanning.OfpField(relayed, "params", "xml_file"));
        Assert.Equal(FlightPlanning.OfpField(plan, "params", "request_id"), FlightPlanning.OfpField(relayed, "params", "request_id"));
        Assert.NotEqual(FlightPlanning.OfpField(rerouted, "params", "request_id"), FlightPlanning.OfpField(ImportedFlightPlan.ForRelay(rerouted), "params", "request_id"));
    }

    [Fact]
    public void PlanConsistencyRules()
    {
        var (planning, draft) = Planner();
        var managed = planning.SimBriefPayload(draft);
        var plan = Imported(managed);
        // Returns a copy of the imported plan with one field set, or removed when value is null;
        // plan itself is never changed.
        JsonElement With(string section, string key, JsonNode? value)
        {
            var copy = JsonNode.Parse(plan.GetRawText())!.AsObject();
            if (value is null) copy[section]!.AsObject().Remove(key); else copy[section]![key] = value;
            return JsonSerializer.SerializeToElement(copy);
        }

        // Identity comparison ignores the local marks, so the managed payload matches its stripped
        // import; a different flight number breaks the match.
        Assert.True(PayloadConsistency.SameIdentity(plan, managed));
        Assert.False(PayloadConsistency.SameIdentity(plan, With("general", "flight_number", "9")));
        Assert.False(PayloadConsistency.Normalize(plan).Managed);
        // ValidateCore throws for a plan missing params.units and for an origin code written in
        // lower case.
        Assert.Throws<InvalidOperationException>(() => PayloadConsistency.ValidateCore(With("params", "units", null)));
        Assert.Throws<InvalidOperationException>(() => PayloadConsistency.ValidateCore(With("origin", "icao_code", "zspd")));
        // FreightKg reads freight_added in the plan's own units. With kg, 1000 comes back
        // unchanged. With lbs, the same 1000 is read as pounds, so the result times 2.20462262185
        // gives 1000 again. Negative freight throws.
        Assert.Equal(1000, PayloadConsistency.FreightKg(plan), 3);
        Assert.Equal(1000, PayloadConsistency.FreightKg(With("params", "units", "lbs")) * 2.20462262185, 3);
        Assert.Throws<InvalidOperationException>(() => PayloadConsistency.FreightKg(With("weights", "freight_added", "-5")));

        var xml = FlightPlanning.SimBriefXml(plan);
        // XmlForRelay returns the given XML instance when it matches the plan. For XML of a
        // different plan, routed AAA DCT CCC, it returns XML rebuilt from the plan, equal in
        // content to the original.
        Assert.Same(xml, PayloadConsistency.XmlForRelay(plan, xml));
        var foreign = FlightPlanning.SimBriefXml(With("general", "route", "AAA DCT CCC"));
        Assert.Throws<InvalidOperationException>(() => PayloadConsistency.AssertSamePlan(plan, foreign));
        Assert.Equal(xml, PayloadConsistency.XmlForRelay(plan, foreign));
    }

    [Fact]
    public void PublishedPlanMigration()
    {
        var (planning, draft) = Planner();
        var root = TestSupport.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "Relay"));
        var plan = Imported(planning.SimBriefPayload(draft));
        // Lays out a published relay pair whose JSON and XML describe the same plan.
        File.WriteAllText(Path.Combine(root, "Relay", "active-plan.json"), plan.GetRawText());
        File.WriteAllText(Path.Combine(root, "Relay", "active-plan.xml"), FlightPlanning.SimBriefXml(plan));

        // Migrating a consistent pair changes no fields, reports no backup folder and never
        // creates one.
        var migration = PayloadConsistency.MigratePublished(root, Path.Combine(root, "backup"));

        Assert.Null(migration.BackupDirectory);
        Assert.Empty(migration.ChangedFields);
        Assert.False(Directory.Exists(Path.Combine(root, "backup")));

        // Replacing the XML with one from another route makes the pair disagree, and migration
        // then throws rather than choosing either side.
        File.WriteAllText(Path.Combine(root, "Relay", "active-plan.xml"), FlightPlanning.SimBriefXml(planning.SimBriefPayload(new Dictionary<string, string>(draft) { ["route"] = "AAA DCT CCC" })));
        Assert.Throws<InvalidOperationException>(() => PayloadConsistency.MigratePublished(root, Path.Combine(root, "backup")));
    }
}
