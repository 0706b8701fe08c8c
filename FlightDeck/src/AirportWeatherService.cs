/*
 * Fetches METAR and TAF text for a four-letter airport code from the public aviation weather
 * service, with a local endpoint as the METAR fallback, and caches each report per code. Query
 * normalizes and checks the code, returns a cached report younger than three minutes, and
 * otherwise joins or starts one shared Fetch for that code. Fetch reads each report through
 * ReadReport and StringField. Those two turn any network, status or JSON failure into an empty
 * string, so an empty string is the only failure signal Fetch sees.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlightDeck;

public sealed record AirportWeatherReport(string Icao, string Metar, string Taf, string Source,
    DateTimeOffset Queried, string Message, bool Stale = false);

public sealed class AirportWeatherService
{
    /// <summary>
    /// Freshness window used by Query. Passing force skips it.
    /// </summary>
    static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(3);
    HttpClient http;
    readonly TimeProvider clock;
    /// <summary>
    /// Finished reports per code, each with the time it was taken. Fetch trims this to 512 entries.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, CacheEntry> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Fetches in progress, per code. Lazy with ExecutionAndPublication makes concurrent callers
    /// for one code share a single Fetch task, even when GetOrAdd races and builds a spare Lazy.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<AirportWeatherReport>>> requests = new(StringComparer.Ordinal);
    sealed record CacheEntry(DateTimeOffset Time, AirportWeatherReport Data);
    public AirportWeatherService(HttpClient http, TimeProvider? timeProvider = null) { this.http = http; clock = timeProvider ?? TimeProvider.System; }
    public async Task<AirportWeatherReport> Query(string icao, bool force = false)
    {
        icao = (icao ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(icao, "^[A-Z]{4}$")) throw new InvalidOperationException("请输入机场四字代码。");
        if (!force && cache.TryGetValue(icao, out var cached) && clock.GetUtcNow() - cached.Time < CacheLifetime) return cached.Data;
        // A forced query skips the cache but still joins a fetch that is already running for the
        // same code.
        var work = requests.GetOrAdd(icao, key => new Lazy<Task<AirportWeatherReport>>(() => Fetch(key), LazyThreadSafetyMode.ExecutionAndPublication));
        // The pair removal deletes the entry only if it still holds this Lazy, so a newer fetch
        // started after this one completed is not dropped. Every waiting caller attempts the
        // removal; only the first finds anything to remove.
        try { return await work.Value.ConfigureAwait(false); }
        finally { requests.TryRemove(new KeyValuePair<string, Lazy<Task<AirportWeatherReport>>>(icao, work)); }
    }
    async Task<AirportWeatherReport> Fetch(string icao)
    {
        var metar = await ReadReport($"https://aviationweather.gov/api/data/metar?ids={icao}&format=json&hours=3", "rawOb", true).ConfigureAwait(false);
        // Source stays empty when neither endpoint yields a METAR.
        var source = metar.Length > 0 ? "NOAA AviationWeather" : "";
        if (metar.Length == 0)
        {
            metar = await ReadReport($"http://127.0.0.1:8083/fenix/airport/{icao.ToLowerInvariant()}/metar", "metarText", false).ConfigureAwait(false);
            if (metar.Length > 0) source = "Fenix 本机气象服务";
        }
        var taf = await ReadReport($"https://aviationweather.gov/api/data/taf?ids={icao}&format=json", "rawTAF", true).ConfigureAwait(false);
        // With no new METAR but an earlier one cached, the earlier report comes back marked stale.
        // Its cache time is kept, so it counts as fresh only until three minutes after the
        // original fetch.
        if (metar.Length == 0 && cache.TryGetValue(icao, out var cached) && cached.Data.Metar.Length > 0)
        {
            var stale = cached.Data with { Stale = true, Message = "本次刷新未取得新的观测，保留上次数据；请核对报文和更新时间。" };
            cache[icao] = cached with { Data = stale };
            return stale;
        }
        var queried = clock.GetUtcNow();
        // Three messages cover three cases: no METAR and no TAF, a TAF only, or a METAR obtained.
        var report = new AirportWeatherReport(icao, metar, taf, source, queried,
            metar.Length == 0 ? taf.Length == 0
                ? "公开源未提供该机场近三小时报文。国内未参加国际交换的机场可能需要授权数据；可粘贴报文解读，不使用邻近机场冒充。"
                : "本次未取得机场观测，已取得预报；请核对预报有效时间。"
                : "已获取报文；时效以报文时间为准。");
        cache[icao] = new CacheEntry(queried, report);
        // Removes the oldest entries by fetch time. For example, 515 entries leaves three to
        // remove, bringing the count back to 512.
        if (cache.Count > 512)
            foreach (var key in cache.OrderBy(x => x.Value.Time).Take(cache.Count - 512).Select(x => x.Key).ToArray())
                cache.TryRemove(key, out _);
        return report;
    }
    async Task<string> ReadReport(string url, string field, bool array)
    {
        // A non-success status (through EnsureSuccessStatusCode), a transport failure, malformed
        // JSON, and cancellation or timeout all give an empty string. Any other exception
        // propagates.
        try
        {
            using var response = await http.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            if (array)
            {
                // Array mode needs a JSON array root. It takes the first element whose field is a
                // non-empty string.
                if (document.RootElement.ValueKind != JsonValueKind.Array) return "";
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    var value = StringField(item, field);
                    if (value.Length > 0) return value;
                }
                return "";
            }
            return StringField(document.RootElement, field);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException) { return ""; }
    }
    /// <summary>
    /// Gives an empty string unless the value is an object with a string property of that name; the
    /// text is trimmed.
    /// </summary>
    static string StringField(JsonElement value, string field)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(field, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()?.Trim() ?? "" : "";
}
