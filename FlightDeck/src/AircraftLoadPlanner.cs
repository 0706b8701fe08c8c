/*
 * Fills in and checks a flight plan, held as a string dictionary, for one aircraft profile:
 * passengers, cargo, fuel, speed, cruise level and departure time. For each field, Complete
 * decides whether to generate a value or keep the user's entry. It reads the autoFields and
 * manualFields lists and writes them back into the same dictionary, so a returned draft can be
 * passed in again. Loads are sized first; then fuel and weights are iterated together, and auto
 * loads are shed until ZFW, TOW and LDW fit. A user value that breaks a limit raises
 * InvalidOperationException, with the message prefixed by the profile name.
 */
using System.Globalization;

namespace FlightDeck;

public static class AircraftLoadPlanner
{
    /// <summary>
    /// The fields Complete can generate itself; each is generated when blank, even if it is not
    /// listed in autoFields.
    /// </summary>
    private static readonly string[] Derived = ["passengers", "cargoKg", "fuelKg", "speedKts", "cruise", "departureUtc"];
    /// <summary>
    /// Missing keys read as blank, so callers test Length == 0 rather than null.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, string> d, string key) => d.GetValueOrDefault(key, "").Trim();
    /// <summary>
    /// Parses a comma list such as "cargoKg, fuelKg,," into {cargoKg, fuelKg}; matching is
    /// case-sensitive, so keys must match exactly.
    /// </summary>
    private static HashSet<string> Fields(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
    internal static string FormatNumber(double n, string format = "0") => n.ToString(format, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unknown keys fall back to the key itself, so error messages still name the field.
    /// </summary>
    internal static string FieldLabel(string key) => key switch { "passengers" => "旅客人数", "cargoKg" => "货物重量", "fuelKg" => "燃油", "speedKts" => "计划真空速", "cruise" => "巡航高度", _ => key };

    /// <summary>
    /// Returns a new dictionary and only reads input. distanceNm and bearing drive fuel, enroute
    /// time and cruise level, mainland selects the level table, and now seeds the departure time
    /// when createdUtc is absent.
    /// </summary>
    public static Dictionary<string, string> Complete(IReadOnlyDictionary<string, string> input, AircraftProfile profile, double distanceNm, double bearing, bool mainland, DateTimeOffset now)
    {
        var draft = input.ToDictionary(x => x.Key, x => x.Value.Trim());
        var auto = Fields(S(draft, "autoFields"));
        var manual = Fields(S(draft, "manualFields"));
        manual.RemoveWhere(key => S(draft, key).Length == 0);
        // A blank field is always filled. A listed auto field is recomputed unless the user marked
        // it manual. Blank manual entries were dropped above, so clearing a field hands it back
        // to auto.
        bool ShouldAutoFill(string key) => S(draft, key).Length == 0 || auto.Contains(key) && !manual.Contains(key);
        // Records every field generated in this call, including auto keys outside Derived that are
        // not manual, so they stay auto on the next call.
        var derived = Derived.Where(ShouldAutoFill).Concat(auto.Where(k => !Derived.Contains(k) && !manual.Contains(k))).ToHashSet(StringComparer.Ordinal);
        // autoAircraft holds the profile id written at the end, so a different id means the loads
        // were sized for another type.
        bool switchingAircraft = S(draft, "autoAircraft").Length > 0 && !S(draft, "autoAircraft").Equals(profile.Id, StringComparison.OrdinalIgnoreCase);
        // Also true when the value is blank or unparseable, which is what makes a blank auto field
        // get a random value below.
        bool IsExceedingLimit(string key, double limit) => !double.TryParse(S(draft, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) || !double.IsFinite(z) || z < 0 || z > limit;
        double ReadNonNegativeOrDefault(string key, double fallback)
        {
            var s = S(draft, key);
            if (s.Length == 0) return fallback;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n) || n < 0) throw new InvalidOperationException(FieldLabel(key) + "必须填写有效的非负数字。");
            return n;
        }
        void ThrowIfViolated(bool violation, string message) { if (violation) throw new InvalidOperationException(profile.Name + "：" + message); }
        // A valid auto value on the same aircraft is kept; it is redrawn only after an aircraft
        // change or when out of range. For 180 seats the draw is 99 to 162 inclusive, 55% to 90%
        // of capacity.
        double passengers = ShouldAutoFill("passengers") && (switchingAircraft || IsExceedingLimit("passengers", profile.Seats)) ? Random.Shared.Next((int)Math.Ceiling(profile.Seats * .55), (int)Math.Floor(profile.Seats * .9) + 1) : ReadNonNegativeOrDefault("passengers", 0);
        // Freighters draw 50–80% of the lesser of cargo cap and ZFW margin, floored to 100 kg.
        // Other types draw 4–15 kg per seat, truncated to 100 kg by integer division, so 1,534
        // becomes 1,500.
        double cargo = ShouldAutoFill("cargoKg") && (switchingAircraft || IsExceedingLimit("cargoKg", profile.MaxCargoKg)) ? profile.IsFreighter ? Math.Floor(Math.Min(profile.MaxCargoKg, profile.MaxZfwKg - profile.EmptyKg) * Random.Shared.Next(50, 81) / 100 / 100) * 100 : Math.Min(profile.MaxCargoKg, Random.Shared.Next(Math.Max(1, profile.Seats * 4), Math.Max(2, profile.Seats * 15)) / 100 * 100) : ReadNonNegativeOrDefault("cargoKg", 0);
        // Flooring here also strips fractions from a kept auto value, so the integer check below
        // cannot fail for it.
        if (ShouldAutoFill("passengers")) passengers = Math.Clamp(Math.Floor(passengers), 0, profile.Seats);
        if (ShouldAutoFill("cargoKg")) cargo = Math.Clamp(cargo, 0, profile.MaxCargoKg);
        ThrowIfViolated(passengers != Math.Floor(passengers), "旅客人数必须为整数。");
        ThrowIfViolated(passengers > profile.Seats, $"旅客人数 {passengers:0} 超过座位上限 {profile.Seats} 人。");
        ThrowIfViolated(cargo > profile.MaxCargoKg, $"货物 {cargo:N0} kg 超过货舱规划上限 {profile.MaxCargoKg:N0} kg。");
        double cap = profile.MaxCargoKg;
        // Each passenger counts 15 kg of baggage against the same hold cap as cargo.
        double luggageAndCargo = passengers * 15 + cargo;
        double excess = luggageAndCargo - cap;
        // Cargo is cut first, in whole 100 kg steps. With cap 3,000, 150 passengers (2,250 kg) and
        // 1,200 kg cargo, the excess of 450 cuts 500 and leaves 700. Passengers are reduced only
        // for whatever excess remains.
        if (excess > 0 && ShouldAutoFill("cargoKg")) { cargo = Math.Max(0, cargo - Math.Ceiling(excess / 100) * 100); excess = passengers * 15 + cargo - cap; }
        if (excess > 0 && ShouldAutoFill("passengers")) passengers = Math.Max(0, passengers - Math.Ceiling(excess / 15));
        ThrowIfViolated(passengers * 15 + cargo > profile.MaxCargoKg + .01, "行李与额外货物合计超过货舱规划上限。");

        double speed = ShouldAutoFill("speedKts") ? profile.CruiseKts : ReadNonNegativeOrDefault("speedKts", profile.CruiseKts);
        ThrowIfViolated(speed < 150 || speed > 550, "计划真空速应在 150–550 kt 范围内。");
        // Bearings 0–179 take the first list of each pair, matching the 000°–179° text written to
        // cruiseRule.
        bool westbound = bearing < 180;
        // Target by stage length: under 300 nm gives 23,000 ft, under 700 nm gives 31,000 ft, and
        // anything longer gives 35,000 ft.
        int target = distanceNm < 300 ? 23000 : distanceNm < 700 ? 31000 : 35000;
        int[] mainlandLevels = westbound ? [22600, 24600, 26600, 29100, 31100, 33100, 35100, 37100, 39100] : [23600, 25600, 27600, 30100, 32100, 34100, 36100, 38100, 40100];
        int[] worldLevels = westbound ? [23000, 25000, 27000, 29000, 31000, 33000, 35000, 37000, 39000] : [24000, 26000, 28000, 30000, 32000, 34000, 36000, 38000, 40000];
        // Picks the level nearest the target among those the aircraft can reach. For example,
        // mainland, bearing 90 and 500 nm give a target of 31,000 and the level 31,100. MinBy
        // returns the first of equally close levels.
        double cruise = ShouldAutoFill("cruise") ? (mainland ? mainlandLevels : worldLevels).Where(x => x <= profile.MaxCruiseFeet).MinBy(x => Math.Abs(x - target)) : ReadNonNegativeOrDefault("cruise", target);
        ThrowIfViolated(cruise < 1000 || cruise > profile.MaxCruiseFeet, $"巡航高度应在 1000–{profile.MaxCruiseFeet} ft 规划范围内。");

        // A fixed 0.18 h is added to distance over speed, with a floor of 0.2 h for very short
        // legs.
        double enrouteHours = Math.Max(.2, distanceNm / speed + .18);
        // Cabins over 250 seats, and freighters above 100,000 kg MTOW, get the larger reserve.
        double reserve = profile.Seats > 250 || profile.IsFreighter && profile.MaxTowKg > 100000 ? 2500 : 2000;
        double taxi = profile.CruiseBurnKgHour * .10, trip = 0, block = 0, landing = 0, zeroFuelWeightKg = 0, takeoffWeightKg = 0, landingWeightKg = 0;
        // Writes the outer fuel and weight variables, so it must be called again after any change
        // to passengers or cargo.
        void ComputeFlightWeights()
        {
            zeroFuelWeightKg = profile.EmptyKg + passengers * 95 + cargo;
            block = ShouldAutoFill("fuelKg") ? reserve : ReadNonNegativeOrDefault("fuelKg", 0);
            // Trip burn depends on mass, which depends on the fuel carried, so auto block is
            // refined over eight passes instead of solved exactly. With manual fuel the block
            // stays fixed and every pass gives the same trip.
            for (int i = 0; i < 8; i++)
            {
                double avgMass = zeroFuelWeightKg + Math.Max(0, block - taxi) * .5;
                double massFactor = Math.Clamp(avgMass / profile.ReferenceCruiseKg, .7, 1.35);
                double sharkletFactor = profile.Sharklets ? 1 - .04 * Math.Clamp((distanceNm - 150) / 1000, 0, 1) : 1;
                double cruiseHours = Math.Max(.12, enrouteHours - .35);
                // Example: at 2,500 kg/h, 2 h enroute, mass factor 1 and no sharklets, cruise is
                // 1.65 h and trip is 2,500 × 2.15 = 5,375 kg. With taxi 250 and reserve 2,000,
                // block rounds up to 7,700 and landing fuel is 2,075.
                trip = profile.CruiseBurnKgHour * massFactor * (cruiseHours * sharkletFactor + .5);
                if (ShouldAutoFill("fuelKg")) block = Math.Ceiling((trip + taxi + reserve) / 100) * 100;
            }
            // With auto fuel this is the reserve plus the rounding. With manual fuel it can fall
            // below 1,000 kg, which the landing fuel check below rejects.
            landing = block - taxi - trip;
            takeoffWeightKg = zeroFuelWeightKg + block - taxi; landingWeightKg = zeroFuelWeightKg + landing;
        }
        // Returns true only when it removed load, so the caller keeps recomputing. Manual cargo
        // and passengers are never touched, which leaves an overweight plan for the final checks
        // to reject.
        bool TryShedLoad(double allowedZfw)
        {
            // A 1 kg tolerance matches the final ZFW, TOW and LDW checks.
            double overweight = zeroFuelWeightKg - allowedZfw;
            if (overweight <= 1) return false;
            if (ShouldAutoFill("cargoKg") && cargo > 0)
            {
                // Cargo is removed in 100 kg steps and never goes below zero.
                double reduction = Math.Min(cargo, Math.Ceiling(overweight / 100) * 100);
                cargo -= reduction;
                return true;
            }
            if (ShouldAutoFill("passengers") && passengers > 0)
            {
                // 95 kg matches the per-passenger mass in the ZFW formula.
                passengers = Math.Max(0, passengers - Math.Ceiling(overweight / 95));
                return true;
            }
            return false;
        }
        // Each pass recomputes fuel for the lighter load, since shedding lowers trip fuel and so
        // shifts the TOW and LDW limits. The 24 passes bound the loop.
        for (int pass = 0; pass < 24; pass++)
        {
            ComputeFlightWeights();
            // The tightest of the three limits expressed as a ZFW: MTOW minus the fuel on board at
            // takeoff, or MLDW minus the landing fuel.
            double allowedZfw = Math.Min(profile.MaxZfwKg, Math.Min(profile.MaxTowKg - block + taxi, profile.MaxLdwKg - landing));
            if (!TryShedLoad(allowedZfw)) break;
        }
        // Needed because the loop can end right after a shed without recomputing the weights.
        ComputeFlightWeights();
        ThrowIfViolated(block > profile.FuelCapacityKg, $"计划燃油 {block:N0} kg 超过油箱容量 {profile.FuelCapacityKg:N0} kg；请缩短航程或调整机型。");
        ThrowIfViolated(zeroFuelWeightKg > profile.MaxZfwKg + 1, $"零燃油重量 ZFW {zeroFuelWeightKg:N0} kg 超过上限 {profile.MaxZfwKg:N0} kg。");
        ThrowIfViolated(takeoffWeightKg > profile.MaxTowKg + 1, $"起飞重量 TOW {takeoffWeightKg:N0} kg 超过上限 {profile.MaxTowKg:N0} kg。");
        ThrowIfViolated(landingWeightKg > profile.MaxLdwKg + 1, $"着陆重量 LDW {landingWeightKg:N0} kg 超过上限 {profile.MaxLdwKg:N0} kg。");
        ThrowIfViolated(landing < 1000, $"预计落地余油仅 {landing:N0} kg，低于本规划器的 1000 kg 最小余油目标；请增加燃油。");

        // Turnaround estimate: 15 min, plus one minute per 8 passengers (12 on cabins over 250
        // seats), plus 2 min per started 5,000 kg of fuel. For example, 150 passengers and 7,700
        // kg give 15 + 19 + 4 = 38.
        double minutes = 15 + Math.Ceiling(passengers / (profile.Seats > 250 ? 12 : 8)) + Math.Ceiling(block / 5000) * 2;
        long createdUnix = long.TryParse(S(draft, "createdUtc"), out var parsedCreated) ? parsedCreated : now.ToUnixTimeSeconds();
        long departure;
        // The result is never earlier than now plus the turnaround, even for an old createdUtc,
        // and is rounded up to the next 300 s boundary.
        if (ShouldAutoFill("departureUtc")) departure = (long)Math.Ceiling((Math.Max(createdUnix, now.ToUnixTimeSeconds()) + minutes * 60) / 300) * 300;
        else if (!long.TryParse(S(draft, "departureUtc"), out departure) || departure <= 0) throw new InvalidOperationException("预计离位时间无效，请重新选择。");

        draft["passengers"] = FormatNumber(passengers); draft["cargoKg"] = FormatNumber(cargo); draft["fuelKg"] = FormatNumber(block); draft["speedKts"] = FormatNumber(speed); draft["cruise"] = FormatNumber(cruise);
        draft["departureUtc"] = departure.ToString(CultureInfo.InvariantCulture);
        draft["airframeVariant"] = profile.Id; draft["autoAircraft"] = profile.Id; draft["variantName"] = profile.Name; draft["engine"] = profile.Engine;
        draft["sharklets"] = profile.Sharklets ? "true" : "false"; draft["capacitySeats"] = profile.Seats.ToString();
        draft["maxCargoKg"] = FormatNumber(profile.MaxCargoKg); draft["maxZfwKg"] = FormatNumber(profile.MaxZfwKg); draft["maxTowKg"] = FormatNumber(profile.MaxTowKg); draft["maxLdwKg"] = FormatNumber(profile.MaxLdwKg); draft["fuelCapacityKg"] = FormatNumber(profile.FuelCapacityKg);
        draft["estimatedZfwKg"] = FormatNumber(zeroFuelWeightKg); draft["estimatedTowKg"] = FormatNumber(takeoffWeightKg); draft["estimatedLdwKg"] = FormatNumber(landingWeightKg);
        draft["estimatedTaxiFuelKg"] = FormatNumber(taxi); draft["estimatedTripFuelKg"] = FormatNumber(trip); draft["estimatedLandingFuelKg"] = FormatNumber(landing);
        draft["estimatedDistanceNm"] = FormatNumber(distanceNm, "0.0"); draft["estimatedEnrouteSeconds"] = ((long)Math.Ceiling(enrouteHours * 3600)).ToString();
        // Takeoff is placed 1,200 s after departure; arrival then adds the rounded-up enroute
        // seconds.
        draft["estimatedTakeoffUtc"] = (departure + 1200).ToString(); draft["estimatedArrivalUtc"] = (departure + 1200 + (long)Math.Ceiling(enrouteHours * 3600)).ToString();
        draft["cruiseRule"] = mainland ? (westbound ? "中国米制高度层 · 真航线角 000°–179°" : "中国米制高度层 · 真航线角 180°–359°") : "境外航线方向性高度建议；需核对沿途 FIR 和管制许可";
        draft["departureTimeNote"] = "预计离位时间按机型、人数和加油准备量估算，向上取整至 5 分钟。";
        draft["planningNote"] = "载荷按 " + profile.Name + " 的座位、货舱、ZFW/TOW/LDW 和油箱规划上限校验。油耗按航程、空速、重量和机翼构型作模拟规划估算，AUTO 仍使用约 2–2.5 吨落地余油目标，非认证性能或法定储备标准；实际风、绕飞、等待及机模运行会改变结果。来源：" + profile.Source;
        // Sorted so the list stays stable between calls.
        draft["autoFields"] = string.Join(',', derived.Order());
        // Keeps only manual keys that still have a value.
        draft["manualFields"] = string.Join(',', manual.Where(k => S(draft, k).Length > 0).Order());
        return draft;
    }
}
