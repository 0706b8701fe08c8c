using System.Xml.Linq;

namespace FlightDeck.Tests;

public class FlightPlanTests
{
    static FlightPlanning Planner()
    {
        var planning = new FlightPlanning(TestSupport.TempFolder());
        planning.SelectDatabase(NavDatabase.Path_);
        return planning;
    }

    static Dictionary<string, string> Draft(string route = "ZSPD AAA1A AAA A1 CCC CCC1A ZBAA") => new()
    {
        ["airline"] = "CCA", ["flightNo"] = "1501", ["departure"] = "ZSPD", ["arrival"] = "ZBAA", ["aircraft"] = "A320",
        ["route"] = route, ["sid"] = "AAA1A", ["star"] = "CCC1A", ["runway"] = "17L", ["arrivalRunway"] = "36R", ["cruise"] = "35000",
    };

    [Fact]
    public void DatabaseIsSelectedAndItsCycleRead()
    {
        var root = TestSupport.TempFolder();
        var planning = new FlightPlanning(root);
        planning.SelectDatabase(NavDatabase.Path_);
        Assert.Equal("2501", planning.Cycle);
        Assert.Equal(NavDatabase.Path_, new FlightPlanning(root).Database);
        var empty = Path.Combine(root, "empty.db3");
        File.WriteAllText(empty, "");
        Assert.Throws<InvalidOperationException>(() => planning.SelectDatabase(empty));
        Assert.Equal(NavDatabase.Path_, planning.Database);
    }

    [Fact]
    public void SearchFindsAirportsAndFixes()
    {
        var planning = Planner();
        Assert.Equal(["ZSPD"], planning.Search(" zsp").Select(p => p.Ident).ToArray());
        Assert.Equal(("BBB", "Intersection"), planning.Search("BB").Select(p => (p.Ident, p.Type)).Single());
        Assert.Empty(planning.Search("Z"));
    }

    [Fact]
    public void RouteIsExpandedAlongTheAirwayBetweenTheProcedures()
    {
        var planning = Planner();
        var draft = Draft();
        draft["speedKts"] = "450";

        var plan = planning.Check(draft);

        Assert.True(plan.Valid, string.Join("; ", plan.Errors));
        Assert.Equal(["ZSPD", "AAA", "BBB", "CCC", "ZBAA"], plan.Legs.Select(l => l.Point.Ident).ToArray());
        Assert.Equal("A1", plan.Legs[2].Point.Airway);
        Assert.Equal(plan.Legs.Sum(l => l.DistanceNm), plan.DistanceNm, 0);
        Assert.Same(plan, planning.Result);
    }

