using System.Xml;
using System.Xml.Linq;

namespace FlightDeck;

internal sealed record WeatherCloudLayer(decimal BaseMetres, decimal TopMetres, decimal Density, decimal Scattering);
internal sealed record WeatherWindLayer(decimal AltitudeMetres, decimal DirectionDegrees, decimal SpeedKnots);

internal sealed record WeatherPreset(
    string Name,
    bool AboveMeanGroundLevel,
    decimal PressureHpa,
    decimal TemperatureCelsius,
    decimal PrecipitationRate,
    WeatherPrecipitation Precipitation,
    decimal ThunderstormIntensity,
    WeatherCloudLayer Cloud,
    WeatherWindLayer Wind)
{
    internal XDocument ToDocument()
    {
        // The name is trimmed before the length check, so surrounding spaces neither count toward
        // the 60-character limit nor get saved.
        var name = Name.Trim();
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
        {
            throw new ArgumentException("请输入 1–60 个字符的预设名称。");
        }
        // Control characters are already rejected above, and VerifyXmlChars catches other
        // characters XML cannot hold. It is rethrown as ArgumentException, so callers handle one
        // exception type.
        try { XmlConvert.VerifyXmlChars(name); }
        catch (XmlException) { throw new ArgumentException("预设名称含有 XML 无法保存的字符。"); }
        Range(PressureHpa, 500, 1300, "海平面气压"); Range(TemperatureCelsius, -100, 80, "海平面气温");
        Range(PrecipitationRate, 0, 100, "降水强度"); Range(ThunderstormIntensity, 0, 1, "雷暴强度");
        Range(Wind.AltitudeMetres, 0, 25000, "风层高度"); Range(Wind.DirectionDegrees, 0, 360, "风向"); Range(Wind.SpeedKnots, 0, 250, "风速");
        // This is checked even when PrecipitationRate is 0, although the type is written only for
        // a positive rate.
        if (!Enum.IsDefined(Precipitation)) throw new ArgumentException("请选择一种有效的降水类型。");

        // Units are converted for the file: 1013.25 hPa becomes 101325 pa, and 15 °C becomes
        // 288.15 k.
        var preset = new XElement("WeatherPreset.Preset",
            new XElement("Name", name), new XElement("IsAltitudeAMGL", AboveMeanGroundLevel ? "True" : "False"),
            Measure("MSLPressure", PressureHpa * 100, "pa"), Measure("MSLTemperature", TemperatureCelsius + 273.15m, "k"),
            Measure("Precipitations", PrecipitationRate, "mm/h"), Measure("ThunderstormIntensity", ThunderstormIntensity, "(0 - 1)"));
        if (PrecipitationRate > 0) preset.Add(new XElement("PrecipitationType", Precipitation.ToString().ToUpperInvariant()));
        // Cloud limits are checked only when a cloud layer is given. The top must be strictly
        // above the base, so a base of 1000 with a top of 1000 is rejected.
        if (Cloud is { } cloud)
        {
            Range(cloud.BaseMetres, 0, 24999, "云底高度"); Range(cloud.TopMetres, 1, 25000, "云顶高度");
            Range(cloud.Density, 0, 1, "云层密度"); Range(cloud.Scattering, 0, 1, "云层离散度");
            if (cloud.TopMetres <= cloud.BaseMetres) throw new ArgumentException("云顶高度必须高于云底。");
            preset.Add(new XElement("CloudLayer", Measure("CloudLayerDensity", cloud.Density, "(0 - 1)"),
                Measure("CloudLayerAltitudeBot", cloud.BaseMetres, "m"), Measure("CloudLayerAltitudeTop", cloud.TopMetres, "m"),
                Measure("CloudLayerScattering", cloud.Scattering, "(0 - 1)")));
        }
        // A direction of 360 is written as 0, so both ends of the accepted 0–360 range give the
        // same heading.
        preset.Add(new XElement("WindLayer", Measure("WindLayerAltitude", Wind.AltitudeMetres, "m"),
            Measure("WindLayerAngle", Wind.DirectionDegrees is 360 ? 0m : Wind.DirectionDegrees, "degrees"), Measure("WindLayerSpeed", Wind.SpeedKnots, "knts")));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("SimBase.Document",
            new XAttribute("Type", "WeatherPreset"), new XAttribute("version", "1,3"), new XElement("Descr", "AceXML Document"), preset));
    }

    internal static void Save(XDocument document, string filename)
    {
        var target = Path.GetFullPath(filename);
        // The temporary file sits in the target's directory, so the final move stays on the same
        // volume. The GUID name with CreateNew never reuses an existing file.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, $".quavano-weather-{Guid.NewGuid():N}.tmp");
        bool tempCreated = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // This is set only once the file exists, so the finally block never deletes a file
                // this call did not create.
                tempCreated = true;
                var settings = new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false), Indent = true };
                // The writer is disposed before the stream, which flushes all the XML into the
                // temp file before it is moved.
                using var writer = XmlWriter.Create(stream, settings);
                document.Save(writer);
            }
            // After a successful move the temp path is gone and the Delete in finally has nothing
            // to remove. If writing fails, the partial file is deleted and the target is left
            // untouched.
            File.Move(temp, target, overwrite: true);
        }
        finally { if (tempCreated) File.Delete(temp); }
    }

    /// <summary>
    /// XmlConvert.ToString formats the decimal without regard to the current culture, so 0.5 is
    /// always written with a dot.
    /// </summary>
    private static XElement Measure(string element, decimal value, string unit) => new(element,
        new XAttribute("Value", XmlConvert.ToString(value)), new XAttribute("Unit", unit));

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1 both pass for a 0–1 intensity.
    /// </summary>
    private static void Range(decimal value, decimal min, decimal max, string field)
    {
        if (value < min || value > max) throw new ArgumentException($"{field}须在 {min}–{max} 之间。");
    }
}

public sealed record DesktopWidgetPackage(string Id, string Name, string Description, string Source, int[] Sizes);

public static class WidgetCatalog
{
    public static readonly DesktopWidgetPackage[] Packages =
    [
        new("clock", "时间", "本地时钟、日期，以及 UTC 与北京时间对照。", "云航内置", [2, 4]),
        new("weather", "机场天气", "当前飞行计划的机场气象快照，显示温度、风与气压。", "云航内置", [2, 4]),
        new("route", "飞行航线", "出发与到达机场、计划时刻及当前飞行时长。", "云航内置", [2, 4])
    ];
}
