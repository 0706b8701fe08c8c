/*
 * Builds a fixed list of aircraft planning profiles once, on first use of the class, and answers
 * lookups from it. Build creates Fenix A319/A320/A321 variants and five generic types in nested
 * loops. A with-expression then fills the display and classification fields of those profiles.
 * AddExpanded appends further models, and its Add helper sets the same fields directly. All,
 * Resolve and Catalog share the resulting array, and its order matters because Resolve without a
 * variant returns the first profile of a type.
 */
namespace FlightDeck;

public static class AircraftProfiles
{
    /// <summary>
    /// Returns profiles in insertion order: 8 A319, 4 A320, 8 A321, 5 generic, then the AddExpanded
    /// entries. Nothing here removes duplicate Ids or types.
    /// </summary>
    private static AircraftProfile[] Build()
    {
        var values = new List<AircraftProfile>();
        // Three nested loops yield 2×2×2 = 8 A319 profiles, with Id and Name built from the loop
        // values. For example, CFM, wing true and HD give FENIX_A319_CFM_SL_HD. The wing flag
        // picks SL or WF and is also passed on as the sharklet flag.
        foreach (var engine in new[] { "CFM", "IAE" })
        foreach (var wing in new[] { false, true })
        foreach (var display in new[] { "SD", "HD" })
            values.Add(new AircraftProfile(
            $"FENIX_A319_{engine}_{(wing ? "SL" : "WF")}_{display}",
            "A319",
            $"FENIX A319 · {engine}{(wing ? " · SL" : " · WF")} · {display}",
            engine == "CFM" ? (wing ? "CFM56-5B7" : "CFM56-5B6") : "IAE V2524-A5",
            wing,
            156,
            41720.47,
            7000,
            58500,
            75500,
            62500,
            engine == "CFM" ? 19004 : 18729,
            430,
            2400,
            61000,
            "本机 Fenix A319 默认运行空重估算与基本油箱；Airbus WV002 重量版本；156 为族级座位上限，SD/HD 未单独标定；货物 7000 kg 为保守规划约束而非认证货舱上限",
            engine == "CFM" ? (wing ? "A319115" : "A319112") : "A319132"));
        // Two loops give 4 A320 profiles with no display dimension. The Name puts the WV012 text
        // after the wing label.
        foreach (var engine in new[] { "CFM", "IAE" })
        foreach (var wing in new[] { false, true })
            values.Add(new AircraftProfile($"FENIX_A320_{engine}_{(wing ? "SL" : "WF")}", "A320", $"FENIX A320 · {engine}{(wing ? " · SL / WV012" : " · WF / WV012")}",
                engine == "CFM" ? "CFM56-5B4" : "IAE V2527-A5", wing, 180, 43862.369, 9440, 62500, 77000, 66000, engine == "CFM" ? 19004 : 18729, 450, 2600, 65000,
                "本机 Fenix 默认运行空重与基本油箱估算；Airbus WV012 77 t 规划重量版本，本机未公开 WV 身份；货物 9440 kg 采用 Fenix 已公开货舱限制；油耗为规划模型",
                engine == "CFM" ? "A320214" : "A320232"));

        // Yields 8 A321 profiles. The track value (SC/TC) changes only Id and Name, while the wing
        // flag also changes the empty weight.
        foreach (var engine in new[] { "CFM", "IAE" })
        foreach (var wing in new[] { false, true })
        foreach (var track in new[] { "SC", "TC" })
        {
            // The sharklet wing adds 374.22 kg: 49586.71 versus 49212.49.
            var emptyKg = wing ? 49586.71 : 49212.49;
            values.Add(new AircraftProfile(
                $"FENIX_A321_{engine}_{(wing ? "SL" : "WF")}_{track}",
                "A321",
                $"FENIX A321 · {engine}{(wing ? " · SL" : " · WF")} · {track}",
                engine == "CFM" ? "CFM56-5B3" : "IAE V2533-A5",
                wing, 220, emptyKg, 10000, 73800, 93500, 77800, engine == "CFM" ? 18879 : 18604, 450, 3000, 80000,
                "本机 Fenix A321 默认运行空重估算与无 ACT 基本油箱；Airbus 93.5 t 重量版本；220 为族级座位上限，SC/TC 未单独标定；货物 10000 kg 为保守规划约束而非认证货舱上限",
                engine == "CFM" ? "A321211" : "A321231"));
        }

        // Generic entries use the type code as the Id suffix and pass an empty last argument, so
        // they have no Fenix type code. A20N and A21N pass true for the sharklet flag, and the
        // Boeing types pass false.
        values.Add(new AircraftProfile("GENERIC_A20N", "A20N", "其他 · A20N · 180座规划", "通用规划，发动机未单独标定", true, 180, 44200, 9440, 64300, 79000, 67400, 20900, 450, 2300, 66000,
            "Airbus A320neo 79 t 公开规划上限；180座、运行空重与油耗为通用估算，不代表具体机模", ""));
        values.Add(new AircraftProfile("GENERIC_A21N", "A21N", "其他 · A21N · 220座规划", "通用规划，发动机未单独标定", true, 220, 50100, 12000, 75600, 97000, 79200, 25700, 450, 2700, 82000,
            "Airbus A321neo 97 t 公开规划上限；220座、运行空重与油耗为通用估算，不代表具体机模或 ACT 配置", ""));
        values.Add(new AircraftProfile("GENERIC_B738", "B738", "其他 · B738 · 189座规划", "通用规划，发动机未单独标定", false, 189, 42000, 8500, 62732, 79015, 66361, 20894, 450, 2700, 65000,
            "Boeing 737-800 公开重量版本规划上限；189座、运行空重与油耗为通用估算，不代表具体机模", ""));
        values.Add(new AircraftProfile("GENERIC_B77W", "B77W", "其他 · B77W · 360座规划", "通用规划，发动机未单独标定", false, 360, 168000, 35000, 237682, 351534, 251290, 145538, 480, 7500, 260000,
            "Boeing 777-300ER 公开重量版本规划上限；360座、运行空重与油耗为通用估算，不代表具体机模", ""));
        values.Add(new AircraftProfile("GENERIC_B789", "B789", "其他 · B789 · 290座规划", "通用规划，发动机未单独标定", false, 290, 128000, 25000, 181436, 254011, 192776, 101456, 480, 5600, 200000,
            "Boeing 787-9 公开重量版本规划上限；290座、运行空重与油耗为通用估算，不代表具体机模", ""));

        // Fills derived fields on the 25 profiles built so far, and the FENIX_ prefix decides
        // brand, model id and model name. VariantName drops everything up to the first " · ", so
        // "FENIX A321 · IAE · SL · TC" becomes "IAE · SL · TC". Only B77W and B789 get wake H
        // here.
        var expanded = values
            .Select(p => p with
            {
                Brand = p.Id.StartsWith("FENIX_") ? "Fenix" : "通用",
                ModelId = p.Id.StartsWith("FENIX_") ? $"FENIX_{p.Aircraft}" : p.Id,
                ModelName = p.Id.StartsWith("FENIX_") ? p.Aircraft : p.Aircraft switch { "A20N" => "Airbus A320neo", "A21N" => "Airbus A321neo", "B738" => "Boeing 737-800", "B77W" => "Boeing 777-300ER", "B789" => "Boeing 787-9", _ => p.Aircraft },
                VariantName = p.Name.Contains(" · ") ? p.Name[(p.Name.IndexOf(" · ") + 3)..] : p.Name,
                Wingtip = p.Sharklets ? "Sharklets" : "Wing fence / 标准翼尖",
                WakeCategory = p.Aircraft is "B77W" or "B789" ? "H" : "M",
                IataCode = LegacyIata(p.Aircraft),
            })
            .ToList();
        // Runs after the with-projection, so that projection does not rewrite the appended
        // entries. Their brand, wake, IATA code and wingtip text come from Add's own initializer
        // instead.
        AddExpanded(expanded);
        return expanded.ToArray();
    }

