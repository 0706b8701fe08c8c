/*
 * Builds the app list from the built-in launcher catalog, then overlays web packages found under
 * the package root. It also keeps a persisted set of removed app names. `Installed` combines three
 * checks: an entry exists, the name is not in the removed set, and any required marker file
 * exists. `Sorted` lists only installed apps, ordered by the chosen mode.
 */
using System.Text.Json;

namespace FlightDeck;

public sealed record AppManifest(string Id, string Name, string Version, string Category, int Weight, string Kind = "builtin", string Entry = "index.html", bool Essential = false);

public sealed class AppCatalog
{
    private readonly string file;
    private readonly string companionMarker;
    private readonly string installMarkers;
    public static string Packages => InstallLocations.PackageRoot;
    public List<AppManifest> Apps { get; } = [];
    /// <summary>
    /// Replaced as a whole by `SetInstalled`, and only after the JSON state file has been written.
    /// </summary>
    public HashSet<string> Removed { get; private set; } = [];
    public AppCatalog(string root)
    {
        file = Path.Combine(root, "installed-apps.json");
        companionMarker = Path.Combine(root, "companion-installed");
        installMarkers = Path.Combine(root, "AppInstalls");
        foreach (string name in LauncherLayout.Catalog)
        {
            bool preview = PreviewAppProducts.Sku(name) is not null;
            // Apps with a preview SKU, and the listed names, get the "飞行工具" category; every other
            // name gets "系统与娱乐".
            string category = preview || name is "飞行" or "SIMBRIEF" or "检查单" or "GSX" or "飞行便签" or "多端伴随" or "滑行摄像头" ? "飞行工具" : "系统与娱乐";
            // Weight is the app's position in `LauncherLayout.Catalog`, which feeds the "按类型"
            // sort. Only "设置" and "应用商店" are marked essential, and `SetInstalled` refuses to
            // remove them.
            Apps.Add(new(name, name, ProductVersion.PublicVersion, category, Array.IndexOf(LauncherLayout.Catalog, name), "builtin", "index.html", name is "设置" or "应用商店"));
        }
        // Runs before the state file is read, so web packages have already replaced built-in
        // entries that share a name or id.
        Reload();
        try
        {
            if (File.Exists(file))
            {
                Removed = JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(file)) ?? [];
            }
            else if (!File.Exists(Path.Combine(root, "launcher.json")))
            {
                Removed = [.. LauncherLayout.OptionalEntertainment];
                SaveInstallState(Removed);
            }
        }
        catch (Exception ex) { App.Log.Write("WARN", "AppStore", "Install state could not be read", ex); }
    }
    public void Reload()
    {
        if (!Directory.Exists(Packages)) return;
        // Finds app.json directly in the package root and one directory level down. A root-level
        // file passes only if the root folder's own name equals its Id.
        foreach (string manifestFile in Directory.EnumerateFiles(Packages, "app.json", SearchOption.TopDirectoryOnly).Concat(Directory.EnumerateDirectories(Packages).Select(x => Path.Combine(x, "app.json")).Where(File.Exists)))
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<AppManifest>(File.ReadAllText(manifestFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Skips manifests that reuse a reserved built-in name, are not of kind "web", or
                // have an invalid id. It also skips any whose folder name differs from the id, or
                // whose entry is invalid or missing on disk.
                if (manifest is null || manifest.Name is "设置" or "应用商店" or "诊断中心" || manifest.Kind != "web" || !ValidId(manifest.Id) || Path.GetFileName(Path.GetDirectoryName(manifestFile)) != manifest.Id || !ValidEntry(manifest.Entry) || !File.Exists(Path.Combine(Packages, manifest.Id, manifest.Entry))) continue;
                // A package replaces any entry with the same name or id, so it overrides a
                // built-in app and any earlier package.
                Apps.RemoveAll(x => x.Name == manifest.Name || x.Id == manifest.Id);
                Apps.Add(manifest);
            }
            catch (Exception ex) { App.Log.Write("WARN", "AppStore", "Invalid application manifest", ex); }
        }
    }
    /// <summary>
    /// Example: "my-app_2" passes; an empty id, or one of 50 or more characters, fails.
    /// </summary>
    public static bool ValidId(string s) => s.Length is > 0 and < 50 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    public static bool ValidEntry(string s) => !Path.IsPathRooted(s) && !s.Contains("..") && !s.Contains(':') && s.EndsWith(".html", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// "多端伴随" uses the companion marker, and preview-SKU apps use AppInstalls/&lt;sku&gt;. Every
    /// other app returns null, meaning no marker is needed.
    /// </summary>
    private string? OptionalInstallMarker(string name) => name == "多端伴随" ? companionMarker : PreviewAppProducts.Sku(name) is { } sku ? Path.Combine(installMarkers, sku) : null;
    /// <summary>
    /// For "飞行" and "语音广播", a built-in entry is not enough: the entry must be a web package whose
    /// entry file exists.
    /// </summary>
    public bool Installed(string name) => Apps.Any(x => x.Name == name && (name is not ("飞行" or "语音广播") || x.Kind == "web" && File.Exists(Path.Combine(Packages, x.Id, x.Entry)))) && !Removed.Contains(name) && (OptionalInstallMarker(name) is not { } marker || File.Exists(marker));
    public AppManifest? Find(string name) => Apps.FirstOrDefault(x => x.Name == name);
    public void SetInstalled(string name, bool installed)
    {
        var app = Find(name);
        if (app is null || (app.Essential && !installed)) return;
        // Works on a copy so that, if saving throws, `Removed` keeps its old contents.
        var next = new HashSet<string>(Removed, Removed.Comparer);
        if (installed) next.Remove(name); else next.Add(name);
        SaveInstallState(next);
        string? marker = OptionalInstallMarker(name);
        if (marker is not null)
        {
            if (installed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                File.WriteAllText(marker, "installed-v1");
            }
            else File.Delete(marker);
        }
        Removed = next;
    }
    private void SaveInstallState(HashSet<string> values)
    {
        // Writes to a .tmp file and then moves it over the target, so the state file is replaced
        // in one step.
        string next = file + ".tmp"; File.WriteAllText(next, JsonSerializer.Serialize(values)); File.Move(next, file, true);
    }
    /// <summary>
    /// "最近使用" sorts by position in `recent`, with unlisted apps last. "按类型" gives flight tools
    /// 0+Weight and others 100+Weight: Weight 5 becomes 5, and Weight 3 in the other category
    /// becomes 103. Any other mode uses key 0. Ties sort by name using case-insensitive zh-CN
    /// ordering.
    /// </summary>
    public IEnumerable<string> Sorted(string mode, IReadOnlyList<string> recent) => Apps.Where(x => Installed(x.Name))
        .OrderBy(x => mode == "最近使用" ? recent.Contains(x.Name) ? recent.ToList().IndexOf(x.Name) : int.MaxValue : mode == "按类型" ? (x.Category == "飞行工具" ? 0 : 100) + x.Weight : 0)
        .ThenBy(x => x.Name, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), true)).Select(x => x.Name);
}
