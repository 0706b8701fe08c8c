/*
 * Supplies image bytes and place names for other parts of the app. RemoteAssets.Create builds a
 * dictionary of PNG files keyed by file name, made up of a wallpaper copied from an embedded
 * resource and one rendered icon per app key. ReverseGeocoder returns a place label for a
 * position, starting at most one background lookup at a time against a reverse-geocoding web
 * service. Until a result is close enough, it falls back to an offline label of hemispheres and
 * whole degrees from GeoLookup.
 */
namespace FlightDeck;

using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class RemoteAssets
{
    public static IReadOnlyDictionary<string, byte[]> Create()
    {
        var assets = new Dictionary<string, byte[]>();
        using var wallpaper = Application.GetResourceStream(new Uri("pack://application:,,,/FlightDeck;component/Assets/aviation-night-v1.png")).Stream;
        using var bytes = new MemoryStream();
        wallpaper.CopyTo(bytes);
        assets["wallpaper.png"] = bytes.ToArray();
        // The title chooses the icon that is drawn, and the key becomes its file name, e.g.
        // "settings" gives "settings.png".
        foreach (var (title, key) in new[] {
            ("应用商店", "store"), ("4399", "games"), ("全部应用", "library"), ("地图", "map"),
            ("娱乐", "entertainment"), ("腾讯视频", "tencent"), ("爱奇艺", "iqiyi"), ("bilibili", "bilibili"), ("抖音", "douyin"),
            ("主页", "home"), ("飞行", "brief"), ("SIMBRIEF", "charts"), ("检查单", "checklist"), ("飞行便签", "notes"),
            ("诊断中心", "diagnostics"), ("设置", "settings"), ("最近使用", "recent")})
        {
            var grid = new System.Windows.Controls.Grid { Width = 128, Height = 128, Background = Brushes.Transparent };
            grid.Children.Add(AviationVisuals.Icon(title, 88));
            // Layout has to run before rendering, or the off-screen grid has no size to draw.
            grid.Measure(new Size(128, 128)); grid.Arrange(new Rect(0, 0, 128, 128)); grid.UpdateLayout();
            // 128 device-independent units rendered at 192 DPI fill the 256-pixel bitmap, at twice
            // normal resolution.
            var rendered = new RenderTargetBitmap(256, 256, 192, 192, PixelFormats.Pbgra32); rendered.Render(grid);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rendered));
            using var stream = new MemoryStream(); encoder.Save(stream); assets[key + ".png"] = stream.ToArray();
        }
        return assets;
    }
}

/// <summary>
/// Holds one resolved place and the position it was resolved for, and rate-limits lookups.
/// </summary>
public sealed class ReverseGeocoder
{
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// MinValue lets the first call pass the 60-second gate.
    /// </summary>
    private DateTimeOffset requested = DateTimeOffset.MinValue;
    /// <summary>
    /// 999 is no valid coordinate, so no position counts as near it before a lookup succeeds.
    /// </summary>
    private double lastLat = 999, lastLon = 999;
    private string place = "";
    private bool pending;

    public string Resolve(double lat, double lon, Action changed)
    {
        // A lookup starts only when none is in flight, more than 60 seconds have passed since the
        // last request, and either no place exists yet or the position has moved more than 0.3
        // from the last resolved one. The stored position changes only on success, so a failed
        // lookup is retried after 60 seconds.
        if (!pending && DateTimeOffset.UtcNow - requested > TimeSpan.FromSeconds(60) && (place.Length == 0 || GeoLookup.Distance(lat, lon, lastLat, lastLon) > 0.3))
        {
            pending = true;
            requested = DateTimeOffset.UtcNow;
            // Fire-and-forget; Fetch catches its own exceptions and clears pending.
            _ = Fetch(lat, lon, changed);
        }
        // The cached place is used only within 20 of where it was resolved. Otherwise the offline
        // label is returned, e.g. 31.2, 121.4 gives "北纬 31° 东经 121°".
        return place.Length > 0 && GeoLookup.Distance(lat, lon, lastLat, lastLon) < 20 ? place : GeoLookup.Region(lat, lon) + " · 离线区域";
    }

    private async Task Fetch(double lat, double lon, Action changed)
    {
        try
        {
            // Coordinates use invariant culture with five decimals, so cultures with a decimal
            // comma still build a valid query.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://nominatim.openstreetmap.org/reverse?format=jsonv2&lat=" + lat.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) +
                "&lon=" + lon.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "&zoom=18&accept-language=zh-CN");
            request.Headers.UserAgent.ParseAdd($"{ProductVersion.UserAgent} (MSFS-simulator-map)");
            using var response = await client.SendAsync(request);
            // A non-success status throws into the catch below, leaving place unchanged.
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A response without an address object throws here and is logged below.
            var address = document.RootElement.GetProperty("address");
            // Returns the first non-empty value among the given keys, in order, or "".
            string first(string[] names) =>
                names.Select(name => address.TryGetProperty(name, out var v) ? v.GetString() : null).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
            var city = first(["city", "prefecture", "state_district"]);
            // When the city value ends in "区" or is empty, any address value ending in "市" is
            // taken instead, then the first comma-separated part of display_name ending in "市",
            // splitting on ASCII or full-width commas.
            if (city.EndsWith("区") || city.Length == 0)
            {
                city = address.EnumerateObject().Select(x => x.Value.ToString()).FirstOrDefault(x => x.EndsWith("市")) ?? "";
                if (city.Length == 0 && document.RootElement.TryGetProperty("display_name", out var display))
                    city = display.ToString().Split(',', '，').Select(x => x.Trim()).FirstOrDefault(x => x.EndsWith("市")) ?? "";
            }
            // Parts run from broad to fine. Empty ones are dropped and Distinct removes repeats,
            // such as a province and city with the same name.
            var parts = new[] { first(["state", "province"]), city, first(["city_district", "county", "district"]),
                first(["town", "village", "municipality"]), first(["suburb", "quarter", "neighbourhood"]), first(["road", "pedestrian"]) }
                .Where(x => x.Length > 0).Distinct().ToArray();
            // Only a result with at least one part replaces the place and position and raises
            // changed.
            if (parts.Length > 0)
            {
                place = string.Join(" · ", parts);
                lastLat = lat; lastLon = lon;
                changed();
            }
        }
        catch (Exception error)
        {
            // Only the exception's type name is logged.
            App.Log.Write("WARN", "Geo", "Detailed region query unavailable: " + error.GetType().Name);
        }
        finally { pending = false; }
    }
}

internal static class GeoLookup
{
    /// <summary>
    /// The same great-circle distance, in the same unit, as FlightLocationResolver uses for its
    /// gates of 0.3 and 20.
    /// </summary>
    public static double Distance(double lat, double lon, double otherLat, double otherLon)
        => FlightLocationResolver.Distance(lat, lon, otherLat, otherLon);

    /// <summary>
    /// The offline label for a position: its hemispheres and whole degrees, e.g. "北纬 31° 东经 121°".
    /// </summary>
    public static string Region(double lat, double lon)
        => $"{(lat >= 0 ? "北纬" : "南纬")} {Math.Abs(lat):F0}° {(lon >= 0 ? "东经" : "西经")} {Math.Abs(lon):F0}°";
}
