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
    public void FeedbackUploadFollowsThePackageRules()
    {
        var folder = TestSupport.TempFolder();
        using var log = new Diagnostics(folder);
        log.Write("WARN", "Map", "tile failed for pilot@example.com");
        var text = Path.Combine(folder, "sim.log");
        File.WriteAllText(text, "token=abcdef0123456789 from pilot@example.com\n");
        var fake = Path.Combine(folder, "screen.png");
        File.WriteAllText(fake, "not an image");
        SupportAttachment Log(string path) => new(path, SupportAttachmentKind.Log);

        var (description, files) = SupportReport.Feedback(new("地图空白，联系 pilot@example.com", true, [Log(text)], false), log);

        Assert.Equal("地图空白，联系 [email]", description);
        Assert.Equal(["application-redacted.jsonl", "log-01.txt"], files.Select(f => f.Name).ToArray());
        Assert.All(files, f => Assert.DoesNotContain("pilot@example.com", System.Text.Encoding.UTF8.GetString(f.Bytes)));
        Assert.Single(SupportReport.Feedback(new("地图空白", false, [Log(text)], false), log).Files);
        var screenshot = new SupportAttachment(fake, SupportAttachmentKind.Screenshot);
        Assert.Throws<InvalidOperationException>(() => SupportReport.Feedback(new("地图空白", false, [screenshot], false), log));
        Assert.Contains("PNG/JPG", Assert.Throws<InvalidOperationException>(() => SupportReport.Feedback(new("地图空白", false, [screenshot], true), log)).Message);
    }

    [Fact]
    public void DiagnosticExportReplacesAConfirmedFile()
    {
        var folder = TestSupport.TempFolder();
        using var log = new Diagnostics(folder);
        var destination = Path.Combine(folder, "diagnostics.zip");
        File.WriteAllText(destination, "older export");

        log.Export(destination);

        using var zip = ZipFile.OpenRead(destination);
        Assert.NotNull(zip.GetEntry("logs/redacted.jsonl"));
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
