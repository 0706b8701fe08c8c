/*
 * Turns an imported flight plan in JSON into a flat draft of editable string fields, checks an
 * edited draft against it, and merges the edits back into JSON and XML. Draft(original) is the
 * shared baseline. Unchanged, RequiresReplanning, Apply and Xml all compare the edited values with
 * it key by key. Apply and Xml take a light path when only airline, flight number or departure
 * time changed: they rewrite identity fields and shift the schedule. Otherwise they take the
 * sections they need from a freshly generated plan. ForRelay prepares a normalized plan for
 * relaying.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace FlightDeck;

public static class ImportedFlightPlan {
    /// <summary>
    /// Starts at the Unix milliseconds at type initialization, and ForRelay bumps it with
    /// Interlocked.Increment, so the request ids one process issues rise strictly, even across
    /// threads.
    /// </summary>
    private static long relayRequestSequence = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Every value is read with FlightPlanning.OfpField by section and key. The aircraft code falls
    /// back from "icaocode" to "icao_code" when the first read is empty. Cargo comes from
    /// PayloadConsistency.FreightKg in invariant culture with at most three decimals. autoFields
    /// always starts empty.
    /// </summary>
    public static Dictionary<string, string> Draft(JsonElement plan) {
        string Read(string section, string key) => FlightPlanning.OfpField(plan, section, key);
        var fields = new Dictionary<string, string> {
            ["airline"] = Read("general", "icao_airline"),
            ["flightNo"] = Read("general", "flight_number"),
            ["departure"] = Read("origin", "icao_code"),
            ["arrival"] = Read("destination", "icao_code"),
            ["alternate"] = Read("alternate", "icao_code"),
            ["aircraft"] = Read("aircraft", "icaocode") is { Length: > 0 } icaocode ? icaocode : Read("aircraft", "icao_code"),
            ["cruise"] = Read("general", "initial_altitude"),
            ["speedKts"] = Read("general", "cruise_tas"),
            ["route"] = Read("general", "route"),
            ["sid"] = Read("general", "sid_ident"),
            ["star"] = Read("general", "star_ident"),
            ["runway"] = Read("origin", "plan_rwy"),
            ["arrivalRunway"] = Read("destination", "plan_rwy"),
            ["passengers"] = Read("weights", "pax_count"),
            ["cargoKg"] = PayloadConsistency.FreightKg(plan).ToString("0.###", CultureInfo.InvariantCulture),
            ["fuelKg"] = Read("fuel", "plan_ramp"),
            ["autoFields"] = "" };
        // departureUtc is set only when est_out parses as whole Unix seconds or as a date, where a
        // date without an offset is taken as UTC. Otherwise the key is absent, which later lookups
        // treat as "".
        var departure = Read("times", "est_out");
        if (long.TryParse(departure, out var utc)) fields["departureUtc"] = utc.ToString();
        else if (DateTimeOffset.TryParse(departure, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            fields["departureUtc"] = parsed.ToUnixTimeSeconds().ToString();
        // Only fuelKg is converted, and only when the units start with "lb" in any case. For
        // example, 22046.2262185 / 2.20462262185 gives "10000". A value that does not parse stays
        // as it was.
        if (Read("params", "units").StartsWith("lb", StringComparison.OrdinalIgnoreCase))
            foreach (var key in new[] { "fuelKg" }) if (double.TryParse(fields[key], CultureInfo.InvariantCulture, out var value))
                fields[key] = (value / 2.20462262185).ToString("0.###", CultureInfo.InvariantCulture);
        return fields;
    }

    /// <summary>
    /// A blank airframeVariant never counts as a change. If the plan records an earlier variant,
    /// any case-insensitive difference counts. If it records none, the edit counts only when
    /// "airframeVariant" appears in the comma-separated manualFields.
    /// </summary>
    public static bool VariantChanged(JsonElement original, IReadOnlyDictionary<string, string> current) {
        var variant = current.GetValueOrDefault("airframeVariant", "").Trim();
        if (variant == "") return false;
        var old = original.TryGetProperty("flightdeck_airframe_variant", out var oldVariant) ? oldVariant.GetString() ?? "" : "";
        return old.Length > 0 ? !variant.Equals(old, StringComparison.OrdinalIgnoreCase)
            : current.GetValueOrDefault("manualFields", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains("airframeVariant");
    }

    /// <summary>
    /// Every baseline key except autoFields must match exactly, and a missing key compares as "".
    /// Keys that exist only in current are ignored.
    /// </summary>
    public static bool Unchanged(JsonElement original, IReadOnlyDictionary<string, string> current) => !VariantChanged(original, current) &&
        Draft(original).Where(p => p.Key != "autoFields")
            .All(p => current.GetValueOrDefault(p.Key, "") == p.Value);

    /// <summary>
    /// Changes to airline, flight number or departure time alone never force replanning. Any other
    /// baseline field that differs does, and so does a variant change.
    /// </summary>
    public static bool RequiresReplanning(JsonElement original, IReadOnlyDictionary<string, string> current) {
        if (VariantChanged(original, current)) return true;
        return Draft(original).Where(p => p.Key is not ("autoFields" or "airline" or "flightNo" or "departureUtc")).Any(p => current.GetValueOrDefault(p.Key, "") != p.Value);
    }

    /// <summary>
    /// generate is called only when replanning is required. The unchanged and light paths never
    /// invoke it.
    /// </summary>
    public static JsonElement Apply(JsonElement original, IReadOnlyDictionary<string, string> draft, Func<JsonElement> generate) {
        if (Unchanged(original, draft)) return PayloadConsistency.Normalize(original).Plan;
        var baseline = Draft(original);
        // Compares the baseline with the draft per key, treating missing keys as "".
        bool HasChangedKeys(params string[] keys) => keys.Any(k => baseline.GetValueOrDefault(k, "") != draft.GetValueOrDefault(k, ""));
        // A mutable copy parsed from the raw text, so the edits below leave original as it is.
        var result = JsonNode.Parse(original.GetRawText())!.AsObject();
        // Airline/flight number only affects the outer operating identity.
        // Keep every source route, calculation and rendered file as
        // a single coherent planning truth.
        if (!RequiresReplanning(original, draft)) {
            // general and atc are replaced with empty objects when they are missing or not
            // objects, before keys are written into them.
            if (result["general"] is not JsonObject) result["general"] = new JsonObject();
            result["general"]!["icao_airline"] = draft.GetValueOrDefault("airline", "");
            result["general"]!["flight_number"] = draft.GetValueOrDefault("flightNo", "");
            if (result["atc"] is not JsonObject) result["atc"] = new JsonObject();
            // Plain concatenation: airline "ABC" and flight "123" give the callsign "ABC123".
            result["atc"]!["callsign"] = draft.GetValueOrDefault("airline", "") + draft.GetValueOrDefault("flightNo", "");
            // Runs only when both the old and new departure parse as Unix seconds. With old 1000
            // and new 4600 the delta is 3600, so a time of 2000 becomes 5600. Entries that Shifted
            // cannot parse keep their value.
            if (HasChangedKeys("departureUtc") && long.TryParse(baseline.GetValueOrDefault("departureUtc"), out var oldUtc) && long.TryParse(draft.GetValueOrDefault("departureUtc"), out var newUtc)) {
                if (result["times"] is JsonObject time) foreach (var key in new[] { "sched_out", "sched_off", "sched_on", "sched_in", "est_out", "est_off", "est_on", "est_in" }) {
                    if (Shifted(time[key]?.ToString() ?? "", newUtc - oldUtc) is { } shifted) time[key] = shifted;
                }
            }
            // This path returns without PayloadConsistency.Normalize, unlike the unchanged and
            // replanning paths.
            return JsonSerializer.SerializeToElement(result);
        }
        // local is the generated plan. Identity sections are imported when airline or flight
        // number changed, and break keeps the import to a single run.
        var local = generate(); foreach (var key in new[] { "airline", "flightNo" }) if (HasChangedKeys(key)) { ImportSection("general", new[] { "icao_airline", "flight_number" }); ImportSection("atc", new[] { "callsign" }); break; }
        // A managed regeneration is authoritative for every one of its files and
        // summaries. Source-only brief text would otherwise remain a competing truth.
        if (HasChangedKeys("aircraft") || VariantChanged(original, draft)) { ImportSection("aircraft"); ImportSection("text"); if (local.TryGetProperty("flightdeck_airframe_variant", out var generatedVariant)) result["flightdeck_airframe_variant"] = JsonNode.Parse(generatedVariant.GetRawText()); result.Remove("files"); }
        if (HasChangedKeys("departure", "runway")) ImportSection("origin");
        if (HasChangedKeys("arrival", "arrivalRunway")) ImportSection("destination");
        if (HasChangedKeys("alternate")) ImportSection("alternate");
        // A route-related change also removes "files", so rendered files that describe the old
        // route do not remain next to the new navlog.
        if (HasChangedKeys("route", "departure", "arrival", "cruise", "speedKts", "sid", "star")) {
            ImportSection("navlog"); ImportSection("general", ["route", "route_ifps", "route_navigraph", "sid_ident", "star_ident", "initial_altitude", "cruise_tas", "air_distance", "route_distance"]); ImportSection("atc", ["route", "route_ifps", "initial_alt", "initial_spd"]);
            ImportSection("times", ["est_in", "est_off", "est_on", "est_time_enroute"]); ImportSection("text"); result.Remove("files");
        }
        if (HasChangedKeys("passengers", "cargoKg", "fuelKg", "aircraft", "route", "departure", "arrival") || VariantChanged(original, draft)) { ImportSection("weights"); ImportSection("fuel"); ImportSection("params", "units"); }
        // These eight sections are then copied whole whenever the generated plan has them. That
        // replaces anything the earlier steps wrote into them.
        foreach (var name in new[] { "aircraft", "weights", "fuel", "general", "times", "atc", "params", "api_params" }) ImportSection(name);
        result["flightdeck_local"] = true;
        if (local.TryGetProperty("flightdeck_airframe_variant", out var variant)) result["flightdeck_airframe_variant"] = JsonNode.Parse(variant.GetRawText());
        // Runs when the departure time was not edited and both departures are Unix seconds. It
        // moves every numeric time by originalUtc - generated. For example, original 10000 and
        // generated 7000 turn a generated est_in of 9000 into 12000. Date strings are not shifted
        // here.
        if (!HasChangedKeys("departureUtc") && long.TryParse(baseline.GetValueOrDefault("departureUtc"), out var originalUtc) && long.TryParse(FlightPlanning.OfpField(local, "times", "est_out"), out var generated) && result["times"] is JsonObject schedule) {
            // Shift the generated schedule so that it keeps the original departure time.
            foreach (var key in new[] { "sched_out", "sched_off", "sched_on", "sched_in", "est_out", "est_off", "est_on", "est_in" })
                if (long.TryParse(schedule[key]?.ToString(), out var seconds)) schedule[key] = (seconds + originalUtc - generated).ToString(CultureInfo.InvariantCulture);
        }
        return PayloadConsistency.Normalize(JsonSerializer.SerializeToElement(result)).Plan;
        // Does nothing when local lacks the section. With no keys it replaces the whole section
        // with a fresh copy. With keys it copies only those present, and creates the target object
        // if needed.
        void ImportSection(string section, params string[] keys) {
            if (!local.TryGetProperty(section, out var value)) return;
            if (keys.Length == 0) result[section] = JsonNode.Parse(value.GetRawText());
            else {
                if (result[section] is not JsonObject) result[section] = new JsonObject();
                foreach (var key in keys) if (value.TryGetProperty(key, out var part)) result[section]![key] = JsonNode.Parse(part.GetRawText());
            }
        }
    }

    /// <summary>
    /// Normalizes a copy and points params.xml_file at the relay URL. Only managed plans get a new
    /// request_id.
    /// </summary>
    public static JsonElement ForRelay(JsonElement plan) {
        var result = JsonNode.Parse(PayloadConsistency.Normalize(plan).Plan.GetRawText())!.AsObject();
        if (result["params"] is not JsonObject) result["params"] = new JsonObject();
        result["params"]!["xml_file"] = FlightPlanning.RelayXmlUrl;
        if (PayloadConsistency.Managed(plan)) result["params"]!["request_id"] = Interlocked.Increment(ref relayRequestSequence).ToString(CultureInfo.InvariantCulture);
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>
    /// One schedule time moved by delta seconds: Unix seconds stay seconds, a date string (UTC when
    /// it has no offset) is rewritten in "O" format, and anything else gives null.
    /// </summary>
    static string? Shifted(string value, long delta) =>
        long.TryParse(value, out var seconds) ? (seconds + delta).ToString()
        : DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when) ? when.AddSeconds(delta).ToString("O") : null;

    /// <summary>
    /// The order of checks decides the output. A managed dispatched plan always gets fully
    /// regenerated XML. An unchanged draft returns the given text. Replanning regenerates. Only the
    /// remaining case edits the given XML in place.
    /// </summary>
    public static string Xml(JsonElement original, IReadOnlyDictionary<string, string> draft, string xml, JsonElement dispatched) {
        // A regenerated or exact SimBrief XML can safely replace every displayed
        // generated field atomically.
        if (PayloadConsistency.Managed(dispatched)) return FlightPlanning.SimBriefXml(dispatched);
        if (Unchanged(original, draft)) return xml;
        if (RequiresReplanning(original, draft)) return FlightPlanning.SimBriefXml(dispatched);
        var doc = XDocument.Parse(xml);
        // Creates a missing section element under the root. SetElementValue then replaces the
        // child or adds it.
        void Put(string section, string key, string value) {
            var sectionElement = doc.Root!.Element(section);
            if (sectionElement == null) { sectionElement = new XElement(section); doc.Root.Add(sectionElement); }
            sectionElement.SetElementValue(key, value);
        }
        Put("general", "icao_airline", draft.GetValueOrDefault("airline", "")); Put("general", "flight_number", draft.GetValueOrDefault("flightNo", "")); Put("atc", "callsign", draft.GetValueOrDefault("airline", "") + draft.GetValueOrDefault("flightNo", ""));
        // Unlike Apply, this does not require the departure to have changed. With a delta of 0,
        // numeric times stay the same, but parseable date strings are still rewritten in "O"
        // format.
        if (long.TryParse(Draft(original).GetValueOrDefault("departureUtc"), out var oldUtc) && long.TryParse(draft.GetValueOrDefault("departureUtc"), out var newUtc))
            foreach (var element in doc.Root!.Element("times")?.Elements() ?? Enumerable.Empty<XElement>())
                // Times move as in the JSON plan (Apply), date strings included.
                if (element.Name.LocalName is "sched_out" or "sched_off" or "sched_on" or "sched_in" or "est_out" or "est_off" or "est_on" or "est_in" && Shifted(element.Value, newUtc - oldUtc) is { } shifted) element.Value = shifted;
        // Copied from the dispatched plan, so the XML names the same file as the JSON.
        Put("params", "xml_file", FlightPlanning.OfpField(dispatched, "params", "xml_file"));
        return doc.ToString();
    }
}
