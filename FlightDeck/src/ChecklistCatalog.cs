/*
 * Builds checklists for one aircraft type, either from a fixed personal pack or by finding,
 * reading and parsing the aircraft's JSON5 checklist file in the package folders. PackageRoots
 * supplies folders, FindA32nx probes fixed subpaths under them, ReadA32nx bounds and hashes the
 * file, and ParseA32nx normalizes it with NormalizeJson5, then validates each group and item
 * through Read. Item keys combine group and item position, and ManualKey prefixes them with the
 * pack identity, which for parsed packs embeds the content hash. ChecklistSensing separately
 * debounces two live signals so that items tied to them can count as done.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace FlightDeck;

public sealed record ChecklistPack(string Identity, string Name, IReadOnlyList<ChecklistGroup> Groups);
public sealed record ChecklistWish(string Aircraft, string Notes, DateTimeOffset CreatedUtc);

public sealed class ChecklistPreferences {
    public bool Automatic { get; set; } = true;
    public bool SnapWindow { get; set; } = true;
    public bool PreviewA32nx { get; set; }
    public string PreviewSource { get; set; } = "";
    public string PackageFolder { get; set; } = "";
    public Dictionary<string, string> UserSources { get; set; } = [];
    public Dictionary<string, bool> Manual { get; set; } = [];
    public List<ChecklistWish> Wishes { get; set; } = [];
}

public static class ChecklistCatalog {
    public const string A32nx = "flybywire-a32nx";
    public const string A32nxSource = "https://github.com/flybywiresim/aircraft/blob/master/fbw-a32nx/src/base/flybywire-aircraft-a320-neo/config/a32nx/a320-251n/checklists.json5";
    /// <summary>
    /// These two strings serve both as the variable names matched in ParseA32nx conditions and as
    /// the Signal values that ChecklistSensing.Checked switches on.
    /// </summary>
    public const string SeatBelt = "CABIN SEATBELTS ALERT SWITCH";
    public const string Beacon = "LIGHT BEACON";
    const string Package = "flybywire-aircraft-a320-neo";
    /// <summary>
    /// The limit is in bytes for ReadA32nx but in characters for ParseA32nx.
    /// </summary>
    const int MaximumBytes = 256 * 1024;

    public static bool IsA32nx(string title) {
        // The cheap substring test runs before Identify, so most titles are rejected without a
        // catalog lookup. A match also needs the identified Id and Developer to agree.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 256) return false;
        if (!title.Contains("A32NX", StringComparison.OrdinalIgnoreCase)
            && !title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase)) return false;
        var aircraft = ChecklistAircraftCatalog.Identify(title);
        return aircraft is not null && aircraft.Id == "a320neo" && aircraft.Developer == "FlyByWire";
    }
    /// <summary>
    /// Keys follow the same "group:index" form as parsed items, e.g. the second row of group 1 is
    /// "1:1".
    /// </summary>
    static ChecklistGroup PersonalGroup(string title, int group, params string[] rows) => new(title,
        [.. rows.Select((row, index) => new ChecklistItem($"{group}:{index}", row, ""))]);
    public static ChecklistPack Personal { get; } = new("personal-v1", "个人辅助清单", [
        PersonalGroup("起飞前", 0, "飞行计划与机场资料已检查", "燃油与配载已核对", "天气与备降已检查"),
        PersonalGroup("巡航", 1, "燃油与航路进度已检查", "目的地天气已检查"),
        PersonalGroup("到达", 2, "到达程序与跑道已确认", "着陆准备已完成")
    ]);
    /// <summary>
    /// Appending the model key makes ManualKey distinct per aircraft while the groups stay shared,
    /// e.g. "personal-v1-" plus the key.
    /// </summary>
    public static ChecklistPack PersonalFor(ChecklistAircraft? model) => model is null ? Personal
        : Personal with { Identity = Personal.Identity + "-" + model.Key };

    // FBW ships its checklist inside the package. The public store's local A32NX
    // marketplace package uses the Community2024 layout; pool/root folders are
    // also searched without recursive enumeration. Only this exact location is
    // read, and every candidate still passes the bounded validating parser.
    public static string? FindA32nx(string? selectedFolder) {
        // A root already named after the package is probed directly. Otherwise three fixed
        // subfolders are tried, and the first existing file in that order wins.
        foreach (var root in PackageRoots(selectedFolder))
            foreach (var candidate in Path.GetFileName(Path.TrimEndingDirectorySeparator(root)).Equals(Package, StringComparison.OrdinalIgnoreCase)
                ? (IEnumerable<string>)[root]
                : [Path.Combine(root, Package), Path.Combine(root, "Community", Package), Path.Combine(root, "Community2024", Package)]) {
                var file = Path.Combine(candidate, "config", "a32nx", "a320-251n", "checklists.json5");
                if (PluginInventory.SafeLocalPath(file) && File.Exists(file)) return file;
            }
        return null;
    }
    internal static IReadOnlyList<string> PackageRoots(string? selectedFolder) {
        // A chosen folder replaces discovery entirely. If that folder fails the path check, the
        // result is empty rather than falling back to the option files.
        if (!string.IsNullOrWhiteSpace(selectedFolder)) return PluginInventory.SafeLocalPath(selectedFolder) ? [selectedFolder] : [];
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] userOptions = [Path.Combine(appData, "Microsoft Flight Simulator 2024", "UserCfg.opt"),
            Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")];
        foreach (var user in userOptions)
        {
            try {
                // Files over 1 MiB are skipped so an unexpected file is never read line by line in
                // full.
                if (!PluginInventory.SafeLocalPath(user) || !File.Exists(user) || new FileInfo(user).Length > 1024 * 1024) continue;
                foreach (var line in File.ReadLines(user)) {
                    // Only a whole line of the form InstalledPackagesPath "folder" matches. The
                    // quoted part becomes a root, and the case-insensitive set drops duplicates
                    // found in both files.
                    var match = System.Text.RegularExpressions.Regex.Match(line,
                        "^\\s*InstalledPackagesPath\\s+\"([^\"]+)\"\\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    if (match.Success && PluginInventory.SafeLocalPath(match.Groups[1].Value)) roots.Add(match.Groups[1].Value);
                }
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return [.. roots];
    }
    public static ChecklistPack ReadA32nx(string path) {
        if (!PluginInventory.SafeLocalPath(path)) throw new InvalidDataException("检查单来源路径无效。");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 1 || stream.Length > MaximumBytes) throw new InvalidDataException("检查单文件大小超出范围。");
        var bytes = new byte[(int)stream.Length];
        // The hash below covers the raw bytes, including any byte-order mark, so any edit to the
        // file yields a new pack identity.
        stream.ReadExactly(bytes);
        return ParseA32nx(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'),
            Convert.ToHexString(SHA256.HashData(bytes)));
    }
    public static ChecklistPack ParseA32nx(string text, string digest) {
        // SHA-256 hex is 64 characters, within the accepted 8 to 64 range.
        if (text.Length is < 1 or > MaximumBytes || digest.Length is < 8 or > 64
            || !digest.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("检查单文件标识无效。");
        using var document = JsonDocument.Parse(NormalizeJson5(text), new JsonDocumentOptions {
            AllowTrailingCommas = true, MaxDepth = 24 });
        // A file needs 1 to 48 groups. Each group may hold 0 to 120 items.
        if (!document.RootElement.TryGetProperty("checklists", out var groups) || groups.ValueKind != JsonValueKind.Array
            || groups.GetArrayLength() is < 1 or > 48)
            throw new InvalidDataException("检查单分组格式无法识别。");
        var built = new List<ChecklistGroup>();
        foreach (var rawGroup in groups.EnumerateArray()) {
            var name = Read(rawGroup, "name", 100);
            var items = new List<ChecklistItem>();
            if (name.Length == 0 || !rawGroup.TryGetProperty("items", out var rawItems)
                || rawItems.ValueKind != JsonValueKind.Array || rawItems.GetArrayLength() > 120)
                throw new InvalidDataException("检查单条目格式无法识别。");
            foreach (var raw in rawItems.EnumerateArray()) {
                // A missing type counts as ITEM. Only LINE entries may omit the item text.
                var type = Read(raw, "type", 20); if (type.Length == 0) type = "ITEM";
                if (type is not ("ITEM" or "LINE" or "SUBLISTHEADER" or "SUBLISTITEM"))
                    throw new InvalidDataException("检查单条目类型暂不支持。");
                var label = Read(raw, "item", 240);
                if (label.Length == 0 && type != "LINE") throw new InvalidDataException("检查单缺少条目文本。");
                string? signal = null;
                // A signal is attached only when the item has exactly one condition, the variable
                // is one of the two known names, the comparison is absent or EQ, and the expected
                // result is the number 1. Anything else leaves the item manual.
                if ((type == "ITEM" || type == "SUBLISTITEM")
                    && raw.TryGetProperty("condition", out var conditions) && conditions.ValueKind == JsonValueKind.Array
                    && conditions.GetArrayLength() == 1) {
                    var condition = conditions[0];
                    var simVariable = Read(condition, "varName", 100);
                    var comparison = Read(condition, "comp", 4);
                    if (simVariable is SeatBelt or Beacon && comparison is "" or "EQ"
                        && condition.TryGetProperty("result", out var expected) && expected.ValueKind == JsonValueKind.Number
                        && expected.TryGetDouble(out var signalValue) && signalValue == 1) signal = simVariable;
                }
                // built.Count is still this group's index because the group is added only after
                // its items, e.g. the third item of the first group is "0:2".
                items.Add(new($"{built.Count}:{items.Count}", label, Read(raw, "action", 240),
                    Read(raw, "result", 240), type, signal));
            }
            built.Add(new(name, items));
        }
        return new(A32nx + "/" + digest, "FlyByWire A32NX · A320-251N", built);
    }
    static string Read(JsonElement item, string key, int maximum) {
        // A missing, non-string or non-object value yields "" so callers can apply defaults. A
        // present string that is too long or holds control characters other than tab and line
        // breaks throws instead.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(key, out var value)
            || value.ValueKind != JsonValueKind.String)
            return "";
        var text = value.GetString()?.Trim() ?? "";
        if (text.Length > maximum || text.Any(character => char.IsControl(character)
            && character is not ('\t' or '\n' or '\r'))) throw new InvalidDataException("检查单文本超出范围。");
        return text;
    }
    // FBW ships JSON5: unquoted keys, single quotes, comments, and trailing
    // commas. Convert only those syntactic non-JSON cases before the strict
    // parser; all values remain JSON strings and validated item types.
    static string NormalizeJson5(string text) {
        var output = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length;) {
            var c = text[index];
            // The comment is consumed up to but not including the line break, which the next pass
            // copies, so line structure survives.
            if (c == '/' && index + 1 < text.Length && text[index + 1] == '/') {
                while (index < text.Length && text[index] is not ('\n' or '\r')) index++;
                output.Append(' ');
            } else if (c == '/' && index + 1 < text.Length && text[index + 1] == '*') {
                var end = text.IndexOf("*/", index + 2, StringComparison.Ordinal);
                // An unclosed block comment throws rather than silently swallowing the rest of the
                // file.
                if (end < 0) throw new InvalidDataException("检查单注释未闭合。");
                index = end + 2; output.Append(' ');
            } else if (c == '"' || c == '\'') {
                // Both quote styles are emitted as double-quoted strings. An escaped single quote
                // becomes bare, and a raw double quote inside a single-quoted string is escaped,
                // e.g. 'it\'s "x"' becomes "it's \"x\"".
                var quote = c; output.Append('"'); index++; var closed = false;
                while (index < text.Length) {
                    c = text[index++];
                    if (c == quote) { closed = true; break; }
                    if (c == '\\' && index < text.Length) {
                        var escaped = text[index++];
                        if (escaped == '\'') output.Append('\'');
                        else output.Append('\\').Append(escaped);
                    }
                    else if (c == '"') output.Append("\\\"");
                    else output.Append(c);
                }
                if (!closed) throw new InvalidDataException("检查单字符串未闭合。");
                output.Append('"');
            } else if (char.IsAsciiLetter(c) || c is '$' or '_') {
                var start = index++;
                while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] is '$' or '_')) index++;
                var afterName = index;
                while (afterName < text.Length && char.IsWhiteSpace(text[afterName])) afterName++;
                // A bare word is quoted only when a colon follows, so true, false and null values
                // pass through unquoted. For example, name: 'A' becomes "name": "A".
                var quoted = afterName < text.Length && text[afterName] == ':';
                if (quoted) output.Append('"');
                output.Append(text, start, index - start);
                if (quoted) output.Append('"');
            } else { output.Append(c); index++; }
        }
        return output.ToString();
    }
    /// <summary>
    /// For example, "personal-v1/0:2" or the parsed pack identity followed by "/1:4".
    /// </summary>
    public static string ManualKey(ChecklistPack pack, ChecklistItem item) => pack.Identity + "/" + item.Key;
}

