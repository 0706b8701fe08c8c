/*
 * Reverse geocoding for the flight position. `FlightLocation` reduces a Nominatim JSON reply to a
 * map from level key to place name and formats the chosen levels. `FlightLocationResolver.Resolve`
 * never waits on the network. It answers from the last fetched address or with a status text, and
 * may start a background `Fetch` that stores a new address and calls the `changed` callback. The
 * cached address, its coordinates and the pending and disposed flags are shared between these
 * paths under `sync`.
 */
using System.Globalization;
using System.Text.Json;
namespace FlightDeck;
public static class FlightLocation
{
    public static readonly IReadOnlyDictionary<string, string> Levels = new Dictionary<string, string> { ["country"] = "国家", ["state"] = "州 / 省", ["region"] = "区域", ["county"] = "郡 / 县", ["city"] = "城市", ["town"] = "乡镇", ["district"] = "行政区", ["suburb"] = "社区", ["street"] = "街道" };
    public static readonly string[] Defaults = ["country", "state", "city", "county", "town", "district", "street"];
    /// <summary>
    /// Null input means `Defaults`. Unknown keys and repeats are dropped, and the rest are sorted
    /// by their position in `Levels.Keys`, so ["street","bogus","country","country"] gives
    /// ["country","street"].
    /// </summary>
    public static string[] Normalize(IEnumerable<string>? levels) => (levels ?? Defaults).Where(Levels.ContainsKey).Distinct().OrderBy(key => Array.IndexOf(Levels.Keys.ToArray(), key)).ToArray();
    public static IReadOnlyDictionary<string, string> ReadAddress(JsonElement document)
    {
        var result = new Dictionary<string, string>();
        // A root that is not an object, or that has no `address` object, yields an empty map.
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty("address", out var address) || address.ValueKind != JsonValueKind.Object) return result;
        // Each level takes the first alias whose value is a non-empty string after trimming, so
        // `state` falls back to `province`.
        var values = new Dictionary<string, string> { ["country"] = Field(["country"]), ["state"] = Field(["state", "province"]), ["region"] = Field(["region", "state_district"]), ["county"] = Field(["county"]), ["city"] = Field(["city", "municipality", "prefecture"]), ["town"] = Field(["town", "village", "hamlet"]), ["district"] = Field(["city_district", "district", "borough"]), ["suburb"] = Field(["suburb", "quarter", "neighbourhood"]), ["street"] = Field(["road", "pedestrian", "residential"]) };
        // When no city alias matched, the first string value ending in 市 is used as the city.
        if (values["city"].Length == 0) values["city"] = address.EnumerateObject().Where(item => item.Value.ValueKind == JsonValueKind.String).Select(item => item.Value.GetString() ?? "").FirstOrDefault(value => value.EndsWith('市')) ?? "";
        // Only non-empty names are kept, so an empty result means nothing was found.
        foreach (var item in values) if (item.Value.Length > 0) result[item.Key] = item.Value;
        return result;
        string Field(string[] keys)
        {
            foreach (var key in keys) if (address.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String) { var value = element.GetString()?.Trim(); if (value is { Length: > 0 }) return value; }
            return "";
        }
    }
    /// <summary>
    /// Duplicate names are dropped by ordinal comparison, so a state and city with the same name
    /// appear once.
    /// </summary>
    public static string Format(IReadOnlyDictionary<string, string> address, IEnumerable<string>? levels) => string.Join(" · ", Normalize(levels).Select(key => address.GetValueOrDefault(key, "")).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal));
}
public sealed class FlightLocationResolver : IDisposable
{
    readonly HttpClient http;
    readonly bool owns;
    readonly object sync = new();
    /// <summary>
    /// Out-of-range placeholder until the first successful fetch stores real coordinates.
    /// </summary>
    double latitude = 999, longitude = 999;
    DateTimeOffset requested;
    bool pending, disposed;
    IReadOnlyDictionary<string, string> address = new Dictionary<string, string>();
    public event Action<string>? Failed;
    /// <summary>
    /// The client is disposed only when this constructor created it.
    /// </summary>
    public FlightLocationResolver(HttpClient? http = null) { this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 128 * 1024 }; owns = http is null; }
    public string Resolve(double lat, double lon, IEnumerable<string>? levels, Action changed)
    {
        // Coordinates that are out of range or not finite return the unknown text without touching
        // the cache.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || lat is < -90 or > 90 || lon is < -180 or > 180) return "位置未知";
        var selected = FlightLocation.Normalize(levels);
        if (selected.Length == 0) return "";
        lock (sync)
        {
            if (disposed) return "位置未知";
            // A fetch starts only when none is pending and at least 60 s have passed since the
            // last request. In addition, there must be no cached address or the aircraft must have
            // moved more than 0.3 distance units from where it was fetched. Setting `pending`
            // inside the lock keeps it to one request at a time.
            if (!pending && DateTimeOffset.UtcNow - requested >= TimeSpan.FromSeconds(60) && (address.Count == 0 || Distance(lat, lon, latitude, longitude) > .3)) { pending = true; requested = DateTimeOffset.UtcNow; _ = Fetch(lat, lon, changed); }
            // A cached address is shown only while within 20 distance units of where it was
            // fetched. If every selected level is missing, a placeholder is returned instead of an
            // empty string.
            if (address.Count > 0 && Distance(lat, lon, latitude, longitude) < 20) { var text = FlightLocation.Format(address, selected); return text.Length > 0 ? text : "所选层级暂无定位"; }
            return pending ? "正在定位…" : "位置详情不可用";
        }
    }
    async Task Fetch(double lat, double lon, Action changed)
    {
        // On failure the address is cleared, so it is not shown again, and `Failed` gets the
        // exception message. `changed` runs on both success and failure, and `pending` is always
        // reset so later calls can retry.
        try
        {
            // Coordinates use invariant five-decimal formatting, so the query always uses a dot as
            // the decimal separator.
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://nominatim.openstreetmap.org/reverse?format=jsonv2&addressdetails=1&zoom=18&accept-language=zh-CN,zh&lat=" + Coordinate(lat) + "&lon=" + Coordinate(lon));
            request.Headers.UserAgent.ParseAdd("com.ixsalix.flight-deck-one/1.0 (zh-CN flight dashboard)");
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (document.RootElement.TryGetProperty("error", out _)) throw new InvalidOperationException("坐标不在详细地址范围内");
            var result = FlightLocation.ReadAddress(document.RootElement);
            // The coordinates are stored with the address so that `Resolve` measures distance from
            // the point actually looked up.
            lock (sync) { address = result; latitude = lat; longitude = lon; }
            changed();
        }
        catch (Exception exception) { var reason = exception.Message; lock (sync) address = new Dictionary<string, string>(); Failed?.Invoke(string.IsNullOrWhiteSpace(reason) ? "详细位置暂不可用" : reason); changed(); }
        finally { lock (sync) pending = false; }
    }
    internal static double Distance(double lat, double lon, double otherLat, double otherLon)
    {
        static double R(double value) => value * Math.PI / 180;
        // Haversine formula; the clamp keeps `Asin` in range when rounding pushes `a` slightly
        // past 1.
        double a = Math.Pow(Math.Sin(R(otherLat - lat) / 2), 2) + Math.Cos(R(lat)) * Math.Cos(R(otherLat)) * Math.Pow(Math.Sin(R(otherLon - lon) / 2), 2);
        return 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
    }
    static string Coordinate(double value) => value.ToString("F5", CultureInfo.InvariantCulture);
    /// <summary>
    /// After this, `Resolve` returns the unknown text.
    /// </summary>
    public void Dispose() { lock (sync) disposed = true; if (owns) http.Dispose(); }
}
public sealed record FlightPhaseInput(string Aircraft, bool Live, bool OnGround, double Altitude, double Agl, double Airspeed, double GroundSpeed, double VerticalSpeed, bool Engine, bool ParkingBrake, bool LandingLights = false, bool? ElectricalPower = null, bool? CabinDoorOpen = null, bool? PushbackActive = null);
public sealed record FlightPhaseResult(string Key, string Label, bool IsInferred, string Source)
{
    /// <summary>
    /// `IsInferred` is false and the reason goes into `Source`.
    /// </summary>
    public static FlightPhaseResult Unknown(string reason = "等待可确认的飞行数据") => new("unknown", "未知", false, reason);
}