    /// <summary>
    /// Covers only the eight types built in Build; any other type gets an empty string.
    /// </summary>
    private static string LegacyIata(string type) => type switch { "A319" => "319", "A320" => "320", "A321" => "321", "A20N" => "32N", "A21N" => "32Q", "B738" => "738", "B77W" => "77W", "B789" => "789", _ => "" };

    /// <summary>
    /// Exposes the shared array as a read-only list in build order.
    /// </summary>
    public static IReadOnlyList<AircraftProfile> All => profiles;
    /// <summary>
    /// Build reads no static field and only calls LegacyIata, so this initializer does not depend
    /// on field order.
    /// </summary>
    private static readonly AircraftProfile[] profiles = Build();
    /// <summary>
    /// Both inputs are trimmed and upper-cased with the invariant culture before comparison. A null
    /// aircraft throws from Trim.
    /// </summary>
    public static AircraftProfile Resolve(string aircraft, string? variant = null)
    {
        aircraft = aircraft.Trim().ToUpperInvariant();
        variant = variant?.Trim().ToUpperInvariant();
        // Without a variant, the first profile of the type wins. "b738" returns GENERIC_B738,
        // because the generic entries come before the PMDG ones, and "A319" returns
        // FENIX_A319_CFM_WF_SD. With a variant, the match is by full Id only.
        var profile = string.IsNullOrWhiteSpace(variant)
            ? profiles.FirstOrDefault(p => p.Aircraft == aircraft)
            : profiles.FirstOrDefault(p => p.Id == variant);
        if (profile == null)
            throw new InvalidOperationException("请选择支持的飞机机型及对应发动机 / 机翼构型。");
        // Catches a variant Id that belongs to another type. For example, Resolve("A320",
        // "FENIX_A319_CFM_WF_SD") finds the A319 profile and throws here.
        if (profile.Aircraft != aircraft)
            throw new InvalidOperationException("当前机型与发动机 / 机翼构型不匹配，请重新选择构型。");
        return profile;
    }
    /// <summary>
    /// Projects each profile, in build order, to an anonymous object holding the listed members.
    /// MaxCruiseFeet is not among them.
    /// </summary>
    public static object[] Catalog()
        => profiles.Select(p => new { p.Id, p.Aircraft, p.Name, p.Brand, p.ModelId, p.ModelName, p.VariantName, p.Wingtip, p.Engine, p.Sharklets, p.Seats, p.EmptyKg, p.MaxCargoKg, p.MaxZfwKg, p.MaxTowKg, p.MaxLdwKg, p.FuelCapacityKg, p.FenixAircraftType, p.WakeCategory, p.IataCode, p.IsFreighter, p.Source }).ToArray();