public sealed class ChecklistSensing {
    string identity = "";
    /// <summary>
    /// Each counter saturates at 2. A signal counts as on only after two distinct samples in a row
    /// report it.
    /// </summary>
    DateTimeOffset? lastSample; int belts; int beacon;
    public bool Observe(string aircraft, bool fresh, DateTimeOffset? sample, bool beltSignal, bool beaconSignal) {
        var wasBelts = belts >= 2; var wasBeacon = beacon >= 2;
        // A stale or missing sample, or a different aircraft type, clears all state. It reports a
        // change only if a signal had been on.
        if (!fresh || sample is null || !ChecklistCatalog.IsA32nx(aircraft)) { Reset(); return wasBelts || wasBeacon; }
        // A new aircraft title, a timestamp that goes backwards, or a gap over five seconds
        // restarts counting.
        if (identity != aircraft || lastSample is { } prior && (sample.Value < prior || sample.Value - prior > TimeSpan.FromSeconds(5))) { Reset(); identity = aircraft; }
        // A repeated timestamp does not advance the counters, so polling the same sample twice
        // cannot confirm a signal.
        if (sample != lastSample) {
            lastSample = sample;
            belts = beltSignal ? Math.Min(2, belts + 1) : 0;
            beacon = beaconSignal ? Math.Min(2, beacon + 1) : 0;
        }
        // Returns true only when an on/off state flipped. For example, with belts true at t0, t1
        // and false at t2, the counter goes 1, 2, 0 and the calls return false, true, true.
        return wasBelts != belts >= 2 || wasBeacon != beacon >= 2;
    }
    public bool Checked(ChecklistItem item) => item.Signal switch {
        ChecklistCatalog.SeatBelt => belts >= 2, ChecklistCatalog.Beacon => beacon >= 2, _ => false };
    public void Reset() { lastSample = null; identity = ""; belts = beacon = 0; }
}
