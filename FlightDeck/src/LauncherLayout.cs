using System.Text.Json;

namespace FlightDeck;

/// <summary>A launcher item is an application reference or a folder of application references.</summary>
public sealed class LauncherItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Folder { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Application names held by the item.</summary>
    public List<string> Apps { get; set; } = new();
    // Desktop positions are grid coordinates.
    public int? CellX { get; set; }
    public int? CellY { get; set; }
}

/// <summary>Home pages plus a separate dock.</summary>
public sealed partial class LauncherLayout
{
    public List<LauncherItem> Home { get; set; } = new();
    public List<LauncherItem> Dock { get; set; } = new();
    public DesktopLayoutState Desktop { get; set; } = new();
    public static readonly string[] OptionalEntertainment = {
        "抖音", "腾讯视频", "爱奇艺", "bilibili", "4399"
    };
    public static readonly string[] Catalog = new[] {
        "飞行", "语音广播", "多端伴随", "检查单", "飞行便签", "插件管理", "着陆分析", "五边训练",
        "跑道提醒", "天气预设", "真实天气", "湍流观测", "滑行导航", "GSX", "滑行摄像头"
    }.Concat(OptionalEntertainment).Append("应用商店").Append("设置").ToArray();

    public static LauncherItem App(string name) => new() { Name = name, Apps = new() { name } };

    public static LauncherLayout Default() => new()
    {
        Home = new() { App("飞行"), App("检查单"), App("飞行便签"), App("插件管理"), App("着陆分析"), App("应用商店"), App("设置") },
        Dock = new() { App("飞行"), App("检查单"), App("飞行便签") }
    };

    /// <summary>Load the JSON layout, or the default layout when no file exists.</summary>
    public static LauncherLayout Load(string file)
    {
        if (!File.Exists(file))
        {
            return Default();
        }
        // A file holding the JSON literal null falls back to the default layout; malformed JSON
        // throws.
        var parsed = JsonSerializer.Deserialize<LauncherLayout>(File.ReadAllText(file)) ?? Default();
        parsed.Normalize();
        return parsed;
    }

    public void Save(string file)
    {
        // Writing to a side file and then replacing the target means a failed write leaves the
        // previous layout whole.
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this));
        File.Move(temporary, file, true);
    }

    /// <summary>Move between zones, merge on drop, or reorder within a zone.</summary>
    public bool Move(List<LauncherItem> source, string id, List<LauncherItem> destination, string target, bool merge)
    {
        var item = source.Find(x => x.Id == id); var place = destination.Find(x => x.Id == target);
        // Dropping an item onto itself, or a missing source id, changes nothing and returns false.
        if (item is null || ReferenceEquals(place, item)) return false;
        if (merge && place is not null)
        {
            if (item.Folder) return false; // Avoid ambiguous recursive folders.
            // An app dropped on a plain app turns that target into a folder with a generic name;
            // an existing folder keeps its name.
            var wasFolder = place.Folder; place.Folder = true; if (!wasFolder) { place.Name = "文件夹"; }
            // Distinct keeps each app once when the dropped app is already in the folder.
            place.Apps = place.Apps.Concat(item.Apps).Distinct().ToList();
            source.Remove(item); return true;
        }
        source.Remove(item);
        // An unknown target id appends at the end; otherwise the item takes the target's index,
        // pushing the target right.
        var index = place is null ? destination.Count : destination.IndexOf(place);
        destination.Insert(index, item); return true;
    }

    public void Extract(LauncherItem folder, string app)
    {
        if (!folder.Apps.Remove(app)) return;
        // The app returns to Home only if no plain Home item already holds it; an emptied folder
        // is removed from both zones.
        if (!Home.Any(x => !x.Folder && x.Apps.Contains(app))) Home.Add(App(app)); if (folder.Apps.Count == 0) { Home.Remove(folder); Dock.Remove(folder); }
    }

    /// <summary>
    /// Repairs a loaded layout: empty lists for null ones, no null items and no item with neither a
    /// name nor apps, every id used once across Home and Dock. Apps outside Catalog stay, since web
    /// packages add apps.
    /// </summary>
    public void Normalize()
    {
        static bool Shown(LauncherItem x) => x is not null && (!string.IsNullOrWhiteSpace(x.Name) || x.Apps?.Any(a => !string.IsNullOrWhiteSpace(a)) == true);
        Home = (Home ?? new()).Where(Shown).ToList();
        Dock = (Dock ?? new()).Where(Shown).ToList();
        var ids = new HashSet<string>();
        foreach (var item in Home.Concat(Dock))
        {
            item.Name ??= "";
            item.Apps = (item.Apps ?? new()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (string.IsNullOrWhiteSpace(item.Id) || !ids.Add(item.Id)) { item.Id = Guid.NewGuid().ToString("N"); ids.Add(item.Id); }
        }
        Desktop ??= new();
        Desktop.Normalize();
    }
}
