/*
 * Pulls display strings out of a JSON flight plan. Field reads plan[section][key] as text.
 * PlannedTime and PlannedClock turn a times entry into a clock string. WidgetWeather.FromPlan runs
 * regexes over a section's metar text to build temperature, wind, pressure, visibility and a
 * condition label.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlightDeck;

public static class WidgetContent
{
    public static string Field(JsonElement? plan, string section, string key)
    {
        // Each failed check yields "". This covers a null plan, a non-object plan or section, and
        // a missing key.
        if (plan is not { ValueKind: JsonValueKind.Object } value
            || !value.TryGetProperty(section, out var group)
            || group.ValueKind != JsonValueKind.Object
            || !group.TryGetProperty(key, out var item)) return "";
        // Numbers come back as raw JSON text, so 1700000000 keeps its exact digits. Booleans,
        // null, arrays and objects give "".
        return item.ValueKind switch
        {
            JsonValueKind.String => item.GetString() ?? "",
            JsonValueKind.Number => item.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// Gives "—" when the time is missing or out of range. Otherwise the converted time is
    /// formatted as 24-hour HH:mm.
    /// </summary>
    public static string PlannedClock(JsonElement? plan, string key, string zone) =>
        PlannedTime(plan, key) is { } time ? DisplayTime.Convert(time, zone).ToString("HH:mm", CultureInfo.InvariantCulture) : "—";

    /// <summary>The plan's times[key] as Unix seconds, or null when it is missing or out of range.</summary>
    public static DateTimeOffset? PlannedTime(JsonElement? plan, string key)
    {
        // The upper bound 253402300799 is the last second of year 9999, the largest value
        // DateTimeOffset.FromUnixTimeSeconds accepts; anything outside 0..that gives null instead
        // of throwing.
        if (!long.TryParse(Field(plan, "times", key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix)
            || unix is < 0 or > 253402300799) return null;
        return DateTimeOffset.FromUnixTimeSeconds(unix);
    }
}

public sealed record WidgetWeather(string Airport, string Temperature, string Condition, string Wind, string Pressure, string Visibility, string Raw)
{
    public static WidgetWeather FromPlan(JsonElement? plan, string section)
    {
        var metar = Field("metar");
        var icao = Field("icao_code");
        // This captures the temperature half of the pair. For example, "M05/M10" captures "M05".
        var temp = Regex.Match(metar, @"\b(M?\d{2})/M?\d{2}\b", RegexOptions.CultureInvariant);
        // For "24015G25KT", the groups are 240, 15 and KT, and the gust part is matched but
        // dropped.
        var wind = Regex.Match(metar, @"\b(\d{3}|VRB)(\d{2,3})(?:G\d{2,3})?(KT|MPS)\b", RegexOptions.CultureInvariant);
        var qnh = Regex.Match(metar, @"\bQ(\d{4})\b", RegexOptions.CultureInvariant);
        // The first matching test wins, so "TSRA" is labelled as a thunderstorm, not rain. An
        // empty metar gets its own label, and unmatched text falls back to a generic one.
        var condition = metar.Length == 0 ? "尚无计划气象"
            : Has(@"\b[-+]?(?:VC|RE)?TS(?:RA|SN|GR|GS)?\b") ? "雷暴"
            : Has(@"\b[-+]?(?:SH|FZ)?SN\b") ? "降雪"
            : Has(@"\b[-+]?(?:SH|FZ)?(?:RA|DZ)\b") ? "降雨"
            : Has(@"\b(?:MI|BC|PR)?FG\b") ? "有雾"
            : Has(@"\bOVC\d{3}") ? "阴"
            : Has(@"\bBKN\d{3}") ? "多云"
            : Has(@"\b(?:SCT|FEW)\d{3}") ? "少云"
            : Has(@"\b(?:CAVOK|SKC|CLR)\b") ? "晴" : "计划气象";
        // "M05" becomes "−5°" with a typographic minus, and "07" becomes "7°".
        var temperature = temp.Success ? $"{(temp.Groups[1].Value.StartsWith('M') ? "−" + int.Parse(temp.Groups[1].Value[1..], CultureInfo.InvariantCulture).ToString() : int.Parse(temp.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))}°" : "—";
        // VRB replaces the bearing with a variable-wind label, and MPS is shown as m/s.
        var windText = wind.Success ? $"{(wind.Groups[1].Value == "VRB" ? "风向不定" : wind.Groups[1].Value + "°")} · {wind.Groups[2].Value}{(wind.Groups[3].Value == "KT" ? " kt" : " m/s")}" : "风况未知";
        var pressure = qnh.Success ? $"{qnh.Groups[1].Value} hPa" : "气压未知";
        var alt = Regex.Match(metar, @"\bA(\d{4})\b");
        // The altimeter group is used only without a Q group. For example, "A2992" gives 2992 /
        // 100, shown as "29.92 inHg".
        if (!qnh.Success && alt.Success) pressure = $"{(int.Parse(alt.Groups[1].Value, CultureInfo.InvariantCulture) / 100.0).ToString("F2", CultureInfo.InvariantCulture)} inHg";
        // Only CAVOK or a standalone 9999 is recognized. Any other visibility gets a prompt to
        // check the weather.
        var visibility = metar.Contains("CAVOK", StringComparison.Ordinal) || Regex.IsMatch(metar, @"\b9999\b") ? "能见度 ≥10 km" : "查看飞行天气";
        return new WidgetWeather(icao, temperature, condition, windText, pressure, visibility, metar);

        // These local functions capture plan, section and metar, so the regex tests stay short.
        string Field(string key) => WidgetContent.Field(plan, section, key);
        bool Has(string expression) => Regex.IsMatch(metar, expression, RegexOptions.CultureInvariant);
    }
}
