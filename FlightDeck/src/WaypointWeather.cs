/*
 * For each route point, finds nearby airports in a navigation database, fetches their recent
 * METARs from aviationweather.gov, and attaches the nearest fresh observation and its QNH.
 * Stations reload only when the database path or write time changes. Observations sit in a
 * process-wide cache with an expiry and a stale flag. queryGate runs one query at a time,
 * requestGate allows two fetches at once, and rateGate spaces request starts 750 ms apart. A
 * failed refresh keeps still-valid older observations, marked stale.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlightDeck;

public static class WaypointWeather
{
    /// <summary>
    /// GetAsync buffers the body, so a body over 2 MiB throws HttpRequestException, which
    /// FetchBatch catches.
    /// </summary>
    private static readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(12),MaxResponseContentBufferSize=2*1024*1024};
    /// <summary>
    /// A null Value caches the fact that no fresh observation was found.
    /// </summary>
    private static readonly ConcurrentDictionary<string,CachedObservation> cache=new(StringComparer.Ordinal);
    private static readonly SemaphoreSlim queryGate=new(1,1),requestGate=new(2,2),rateGate=new(1,1);
    private static readonly object stationGate=new();
    private static DateTimeOffset lastRequest;
    private static string stationPath="";
    private static DateTime stationWrite;
    private static Station[] stations=[];
    static WaypointWeather()=>http.DefaultRequestHeaders.UserAgent.ParseAdd(ProductVersion.UserAgent+" (bounded route weather)");

    public static List<WaypointWeatherPoint> ReadPoints(JsonElement query)
    {
        // More than 500 points throws. Malformed entries are skipped silently, so the result may
        // be shorter than the input.
        if(!query.TryGetProperty("points",out var json)||json.ValueKind!=JsonValueKind.Array||json.GetArrayLength()>500)throw new InvalidOperationException("航点天气一次最多接受 500 个航点。");
        var points=new List<WaypointWeatherPoint>();
        foreach(var point in json.EnumerateArray())if(point.ValueKind==JsonValueKind.Object&&point.TryGetProperty("lat",out var rawLat)&&point.TryGetProperty("lon",out var rawLon)&&rawLat.ValueKind==JsonValueKind.Number&&rawLon.ValueKind==JsonValueKind.Number&&rawLat.TryGetDouble(out var lat)&&rawLon.TryGetDouble(out var lon)&&Valid(lat,lon))
        {
            // A missing ident becomes empty; others are trimmed, uppercased and cut to 40
            // characters.
            var ident=point.TryGetProperty("ident",out var raw)?raw.ToString().Trim().ToUpperInvariant():"";
            if(ident.Length>40)ident=ident[..40];
            points.Add(new(ident,lat,lon));
        }
        return points;
    }
    private static bool Valid(double lat,double lon)=>double.IsFinite(lat)&&double.IsFinite(lon)&&lat>=-90&&lat<=90&&lon>=-180&&lon<=180;
    private static double Distance(double lat,double lon,double lat2,double lon2)
    {
        double R(double v)=>v*Math.PI/180;
        var a=Math.Pow(Math.Sin(R(lat2-lat)/2),2)+Math.Cos(R(lat))*Math.Cos(R(lat2))*Math.Pow(Math.Sin(R(lon2-lon)/2),2);
        // Clamping a keeps rounding error from making Sqrt or Asin return NaN.
        return 6880.13*Math.Asin(Math.Sqrt(Math.Clamp(a,0,1)));
    }
    public static double? PressureHpa(string metar)
    {
        var q=Regex.Match(metar,@"(?:^|\s)Q(\d{4})(?=\s|$)");
        // A standalone Q token is taken as hPa directly and, if valid, wins over A; values outside
        // 800 to 1100 are dropped.
        if(q.Success&&double.TryParse(q.Groups[1].Value,CultureInfo.InvariantCulture,out var hpa)&&hpa is>=800 and<=1100)return hpa;
        var a=Regex.Match(metar,@"(?:^|\s)A(\d{4})(?=\s|$)");
        if(a.Success&&double.TryParse(a.Groups[1].Value,CultureInfo.InvariantCulture,out var inch))
        {
            // A is in hundredths of inches of mercury: A2992 gives 29.92 × 33.8638866667 ≈ 1013.21
            // hPa.
            var converted=inch/100*33.8638866667;
            if(converted is>=800 and<=1100)return Math.Round(converted,2);
        }
        return null;
    }
    public static WaypointObservation? DecodeObservation(JsonElement report,DateTimeOffset now)
    {
        if(report.ValueKind!=JsonValueKind.Object)return null;
        string Text(string key)=>report.TryGetProperty(key,out var raw)?raw.ToString():"";
        bool Number(string key,out double value)
        {
            value=0;
            // Parsing the text form accepts both JSON numbers and numeric strings.
            return report.TryGetProperty(key,out var raw)&&double.TryParse(raw.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&double.IsFinite(value);
        }
        var station=Text("icaoId").ToUpperInvariant();
        var metar=Text("rawOb");
        if(!Regex.IsMatch(station,"^[A-Z0-9]{4}$")||metar.Length==0||!Number("lat",out var lat)||!Number("lon",out var lon)||!Valid(lat,lon))return null;
        DateTimeOffset observed;
        // The upper bound keeps FromUnixTimeSeconds in range. Otherwise reportTime is parsed, and
        // UTC is assumed when it has no offset.
        if(long.TryParse(Text("obsTime"),out var unix)&&unix>0&&unix<253402300799)observed=DateTimeOffset.FromUnixTimeSeconds(unix);
        else if(!DateTimeOffset.TryParse(Text("reportTime"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out observed))return null;
        // Only observations from three hours old to ten minutes ahead pass.
        if(observed<now.AddHours(-3)||observed>now.AddMinutes(10))return null;
        var qnh=PressureHpa(metar);
        // altim is used only when the METAR gives no pressure and altim already lies in the hPa
        // range.
        if(qnh is null&&Number("altim",out var hpa)&&hpa is>=800 and<=1100)qnh=hpa;
        return new(station,lat,lon,qnh,metar,observed);
    }
    public static WaypointWeatherEntry[] BuildEntries(IEnumerable<WaypointWeatherPoint> points,IEnumerable<WaypointObservation> observations)
    {
        var reports=observations.ToArray();
        return points.Select(point=>
        {
            // Picks the nearest report within 120, the newest first at equal distance; none gives
            // an unavailable entry with null values.
            var nearest=reports.Select(report=>new{report,distance=Distance(point.Lat,point.Lon,report.Lat,report.Lon)})
                .Where(x=>x.distance<=120).OrderBy(x=>x.distance).ThenByDescending(x=>x.report.ObservedUtc).FirstOrDefault();
            return nearest is null?new WaypointWeatherEntry(point.Ident,point.Lat,point.Lon,null,"",null,null,null,"附近未取得近三小时机场观测","unavailable")
                :new(point.Ident,point.Lat,point.Lon,nearest.report.QnhHpa,nearest.report.Metar,nearest.report.StationIcao,Math.Round(nearest.distance,1),nearest.report.ObservedUtc,"NOAA AviationWeather · 附近机场地面观测（非航点高空实况）","nearby-airport");
        }).ToArray();
    }
    private static Station[] ReadStations(string? path)
    {
        // A blank path falls back to the first existing file from FlightPlanning.KnownSources.
        if(string.IsNullOrWhiteSpace(path))path=FlightPlanning.KnownSources().FirstOrDefault(File.Exists);
        if(path is null||!File.Exists(path))return [];
        lock(stationGate)
        {
            var write=File.GetLastWriteTimeUtc(path);
            // The same array is returned until the path or the last write time changes.
            if(stationPath==path&&stationWrite==write)return stations;
            using var db=new SqliteRead(path);
            var loaded=new List<Station>();
            foreach(var row in db.Query("SELECT airport_identifier,airport_ref_latitude,airport_ref_longitude FROM tbl_pa_airports"))
            {
                var icao=row["airport_identifier"].ToUpperInvariant();
                // Rows with a bad identifier or bad coordinates are skipped.
                if(Regex.IsMatch(icao,"^[A-Z0-9]{4}$")&&double.TryParse(row["airport_ref_latitude"],CultureInfo.InvariantCulture,out var lat)&&double.TryParse(row["airport_ref_longitude"],CultureInfo.InvariantCulture,out var lon)&&Valid(lat,lon))loaded.Add(new(icao,lat,lon));
            }
            stationPath=path;stationWrite=write;stations=[.. loaded];
            return stations;
        }
    }
    private static async Task FetchBatch(string[] ids)
    {
        await requestGate.WaitAsync();
        try
        {
            // rateGate is held only to space request starts and is released before the HTTP call.
            await rateGate.WaitAsync();
            try
            {
                // A previous start 200 ms ago means waiting 550 ms.
                var wait=TimeSpan.FromMilliseconds(750)-(DateTimeOffset.UtcNow-lastRequest);
                if(wait>TimeSpan.Zero)await Task.Delay(wait);
                lastRequest=DateTimeOffset.UtcNow;
            }
            finally{rateGate.Release();}
            try
            {
                var url="https://aviationweather.gov/api/data/metar?ids="+Uri.EscapeDataString(string.Join(',',ids))+"&format=json&hours=3";
                using var response=await http.GetAsync(url);
                var now=DateTimeOffset.UtcNow;
                var fresh=new Dictionary<string,WaypointObservation>();
                // 204 No Content counts as no reports, so every id goes to RetainPrevious.
                if(response.StatusCode!=HttpStatusCode.NoContent)
                {
                    response.EnsureSuccessStatusCode();
                    var body=await response.Content.ReadAsStringAsync();
                    using var document=JsonDocument.Parse(body);
                    if(document.RootElement.ValueKind!=JsonValueKind.Array)throw new InvalidOperationException("机场天气源返回了无法识别的数据。");
                    foreach(var report in document.RootElement.EnumerateArray())
                    {
                        var decoded=DecodeObservation(report,now);
                        // Only requested stations are kept, the newest per station.
                        if(decoded is not null&&ids.Contains(decoded.StationIcao)&&(!fresh.TryGetValue(decoded.StationIcao,out var existing)||decoded.ObservedUtc>existing.ObservedUtc))fresh[decoded.StationIcao]=decoded;
                    }
                }
                // Expiry is the earlier of ten minutes from now and three hours after the
                // observation. One observed 2 h 55 min ago expires in five minutes.
                foreach(var id in ids)if(fresh.TryGetValue(id,out var value))cache[id]=new(value,new[]{now.AddMinutes(10),value.ObservedUtc.AddHours(3)}.Min());
                else RetainPrevious(id,now);
            }
            catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                // On any of the listed failures, every id in the batch is retained or negatively
                // cached.
                foreach(var id in ids)RetainPrevious(id,DateTimeOffset.UtcNow);
            }
        }
        finally{requestGate.Release();}
    }
    private static void RetainPrevious(string id,DateTimeOffset now)
    {
        // A previous observation under three hours old is kept, marked stale, for up to 90
        // seconds. Otherwise a null entry stops refetching for 90 seconds.
        if(cache.TryGetValue(id,out var old)&&old.Value is{} value&&value.ObservedUtc.AddHours(3)>now)
            cache[id]=new(value,new[]{now.AddSeconds(90),value.ObservedUtc.AddHours(3)}.Min(),true);
        else cache[id]=new(null,now.AddSeconds(90));
    }

    public static Task<object> Query(JsonElement query,string? navigationDatabase=null)
    {
        // Cloning lets the element outlive the caller's JsonDocument while the query runs on the
        // thread pool.
        var owned=query.Clone();
        return Task.Run(()=>QueryBackground(owned,navigationDatabase));
    }

    private static async Task<object> QueryBackground(JsonElement query,string? navigationDatabase)
    {
        // Points are read before the gate, so bad input fails without waiting.
        var points=ReadPoints(query);
        var planKey=query.TryGetProperty("planKey",out var plan)?plan.ToString():"";
        if(planKey.Length>100000)throw new InvalidOperationException("航点天气请求标识过长。");
        await queryGate.WaitAsync();
        try
        {
        var airports=ReadStations(navigationDatabase);
        // Over 40 points, 40 are sampled evenly, ends included, at index round(i·(n−1)/39): for n
        // = 79, i = 1 gives index 2. Entries are still built for every point.
        var queried=points.Count<=40?points:Enumerable.Range(0,40).Select(i=>points[(int)Math.Round(i*(points.Count-1)/39.0)]).ToList();
        // Takes up to three nearest stations within 120 per sampled point, deduplicated and capped
        // at 120 ids.
        var ids=queried.SelectMany(point=>airports.Select(station=>new{station,distance=Distance(point.Lat,point.Lon,station.Lat,station.Lon)}).Where(x=>x.distance<=120).OrderBy(x=>x.distance).Take(3).Select(x=>x.station.Icao)).Distinct().Take(120).ToArray();
        var force=query.TryGetProperty("force",out var rawForce)&&rawForce.ValueKind==JsonValueKind.True;
        var now=DateTimeOffset.UtcNow;
        // force refetches every id; otherwise only missing or expired ids are fetched. All batches
        // of 20 start at once, limited by the gates.
        await Task.WhenAll(ids.Where(id=>force||!cache.TryGetValue(id,out var old)||old.Expires<=now).ToArray().Chunk(20).Select(FetchBatch));
        // Refreshed so expiry is judged after the fetches.
        now=DateTimeOffset.UtcNow;
        // Expired entries and null values drop out.
        var observations=ids.Select(id=>cache.TryGetValue(id,out var old)&&old.Expires>now?old.Value:null).Where(v=>v is not null).Cast<WaypointObservation>();
        var stale=ids.Where(id=>cache.TryGetValue(id,out var old)&&old.Stale).ToHashSet(StringComparer.Ordinal);
        // Entries from stale stations get a note appended to Source; an empty StationIcao never
        // matches.
        var values=BuildEntries(points,observations).Select(entry=>stale.Contains(entry.StationIcao??"")?entry with{Source=entry.Source+" · 本次刷新未取得新数据，保留上次观测"}:entry).ToArray();
        // cacheStale reflects every queried id, even one not matched to any point.
        return new{planKey,points=values,cacheStale=stale.Count>0,generatedUtc=now,
            note="地面气象与 QNH 来自航路附近 120 NM 内机场的最近三小时 METAR，并非高空航点当地实况；缺失值不补造。观测时间以每条 observedUtc 为准，刷新失败时保留尚在有效期的旧观测。"};
        }
        finally{queryGate.Release();}
    }
    private sealed record Station(string Icao,double Lat,double Lon);
    /// <summary>
    /// Stale marks an observation kept after a failed or empty refresh.
    /// </summary>
    private sealed record CachedObservation(WaypointObservation? Value,DateTimeOffset Expires,bool Stale=false);
}