    /// <summary>
    /// Appends to the list it receives. The parameter hides the static field, which is still
    /// unassigned while Build runs.
    /// </summary>
    private static void AddExpanded(List<AircraftProfile> profiles)
    {
        // Id is model + "_" + variant, so model PMDG_737_800_BDSF with variant BW gives
        // PMDG_737_800_BDSF_BW. Name joins brand, model name, engine, wing text and either 货运 or
        // the seat count with 座规划. The source text gets a fixed suffix about planning assumptions.
        void Add(string model, string brand, string modelName, string type, string variant, string engine, string wing, int seats, double empty, double cargo, double zfw, double tow, double ldw, double fuel, int speed, double burn, double reference, string source, string iata, string wake = "M", bool freighter = false)
        {
            // The sharklet flag comes from a case-insensitive search of the wing text. "Sharklets
            // / 3 ACT" and "A350 Sharklets" count, but "Blended Winglets" does not. MaxCruiseFeet
            // is 43000 for A388, A359, A35K, B748, B789 and B78X, and 41000 otherwise. The Fenix
            // type code is always empty here.
            var profile = new AircraftProfile($"{model}_{variant}", type, $"{brand} {modelName} · {engine} · {wing} · {(freighter ? "货运" : seats + "座规划")}", engine, wing.Contains("Sharklet", StringComparison.OrdinalIgnoreCase), seats, empty, cargo, zfw, tow, ldw, fuel, speed, burn, reference, source + "；座位/使用空重（未明确给出时）、货物预算、参考空速及耗油为软件规划假设，非当前机模读取值或认证性能。乘客/行李使用统一 80/15 kg 规划假设，具体插件默认可能不同", "")
            { Brand = brand, ModelId = model, ModelName = modelName, VariantName = engine + " · " + wing + " · " + (freighter ? "货运" : seats + "座规划"), Wingtip = wing, IataCode = iata, WakeCategory = wake, IsFreighter = freighter, MaxCruiseFeet = type is "A388" or "A359" or "A35K" or "B748" or "B789" or "B78X" ? 43000 : 41000 };
            profiles.Add(profile);
        }
        // Shared prefix for the source text of most iniBuilds entries below; each call adds its
        // own detail after "；".
        const string A380Source = "Airbus 官方机场规划资料所列完整重量版本/基本燃油；仅作对应机模的软件规划参考，未读取 iniBuilds 当前机体参数";

        // PMDG 737NG.
        Add("PMDG_737_600", "PMDG", "737-600", "B736", "CFM", "CFM56-7B22", "标准翼尖", 132, 36378, 7000, 51936, 65544, 55111, 20894, 430, 2300, 54000, "Boeing 737NG AC Rev A 2020 737-600 厂家历史规划基准，基本油箱；非 PMDG 安装参数读取", "736");
        // Each winglet pair adds six profiles, so the loop yields twelve with Ids ending _BW or
        // _SSW. The first tuple item is the variant suffix and the second is the wing text.
        foreach (var winglet in new[] { ("BW", "Blended Winglets"), ("SSW", "Split Scimitar Winglets") })
        {
            var engine = winglet.Item1; var wing = winglet.Item2;
            Add("PMDG_737_700", "PMDG", "737-700", "B737", engine, "CFM56-7B24", wing, 148, 37648, 7500, 55202, 70080, 58604, 20897, 440, 2500, 58000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定", "73G");
            // Keeps the 737-700 weight limits but uses 32 seats and a higher empty weight.
            Add("PMDG_737_700_BBJ", "PMDG", "737-700 BBJ", "B737", engine, "CFM56-7B27", wing, 32, 42000, 6500, 55202, 70080, 58604, 20897, 440, 2500, 58000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；BBJ 采用 32 座软件布局与基本油箱，不假定已安装附加油箱", "73G");
            Add("PMDG_737_800", "PMDG", "737-800", "B738", engine, "CFM56-7B26", wing, 189, 41412, 8500, 62731, 79015, 66360, 20897, 450, 2700, 65000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；189 座为软件全经济舱配置假设", "738");
            Add("PMDG_737_800_BBJ", "PMDG", "737-800 BBJ2", "B738", engine, "CFM56-7B27", wing, 40, 46000, 7000, 62731, 79015, 66360, 20897, 450, 2700, 65000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；BBJ2 采用 40 座软件布局与基本油箱，不假定附加油箱", "738");
            Add("PMDG_737_900", "PMDG", "737-900", "B739", engine, "CFM56-7B26", wing, 189, 42900, 8500, 63639, 79015, 66814, 20897, 450, 2800, 68000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定", "739");
            Add("PMDG_737_900ER", "PMDG", "737-900ER", "B739", engine, "CFM56-7B27", wing, 215, 44676, 8500, 67721, 85139, 71350, 20897, 450, 2850, 71000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；ER 最大重量版本、无附加油箱", "739");
        }
        // Freighter flag true with 0 seats, so Name and VariantName end in 货运 instead of a seat
        // count.
        Add("PMDG_737_700_BDSF", "PMDG", "737-700 BDSF", "B737", "BW", "CFM56-7B24", "Blended Winglets", 0, 38700, 16500, 55202, 70080, 58604, 20897, 440, 2500, 58000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；BDSF 未独立标定，沿用保守基础机型包线，货物为软件预算", "73W", "M", true);
        // Adds two freighters, PMDG_737_800_BDSF_BW and PMDG_737_800_BCF_BW, which differ only in
        // that suffix.
        foreach (var freighter in new[] { "BDSF", "BCF" })
            Add("PMDG_737_800_" + freighter, "PMDG", "737-800 " + freighter, "B738", "BW", "CFM56-7B26", "Blended Winglets", 0, 43000, 19700, 62731, 79015, 66360, 20897, 450, 2700, 65000, "Boeing 737NG AC Rev C Oct 2025 同列重量包线与基本油箱；PMDG 产品目录核实，非机模独立性能标定；改货构型未独立标定，沿用保守基础机型包线，非改装证书货舱限制", "73W", "M", true);
        Add("PMDG_777_200LR", "PMDG", "777-200LR", "B77L", "GE", "GE90-110B", "Raked Wingtips", 301, 145000, 35000, 209106, 347451, 223167, 145570, 480, 6900, 240000,
            "Boeing 777-200LR/300ER/F AC Rev G Dec 2024 同列重量与 145570 kg 基本可用燃油；PMDG 产品目录核实", "77L", "H");
        // Each tuple holds the variant suffix, engine text, empty weight and zero-fuel limit.
        // These are the only values that differ between the three 777-200ER entries.
        foreach (var eng in new[] { ("PW", "PW4090", 144330d, 199580d), ("GE", "GE90-94B", 145510d, 200480d), ("RR", "Trent 800 / 895 参考", 141880d, 199580d) })
        {
            Add("PMDG_777_200ER", "PMDG", "777-200ER", "B772", eng.Item1, eng.Item2, "标准翼尖", 301, eng.Item3, 30000, eng.Item4, 297550, 213180, 134300, 480, 7000, 225000,
                "Boeing 777-200ER 厂家历史规划基准，PW/GE/RR 对应重量列；134300 kg 为 171170 L 基本燃油的保守软件质量预算，未读取 PMDG 当前空重/密度", "772", "H");
        }
        Add("PMDG_777_300ER", "PMDG", "777-300ER", "B77W", "GE", "GE90-115B", "Raked Wingtips", 360, 168000, 35000, 237682, 351534, 251290, 145570, 480, 7500, 260000,
            "Boeing 777-200LR/300ER/F AC Rev G Dec 2024 同列重量与 145570 kg 基本可用燃油；PMDG 产品目录核实", "77W", "H");
        // Shares type B77L with the 200LR, so a type-only lookup of B77L returns the 200LR, which
        // is added first.
        Add("PMDG_777F", "PMDG", "777F", "B77L", "GE", "GE90-110B", "Raked Wingtips", 0, 144500, 103000, 248115, 347814, 260815, 145570, 480, 7400, 260000,
            "Boeing 777-200LR/300ER/F AC Rev G Dec 2024 同列重量与 145570 kg 基本可用燃油；PMDG 产品目录核实；777F 与 200LR 共用真实 ICAO B77L，0 旅客，货物 103 t 为保守规划预算", "77X", "H", true);

        // iniBuilds A300-600R / A310.
        foreach (var eng in new[] { ("GE", "CF6-80C2", 88805d), ("PW", "PW4000", 88626d) })
            Add("INIBUILDS_A300_600R", "iniBuilds", "A300-600R", "A306", eng.Item1, eng.Item2, "Wingtip Fences", 274, eng.Item3, 18000, 130000, 170500, 140000, 53505, 450, 5200, 140000,
                A380Source + "；A300-600 AC Dec 2009 WV000", "AB6", "H");
        Add("INIBUILDS_A310_300", "iniBuilds", "A310-300", "A310", "CF6", "CF6-80C2", "Wingtip Fences", 238, 80000, 16400, 114000, 153000, 124000, 60300, 450, 4700, 125000,
            "Microsoft/iniBuilds A310 MSFS Manual p9：80000/114000/153000/124000 kg、60300 kg fuel、238 座及 16400 kg cargo", "313", "H");

        // iniBuilds A320neo, A321LR, A330, A350 and A380.
        Add("INIBUILDS_A320NEO_V2", "iniBuilds", "A320neo V2", "A20N", "LEAP", "LEAP-1A26", "Sharklets", 180, 44200, 9440, 64300, 79000, 67400, 18636, 450, 2300, 66000,
            A380Source + "；79 t A320neo 参考；基本油箱 23740 L × 0.785 kg/L 密度假设", "32N");
        // The variant suffix LEAP_3ACT gives Id INIBUILDS_A321LR_LEAP_3ACT. The wing text contains
        // "Sharklet", so the sharklet flag is true.
        Add("INIBUILDS_A321LR", "iniBuilds", "A321LR", "A21N", "LEAP_3ACT", "LEAP-1A32", "Sharklets / 3 ACT", 220, 50100, 12000, 75600, 97000, 79200, 25857, 450, 2700, 82000,
            A380Source + "；A321neo 97 t 包线、3 ACT 32940 L × 0.785 kg/L；附加油箱占用货舱，货物预算并非全部货舱结构容量", "32Q");
        Add("INIBUILDS_A330_200", "iniBuilds", "A330-200", "A332", "TRENT", "Trent 700", "标准翼尖", 260, 120000, 25000, 170000, 233000, 182000, 109185, 470, 5600, 190000,
            A380Source + "；A330 WV022 233/182/170 t、139090 L × 0.785 kg/L", "332", "H");
        Add("INIBUILDS_A330_300", "iniBuilds", "A330-300", "A333", "TRENT", "Trent 700", "标准翼尖", 290, 120000, 25000, 175000, 242000, 187000, 109185, 470, 5800, 200000,
            A380Source + "；A330-300 242/187/175 t、139090 L × 0.785 kg/L", "333", "H");
        // Freighter with 0 seats. A333 is not on the 43000 ft list, so it gets 41000.
        Add("INIBUILDS_A330_300P2F", "iniBuilds", "A330-300P2F", "A333", "P2F", "Trent 700 / P2F 参考", "标准翼尖", 0, 113000, 62000, 175000, 233000, 187000, 76561, 470, 5700, 200000,
            A380Source + "；A330-300P2F 233/187/175 t、97530 L × 0.785 kg/L、62 t 业载预算，空重为软件估值", "33Y", "H", true);
        Add("INIBUILDS_A350_900", "iniBuilds", "A350-900", "A359", "XWB84", "Trent XWB-84", "A350 Sharklets", 324, 140000, 30000, 195700, 283000, 207000, 108330, 480, 5700, 220000,
            A380Source + "；A350 AC May 2024 WV020：283/207/195.7 t、138000 L/108330 kg；324 座软件客舱假设", "359", "H");
        // Both A350-900 entries have type A359 and get 43000 ft. The ULR comes second, so a
        // type-only lookup of A359 returns INIBUILDS_A350_900_XWB84.
        Add("INIBUILDS_A350_900ULR", "iniBuilds", "A350-900ULR", "A359", "XWB84", "Trent XWB-84", "A350 Sharklets / ULR", 173, 140000, 22000, 192000, 280000, 205000, 129500, 480, 5700, 220000,
            A380Source + "；A350 AC WV013 ULR：280/205/192 t、165000 L/129500 kg、173 座厂家参考布局；不是普通 A359 油箱叠加", "359", "H");
        Add("INIBUILDS_A350_1000", "iniBuilds", "A350-1000", "A35K", "XWB97", "Trent XWB-97", "A350 Sharklets", 369, 155000, 35000, 223000, 319000, 236000, 124650, 485, 6800, 250000,
            A380Source + "；A350 AC May 2024 WV006：319/236/223 t、158790 L/124650 kg；不采用 2030 年未来 HG 油箱", "351", "H");
        // Passes wake J explicitly, as the A380X does. The freighter value false is the same as
        // the default.
        Add("INIBUILDS_A380", "iniBuilds", "A380-800", "A388", "TRENT", "Trent 900 规划参考", "Wingtip Fences", 555, 276800, 35000, 369000, 575000, 395000, 253983, 480, 12500, 450000,
            "Airbus 官方机场规划资料所列完整重量版本/基本燃油；仅作对应机模的软件规划参考，未读取 iniBuilds 当前机体参数；A380 AC Nov 2024 WV011：575/395/369 t、253983 kg fuel；555 为厂家标准参考布局，空重未从 ini 读取", "388", "J", false);

        // FlyByWire A32NX and A380X.
        Add("FBW_A32NX", "FlyByWire", "A320neo (A32NX)", "A20N", "LEAP", "LEAP-1A26", "Sharklets", 174, 42500, 9435, 64300, 79000, 67400, 19046, 450, 2300, 66000,
            "FlyByWire 官方 Loading/Fuel/Weight：42500/64300/79000/67400 kg、19046 kg fuel、174 座、9435 kg 总舱货；插件默认单人84/行李20 kg，本软件统一80/15 kg 不冒充插件默认", "32N");
        // A type-only lookup of A388 returns the iniBuilds A380, which is added earlier.
        Add("FBW_A380X", "FlyByWire", "A380-800 (A380X)", "A388", "TRENT", "Trent 900", "Wingtip Fences", 484, 300007, 35000, 373000, 510000, 395000, 209993, 480, 12500, 440000,
            "FlyByWire 官方 WV003：300007/373000/510000/395000 kg、484 座；文档燃油正文259471与列表209993 kg冲突，本软件明确采用较低209993 kg保守预算，不声称已校验当前插件精确油箱", "388", "J", false);

        // Aerosoft CRJ v2.
        foreach (var fit in new[]
        {
            ("AEROSOFT_CRJ550", "CRJ550", "CRJ7", 50, 19000.0, 2438.0, 26762.0, 29484.0, 27670.0),
            ("AEROSOFT_CRJ700", "CRJ700", "CRJ7", 70, 19700.0, 2438.0, 28259.0, 34019.0, 30391.0),
            ("AEROSOFT_CRJ900", "CRJ900", "CRJ9", 90, 21500.0, 2756.0, 31751.0, 37421.0, 33340.0),
            ("AEROSOFT_CRJ1000", "CRJ1000", "CRJX", 100, 23500.0, 3257.0, 35154.0, 41640.0, 36968.0)
        })
            Add(fit.Item1, "Aerosoft", fit.Item2, fit.Item3, "CF34", "CF34", "CRJ Winglets", fit.Item4, fit.Item5, fit.Item6, fit.Item7, fit.Item8, fit.Item9, fit.Item3 == "CRJX" ? 8905 : 8781, 440, 1400,
                Math.Max(24000, fit.Item8 * 0.83),
                "Aerosoft CRJ v2 AOM 1-1-9 同列座位/货物/ZFW/TOW/LDW；CRJ550/700 共用 ICAO CRJ7。Transport Canada CRJ OE Report Rev5：700/900 油箱10977 L、1000 油箱11132 L，按参考密度0.8 kg/L向下取整估算油量；550采用共享700机体参考，非读取550实参；空重为估值", fit.Item3 == "CRJ7" ? "CR7" : fit.Item3 == "CRJ9" ? "CR9" : "CRK");

        // iFly 737 MAX 8 / ICAO B38M.
        foreach (var fit in new[] { ("LEAP25", "LEAP-1B25"), ("LEAP27", "LEAP-1B27"), ("LEAP28", "LEAP-1B28") })
            Add("IFLY_737_MAX8", "iFly", "737 MAX 8", "B38M", fit.Item1, fit.Item2, "Advanced Technology Winglets", 189, 45000, 9000, 65952, 82644, 69308, 20730, 450, 2350, 69000,
                "Boeing 737MAX AC Rev K Jul 2025 737-8 同一最大重量列及20730 kg基本燃油；189 座参考布局，不混 737-8-200；iFly 三推力发动机未独立标定耗油，运行空重为估值", "7M8");

        // FlightSim Studio Embraer E-Jets.
        foreach (var fit in new[] { ("FSS_E170", "E170", "E170", 72, 21137.0, 30140.0, 37200.0, 32800.0, 9335.0, 1350.0, "E70"), ("FSS_E190", "E190", "E190", 100, 27753.0, 40800.0, 50300.0, 43000.0, 12971.0, 1750.0, "E90"), ("FSS_E195", "E195", "E195", 116, 28583.0, 42500.0, 50790.0, 45000.0, 12971.0, 1800.0, "E95") })
            Add(fit.Item1, "FlightSim Studio", fit.Item2, fit.Item3, "CF34", "CF34", "Embraer Winglets", fit.Item4, fit.Item5, fit.Item3 == "E170" ? 3000 : 5500, fit.Item6, fit.Item7, fit.Item8, fit.Item9, 440, fit.Item10, fit.Item7 * 0.84, "Embraer 原厂 LR 规格表同列 BOW/MZFW/MTOW/MLW 及按0.803 kg/L列出的燃油质量；单舱标准布局规划、货物预算和油耗为软件估值，不是 FSS 当前安装机型读取", fit.Item11);
        // Adds FSS_E175_LONG and FSS_E175_SHORT, with types E75L and E75S but the same IATA code
        // and a fixed reference value. In the CRJ and E-Jet loops above, reference is derived from
        // take-off weight. CRJ550 gives max(24000, 29484 × 0.83 = 24471.72), and E190 gives 50300
        // × 0.84 = 42252.
        foreach (var fit in new[] { ("LONG", "E75L", "Long Winglets / 长翼型"), ("SHORT", "E75S", "Short Winglets / 短翼型") })
            Add("FSS_E175", "FlightSim Studio", "E175", fit.Item2, fit.Item1, "CF34-8E", fit.Item3, 78, 21886.0, 4000, 31700.0, 38790.0, 34000.0, 9335.0, 440, 1450, 32500,
                "Embraer E175 LR 原厂规格表同列 BOW/MZFW/MTOW/MLW、9335 kg燃油及78座标准单舱参考；FSS官方产品含长短翼型，FAA/ICAO分别E75L/E75S，两个翼型未独立标定耗油及机模重量", "E75");

        // Horizon 787-9.
        foreach (var powerplant in new[] { ("GENX", "GEnx-1B"), ("TRENT", "Trent 1000") })
        {
            // Each powerplant adds both a Horizon 787-9 and an MSFS 787-10, four profiles in all.
            // A type-only lookup of B789 still returns GENERIC_B789, which comes earlier.
            Add("HORIZON_787_9", "Horizon Simulations", "787-9", "B789", powerplant.Item1, powerplant.Item2, "Raked Wingtips", 290, 128000, 25000, 181436, 254011, 192776, 101456, 480, 5600, 200000,
                "Boeing 787-9 基础规划参考，Horizon 官方产品目录；兼容性依安装版本，目录不承诺 MSFS2024 原生适配", "789", "H");
            // 787-10.
            Add("MSFS_787_10", "Microsoft / Working Title", "787-10", "B78X", powerplant.Item1, powerplant.Item2, "Raked Wingtips", 330, 135500, 30000, 192776, 254011, 201848, 101522, 480, 6100, 215000,
                "Boeing 787 AC Rev P 2.1.3 同列重量与101522 kg基本可用燃油、330座参考；MSFS2024官方目录，使用空重为软件估值", "781", "H");
        }

        // MSFS 2024 official 747-8i.
        Add("MSFS_747_8I", "Microsoft / Working Title", "747-8i", "B748", "GENX", "GEnx-2B67", "Raked Wingtips", 410, 220000, 45000, 295000, 447000, 312000, 190000, 490, 11000, 350000,
            "MSFS2024 官方 747-8i 目录；此行完整重量/燃油为向下取整的保守软件预算（295/447/312/190 t），空重、客舱及耗油估算，未声称读取当前机模或精确厂家重量版本", "74H", "H");
    }
}
