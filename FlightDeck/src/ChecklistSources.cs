/*
 * Finds checklist source files for a recognised aircraft model in local simulator package folders
 * and turns them into a read-only ChecklistPack. Load chooses a branch by model id, developer,
 * normalised title or the preview flag, and walks candidate package directories from FindPackages
 * lazily, stopping at the first usable file. Except for the a320neo branch, which is handed to
 * ChecklistCatalog, each hit goes through ReadXml. ReadXml reads the XML and an optional
 * localization pack under size limits and hashes them. ParseXml then converts one of two XML
 * layouts into groups of items, throwing InvalidDataException on anything it does not accept.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
namespace FlightDeck;
/// <summary>只读检查单来源：把本机离线制造者的结构化来源确定地转换成只读资料。</summary>
public static partial class ChecklistSources
{
    public const string XmlReference = "https://docs.flightsimulator.com/msfs2024/retail/content-configuration/modular-simobjects/aircraft/checklists/checklist-xml-properties/";
    /// <summary>
    /// Returns null when the model is null, no branch accepts it or no package holds the expected
    /// files.
    /// </summary>
    public static ChecklistPack? Load(ChecklistAircraft? model, string title, string folder, bool preview)
    {
        if (model is null) return null;
        if (model is { Id: "a320neo", Developer: "FlyByWire" })
        {
            var source = ChecklistCatalog.FindA32nx(folder);
            return source is null ? null : ChecklistCatalog.ReadA32nx(source);
        }
        // Entered on preview, an accepted developer or a matching normalised title. If no package
        // holds the XML, control falls through to the checks below, which reject this id and
        // return null.
        if (model.Id == "pc24" && (preview || model.Developer is "Carenado" or "Microsoft" || ChecklistAircraftCatalog.Normalize(title) is "PILATUS PC 24" or "PILATUS PC24"))
            foreach (var package in FindPackages(folder, "fs20-microsoft-aircraft-pc24"))
            {
                var xml = Path.Combine([package, "content", "html_ui", "airplanes", "mscarenado_pc24", "checklist", "epic2_checklist.xml"]);
                // The preview entry, not the caller's model, is passed on, so the pack key and
                // display name come from Previews.
                if (File.Exists(xml)) return ReadXml(xml, null, Previews["pc24"]);
            }
        if (model.Id == "c25c" && (preview || model.Developer == "Asobo" || ChecklistAircraftCatalog.Normalize(title) is "CESSNA CITATION CJ4" or "CESSNA CITATION CJ4 TEXTRON AVIATION"))
            foreach (var package in FindPackages(folder, "fs24-asobo-aircraft-cj4"))
            {
                var xml = Path.Combine([package, "content", "html_ui", "airplanes", "asobo_cj4", "checklist", "checklist.xml"]);
                if (File.Exists(xml)) return ReadXml(xml, null, Previews["cj4"]);
            }
        // From here on only an empty developer or the one named developer is accepted, and only
        // for the A340 id and the three A350 ids.
        if (model.Developer is not ("" or "iniBuilds")) return null;
        var a340 = model.Id == "a340300";
        if (!a340 && model.Id is not ("a359" or "a359ulr" or "a35k")) return null;
        var packageId = a340 ? "inibuilds-aircraft-a340" : "inibuilds-aircraft-a350";
        foreach (var package in FindPackages(folder, packageId))
        {
            var airplane = Path.Combine(package, "SimObjects", "Airplanes", a340 ? "inibuilds-a340" : "A350");
            var presets = Path.Combine(airplane, "presets", "inibuilds");
            if (!Directory.Exists(presets) || !PluginInventory.SafeLocalPath(presets)) continue;
            var exact = FindMatchingPreset(presets, title);
            // Without a preset whose title matches, a non-preview model with an empty developer
            // tries the next package. Preview or an explicit developer falls back to a default
            // cabin preset.
            if (exact is null && !preview && model.Developer != "iniBuilds") continue;
            // The A340 file sits under common and ignores presets; the A350 file lives in the
            // matched preset or a default chosen by id. Example: a35k with no match resolves to
            // presets/A350-1000_Default_Cabin/checklist/A35K_checklist.xml.
            var xml = a340
                ? Path.Combine(airplane, "common", "checklist", "A340_300_Checklist.xml")
                : Path.Combine(exact ?? Path.Combine(presets, model.Id == "a359ulr" ? "A350-900_Default_Cabin_ULR" : model.Id == "a35k" ? "A350-1000_Default_Cabin" : "A350-900_Default_Cabin"), "checklist", model.Id == "a35k" ? "A35K_checklist.xml" : "A359_checklist.xml");
            var language = Path.Combine(package, "en-US.locPak");
            // Both the checklist and en-US.locPak must exist. For A350 the caller's model is kept
            // but its developer is filled in, so an empty developer is replaced.
            if (File.Exists(xml) && File.Exists(language)) return ReadXml(xml, language, a340 ? Previews["a340"] : model with { Developer = "iniBuilds" });
        }
        return null;
    }
    /// <summary>
    /// Returns the first preset directory whose aircraft.cfg has a title line that normalises to
    /// the same text as the given title, or null for a blank title.
    /// </summary>
    private static string? FindMatchingPreset(string presets, string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        var expected = ChecklistAircraftCatalog.Normalize(title);
        // Only the first 32 subdirectories are examined, in file system enumeration order.
        foreach (var directory in Directory.EnumerateDirectories(presets).Take(32))
        {
            var cfg = Path.Combine(directory, "config", "aircraft.cfg");
            if (!File.Exists(cfg) || !PluginInventory.SafeLocalPath(cfg)) continue;
            // ReadFile throws on an empty config or one over 256 KiB, so such a file ends the
            // search with an exception rather than being skipped.
            var text = Encoding.UTF8.GetString(ReadFile(cfg, 262144));
            // Matches quoted title values of 1 to 256 characters on any line, case-insensitively.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, "(?im)^\\s*title\\s*=\\s*\"([^\"]{1,256})\""))
                if (ChecklistAircraftCatalog.Normalize(match.Groups[1].Value) == expected) return directory;
        }
        return null;
    }
    /// <summary>
    /// A lazy iterator, so Load stops probing roots once it returns.
    /// </summary>
    private static IEnumerable<string> FindPackages(string folder, string packageId)
    {
        foreach (var root in ChecklistCatalog.PackageRoots(folder))
        {
            // A root that is itself the package folder is yielded as is and not searched inside.
            if (Path.GetFileName(Path.TrimEndingDirectorySeparator(root)).Equals(packageId, StringComparison.OrdinalIgnoreCase))
            {
                if (PluginInventory.SafeLocalPath(root) && Directory.Exists(root)) yield return root;
                continue;
            }
            // Otherwise the package is probed directly under the root and under five known
            // subfolders.
            foreach (var raw in new[] { root, Path.Combine(root, "Community"), Path.Combine(root, "Community2024"), Path.Combine(root, "StreamedPackages"), Path.Combine(root, "Official2020"), Path.Combine(root, "Official2024") })
            {
                var package = Path.Combine(raw, packageId);
                if (Directory.Exists(package) && PluginInventory.SafeLocalPath(package)) yield return package;
            }
        }
    }
    public static ChecklistPack ReadXml(string path, string? languagePath, ChecklistAircraft model)
    {
        var bytes = ReadFile(path, 1_048_576);
        var localization = languagePath is null ? Array.Empty<byte>() : ReadFile(languagePath, 1_048_576);
        // The localization bytes are hashed after the XML, so a change in either file yields a new
        // digest and a new pack id.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        incremental.AppendData(bytes);
        incremental.AppendData(localization);
        return ParseXml(bytes, localization, model, Convert.ToHexString(incremental.GetHashAndReset()));
    }
    public static ChecklistPack ParseXml(byte[] bytes, byte[] localization, ChecklistAircraft model, string digest)
    {
        // Enforces the sizes ReadXml guarantees, plus a digest of 8 to 64 hex characters, for
        // callers that pass bytes directly.
        if (bytes.Length is < 1 or > 1_048_576 || localization.Length > 1_048_576 || digest.Length is < 8 or > 64 || !digest.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("清单来源格式无效。");
        // DTDs are prohibited and no resolver is set, so no external entities are fetched; the
        // document size is also capped.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_048_576, IgnoreComments = true };
        using var reader = System.Xml.XmlReader.Create(new MemoryStream(bytes, false), settings);
        var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("检查单 XML 缺少根元素。");
        var groups = new List<ChecklistGroup>();
        JsonElement? strings = null;
        if (root.Name == "Checklist")
        {
            foreach (var list in root.Elements("Group").Elements("List"))
            {
                // Item ids are "group:index", where group is the count before this list is added.
                // Actionable items become ITEM, note and title become headers, and any other or
                // missing type throws.
                var items = list.Elements("Item").Select((node, index) => node.Attribute("type")?.Value switch
                {
                    "actionable" => new ChecklistItem($"{groups.Count}:{index}", Text(node.Element("LabelText")?.Value), "", Text(node.Element("ActionText")?.Value), "ITEM"),
                    "note" or "title" => new ChecklistItem($"{groups.Count}:{index}", Text(node.Element("Text")?.Value), "", "", "SUBLISTHEADER"),
                    _ => throw new InvalidDataException("检查单项目类型暂不支持。")
                }).ToArray();
                Add(Text(list.Attribute("name")?.Value), items);
            }
        }
        else if (root.Name == "SimBase.Document" && (string?)root.Attribute("Type") == "Checklist")
        {
            var content = localization.AsMemory();
            // Strips a leading UTF-8 byte order mark before the bytes reach the JSON parser.
            if (localization.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) content = content.Slice(3);
            // Empty localization leaves strings null, so any "TT:" text later throws in Text.
            using var localizationDocument = content.IsEmpty ? null : JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 12, AllowTrailingCommas = true });
            // GetProperty throws KeyNotFoundException if either property is absent.
            strings = localizationDocument?.RootElement.GetProperty("LocalisationPackage").GetProperty("Strings");
            foreach (var page in (root.Element("Checklist.Checklist") ?? throw new InvalidDataException("缺少检查单流程。")).Elements("Step").Elements("Page"))
            {
                var items = new List<ChecklistItem>();
                AddBlock(page, items, 0);
                Add(Text(page.Attribute("SubjectTT")?.Value, strings), items);
            }
        }
        else throw new InvalidDataException("检查单 XML 格式暂不支持。");
        // Flattens nested Blocks into one item list: each Block adds a header followed by its
        // contents. Levels 0 to 8 are allowed, and any element other than Block or Checkpoint with
        // CheckpointDesc throws.
        void AddBlock(XElement container, List<ChecklistItem> items, int level)
        {
            if (level > 8) throw new InvalidDataException("检查单分组嵌套过深。");
            foreach (var node in container.Elements())
            {
                // Ids use the running item count, so they stay unique across nesting levels within
                // a page.
                var id = $"{groups.Count}:{items.Count}";
                if (node.Name == "Block")
                {
                    items.Add(new ChecklistItem(id, Text(node.Attribute("SubjectTT")?.Value, strings), "", "", "SUBLISTHEADER"));
                    AddBlock(node, items, level + 1);
                }
                else if (node.Name == "Checkpoint" && node.Element("CheckpointDesc") is { } checkpoint)
                    items.Add(new ChecklistItem(id, Text(checkpoint.Attribute("SubjectTT")?.Value, strings), "", Text(checkpoint.Attribute("ExpectationTT")?.Value, strings), "ITEM"));
                else
                    throw new InvalidDataException("检查单引用或条件流程暂不支持。");
            }
        }
        void Add(string name, IReadOnlyList<ChecklistItem> items)
        {
            // Empty lists and pages are dropped silently; at most 64 groups are kept, each with at
            // most 200 items.
            if (items.Count == 0) return;
            if (groups.Count >= 64 || items.Count > 200) throw new InvalidDataException("检查单阶段范围超出限制。");
            groups.Add(new ChecklistGroup(name, items));
        }
        // The whole pack needs at least one group and no more than 900 items in total.
        if (groups.Count is 0 or > 900 || groups.Sum(group => group.Items.Count) > 900) throw new InvalidDataException("检查单项目数量无效。");
        return new ChecklistPack($"{model.Key}-{digest}", $"{model.DisplayName} · 原始检查单", groups);
    }
    private static string Text(string? value, JsonElement? strings)
    {
        // Text without a case-insensitive "TT:" prefix is used literally. Otherwise the rest of
        // the string is looked up as a key in the localization table and must map to a JSON
        // string.
        if (value is null || !value.StartsWith("TT:", StringComparison.OrdinalIgnoreCase)) return Text(value);
        if (strings is { } table && table.TryGetProperty(value[3..], out var text) && text.ValueKind == JsonValueKind.String) return Text(text.GetString());
        throw new InvalidDataException("本机语言包缺少检查单文字。");
    }
    internal static string Text(string? value)
    {
        // Null becomes empty and therefore throws; the trimmed text must be 1 to 320 characters.
        var text = value?.Trim() ?? "";
        if (text.Length is < 1 or > 320) throw new InvalidDataException("检查单文字缺失或超长。");
        return text;
    }
    private static byte[] ReadFile(string path, int limit)
    {
        if (!PluginInventory.SafeLocalPath(path)) throw new InvalidDataException("检查单来源路径无效。");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over the limit are rejected before allocation, so the int cast
        // cannot overflow.
        if (stream.Length < 1 || stream.Length > limit) throw new InvalidDataException("检查单资料超出大小限制。");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>
    /// Fixed models keyed by short names. Load uses the pc24, cj4 and a340 entries as the models
    /// for those sources.
    /// </summary>
    public static IReadOnlyDictionary<string, ChecklistAircraft> Previews { get; } = new Dictionary<string, ChecklistAircraft>
    {
        ["fbw"] = new("a320neo", "Airbus A320neo", "A20N", "FlyByWire"),
        ["a340"] = new("a340300", "Airbus A340-300", "A343", "iniBuilds"),
        ["a359"] = new("a359", "Airbus A350-900", "A359", "iniBuilds"),
        ["a359ulr"] = new("a359ulr", "Airbus A350-900 ULR", "A359", "iniBuilds"),
        ["a35k"] = new("a35k", "Airbus A350-1000", "A35K", "iniBuilds"),
        ["cj4"] = new("c25c", "Cessna Citation CJ4", "C25C", "Asobo"),
        ["pc24"] = new("pc24", "Pilatus PC-24", "PC24", "Carenado")
    };
}