    [Fact]
    public void CheckRulesAndErrors()
    {
        var planning = Planner();
        foreach (var speed in new[] { "450.0", "0450", "300" })
            Assert.True(planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["speedKts"] = speed }).Valid, speed);
        Assert.Contains("计划真空速应为 100–600 kt。", planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["speedKts"] = "90" }).Errors);
        Assert.Contains("出发机场不存在：ZZZZ", planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["departure"] = "ZZZZ" }).Errors);
        Assert.Contains(planning.CheckDetached(Draft("AAA A1")).Errors, e => e.Contains("缺少出口航点"));
        Assert.Contains(planning.CheckDetached(Draft("AAA XYZ CCC")).Errors, e => e.Contains("XYZ"));
        Assert.Contains(planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["sid"] = "BBB2B" }).Errors, e => e.StartsWith("SID"));
        Assert.Contains(planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["runway"] = "09" }).Errors, e => e.Contains("跑道不存在"));
        Assert.Contains(planning.CheckDetached(new Dictionary<string, string>(Draft()) { ["cruise"] = "900" }).Errors, e => e.Contains("巡航高度"));
        Assert.Null(planning.Result);
    }

    [Fact]
    public void DraftIsCompletedWithLoadsFuelAlternateAndRunways()
    {
        var planning = Planner();
        var draft = Draft();
        draft["airline"] = "CA";
        draft.Remove("runway"); draft.Remove("arrivalRunway");

        var completed = planning.Complete(draft);

        Assert.Equal("CCA", completed["airline"]);
        Assert.Equal("ZBTJ", completed["alternate"]);
        Assert.Contains(completed["runway"], new[] { "17L", "35R" });
        Assert.Contains(completed["arrivalRunway"], new[] { "36R", "18L" });
        Assert.Equal("已校验航路", completed["distanceBasis"]);
        foreach (var key in new[] { "passengers", "cargoKg", "fuelKg" })
            Assert.True(double.Parse(completed[key], System.Globalization.CultureInfo.InvariantCulture) >= 0, key);
        Assert.True(planning.Check(completed).Valid);
        Assert.Throws<InvalidOperationException>(() => planning.Complete(new Dictionary<string, string>(draft) { ["flightNo"] = "" }));
        Assert.Throws<InvalidOperationException>(() => planning.Complete(new Dictionary<string, string>(draft) { ["arrival"] = "ZSPD" }));
    }

    [Fact]
    public void FirstCompletionUsesTheTypedRouteBeforeCruiseIsKnown()
    {
        var planning = Planner();
        var draft = Draft();
        draft.Remove("cruise");

        var completed = planning.Complete(draft);

        Assert.Equal("已校验航路", completed["distanceBasis"]);
        Assert.Equal(planning.CheckDetached(completed).DistanceNm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), completed["estimatedDistanceNm"]);
        Assert.Equal(completed["estimatedDistanceNm"], planning.Complete(completed)["estimatedDistanceNm"]);
    }

    [Fact]
    public void RunwayAndProcedureOptionsAndPreviews()
    {
        var planning = Planner();
        using var query = JsonDocument.Parse("""{"runway":"17L","connectionFix":"AAA","connectionLat":"32.5","connectionLon":"120.6"}""");
        var options = JsonSerializer.SerializeToElement(planning.ProcedureOptions("zspd", query.RootElement));
        Assert.Equal(["RW17L", "RW35R"], options.GetProperty("runways").EnumerateArray().Select(x => x.GetString()).Order().ToArray());
        var sid = options.GetProperty("options").GetProperty("sid")[0];
        Assert.Equal("AAA1A", sid.GetProperty("Value").GetString());
        Assert.True(sid.GetProperty("Recommended").GetBoolean());

        using var preview = JsonDocument.Parse("""{"airport":"ZSPD","field":"sid","value":"AAA1A","runway":"17L","connectionFix":"AAA","connectionLat":"32.5","connectionLon":"120.6"}""");
        var shown = JsonSerializer.SerializeToElement(planning.ProcedurePreview(preview.RootElement));
        Assert.True(shown.GetProperty("matches").GetBoolean());
        Assert.Equal("AAA", shown.GetProperty("points")[0].GetProperty("Ident").GetString());
        using var runway = JsonDocument.Parse("""{"airport":"ZSPD","field":"runway","value":"17L"}""");
        Assert.Equal(2, JsonSerializer.SerializeToElement(planning.ProcedurePreview(runway.RootElement)).GetProperty("segments")[0].GetArrayLength());
        using var wrong = JsonDocument.Parse("""{"airport":"ZSPD","field":"star","value":"CCC1A"}""");
        Assert.Throws<InvalidOperationException>(() => planning.ProcedurePreview(wrong.RootElement));

        var info = JsonSerializer.SerializeToElement(planning.RunwayInfo("zbaa", "rw18l"));
        Assert.Equal(("18L", 3800.0), (info.GetProperty("runway").GetString(), info.GetProperty("lengthMeters").GetDouble()));
        Assert.Equal(["18L", "36R"], FlightPlanning.TrainingRunways(NavDatabase.Path_, "zbaa").Select(r => r.Number).ToArray());
        Assert.Empty(FlightPlanning.TrainingRunways(NavDatabase.Path_, "ZB'A"));
    }

    [Fact]
    public void MapFeaturesInABox()
    {
        var planning = Planner();
        var features = JsonSerializer.SerializeToElement(planning.MapFeatures("""{"south":30,"north":41,"west":115,"east":123,"zoom":8,"mode":"ifr"}"""));
        Assert.Equal(["ZBAA", "ZBTJ", "ZSPD"], features.GetProperty("airports").EnumerateArray().Select(a => a.GetProperty("id").GetString()).Order().ToArray());
        Assert.Equal(2, features.GetProperty("segments").GetArrayLength());
        Assert.Throws<InvalidOperationException>(() => planning.MapFeatures("""{"south":0,"north":60,"west":100,"east":130,"zoom":8,"mode":"ifr"}"""));
    }

    [Fact]
    public void DraftsAreSavedListedAndLoaded()
    {
        var planning = Planner();
        var path = planning.Save(Draft());
        var id = Path.GetFileNameWithoutExtension(path);
        Assert.StartsWith("1501-", id);
        Assert.Contains(planning.Library(), entry => JsonSerializer.SerializeToElement(entry).GetProperty("id").GetString() == id);
        Assert.Equal(Draft(), planning.Load(id));
        Assert.Throws<InvalidOperationException>(() => planning.Load("../secrets"));
    }

    [Fact]
    public void PlnExportCarriesEndpointsWaypointsAndProcedures()
    {
        var planning = Planner();
        var plan = planning.BuildPlnXml(Draft()).Root!.Element("FlightPlan.FlightPlan")!;
        Assert.Equal(("ZSPD", "ZBAA", "35000"), (plan.Element("DepartureID")!.Value, plan.Element("DestinationID")!.Value, plan.Element("CruisingAlt")!.Value));
        Assert.Equal(["AAA", "BBB", "CCC"], plan.Elements("ATCWaypoint").Select(w => w.Element("ICAO")!.Element("ICAOIdent")!.Value).ToArray());
        var departure = plan.Element("DepartureDetails")!;
        Assert.Equal(("17", "LEFT", "AAA1A"), (departure.Element("RunwayNumberFP")!.Value, departure.Element("RunwayDesignatorFP")!.Value, departure.Element("DepartureFP")!.Value));
        Assert.Throws<InvalidOperationException>(() => planning.BuildPlnXml(new Dictionary<string, string>(Draft()) { ["arrival"] = "ZZZZ" }));
    }

    [Fact]
    public async Task RouteCandidatesWithoutNetwork()
    {
        var root = TestSupport.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "RouteCache"));
        File.WriteAllText(Path.Combine(root, "RouteCache", "ZSPD-ZBAA.json"), "[]");
        File.WriteAllText(Path.Combine(root, "RouteCache", "ZSPD-ZZZZ.json"), "[]");
        var planning = new FlightPlanning(root);
        planning.SelectDatabase(NavDatabase.Path_);

        await planning.GenerateRoutes(Draft(), null);

        Assert.Contains(planning.Candidates, c => c.Route.Contains("A1") && c.Generated);
        Assert.Contains(planning.Candidates, c => c.Route == "DCT");
        Assert.Equal("", planning.RouteSearchNote);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => planning.GenerateRoutes(new Dictionary<string, string>(Draft()) { ["arrival"] = "ZZZZ" }, null));
        Assert.Equal("到达机场不在当前导航库。", error.Message);
    }
}
