/*
 * Validates flight-performance inputs, sends them to a local calculation service and checks its
 * reply; weather lookups go to a shared AirportWeatherService. PerformanceRequest checks the JSON
 * query's ranges, aircraft, profile, phase and weight limit, then picks an endpoint and builds a
 * request body. Performance posts that body and returns a detached copy of the reply's root
 * element. It throws when the reply reports an error or, for landings, gives no positive distance.
 * The weather service and the performance calls share one HttpClient.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace FlightDeck;

public static class FlightServices
{
    /// <summary>
    /// Every request made through this client shares the 12-second timeout and the 2 MiB
    /// (2,097,152-byte) limit on buffered response content.
    /// </summary>
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 2 * 1024 * 1024
    };
    private static readonly AirportWeatherService weatherService = new(http);
    public static Task<AirportWeatherReport> AirportWeather(string icao, bool force = false) => weatherService.Query(icao, force);
    /// <summary>
    /// Returns the same report as AirportWeather, boxed as object, and passes force through
    /// unchanged.
    /// </summary>
    public static async Task<object> Weather(string icao, bool force = false) => await AirportWeather(icao, force).ConfigureAwait(false);

    public static (string Endpoint, object Body) PerformanceRequest(JsonElement q)
    {
        const string invalid = "性能参数超出支持范围：";
        // Bounds are inclusive, so a weight of 95000 passes and 95001 throws; NaN and infinity
        // also throw, with the key appended to the message.
        double N(string key, double min, double max)
        {
            double value = q.GetProperty(key).GetDouble();
            if (!double.IsFinite(value) || value < min || value > max) throw new InvalidOperationException(invalid + key);
            return value;
        }
        // A JSON null becomes an empty string, but a missing key still throws from GetProperty.
        string S(string key) => q.GetProperty(key).GetString() ?? "";
        // All numeric fields are checked before the aircraft or phase, so a bad number is reported
        // first.
        double weight = N("weight", 35000, 95000), wind = N("wind", 0, 99), direction = N("direction", 0, 360);
        double temperature = N("temperature", -50, 60), qnh = N("qnh", 900, 1100), length = N("length", 500, 6000), elevation = N("elevation", -2000, 15000), heading = N("heading", 0, 360);
        string aircraft = S("aircraft").ToUpperInvariant();
        if (aircraft is not ("A319" or "A320" or "A321")) throw new InvalidOperationException("本机 Fenix 性能入口仅适配 A319/A320/A321；其他机型不套用结果。");
        // airframeVariant is optional; when it is absent, Resolve receives null.
        var profile = AircraftProfiles.Resolve(aircraft, q.TryGetProperty("airframeVariant", out var variantElement) ? variantElement.GetString() : null);
        // Even A319/A320/A321 are rejected unless the resolved profile has this Id prefix and a
        // non-blank aircraft type.
        if (!profile.Id.StartsWith("FENIX_", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(profile.FenixAircraftType)) throw new InvalidOperationException("当前机模未适配 Fenix 性能服务，请使用对应机模的性能计算工具。");
        string phase = S("phase");
        if (phase is not ("departure" or "arrival")) throw new InvalidOperationException("请选择起飞或着陆性能。");
        // Only a weight above the limit throws, so a weight equal to MaxTowKg or MaxLdwKg is
        // accepted.
        double limit = phase == "departure" ? profile.MaxTowKg : profile.MaxLdwKg;
        if (weight > limit) throw new InvalidOperationException($"{profile.Name}：性能计算重量超过{(phase == "departure" ? "起飞" : "着陆")}重量上限 {limit:N0} kg。");
        if (phase == "departure")
        {
            // Math.Round rounds midpoints to even, so a temperature of 14.5 is sent as 14 and 15.5
            // as 16; flap defaults to 1 when absent.
            return ("vspeeds", new
            {
                direction = (int)Math.Round(direction),
                speed = (int)Math.Round(wind),
                flap = q.TryGetProperty("flap", out var flapElement) ? flapElement.GetInt32() : 1,
                outside_temperature = (int)Math.Round(temperature),
                taxi_in_fuel_burn_correction = true,
                takeoff_weight = new { value = (int)Math.Round(weight), unit = "KG" },
                aircraft_type = profile.FenixAircraftType,
                has_sharklets = profile.Sharklets,
                length = (int)Math.Round(length),
                qnh = (int)Math.Round(qnh),
                elevation = (int)Math.Round(elevation),
                ceiling = 25,
                variable_thrust_climb = false,
                exact_performance_data = "None",
                surface = S("surface"),
                heading = (int)Math.Round(heading),
                departure_icao = S("airport").ToUpperInvariant(),
                departure_runway = S("runway").ToUpperInvariant()
            });
        }
        // Landing weight is sent in tonnes without rounding, so 64500 kg becomes 64.5; autobrake
        // is 5 only for the exact surface "wet", otherwise 6.
        return ("ldr", new
        {
            aircraft_type = profile.FenixAircraftType,
            has_sharklets = profile.Sharklets,
            heading = (int)Math.Round(heading),
            elevation = (int)Math.Round(elevation),
            ceiling = direction.ToString(CultureInfo.InvariantCulture),
            wind = (int)Math.Round(wind),
            outside_temperature = (int)Math.Round(temperature),
            qnh = (int)Math.Round(qnh),
            automatic_brakes = S("surface") == "wet" ? 5 : 6,
            landing_weight = weight / 1000,
            reverse = "MAX",
            runway_slope = "max",
            runway_condition = "0",
            performance_factor = "full",
            flap = "1",
            antiSkidActive = Array.Empty<object>(),
            engine = profile.Engine.StartsWith("IAE", StringComparison.OrdinalIgnoreCase) ? "IAE" : "CFM",
            airframe = aircraft
        });
    }

    public static async Task<JsonElement> Performance(JsonElement q)
    {
        // Invalid input throws here, before any network call.
        var (endpoint, body) = PerformanceRequest(q);
        using var response = await http.PostAsJsonAsync("http://127.0.0.1:8083/fenix/calculate/" + endpoint, body);
        // A non-success status throws before the body is read.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The element is cloned because doc is disposed when the method returns.
        var result = doc.RootElement.Clone();
        // A non-null, non-empty "error" value throws even when the status was successful.
        if (result.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null && error.ToString().Length > 0) throw new InvalidOperationException("Fenix 性能计算：" + error.ToString());
        // Landing replies need a numeric ldr above zero; a missing ldr or a value of 0 throws.
        if (endpoint == "ldr" && (!result.TryGetProperty("ldr", out var ldr) || ldr.GetDouble() <= 0)) throw new InvalidOperationException("Fenix 未返回有效着陆距离。");
        return result;
    }
}
