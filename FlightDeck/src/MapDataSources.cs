/*
 * Takes a small JSON request that names a map data source, checks its fields, builds the upstream
 * URL and returns the parsed JSON, serving from an in-memory cache while the entry is fresh. The
 * three sources are the VATSIM feed, adsb.lol around a point, and Overpass taxiways and runways
 * inside a bounding box. A per-kind semaphore makes the cache check, the rate limit and the fetch
 * run one call at a time for each kind. Each kind also has a minimum interval between upstream
 * requests, and a call inside it throws instead of waiting.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace FlightDeck;

public static class MapDataSources
{
    /// <summary>
    /// One client is shared by all sources: 24 second timeout, with response bodies capped at 16
    /// MiB.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(24), MaxResponseContentBufferSize = 16777216 };
    static readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new();
    /// <summary>
    /// The vatsim entry is keyed by its kind; real and taxi entries are keyed by their full URL, so
    /// different areas are cached separately.
    /// </summary>
    static readonly ConcurrentDictionary<string, (DateTimeOffset At, JsonElement Data)> cache = new();
    static readonly ConcurrentDictionary<string, DateTimeOffset> requested = new();

    public static async Task<JsonElement> Query(string request)
    {
        // The length cap is checked before any parsing.
        if (request.Length > 1000) throw new InvalidOperationException("无效地图查询。");
        using var doc = JsonDocument.Parse(request);
        var query = new QueryRoot(doc.RootElement);
        var kind = query.Root.GetProperty("kind").GetString() ?? "";
        string url, key;
        int ttl;
        switch (kind)
        {
            case "vatsim": url = "https://data.vatsim.net/v3/vatsim-data.json"; key = kind; ttl = 30; break;
            case "real":
                var lat = Number("lat", -85, 85, ref query); var lon = Number("lon", -180, 180, ref query);
                var radius = Number("radius", 1, 250, ref query);
                // Example: lat 51.47, lon -0.4543, radius 24.2 gives
                // .../lat/51.470/lon/-0.454/dist/25.
                url = key = $"https://api.adsb.lol/v2/lat/{lat.Number()}/lon/{lon.Number()}/dist/{Math.Ceiling(radius).ToString(CultureInfo.InvariantCulture)}";
                ttl = 30; break;
            case "taxi":
                var south = Number("south", -85, 85, ref query); var north = Number("north", -85, 85, ref query);
                var west = Number("west", -180, 180, ref query); var east = Number("east", -180, 180, ref query);
                // The box must have positive size and span at most 0.2 degrees each way; south
                // 51.40 with north 51.55 (0.15) passes.
                if (south >= north || west >= east || north - south > .2 || east - west > .2)
                    throw new InvalidOperationException("请放大到机场后查看滑行道。");
                var data = $"[out:json][timeout:15];way[\"aeroway\"~\"^(taxiway|runway)$\"]({south.Number()},{west.Number()},{north.Number()},{east.Number()});out tags geom;";
                url = "https://overpass.private.coffee/api/interpreter?data=" + Uri.EscapeDataString(data);
                key = url; ttl = 600; break;
            default: throw new InvalidOperationException("不支持的地图数据源。");
        }
        var gate = gates.GetOrAdd(kind, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            var now = DateTimeOffset.UtcNow;
            // A fresh cache hit returns before the rate check, so repeated identical queries never
            // count against the interval.
            if (cache.TryGetValue(key, out var hit) && now - hit.At < TimeSpan.FromSeconds(ttl)) return hit.Data;
            // Example: a taxi request for a new box 10 s after the last taxi fetch throws; at 15 s
            // it goes through.
            if (requested.TryGetValue(kind, out var last) && now - last < TimeSpan.FromSeconds(kind == "taxi" ? 15 : 30))
                throw new InvalidOperationException("数据源更新间隔内，请稍后刷新。");
            // The time is stamped before sending, so a failed fetch still starts the interval.
            requested[kind] = now;
            using var message = new HttpRequestMessage(HttpMethod.Get, url);
            message.Headers.UserAgent.ParseAdd(ProductVersion.UserAgent);
            using var response = await http.SendAsync(message);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Cloned because the parsed document is disposed when this scope ends.
            var root = json.RootElement.Clone();
            if (kind == "vatsim")
            {
                if (!root.TryGetProperty("pilots", out var pilots) || pilots.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("VATSIM 数据格式无效。");
                // Only a few VATSIM fields are kept; a missing general property makes GetProperty
                // throw.
                root = JsonSerializer.SerializeToElement(new
                {
                    general = Props(root.GetProperty("general"), "update_timestamp"),
                    pilots = pilots.EnumerateArray().Select(p =>
                    {
                        var value = Props(p, "callsign", "latitude", "longitude", "altitude", "heading", "groundspeed");
                        // A null flight_plan still yields the three keys with null values, because
                        // Props checks the element is an object.
                        if (p.TryGetProperty("flight_plan", out var plan)) value["flight_plan"] = Props(plan, "aircraft_short", "departure", "arrival");
                        return value;
                    }).ToArray(),
                });
            }
            // At 64 entries, the entry with the oldest timestamp is evicted first.
            if (cache.Count >= 64) cache.TryRemove(cache.OrderBy(p => p.Value.At).First().Key, out _);
            cache[key] = (DateTimeOffset.UtcNow, root);
            return root;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Always three decimals with invariant culture, so a comma never appears as the decimal
    /// separator in URLs or Overpass queries.
    /// </summary>
    internal static string Number(this double x) => x.ToString("0.000", CultureInfo.InvariantCulture);
    static double Number(string key, double min, double max, ref QueryRoot query)
    {
        // A missing key or a non-numeric value throws from GetProperty or GetDouble.
        var value = query.Root.GetProperty(key).GetDouble();
        if (!double.IsFinite(value) || value < min || value > max) throw new InvalidOperationException("地图查询范围无效。");
        return value;
    }
    /// <summary>
    /// Every requested name becomes a key; absent properties and non-object items map to null.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, object?> Props(JsonElement item, params string[] names) =>
        names.ToDictionary(name => name, name => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? (object?)value.Clone() : null);
    record struct QueryRoot(JsonElement Root);
}
