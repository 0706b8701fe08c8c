/*
 * Disables and restores add-on package folders by moving them between a folder named Community or
 * Community2024 and a sibling holding folder, and lists the packages that are currently held. Held
 * scans the holding folder beside each given folder, and Move validates the folder name and every
 * path it touches, then moves one directory. Both use Holding to derive the sibling path and
 * CheckHolding to require the exact marker file, so an existing holding folder without that marker
 * stops the call with an exception. Physical rejects any path that is a link or mount point or
 * sits under one.
 */
namespace FlightDeck;

using System.Diagnostics;

internal sealed record HeldCommunityPackage(string Community, string Folder)
{
    /// <summary>
    /// Sort key for Held, built from the community folder's own name plus the package folder, e.g.
    /// "...\Community" and "abc" give "Community / abc".
    /// </summary>
    public string Label => Path.GetFileName(Community) + " / " + Folder;
}

internal static class PluginPackageState
{
    /// <summary>
    /// CheckHolding compares the marker's text exactly, so changing either constant makes every
    /// holding folder created earlier fail the check.
    /// </summary>
    private const string MarkerName = "quavano-hold-v1.txt";
    private const string MarkerValue = "QUAVANO community holding directory v1";

    internal static IReadOnlyList<HeldCommunityPackage> Held(IEnumerable<string> communityFolders)
    {
        var packages = new List<HeldCommunityPackage>();
        foreach (var folder in communityFolders)
        {
            // Normalising first means a trailing separator cannot leave Holding with an empty
            // final name, which it would reject.
            var community = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            // A folder not named Community or Community2024 throws here and aborts the whole scan.
            var holding = Holding(community);
            if (!Directory.Exists(holding)) continue;
            // A holding folder without the marker throws rather than being skipped, so one bad
            // folder fails the whole listing.
            CheckHolding(holding);
            // At most 2500 entries are examined per holding folder, and any beyond that are not
            // listed.
            foreach (var dir in Directory.EnumerateDirectories(holding).Take(2500))
            {
                // Link entries are skipped, and a plain directory counts as a package only if it
                // holds manifest.json.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                if (File.Exists(Path.Combine(dir, "manifest.json"))) packages.Add(new(community, Path.GetFileName(dir)));
            }
        }
        return packages.OrderBy(package => package.Label, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// With enable true the folder moves from holding into the community folder, and with false the
    /// other way. The running-simulator check can be injected and defaults to the process lookup.
    /// </summary>
    internal static void Move(string community, string folder, bool enable, Func<bool>? simulatorRunning = null)
    {
        simulatorRunning ??= SimulatorRunning;
        community = Path.TrimEndingDirectorySeparator(Path.GetFullPath(community));
        // The name must be a single path segment: "a\b" fails because GetFileName returns "b".
        // Names ending in a space or dot, "." and "..", and names with invalid characters are also
        // refused.
        if (string.IsNullOrWhiteSpace(folder) || folder != Path.GetFileName(folder) ||
            folder is "." or ".." || folder.EndsWith(' ') || folder.EndsWith('.') || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("插件目录名称无效。");
        var holding = Holding(community);
        if (!Directory.Exists(community)) throw new DirectoryNotFoundException("社区目录不可用。");
        // Physical tolerates paths that do not exist yet, so the holding folder can be checked
        // before it is created.
        Physical(community);
        Physical(holding);
        var source = Path.Combine(enable ? holding : community, folder);
        var destination = Path.Combine(enable ? community : holding, folder);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("插件目录已经移动或不存在。");
        Physical(source);
        var manifest = Path.Combine(source, "manifest.json");
        if (!File.Exists(manifest)) throw new InvalidDataException("目录中缺少插件清单。");
        Physical(manifest);
        // The move never overwrites an existing file or directory.
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("目标已存在同名文件或目录。");
        // The simulator check comes after all validation, just before anything on disk changes.
        if (simulatorRunning()) throw new InvalidOperationException("请完全退出模拟器后再停用或恢复插件。");
        if (!Directory.Exists(holding))
        {
            Directory.CreateDirectory(holding);
            Physical(holding);
            // CreateNew fails if a marker already exists, so a freshly created folder gets its
            // marker only through this path.
            using var marker = new FileStream(Path.Combine(holding, MarkerName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(marker);
            writer.Write(MarkerValue);
        }
        // Runs even right after creation, so the marker just written is confirmed before the move.
        CheckHolding(holding);
        Directory.Move(source, destination);
    }

    private static void CheckHolding(string holding)
    {
        Physical(holding);
        var marker = Path.Combine(holding, MarkerName);
        Physical(marker);
        // The 64-byte length check runs before the file is read, so an oversized file is rejected
        // without loading it.
        if (!File.Exists(marker) || new FileInfo(marker).Length > 64 || File.ReadAllText(marker) != MarkerValue)
            throw new IOException("停用目录已存在，且不属于云航。");
    }

    /// <summary>
    /// Only Community or Community2024 is accepted; the holding directory is a sibling, e.g.
    /// "Community2024" gives "QUAVANO-Disabled-Community2024" beside it.
    /// </summary>
    private static string Holding(string community)
    {
        var name = Path.GetFileName(community);
        if (!name.Equals("Community", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("Community2024", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("仅支持 Community 或 Community2024 目录。");
        // A full path that has a valid final name always has a parent, so GetDirectoryName is
        // non-null here.
        return Path.Combine(Path.GetDirectoryName(community)!, "QUAVANO-Disabled-" + name);
    }

    private static void Physical(string path)
    {
        // Walks from the path up to the root, where GetDirectoryName returns null. Components that
        // do not exist are skipped by the catches below.
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("该路径包含链接或挂载点。请在插件所属管理工具中操作。");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    private static bool SimulatorRunning()
    {
        var processes = Process.GetProcessesByName("FlightSimulator2024").Concat(Process.GetProcessesByName("FlightSimulator")).ToArray();
        try { return processes.Length > 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
}
