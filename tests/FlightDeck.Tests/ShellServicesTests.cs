using System.IO.Compression;
using System.Net;
using FlightDeck;

namespace FlightDeck.Tests;

public class ShellServicesTests
{
    [Fact]
    public void SupportPackageHoldsTheRedactedApplicationLog()
    {
        var folder = TestSupport.TempFolder();
        using var log = new Diagnostics(folder);
        log.Write("ERROR", "Platform", "login failed for pilot@example.com with Bearer abcdef0123456789");
        var destination = Path.Combine(folder, "feedback.zip");

        var result = SupportReport.Create(destination, new SupportReportRequest("启动后地图空白", true, [], false), log);

        Assert.Equal(destination, result.Path);
        using var zip = ZipFile.OpenRead(destination);
        using var reader = new StreamReader(zip.GetEntry("logs/application-redacted.jsonl")!.Open());
        var text = reader.ReadToEnd();
        Assert.Contains("login failed", text);
        Assert.Contains("[email]", text);
        Assert.DoesNotContain("pilot@example.com", text);
        Assert.DoesNotContain("abcdef0123456789", text);
    }

    [Fact]
    public void PersonalChecklistItemsCanBeTicked()
    {
        var pack = ChecklistCatalog.PersonalFor(null);
        var items = pack.Groups.SelectMany(group => group.Items).ToList();
        Assert.NotEmpty(items);
        Assert.All(items, item => Assert.True(item.IsCheckable));
        Assert.Equal(items.Count, items.Select(item => ChecklistCatalog.ManualKey(pack, item)).Distinct().Count());
    }

    [Fact]
    public async Task AirportWeatherReturnsTheServedMetarAndTaf()
    {
        var handler = new FakeHandler(request => FakeHandler.Text(request.RequestUri!.AbsolutePath.EndsWith("/taf")
            ? """[{"rawTAF":"TAF ZSPD 150500Z 1506/1612 07005MPS 9999 FEW020"}]"""
            : """[{"rawOb":"METAR ZSPD 150600Z 07006MPS 9999 FEW020 12/08 Q1021 NOSIG"}]""", type: "application/json"));
        var service = new AirportWeatherService(new HttpClient(handler));

        var report = await service.Query(" zspd ");

        Assert.Equal("ZSPD", report.Icao);
        Assert.Contains("Q1021", report.Metar);
        Assert.Contains("TAF ZSPD", report.Taf);
        Assert.Equal("NOAA AviationWeather", report.Source);
        Assert.DoesNotContain(handler.Requests, request => request.RequestUri!.IsLoopback);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.Query("ZS1"));
    }
}
