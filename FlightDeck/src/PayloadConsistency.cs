/*
 * Checks that a flight plan's JSON and XML forms describe the same flight, and rewrites plans that
 * carry the local marker or an airframe variant into one mass, fuel and time model built from a
 * resolved aircraft profile. Normalize first runs ValidateCore, which calls FreightKg and the
 * waypoint checks. It then rebuilds whole sections on a mutable copy, records every changed field
 * path and renders an HTML document from the result. XmlForRelay keeps a caller's XML only when
 * AssertSamePlan finds that it matches, and otherwise regenerates the XML from the JSON.
 * MigratePublished applies Normalize to the files in the relay folder, backing them up first and
 * replacing each one through a temporary file; the flightdeck_payload_version property inside a
 * plan marks plans already rewritten under Version.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FlightDeck;

public static class PayloadConsistency
{
    /// <summary>
    /// Written into flightdeck_payload_version and into the migration manifest. A plan that lacks
    /// that property is treated as not yet migrated, which changes how FreightKg reads cargo and
    /// lets Normalize fold excess reserve fuel instead of failing.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Managed plans always get XML regenerated from the JSON. For other plans the supplied XML
    /// survives only if it passes AssertSamePlan, and a blank or whitespace-only string counts as
    /// absent.
    /// </summary>
    public static string XmlForRelay(JsonElement plan, string? externalXml = null) =>
        Managed(plan) || string.IsNullOrWhiteSpace(externalXml)
            ? FlightPlanning.SimBriefXml(plan)
            : TryAssert(plan, externalXml);

    /// <summary>
    /// Only mismatch errors and malformed-XML errors fall back to regenerated XML; any other
    /// exception type from the comparison propagates to the caller.
    /// </summary>
    private static string TryAssert(JsonElement plan, string xml)
    {
        try { AssertSamePlan(plan, xml); return xml; }
        catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException) { return FlightPlanning.SimBriefXml(plan); }
    }
    private static string AircraftType(JsonElement plan)
    {
        // The underscore spelling wins when it is non-empty. The result is upper-cased so that
        // "a320" and "A320" compare equal.
        var text = Read(plan, "aircraft", "icao_code");
        return (text.Length > 0 ? text : Read(plan, "aircraft", "icaocode")).ToUpperInvariant();
    }
    /// <summary>
    /// Every field is compared as an exact string, so "1700000000" and an equivalent ISO time in
    /// est_out count as different flights. AssertSamePlan, by contrast, compares times as instants.
    /// </summary>
    public static bool SameIdentity(JsonElement a, JsonElement b) =>
        AircraftType(a) == AircraftType(b) &&
        new[] { ("origin", "icao_code"), ("destination", "icao_code"), ("general", "icao_airline"), ("general", "flight_number"), ("general", "route"), ("times", "est_out") }
            .All(k => Read(a, k.Item1, k.Item2) == Read(b, k.Item1, k.Item2));

    public static void AssertSamePlan(JsonElement plan, string xml)
    {
        // Accepts either a Unix-seconds integer or a date string, which is read as UTC when it has
        // no offset, so both encodings of one instant yield the same number.
        static long Stamp(string value)
        {
            if (long.TryParse(value, out var epoch)) return epoch;
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant))
                return instant.ToUnixTimeSeconds();
            throw new InvalidOperationException("执飞 JSON/XML 时间格式无效。");
        }
        // Prohibiting DTDs and clearing the resolver stops the parser from expanding entities or
        // fetching external resources. The 8 MiB character cap makes oversized input fail as an
        // XmlException, which TryAssert turns into regenerated XML.
        var settings = new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 8L * 1024 * 1024
        };
        using var reader = System.Xml.XmlReader.Create(new StringReader(xml), settings);
        var document = System.Xml.Linq.XDocument.Load(reader);
        if (document.Root?.Name.LocalName != "OFP") throw new InvalidOperationException("执飞 XML 不是完整 OFP。");
        // A missing section or key reads as an empty string, like an absent JSON field does
        // through Read, so a key that is absent on both sides compares equal.
        string X(string section, string key) => document.Root.Element(section)?.Element(key)?.Value ?? "";
        var type = X("aircraft", "icao_code");
        if (type.Length == 0) type = X("aircraft", "icaocode");
        // Units are compared verbatim, so "kgs" in one form and "kg" in the other is a mismatch
        // even though ValidateCore accepts both.
        if (AircraftType(plan) != type.ToUpperInvariant() || Read(plan, "params", "units") != X("params", "units"))
            throw new InvalidOperationException("执飞 JSON/XML 机型或单位版本不一致。");
        foreach (var key in new[] { ("origin", "icao_code"), ("destination", "icao_code"), ("general", "route"), ("general", "icao_airline"), ("general", "flight_number") })
            if (Read(plan, key.Item1, key.Item2) != X(key.Item1, key.Item2))
                throw new InvalidOperationException("执飞 JSON/XML 版本不一致：" + key.Item1 + "." + key.Item2);
        // A key that is blank on both sides is skipped. Otherwise both values must parse as finite
        // numbers within max(1e-6, 1e-10 × the larger magnitude). For 70000 and 70000.000005 the
        // tolerance is 7e-6, so the pair passes, while 1 and 1.00001 fail.
        void Numeric(string section, IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                var a = Read(plan, section, key); var b = X(section, key);
                if (a.Length == 0 && b.Length == 0) continue;
                if (!TryNumber(a, out var x) || !TryNumber(b, out var y) || Math.Abs(x - y) > Math.Max(1e-6, Math.Max(Math.Abs(x), Math.Abs(y)) * 1e-10))
                    throw new InvalidOperationException("执飞 JSON/XML 数值版本不一致：" + section + "." + key);
            }
        }
        Numeric("weights", ["oew", "pax_count", "pax_count_actual", "bag_count", "bag_count_actual", "pax_weight", "bag_weight", "freight_added", "cargo", "payload", "est_zfw", "max_zfw", "est_tow", "max_tow", "max_tow_struct", "est_ldw", "max_ldw", "est_ramp"]);
        Numeric("fuel", ["taxi", "enroute_burn", "contingency", "alternate_burn", "reserve", "etops", "extra", "extra_required", "extra_optional", "min_takeoff", "plan_takeoff", "plan_ramp", "plan_landing", "avg_fuel_flow", "max_tanks"]);
        // A time present on only one side is a mismatch. When both are present, they are converted
        // by Stamp and compared as instants.
        foreach (var key in new[] { "est_out", "est_off", "est_on", "est_in", "sched_out", "sched_off", "sched_on", "sched_in" })
        {
            var a = Read(plan, "times", key); var b = X("times", key);
            if (a.Length != 0 || b.Length != 0)
            {
                if (a.Length == 0 || b.Length == 0 || Stamp(a) != Stamp(b))
                    throw new InvalidOperationException("执飞 JSON/XML 时间版本不一致：times." + key);
            }
        }
        // Waypoints are compared by position, so the same points in a different order fail. The
        // JSON side uses the element's raw text, so 45.10 in JSON does not match 45.1 in XML.
        var jsonFixes = ReadFixes(plan);
        var xmlFixes = document.Root.Element("navlog")?.Elements("fix").ToArray() ?? Array.Empty<System.Xml.Linq.XElement>();
        if (jsonFixes.Length != xmlFixes.Length) throw new InvalidOperationException("执飞 JSON/XML 航点数量不一致。");
        for (var i = 0; i < jsonFixes.Length; i++)
            foreach (var key in new[] { "ident", "pos_lat", "pos_long", "via_airway" })
                if ((jsonFixes[i].TryGetProperty(key, out var value) ? value.ToString() : "") != (xmlFixes[i].Element(key)?.Value ?? ""))
                    throw new InvalidOperationException("执飞 JSON/XML 航点版本不一致：" + i + "/" + key);
    }

    /// <summary>
    /// Any inconsistency between the existing JSON and XML throws before a single file is touched.
    /// An unmanaged plan returns without writing anything.
    /// </summary>
    public static PublishedPayloadMigration MigratePublished(string dataRoot, string backupRoot)
    {
        var relay = Path.Combine(dataRoot, "Relay");
        var jsonPath = Path.Combine(relay, "active-plan.json");
        var xmlPath = Path.Combine(relay, "active-plan.xml");
        using var source = JsonDocument.Parse(File.ReadAllText(jsonPath));
        var existingXml = File.Exists(xmlPath) ? File.ReadAllText(xmlPath) : null;
        if (existingXml is not null) AssertSamePlan(source.RootElement, existingXml);
        var normalized = Normalize(source.RootElement);
        if (!normalized.Managed) return new PublishedPayloadMigration(normalized.Plan, [], false, null);
        // The normalized plan always carries the local marker, so this call regenerates the XML
        // from it rather than keeping the old file.
        var newXml = XmlForRelay(normalized.Plan);
        var changed = normalized.Plan.GetRawText();
        var lastPath = Path.Combine(dataRoot, "last-ofp.json");
        var updateLast = false;
        // last-ofp.json is rewritten too, but only when it is itself managed and matches the plan
        // by SameIdentity. The comparison uses the source plan, whose est_out text is still in its
        // original form.
        if (File.Exists(lastPath))
        {
            using var last = JsonDocument.Parse(File.ReadAllText(lastPath));
            updateLast = Managed(last.RootElement) && SameIdentity(source.RootElement, last.RootElement);
        }
        // Nothing is written when no field changed and the XML on disk is exactly the text that
        // would be produced.
        if (normalized.ChangedFields.Count == 0 && existingXml == newXml)
            return new PublishedPayloadMigration(normalized.Plan, normalized.ChangedFields, false, null);
        // The two-argument File.Copy does not overwrite, so a backup folder that already holds
        // these files makes the call throw before any live file is replaced.
        Directory.CreateDirectory(backupRoot);
        File.Copy(jsonPath, Path.Combine(backupRoot, "active-plan.json"));
        if (File.Exists(xmlPath)) File.Copy(xmlPath, Path.Combine(backupRoot, "active-plan.xml"));
        if (updateLast) File.Copy(lastPath, Path.Combine(backupRoot, "last-ofp.json"));
        // Each file is written to a .tmp sibling and then moved over its target, so a reader of a
        // given file sees either its old or its new content, never a partial write.
        File.WriteAllText(jsonPath + ".tmp", changed);
        File.WriteAllText(xmlPath + ".tmp", newXml);
        File.Move(jsonPath + ".tmp", jsonPath, true);
        File.Move(xmlPath + ".tmp", xmlPath, true);
        if (updateLast) { File.WriteAllText(lastPath + ".tmp", changed); File.Move(lastPath + ".tmp", lastPath, true); }
        // The manifest records the payload version, the UTC time, the changed field paths and
        // whether last-ofp.json was rewritten, next to the backups it describes.
        File.WriteAllText(Path.Combine(backupRoot, "migration.json"), JsonSerializer.Serialize(new { version = Version, updatedAt = DateTimeOffset.UtcNow, normalized.ChangedFields, lastOfpUpdated = updateLast }, new JsonSerializerOptions { WriteIndented = true }));
        return new PublishedPayloadMigration(normalized.Plan, normalized.ChangedFields, updateLast, backupRoot);
    }


    private static string Read(JsonElement plan, string section, string key) => FlightPlanning.OfpField(plan, section, key);
    /// <summary>
    /// Parsing is culture-invariant. NumberStyles.Float allows a sign, a decimal point and an
    /// exponent but no thousands separators, so "1,200" fails; NaN and infinities are rejected too.
    /// </summary>
    private static bool TryNumber(string value, out double number) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    // Mach is derived from the ICAO standard atmosphere for the planned speed and altitude.
    public static double IsaCruiseMach(double trueAirspeedKts, double altitudeFeet)
    {
        // Temperature falls 6.5 K per km up to 11 km and stays at 216.65 K above that; the speed
        // of sound is sqrt(1.4 × 287.05287 × T). For 450 kt at 35000 ft, 10668 m gives 218.81 K
        // and about 296.5 m/s, so 231.5 m/s true airspeed is Mach 0.78.
        if (!double.IsFinite(trueAirspeedKts) || trueAirspeedKts < 100 || trueAirspeedKts > 600)
            throw new InvalidOperationException("计划真空速必须为有限的 100–600 kt 数值。");
        if (!double.IsFinite(altitudeFeet) || altitudeFeet < 1_000 || altitudeFeet > 60_000)
            throw new InvalidOperationException("计划巡航高度必须为有限的 1000–60000 ft 数值。");
        var meters = altitudeFeet * 0.3048;
        var temperature = 288.15 - 0.0065 * Math.Min(meters, 11_000);
        var speedSound = Math.Sqrt(1.4 * 287.05287 * temperature);
        var mach = trueAirspeedKts * 0.514444444444444444 / speedSound;
        // Inputs inside the accepted ranges can still give Mach 1 or more. For example, 600 kt at
        // 60000 ft gives about 1.05, which is rejected here.
        if (!double.IsFinite(mach) || mach <= 0 || mach >= 1)
            throw new InvalidOperationException("计划空速和高度推算出的 ISA 马赫数不适用于当前亚音速机型目录。");
        return mach;
    }

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 does not mark the plan as local.
    /// </summary>
    private static bool LocalFlag(JsonElement p) => p.TryGetProperty("flightdeck_local", out var f) && f.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Normalize, XmlForRelay, MigratePublished and FreightKg all branch on this test of the local
    /// flag or a non-blank variant.
    /// </summary>
    public static bool Managed(JsonElement plan) => plan.ValueKind == JsonValueKind.Object && (LocalFlag(plan) ||
        (plan.TryGetProperty("flightdeck_airframe_variant", out var v) && !string.IsNullOrWhiteSpace(v.ToString())));
    public static double FreightKg(JsonElement plan)
    {
        double N(string key) => TryNumber(Read(plan, "weights", key), out var v) ? v : 0;
        // Present values must be finite and non-negative. An empty field is allowed here and later
        // counts as 0 through N.
        foreach (var field in new[] { "cargo", "freight_added", "bag_count", "bag_weight" })
        {
            var raw = Read(plan, "weights", field);
            if (raw.Length > 0 && (!TryNumber(raw, out var n) || n < 0))
                throw new InvalidOperationException("计划货物/行李数值无效：" + field);
        }
        var cargo = N("cargo"); var bags = N("bag_count") * N("bag_weight"); var added = N("freight_added");
        var payload = N("payload"); var paxCount = N("pax_count");
        // True only for managed plans that lack flightdeck_payload_version, which Normalize always
        // writes.
        var payloadVersion = Managed(plan) && !plan.TryGetProperty("flightdeck_payload_version", out _);
        var hasCargo = TryNumber(Read(plan, "weights", "cargo"), out _);
        var hasFreight = TryNumber(Read(plan, "weights", "freight_added"), out _);
        var hasBags = TryNumber(Read(plan, "weights", "bag_count"), out _) && TryNumber(Read(plan, "weights", "bag_weight"), out _);
        // Freight needs either freight_added or both cargo and the two bag fields; with none of
        // these the extra cargo cannot be worked out.
        if (!hasFreight && (!hasCargo || !hasBags)) throw new InvalidOperationException("计划缺少可确定的额外货物/托运行李数值。");
        // When payload equals pax_count × 95 plus cargo to within 0.1, cargo is taken as the
        // freight itself. Otherwise freight_added wins, and cargo minus bag_count × bag_weight is
        // the last resort: cargo 2000 with 100 bags of 15 gives 500.
        var managedPaxZero = payloadVersion && hasCargo && Math.Abs(payload - (paxCount * 95 + cargo)) < .1;
        var freightKg = managedPaxZero ? cargo : hasFreight ? added : cargo - bags;
        if (freightKg < 0) throw new InvalidOperationException("计划行李与货物重量不一致。");
        var units = Read(plan, "params", "units");
        // Any units string starting with "lb", in any case, counts as pounds, so 1102.31 becomes
        // 500 kg.
        return units.StartsWith("lb", StringComparison.OrdinalIgnoreCase) ? freightKg / 2.20462262185 : freightKg;
    }
    public static PayloadNormalization Normalize(JsonElement plan)
    {
        // Formats with up to three decimals, trailing zeros dropped and invariant culture, so
        // 1500.0 becomes "1500" and 0.4536 becomes "0.454".
        string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        if (plan.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("执飞计划必须是完整的 OFP 对象。");
        ValidateCore(plan);
        // Unmanaged plans are validated but returned as an unchanged clone, with no changed fields
        // and a false flag.
        if (!Managed(plan)) return new(plan.Clone(), [], false);

        var variant = plan.TryGetProperty("flightdeck_airframe_variant", out var variantElement) ? variantElement.ToString() : "";
        var type = Read(plan, "aircraft", "icao_code");
        if (type.Length == 0) type = Read(plan, "aircraft", "icaocode");
        type = type.ToUpperInvariant();
        var profile = AircraftProfiles.Resolve(type, variant);

        // All edits go to this mutable copy, while original values keep being read from the input
        // element, so earlier rewrites never affect later reads.
        var result = JsonNode.Parse(plan.GetRawText())!.AsObject();
        var changed = new List<string>();
        // Pound inputs are converted at 0.45359237 kg per lb as they are read; the rewritten plan
        // is then marked as "kgs".
        var factor = Read(plan, "params", "units").StartsWith("lb", StringComparison.OrdinalIgnoreCase) ? 0.45359236999974810 : 1;
        // A missing section, or one that is not an object, is replaced by a new empty object so
        // every write has a target.
        JsonObject Section(string key)
        {
            if (result[key] is not JsonObject section) { section = new JsonObject(); result[key] = section; }
            return section;
        }
        // A value is written, and its path recorded, only when its serialized JSON differs, so
        // writing a value the section already holds records nothing.
        void Set(string section, string key, object value)
        {
            var replacement = JsonSerializer.SerializeToNode(value);
            if (Section(section)[key]?.ToJsonString() != replacement?.ToJsonString())
            {
                Section(section)[key] = replacement;
                changed.Add(section + "." + key);
            }
        }
        // For an array section, each object element is cleaned and its recorded path includes the
        // index, such as alternate[0].tas.
        void RemoveKeys(string section, string[] keys)
        {
            if (result[section] is JsonObject value) RemoveValue(section, value, keys);
            else if (result[section] is JsonArray values)
                for (var i = 0; i < values.Count; i++)
                    if (values[i] is JsonObject item) RemoveValue(section + "[" + i + "]", item, keys);
        }
        void RemoveValue(string path, JsonObject value, string[] keys)
        {
            foreach (var key in keys) if (value.Remove(key)) changed.Add(path + "." + key);
        }
        // The whole section is swapped for the new object. Every key whose JSON text differs is
        // listed as changed, including keys found only in the old section, which are dropped.
        void ReplaceObject(string section, JsonObject value)
        {
            var existing = result[section] as JsonObject;
            var existingKeys = existing?.Select(x => x.Key) ?? Array.Empty<string>();
            foreach (var key in existingKeys.Concat(value.Select(x => x.Key)).Distinct())
                if (existing?[key]?.ToJsonString() != value[key]?.ToJsonString()) changed.Add(section + "." + key);
            result[section] = value;
        }
        // Required values must be present, finite and non-negative. The result stays in plan
        // units, so callers apply factor themselves.
        double Value(string section, string key)
        {
            if (!TryNumber(Read(plan, section, key), out var value) || value < 0)
                throw new InvalidOperationException("执飞计划数值缺失或无效：" + section + "." + key);
            return value;
        }
        // A missing or non-numeric budget counts as 0, but a negative number fails. The value is
        // returned already converted to kilograms.
        double FuelBudget(string key)
        {
            if (!TryNumber(Read(plan, "fuel", key), out var value)) return 0;
            if (value < 0) throw new InvalidOperationException("燃油预算不能为负：" + key);
            return value * factor;
        }
        // A blank value means the parameter is not given and yields null; a value outside the
        // range fails instead of being clamped.
        double? OptionalCruiseNumber(string key, double minimum, double maximum)
        {
            var raw = Read(plan, "general", key).Trim();
            if (raw.Length == 0) return null;
            if (!TryNumber(raw, out var value) || value < minimum || value > maximum)
                throw new InvalidOperationException("计划巡航参数无效：general." + key);
            return value;
        }
        // A positive integer within DateTimeOffset's range is taken as Unix seconds. Anything
        // else, including 0, negatives and out-of-range integers, is tried as a date string read
        // as UTC.
        long Epoch(string key)
        {
            var raw = Read(plan, "times", key);
            if (long.TryParse(raw, out var epoch) && epoch > 0)
                try { DateTimeOffset.FromUnixTimeSeconds(epoch); return epoch; } catch (ArgumentOutOfRangeException) { }
            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
                return time.ToUnixTimeSeconds();
            throw new InvalidOperationException("执飞计划时间无效：" + key);
        }
        var paxCount = Value("weights", "pax_count");
        var freight = FreightKg(plan);
        var ramp = Value("fuel", "plan_ramp") * factor;
        var taxi = Value("fuel", "taxi") * factor;
        var burn = Value("fuel", "enroute_burn") * factor;
        if (paxCount != Math.Floor(paxCount) || paxCount > profile.Seats)
            throw new InvalidOperationException(profile.Name + "：旅客人数超过座位规划上限或不是整数。");
        if (freight < 0 || freight > profile.MaxCargoKg)
            throw new InvalidOperationException(profile.Name + "：额外货物超过规划上限。");
        // Taxi fuel cannot exceed ramp fuel, and burn must be positive and fit into what remains
        // after taxi. Positive burn is also what keeps the endurance and reserve-time divisions
        // below defined.
        if (ramp > profile.FuelCapacityKg || taxi > ramp || burn <= 0 || burn > ramp - taxi)
            throw new InvalidOperationException(profile.Name + "：油箱容量或滑行、航程耗油不一致。");
        // Each passenger counts 80 kg plus a 15 kg bag. Example: 150 passengers, 1000 kg freight,
        // 42000 kg empty, ramp 12000, taxi 200, burn 9000. That gives baggage 3250, payload 15250,
        // ZFW 57250, TOW 69050, landing fuel 2800 and landing weight 60050.
        var baggage = paxCount * 15 + freight;
        var payload = paxCount * 80 + baggage;
        var zfw = profile.EmptyKg + payload;
        var tow = zfw + ramp - taxi;
        var landing = ramp - taxi - burn;
        var ldw = zfw + landing;
        // The 0.01 kg slack absorbs floating-point error for values that sit exactly at a limit.
        if (baggage > profile.MaxCargoKg + .01) throw new InvalidOperationException(profile.Name + "：行李与额外货物合计超过货舱规划预算。");
        if (zfw > profile.MaxZfwKg + .01 || tow > profile.MaxTowKg + .01 || ldw > profile.MaxLdwKg + .01)
            throw new InvalidOperationException(profile.Name + "：执飞计划超过零燃油、起飞或着陆重量上限。");
        var depart = Epoch("est_out"); var off = Epoch("est_off"); var on = Epoch("est_on"); var arrive = Epoch("est_in");
        // Off-block may equal out, and in may equal on, but airborne time must be positive and the
        // whole block at most 172800 s (48 hours). Positive airborne time keeps the fuel-flow
        // division below defined.
        if (off < depart || on <= off || arrive < on || arrive - depart > 172800) throw new InvalidOperationException("执飞计划起降时间顺序或飞行时长无效。");
        var enrouteSeconds = on - off;
        var payloadMigration = !plan.TryGetProperty("flightdeck_payload_version", out _);
        var reserve = FuelBudget("reserve");
        var alternate = FuelBudget("alternate_burn");
        var contingency = FuelBudget("contingency");
        var extra = FuelBudget("extra");
        var outflow = reserve + alternate + contingency + extra;
        // If the four budgets exceed landing fuel, a versioned plan fails. An unversioned plan
        // instead has all landing fuel moved into reserve and the other three budgets zeroed.
        // Otherwise the surplus joins extra: landing 2800 with reserve 1500, alternate 800 and
        // contingency 300 gives extra 200.
        if (outflow > landing + .01)
        {
            if (!payloadMigration) throw new InvalidOperationException("燃油储备分量超过预计落地油量。");
            reserve = landing; extra = contingency = alternate = 0;
        }
        else extra += Math.Max(0, landing - outflow);
        var fixes = ReadFixes(plan);
        ValidateFixes(fixes);
        var rawType = Read(plan, "aircraft", "list_type");
        // When list_type is given and differs from the resolved type, the fields below are
        // cleared: registration, fin and equipment here, and the ATC registration and equipment
        // keys further down.
        var compatible = rawType.Length > 0 && !rawType.Equals(type, StringComparison.OrdinalIgnoreCase);
        var registration = compatible ? "" : Read(plan, "aircraft", "reg");
        var wake = profile.WakeCategory;
        var iata = profile.IataCode;

        // Aircraft, weights and fuel are rebuilt whole from the profile and computed values, so
        // any key not listed is dropped and logged as changed.
        ReplaceObject("aircraft", new JsonObject
        {
            ["icaocode"] = type, ["icao_code"] = type, ["base_type"] = type, ["list_type"] = type,
            ["iatacode"] = iata, ["iata_code"] = iata, ["name"] = profile.Name, ["engines"] = profile.Engine,
            ["reg"] = registration, ["fin"] = compatible ? "" : Read(plan, "aircraft", "fin"),
            ["selcal"] = Read(plan, "aircraft", "selcal"),
            ["equip"] = compatible ? "" : Read(plan, "aircraft", "equip"),
            ["equip_category"] = wake,
            ["equip_navigation"] = compatible ? "" : Read(plan, "aircraft", "equip_navigation"),
            ["equip_transponder"] = compatible ? "" : Read(plan, "aircraft", "equip_transponder"),
            ["fuelfact"] = "1", ["fuelfactor"] = "1", ["max_passengers"] = F(profile.Seats),
            ["max_fuel"] = F(profile.FuelCapacityKg), ["supports_tlr"] = "0", ["internal_id"] = "", ["is_custom"] = "1"
        });
        // bag_count is set to the passenger count at 15 kg each, and cargo holds baggage plus
        // freight, matching the mass model above rather than the plan's original bag data.
        ReplaceObject("weights", new JsonObject
        {
            ["oew"] = F(profile.EmptyKg), ["pax_count"] = F(paxCount), ["pax_count_actual"] = F(paxCount),
            ["bag_count"] = F(paxCount), ["bag_count_actual"] = F(paxCount), ["pax_weight"] = "80", ["bag_weight"] = "15",
            ["freight_added"] = F(freight), ["cargo"] = F(baggage), ["payload"] = F(payload),
            ["est_zfw"] = F(zfw), ["max_zfw"] = F(profile.MaxZfwKg), ["est_tow"] = F(tow), ["max_tow"] = F(profile.MaxTowKg), ["max_tow_struct"] = F(profile.MaxTowKg),
            ["est_ldw"] = F(ldw), ["max_ldw"] = F(profile.MaxLdwKg), ["est_ramp"] = F(zfw + ramp)
        });
        // ETOPS is capped at landing fuel, and the two extra splits are capped at extra. Average
        // flow is per hour: 9000 kg over 18000 s airborne gives 1800.
        ReplaceObject("fuel", new JsonObject
        {
            ["taxi"] = F(taxi), ["enroute_burn"] = F(burn), ["contingency"] = F(contingency),
            ["alternate_burn"] = F(alternate), ["reserve"] = F(reserve), ["etops"] = F(Math.Min(landing, FuelBudget("etops"))),
            ["extra"] = F(extra),
            ["extra_required"] = F(Math.Min(extra, FuelBudget("extra_required"))),
            ["extra_optional"] = F(Math.Min(extra, FuelBudget("extra_optional"))),
            ["min_takeoff"] = F(burn + reserve + alternate + contingency),
            ["plan_takeoff"] = F(ramp - taxi), ["plan_ramp"] = F(ramp), ["plan_landing"] = F(landing),
            ["avg_fuel_flow"] = F(burn * 3600 / enrouteSeconds), ["max_tanks"] = F(profile.FuelCapacityKg)
        });
        // Units become "kgs" because every mass written above has already been converted to
        // kilograms.
        Set("params", "units", "kgs"); Set("params", "xml_file", "https://www.simbrief.com/api/xml.fetcher.php?client=FlightDeck-xml");
        Set("general", "passengers", F(paxCount)); Set("general", "total_burn", F(burn)); Set("general", "total_taxi_fuel", F(taxi));
        // Cost index and the profile strings are removed, and a zero cost index is set in their
        // place.
        Set("general", "stepclimb_string", ""); RemoveKeys("general", ["cruise_profile", "climb_profile", "descent_profile", "cost_index"]);
        Set("general", "costindex", "0");
        var cruiseSpeed = OptionalCruiseNumber("cruise_tas", 100, 600);
        var cruiseAltitude = OptionalCruiseNumber("initial_altitude", 1_000, 60_000);
        // Cruise Mach is computed only when both speed and altitude are given; otherwise any
        // existing value is removed rather than left behind.
        if (cruiseSpeed is { } speed && cruiseAltitude is { } altitude)
            Set("general", "cruise_mach", F(IsaCruiseMach(speed, altitude)));
        else RemoveKeys("general", ["cruise_mach"]);
        // Scheduled times are set equal to the estimates, and durations are derived from them. Out
        // 1000, off 1900, on 19900 and in 20500 give taxi_out 900, enroute 18000, taxi_in 600 and
        // block 19500 seconds.
        foreach (var (key, value) in new[] { ("est_out", depart), ("est_off", off), ("est_on", on), ("est_in", arrive), ("sched_out", depart), ("sched_off", off), ("sched_on", on), ("sched_in", arrive), ("est_time_enroute", enrouteSeconds), ("sched_time_enroute", enrouteSeconds), ("est_block", arrive - depart), ("sched_block", arrive - depart), ("taxi_out", off - depart), ("taxi_in", arrive - on) })
            Set("times", key, value.ToString(CultureInfo.InvariantCulture));
        // Endurance is ramp fuel divided by the average burn rate. At 9000 kg per 18000 s, or 0.5
        // kg/s, a 12000 kg ramp gives 24000 s. Reserve time uses landing fuel the same way, so
        // 2800 kg gives 5600 s.
        Set("times", "endurance", F(burn > 0 ? ramp / (burn / enrouteSeconds) : enrouteSeconds));
        Set("times", "reserve_time", F(burn > 0 ? landing / (burn / enrouteSeconds) : 0));
        Set("atc", "aircraft", type); Set("atc", "wake_category", wake); Set("atc", "flightplan_text", ""); Set("atc", "section18", "");
        RemoveKeys("alternate", ["cruise_altitude", "distance", "tas", "gs", "ete", "burn", "route_distance"]);
        if (compatible) RemoveKeys("atc", ["registration", "equip", "equipment", "pbn"]);
        // These top-level sections are deleted outright, and each one that was present is recorded
        // by its bare key.
        foreach (var key in new[] { "tlr", "etops", "alternate_navlog", "takeoff_altn", "enroute_altn", "enroute_station", "fuel_extra", "impacts", "fms_downloads", "images", "links", "map_data", "prefile", "vatsim_prefile", "ivao_prefile", "pilotedge_prefile", "poscon_prefile", "apoc_prefile", "isfp_prefile", "skylite_prefile", "offset_data", "offset_length" })
            if (result.Remove(key)) changed.Add(key);
        ReplaceObject("api_params", new JsonObject
        {
            ["airline"] = Read(plan, "general", "icao_airline"), ["fltnum"] = Read(plan, "general", "flight_number"),
            ["orig"] = Read(plan, "origin", "icao_code"), ["dest"] = Read(plan, "destination", "icao_code"),
            ["type"] = type, ["pax"] = F(paxCount), ["cargo"] = F(freight), ["fuel"] = F(ramp)
        });
        // Unlike the local flag and the version, the variant below is overwritten with the
        // resolved profile id without being added to the changed list.
        if (result["flightdeck_local"]?.ToString() != "true") { result["flightdeck_local"] = true; changed.Add("flightdeck_local"); }
        if (result["flightdeck_payload_version"]?.ToString() != Version.ToString(CultureInfo.InvariantCulture))
        { result["flightdeck_payload_version"] = Version; changed.Add("flightdeck_payload_version"); }
        result["flightdeck_airframe_variant"] = profile.Id;

        // The plan is serialized here so the HTML document is rendered from the normalized fields.
        // It is serialized again after plan_html and files change, so the returned element
        // includes them.
        var changedPlan = JsonSerializer.SerializeToElement(result);
        var context = ImportedFlightPlan.Draft(changedPlan);
        context["planningNote"] = "受管计划字段已统一为所选机型的规划配置，重量和燃油为模拟规划估算。成本指数 CI 0 是软件明确规划默认值；巡航马赫数在计划空速和高度齐全时按 ISA 标准大气估算，非当前气象实测或厂家性能值。";
        // Legs come from the fixes read from the input navlog, with the origin airport placed
        // first.
        var legs = DocumentLegs(changedPlan, fixes);
        var document = new CheckedPlan(true, Read(changedPlan, "params", "airac"), "QUAVANO EFB", [], [], legs,
            ReadDistance(changedPlan), (int)Math.Ceiling(enrouteSeconds / 60.0), "", "", "");
        var text = FlightPlanning.LocalOfpDocument(changedPlan, document, context);
        if (Section("text")["plan_html"]?.ToString() != text) { Section("text")["plan_html"] = text; changed.Add("text.plan_html"); }
        if (result.Remove("files")) changed.Add("files");
        changedPlan = JsonSerializer.SerializeToElement(result);
        // Changed paths are de-duplicated and sorted ordinally, so the same edits always produce
        // the same list.
        return new(changedPlan, changed.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(), true);
    }

    /// <summary>
    /// navlog may be an array of waypoints or an object whose fix property holds that array;
    /// anything else, or no navlog at all, fails.
    /// </summary>
    private static JsonElement[] ReadFixes(JsonElement plan)
    {
        if (!plan.TryGetProperty("navlog", out var navlog))
            throw new InvalidOperationException("受管计划缺少完整航点序列。");
        if (navlog.ValueKind == JsonValueKind.Object && navlog.TryGetProperty("fix", out var nested))
            navlog = nested;
        if (navlog.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("受管计划航点格式无效。");
        return [.. navlog.EnumerateArray()];
    }
    public static void ValidateCore(JsonElement plan)
    {
        // Units are matched case-insensitively against kg, kgs, lb and lbs, while later
        // conversions only test for an "lb" prefix.
        var units = Read(plan, "params", "units").ToLowerInvariant();
        if (units is not ("kg" or "kgs" or "lb" or "lbs")) throw new InvalidOperationException("执飞计划质量单位缺失或未知。");
        foreach (var section in new[] { "origin", "destination" })
        {
            // Airport codes must be exactly four upper-case letters or digits, so lower-case codes
            // fail, and the coordinates must pass MapPosition.Valid.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Read(plan, section, "icao_code"), "^[A-Z0-9]{4}$") ||
                !TryNumber(Read(plan, section, "pos_lat"), out var lat) ||
                !TryNumber(Read(plan, section, "pos_long"), out var lon) || !MapPosition.Valid(lat, lon))
                throw new InvalidOperationException("执飞计划机场代码或坐标无效：" + section);
        }
        if (AircraftType(plan).Length < 3 || Read(plan, "general", "route").Length == 0)
            throw new InvalidOperationException("执飞计划机型或航路缺失。");
        foreach (var pair in new[] { ("weights", "pax_count"), ("weights", "est_zfw"), ("fuel", "plan_ramp") })
            if (!TryNumber(Read(plan, pair.Item1, pair.Item2), out var n) || n < 0) throw new InvalidOperationException("执飞计划关键数值缺失或无效：" + pair.Item1 + "." + pair.Item2);
        // Called only for its checks. It throws when the cargo and baggage fields are invalid or
        // inconsistent, and its result is discarded.
        FreightKg(plan);
        ValidateFixes(ReadFixes(plan));
        // Uses the same time rules as Epoch in Normalize, but only the four estimated times are
        // required here.
        foreach (var key in new[] { "est_out", "est_off", "est_on", "est_in" })
        {
            var value = Read(plan, "times", key);
            if (long.TryParse(value, out var epoch) && epoch > 0)
                try { DateTimeOffset.FromUnixTimeSeconds(epoch); continue; }
                catch (ArgumentOutOfRangeException) { }
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
                throw new InvalidOperationException("执飞计划时间缺失或无效：" + key);
        }
    }
    private static void ValidateFixes(JsonElement[] fixes)
    {
        // From 1 to 1000 waypoints are allowed, and each must have a non-blank ident and valid
        // coordinates.
        if (fixes.Length > 1000 || fixes.Length == 0) throw new InvalidOperationException("受管计划航点数量无效。");
        foreach (var fix in fixes)
        {
            string Field(string key) => fix.TryGetProperty(key, out var v) ? v.ToString() : "";
            if (string.IsNullOrWhiteSpace(Field("ident")) || !TryNumber(Field("pos_lat"), out var lat) || !TryNumber(Field("pos_long"), out var lon) || !MapPosition.Valid(lat, lon))
                throw new InvalidOperationException("受管计划存在缺失或无效航点坐标。");
        }
    }

    // Total ground distance is read from the plan as given and is not inferred from speed.
    private static double ReadDistance(JsonElement plan) =>
        TryNumber(Read(plan, "general", "route_distance"), out var distance) && distance >= 0 ? distance : 0;
    /// <summary>
    /// A missing or non-numeric coordinate, distance or track becomes 0 here rather than failing;
    /// the origin leg always has zero distance and track.
    /// </summary>
    private static List<PlannedLeg> DocumentLegs(JsonElement plan, JsonElement[] fixes)
    {
        double N(string s) => TryNumber(s, out var value) ? value : 0;
        var result = new List<PlannedLeg> { new(new NavPoint(Read(plan, "origin", "icao_code"), Read(plan, "origin", "name"),
            N(Read(plan, "origin", "pos_lat")), N(Read(plan, "origin", "pos_long")), "Airport", "", ""), 0, 0) };
        foreach (var fix in fixes)
        {
            string S(string k) => fix.TryGetProperty(k, out var v) ? v.ToString() : "";
            result.Add(new PlannedLeg(new NavPoint(S("ident"), S("name"), N(S("pos_lat")), N(S("pos_long")), "Intersection", S("via_airway"), ""),
                N(S("distance")), N(S("track_true"))));
        }
        return result;
    }
}
