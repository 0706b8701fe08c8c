/*
 * Finds Community package folders, either from an explicit path or from InstalledPackagesPath
 * lines in user config files, then scans each folder's top-level package directories. For each
 * package it reads manifest.json for identity, version, order hint and dependencies, and
 * layout.json for asset paths. Scan keeps a first-provider map of asset paths to find same-path
 * overrides. It groups packages by id to report duplicates and missing or too-old dependencies,
 * and caps each count with a warning. PreviewOrder and PreviewDependents work on a finished
 * PluginScan, and every file read goes through ReadSmallFile with a size cap for each kind of
 * file.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlightDeck;

internal static partial class PluginInventory
{
    /// <summary>
    /// Size caps in bytes for the config file, each manifest.json and each layout.json.
    /// ReadSmallFile throws InvalidDataException for any file outside 1..cap bytes, so a 600 KB
    /// manifest is reported as unreadable.
    /// </summary>
    private const int ConfigBytes = 1024 * 1024;
    private const int ManifestBytes = 512 * 1024;
    private const int LayoutBytes = 4 * 1024 * 1024;
    /// <summary>
    /// MaxPackages counts directory entries across all roots, including folders for which
    /// ReadPlugin returns null. MaxAssets caps the asset map, and the two sample caps limit how
    /// many conflict entries are recorded.
    /// </summary>
    private const int MaxPackages = 2_500;
    private const int MaxAssets = 350_000;
    private const int MaxConflictSamples = 500;
    private const int MaxDependencySamples = 1_500;
    private static readonly StringComparer IgnoreCase = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Only readable packages with a non-empty hint are grouped, and ReadPlugin upper-cases hints.
    /// Groups are sorted by hint and the packages in each group by id.
    /// </summary>
    internal static IReadOnlyList<PluginOrderGroup> PreviewOrder(PluginScan scan) =>
        scan.Packages.Where(static package => package.Readable && package.OrderHint.Length > 0)
            .GroupBy(static package => package.OrderHint, IgnoreCase)
            .OrderBy(static group => group.Key, IgnoreCase)
            .Select(static group => new PluginOrderGroup(group.Key,
                group.OrderBy(static package => package.Id, IgnoreCase).ToArray()))
            .ToArray();

    /// <summary>
    /// Returns every package that depends on the selection's id, directly or through a chain of
    /// dependencies, found by a breadth-first walk over a reverse dependency index.
    /// </summary>
    internal static IReadOnlyList<CommunityPlugin> PreviewDependents(PluginScan scan, CommunityPlugin selection)
    {
        // Ids are marked when first queued, so cycles such as A needs B and B needs A end. Seeding
        // with the selection keeps it from being queued again.
        HashSet<string> removedIds = new(IgnoreCase) { selection.Id };
        Dictionary<string, CommunityPlugin> affected = new(IgnoreCase);
        // Maps each dependency id to the packages that list it. A package that lists the same id
        // twice appears twice, which is absorbed because affected is keyed by path.
        ILookup<string, CommunityPlugin> dependents = scan.Packages
            .SelectMany(package => package.Dependencies.Select(dependency => (dependency.Id, package)))
            .ToLookup(item => item.Id, item => item.package, IgnoreCase);
        Queue<string> pending = new();
        pending.Enqueue(selection.Id);
        while (pending.TryDequeue(out string? removedId))
        {
            foreach (CommunityPlugin package in dependents[removedId])
            {
                // The selection is excluded by path only, so another package with the same id in a
                // different folder is still reported.
                if (!IgnoreCase.Equals(package.Path, selection.Path))
                {
                    affected.TryAdd(package.Path, package);
                }
                if (removedIds.Add(package.Id))
                {
                    pending.Enqueue(package.Id);
                }
            }
        }
        // Example: C needs B and B needs A. Selecting A finds B, queues B, then finds C, and the
        // result is [B, C] sorted by id.
        return affected.Values.OrderBy(static package => package.Id, IgnoreCase).ToArray();
    }

    /// <summary>
    /// A non-blank selected path is the only source used. Otherwise every config file is read, and
    /// the folders found are merged and returned sorted without duplicates.
    /// </summary>
    internal static IReadOnlyList<string> Discover(string? selected = null, IEnumerable<string>? configFiles = null)
    {
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return CommunityFolders(selected).ToArray();
        }
        // The default is two fixed UserCfg.opt locations, one under roaming application data and
        // one under local application data.
        configFiles ??= new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft Flight Simulator 2024", "UserCfg.opt"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")
        };
        HashSet<string> roots = new(IgnoreCase);
        foreach (string configFile in configFiles)
        {
            try
            {
                // Missing or rejected config paths are skipped. The exceptions caught below are
                // swallowed per file, so one bad config does not stop the others.
                if (!SafeLocalPath(configFile) || !File.Exists(configFile)) continue;
                byte[] content = ReadSmallFile(configFile, ConfigBytes);
                // Splitting on '\n' leaves a '\r' at the end of CRLF lines, and the regex's
                // trailing \s* absorbs it.
                string text = Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
                foreach (string line in text.Split('\n'))
                {
                    // Matches a whole line such as InstalledPackagesPath "D:\Packages". The quoted
                    // value may not contain a quote, and every matching line adds its folders.
                    Match match = Regex.Match(
                        line,
                        "^\\s*InstalledPackagesPath\\s+\"([^\"]+)\"\\s*$",
                        RegexOptions.CultureInvariant);
                    if (match.Success) roots.UnionWith(CommunityFolders(match.Groups[1].Value));
                }
            }
            catch (Exception error) when (
                error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { }
        }
        return roots.Order(IgnoreCase).ToArray();
    }

    /// <summary>
    /// A path that is itself named Community or Community2024 is yielded if it exists. Otherwise
    /// each existing child with one of those names is yielded. SafeLocalPath runs before
    /// GetFullPath, so relative paths never get resolved.
    /// </summary>
    private static IEnumerable<string> CommunityFolders(string path)
    {
        if (!SafeLocalPath(path)) yield break;
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (IsCommunityName(Path.GetFileName(path)))
        {
            if (Directory.Exists(path)) yield return path;
            yield break;
        }
        foreach (string name in new[] { "Community", "Community2024" })
        {
            string candidate = Path.Combine(path, name);
            if (SafeLocalPath(candidate) && Directory.Exists(candidate)) yield return candidate;
        }
    }

    /// <summary>
    /// Each root is enumerated one level deep, and each folder goes through ReadPlugin and then
    /// layout indexing. assets counts packages whose whole layout was indexed. linked counts
    /// readable packages whose layout failed or was skipped or cut short by the asset cap.
    /// </summary>
    internal static PluginScan Scan(IReadOnlyList<string> roots, CancellationToken cancellationToken = default)
    {
        List<string> communityRoots = [];
        List<CommunityPlugin> packages = [];
        List<string> warnings = [];
        List<PluginConflict> conflicts = [];
        Dictionary<string, CommunityPlugin> providers = new(IgnoreCase);
        Dictionary<string, HashSet<string>> assetConflicts = new(IgnoreCase);
        int assets = 0;
        int linked = 0;
        int total = 0;
        bool assetLimit = false;
        bool packageLimit = false;
        bool assetConflictLimit = false;

        foreach (string root in roots.Distinct(IgnoreCase))
        {
            // Cancellation is not caught anywhere here, so it aborts the whole scan with no
            // partial result.
            cancellationToken.ThrowIfCancellationRequested();
            string normalizedRoot = Path.TrimEndingDirectorySeparator(root);
            // A root must itself be named Community or Community2024, which Discover's output
            // satisfies. Any other root is only reported as a warning.
            if (!IsCommunityName(Path.GetFileName(normalizedRoot)) || !SafeLocalPath(root) || !Directory.Exists(root))
            {
                warnings.Add("跳过不可读取的社区目录 · " + root);
                continue;
            }
            communityRoots.Add(root);
            try
            {
                // If enumeration fails partway, the catch below keeps the packages already found
                // and adds a warning.
                foreach (string directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // total is shared across roots and grows even on the check that breaks. Once
                    // the cap is reached, every later root also stops at its first entry.
                    if (total++ >= MaxPackages)
                    {
                        packageLimit = true;
                        break;
                    }
                    // Null means the folder has neither manifest.json nor layout.json. It is not a
                    // package but still counts toward total.
                    CommunityPlugin? package = ReadPlugin(directory, Path.GetFileName(normalizedRoot));
                    if (package == null) continue;
                    packages.Add(package);
                    if (!package.Readable) continue;
                    // Once the asset cap has been hit, later readable packages are not parsed at
                    // all.
                    if (assetLimit)
                    {
                        linked++;
                        continue;
                    }
                    string layoutPath = Path.Combine(package.Path, "layout.json");
                    try
                    {
                        using JsonDocument layout = ReadDocument(layoutPath, LayoutBytes);
                        JsonElement items = layout.RootElement;
                        // A layout without a "content" array is treated like any unreadable layout
                        // by the catch below.
                        if (!items.TryGetProperty("content", out JsonElement content)
                            || content.ValueKind != JsonValueKind.Array)
                        {
                            throw new InvalidDataException("Invalid layout content");
                        }
                        foreach (JsonElement item in content.EnumerateArray())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Entries whose path is missing, over 320 characters, contains a
                            // control character, or fails NormalizeAsset are skipped.
                            string? path = NormalizeAsset(Value(item, "path", 320));
                            if (path == null) continue;
                            // The first package to claim a path owns it, in root and enumeration
                            // order. A repeat of the path inside the same package is ignored.
                            if (providers.TryGetValue(path, out CommunityPlugin? first))
                            {
                                if (first.Path != package.Path)
                                {
                                    // Sets for paths already sampled keep growing past the cap,
                                    // and only new paths are dropped. With 500 paths sampled, a
                                    // third provider of a known path still joins its set.
                                    if (assetConflicts.TryGetValue(path, out HashSet<string>? providersForPath))
                                    {
                                        providersForPath.Add(package.Path);
                                    }
                                    else if (assetConflicts.Count >= MaxConflictSamples)
                                    {
                                        assetConflictLimit = true;
                                    }
                                    else
                                    {
                                        assetConflicts[path] = new HashSet<string>(IgnoreCase)
                                        {
                                            first.Path, package.Path
                                        };
                                    }
                                }
                                continue;
                            }
                            // Checked only for new paths. Reaching the cap stops this layout
                            // partway and prevents indexing of every later package.
                            if (providers.Count >= MaxAssets)
                            {
                                assetLimit = true;
                                break;
                            }
                            providers.Add(path, package);
                        }
                        // A package cut off by the cap counts as linked even though some of its
                        // assets were indexed.
                        if (assetLimit) linked++;
                        else assets++;
                    }
                    catch (Exception error) when (
                        error is IOException or InvalidDataException or UnauthorizedAccessException
                        or JsonException or InvalidOperationException)
                    {
                        // Layout failures produce no warning; they only raise the linked count.
                        linked++;
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                warnings.Add("目录读取未完成 · " + root);
            }
        }

        // All packages, readable or not, are grouped by id. Each duplicated id gives one conflict
        // that lists every path, using the first package's spelling of the id.
        Dictionary<string, CommunityPlugin[]> idGroups = packages
            .GroupBy(static package => package.Id, IgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.ToArray(), IgnoreCase);
        foreach (CommunityPlugin[] group in idGroups.Values.Where(static group => group.Length > 1))
        {
            conflicts.Add(new PluginConflict("同名包", group[0].Id, group.Select(static package => package.Path).ToArray()));
        }
        // Every missing or too-low dependency is counted, but the post-increment records only
        // problems 1 to 1,500. The warning appears once the total exceeds 1,500.
        int dependencyProblemTotal = 0;
        foreach (CommunityPlugin package in packages.Where(static package => package.Readable))
        {
            foreach (PluginDependency dependency in package.Dependencies)
            {
                // A dependency counts as missing only when no scanned package of that id exists,
                // readable or not.
                if (!idGroups.TryGetValue(dependency.Id, out CommunityPlugin[]? providerGroup))
                {
                    if (dependencyProblemTotal++ < MaxDependencySamples)
                        conflicts.Add(new PluginConflict("社区未检出依赖", Requirement(dependency), [package.Path]));
                    continue;
                }
                // The version comparison is skipped when the id has several providers, when the
                // provider is not readable, or when either version does not parse. So an
                // unparsable version never counts as too low.
                if (providerGroup.Length != 1 || !providerGroup[0].Readable
                    || !TryVersion(providerGroup[0].Version, out Version? availableVersion)
                    || !TryVersion(dependency.Version, out Version? requiredVersion)
                    || availableVersion >= requiredVersion) continue;
                if (dependencyProblemTotal++ < MaxDependencySamples)
                    conflicts.Add(new PluginConflict("社区依赖版本偏低", Requirement(dependency),
                        [package.Path, providerGroup[0].Path + " · " + providerGroup[0].Version]));
            }
        }
        // Asset conflicts are appended after the duplicates and dependency problems, sorted by
        // path, each with its provider paths sorted.
        conflicts.AddRange(assetConflicts.OrderBy(static pair => pair.Key, IgnoreCase)
            .Select(static pair => new PluginConflict("同路径资源", pair.Key,
                pair.Value.Order(IgnoreCase).ToArray())));
        if (packageLimit) warnings.Add("目录条目达到 " + MaxPackages.ToString("N0") + " 上限，后续条目未扫描。");
        if (assetLimit) warnings.Add("资源索引达到 " + MaxAssets.ToString("N0") + " 条上限，覆盖预览为部分结果。");
        if (assetConflictLimit)
        {
            warnings.Add("同路径资源仅列出前 " + MaxConflictSamples.ToString("N0") + " 项。相同路径可能是机模补丁的预期覆盖。");
        }
        if (dependencyProblemTotal > MaxDependencySamples)
        {
            warnings.Add("依赖问题仅列出前 " + MaxDependencySamples.ToString("N0") + " 项，共发现 " + dependencyProblemTotal.ToString("N0") + " 项。");
        }
        // Packages are sorted by Title then Label, while conflicts keep their insertion order.
        return new PluginScan(communityRoots,
            packages.OrderBy(static package => package.Title, IgnoreCase)
                .ThenBy(static package => package.Label, IgnoreCase)
                .ToArray(), conflicts, warnings, assets, linked);
    }

    /// <summary>
    /// Returns null only when the folder has neither manifest.json nor layout.json, and otherwise
    /// always returns a record. The id is the folder name, never a manifest field.
    /// </summary>
    private static CommunityPlugin? ReadPlugin(string path, string folder)
    {
        string id = Path.GetFileName(path);
        try
        {
            // Reparse points such as symbolic links or junctions are not opened. They get the flag
            // argument true and no problem text. A failure from GetAttributes is caught below.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                return new CommunityPlugin(id, folder, path, id, "", "UNKNOWN", "", "",
                    Array.Empty<PluginDependency>(), true, null);
            }
            string manifest = Path.Combine(path, "manifest.json");
            if (!File.Exists(manifest))
            {
                // A folder with layout.json but no manifest.json is still listed, with a problem
                // text.
                return File.Exists(Path.Combine(path, "layout.json"))
                    ? new CommunityPlugin(id, folder, path, id, "", "UNKNOWN", "", "",
                        Array.Empty<PluginDependency>(), false, "缺少 manifest.json")
                    : null;
            }
            using JsonDocument document = ReadDocument(manifest, ManifestBytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new CommunityPlugin(id, folder, path, id, "", "UNKNOWN", "", "",
                    Array.Empty<PluginDependency>(), false, "清单需要 JSON 对象");
            }
            List<PluginDependency> dependencies = [];
            if (root.TryGetProperty("dependencies", out JsonElement dependencyList)
                && dependencyList.ValueKind == JsonValueKind.Array)
            {
                // Only the first 128 entries are read. Entries without a usable name are dropped,
                // and a version may be empty.
                foreach (JsonElement item in dependencyList.EnumerateArray().Take(128))
                {
                    string dependencyId = Value(item, "name", 128);
                    if (dependencyId.Length > 0)
                    {
                        dependencies.Add(new PluginDependency(
                            dependencyId, Value(item, "package_version", 48)));
                    }
                }
            }
            string title = Value(root, "title", 180);
            // An empty content type becomes UNKNOWN and an empty title falls back to the id.
            string type = Value(root, "content_type", 32).ToUpperInvariant();
            return new CommunityPlugin(id, folder, path, title.Length == 0 ? id : title,
                Value(root, "creator", 100), type.Length == 0 ? "UNKNOWN" : type,
                Value(root, "package_version", 48),
                Value(root, "package_order_hint", 64).ToUpperInvariant(), dependencies, false, null);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                                      or JsonException)
        {
            // Any read or parse failure still yields a record titled with the id, carrying a
            // problem text.
            return new CommunityPlugin(id, folder, path, id, "", "UNKNOWN", "", "",
                Array.Empty<PluginDependency>(), false, "清单不可读取或格式无效");
        }
    }

    /// <summary>
    /// Example: id "a-lib" with version "2.0" gives "a-lib · 2.0", and with an empty version just
    /// "a-lib".
    /// </summary>
    private static string Requirement(PluginDependency dependency) =>
        dependency.Id + (dependency.Version.Length == 0 ? "" : " · " + dependency.Version);

    private static bool TryVersion(string value, out Version version)
    {
        if (Version.TryParse(value, out Version? parsed))
        {
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            return true;
        }
        version = new Version();
        return false;
    }

    /// <summary>
    /// Returns "" when the node is not an object, the key is absent, or the value is not a string.
    /// It also returns "" when the trimmed text is over maxLength or has a control character, so an
    /// over-long value counts as absent rather than truncated.
    /// </summary>
    private static string Value(JsonElement node, string key, int maxLength)
    {
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(key, out JsonElement value)
            || value.ValueKind != JsonValueKind.String) return "";
        string result = value.GetString()?.Trim() ?? "";
        return result.Length <= maxLength && result.All(static c => !char.IsControl(c)) ? result : "";
    }

    /// <summary>
    /// Backslashes become slashes. Empty paths, any colon, empty segments from leading, trailing or
    /// doubled slashes, and "." or ".." segments are rejected. Example: "A\\b.bin" becomes
    /// "A/b.bin", "/x" is rejected, and anything under ContentInfo/ is dropped; case is kept.
    /// </summary>
    private static string? NormalizeAsset(string path)
    {
        path = path.Replace('\\', '/');
        if (path.Length == 0 || path.Contains(':') || path.Split('/').Any(static part => part is "" or "." or ".."))
            return null;
        return path.StartsWith("ContentInfo/", StringComparison.OrdinalIgnoreCase) ? null : path;
    }

    private static bool IsCommunityName(string? value) =>
        IgnoreCase.Equals(value, "Community") || IgnoreCase.Equals(value, "Community2024");

    /// <summary>
    /// A leading UTF-8 BOM is cut off so the parser starts at the JSON text. Depth is capped at 24,
    /// and trailing commas are accepted.
    /// </summary>
    private static JsonDocument ReadDocument(string path, int maxLength)
    {
        byte[] content = ReadSmallFile(path, maxLength);
        ReadOnlyMemory<byte> data = content.AsMemory();
        if (content.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) data = data[3..];
        return JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 24, AllowTrailingCommas = true });
    }

    /// <summary>
    /// True only for a fully qualified local path, file or folder, free of control characters;
    /// network and device paths (\\server, \\?\, \\.\, or the same with forward slashes) are
    /// refused. It never throws and does not check that the path exists.
    /// </summary>
    internal static bool SafeLocalPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && !path.Any(char.IsControl) && Path.IsPathFullyQualified(path)
        && !(path.Length > 1 && path[0] is '\\' or '/' && path[1] is '\\' or '/');

    /// <summary>
    /// Every caller gets the SafeLocalPath check here, and both empty and oversized files are
    /// rejected. The sharing flags let other processes keep writing to or deleting the file while
    /// it is read. If the file shrinks before ReadExactly finishes, the EndOfStreamException it
    /// throws is an IOException that callers already catch.
    /// </summary>
    private static byte[] ReadSmallFile(string path, int maxLength)
    {
        if (!SafeLocalPath(path)) throw new InvalidDataException("Unsafe file location");
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < 1 || stream.Length > maxLength) throw new InvalidDataException("File size is outside the scan limit");
        byte[] content = new byte[(int)stream.Length];
        stream.ReadExactly(content);
        return content;
    }
}
