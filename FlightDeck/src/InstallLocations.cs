/*
 * Decides where the app keeps its data and packages, based on whether it sits under Program Files
 * or beside a marker file. For such protected installs it seeds the bundled flight app into the
 * package root. Seeding checks each manifest-listed file with VerifiedPackageClient.Matches before
 * and after copying it into a staging directory. It then swaps the staging directory in by rename
 * and puts the old copy back if the swap fails.
 */
namespace FlightDeck;

public static class InstallLocations {
    /// <summary>
    /// Throws InvalidDataException when the manifest is null or when app.json is unlisted or fails
    /// the check. Returns early when the installed version compares at least equal to the bundled
    /// one.
    /// </summary>
    internal static void SeedBundledFlightCore(string installRoot, string packageRoot, UpdateManifest? trusted) {
        if (trusted == null) throw new InvalidDataException("缺少受信发行清单，无法初始化免费飞行应用。");
        var source = Path.Combine(installRoot, "Apps", "flight");
        var target = Path.Combine(packageRoot, "flight");
        // Only entries under "Apps/flight/", matched case-sensitively, are seeded. SingleOrDefault
        // throws if app.json is listed twice.
        var files = trusted.Files.Where(f => f.Path.StartsWith("Apps/flight/", StringComparison.Ordinal)).ToArray();
        var sourceManifest = files.SingleOrDefault(f => f.Path == "Apps/flight/app.json");
        if (sourceManifest == null || !VerifiedPackageClient.Matches(Path.Combine(source, "app.json"), sourceManifest).GetAwaiter().GetResult()) throw new InvalidDataException("免费飞行应用清单校验失败。");
        using var sourceDocument = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(source, "app.json")));
        var sourceVersion = sourceDocument.RootElement.GetProperty("version").GetString() ?? "";
        if (File.Exists(Path.Combine(target, "app.json"))) {
            using var current = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(target, "app.json")));
            if (HostUpdateService.Compare(current.RootElement.GetProperty("version").GetString() ?? "", sourceVersion) >= 0) return;
        }
        // The placeholder's parent is packageRoot itself, so this call targets the root.
        VerifiedPackageClient.EnsureParent(Path.Combine(packageRoot, ".seed-placeholder"));
        VerifiedPackageClient.RejectLinks(packageRoot);
        // A random name inside packageRoot keeps the later Directory.Move on one volume and away
        // from earlier stages.
        var stage = Path.Combine(packageRoot, ".seed-flight-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        foreach (var file in files) {
            var src = VerifiedPackageClient.In(installRoot, file.Path);
            if (!VerifiedPackageClient.Matches(src, file).GetAwaiter().GetResult()) throw new InvalidDataException("免费飞行应用文件校验失败。");
            var dst = VerifiedPackageClient.In(stage, file.Path.Substring("Apps/flight/".Length));
            VerifiedPackageClient.EnsureParent(dst);
            // File.Copy without overwrite throws if the destination exists. The copy is then
            // checked again against the manifest.
            File.Copy(src, dst);
            if (!VerifiedPackageClient.Matches(dst, file).GetAwaiter().GetResult()) throw new InvalidDataException("免费应用副本校验失败。");
        }
        // The old tree is renamed aside first. If moving the stage fails, the old tree is renamed
        // back and the exception is rethrown, leaving the stage directory in place.
        var previous = target + ".previous-" + Guid.NewGuid().ToString("N");
        bool movedOld = false;
        if (Directory.Exists(target)) { VerifiedPackageClient.RejectLinks(target); Directory.Move(target, previous); movedOld = true; }
        try { Directory.Move(stage, target); }
        catch { if (movedOld) Directory.Move(previous, target); throw; }
        // Once the new copy holds the name, the old one is removed.
        if (movedOld) Directory.Delete(previous, true);
    }

    /// <summary>
    /// Program Files paths that come back blank are skipped. The marker file alone also marks an
    /// install as protected.
    /// </summary>
    public static bool ProtectedInstall(string root) {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var programFiles = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        return programFiles.Any(parent => !string.IsNullOrWhiteSpace(parent) && Within(full, parent)) ||
            File.Exists(Path.Combine(full, "quavano-installed.marker"));
    }

    /// <summary>
    /// Case-insensitive. Appending the separator keeps "C:\Apps2" from counting as inside
    /// "C:\Apps".
    /// </summary>
    public static bool Within(string path, string parent) {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        var child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return child.Equals(full, StringComparison.OrdinalIgnoreCase) ||
            child.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unprotected installs keep data beside the app. Protected ones use the per-user local app
    /// data folder and throw when that path is not fully qualified, for example when it is empty.
    /// </summary>
    public static string DataFor(string root) {
        if (!ProtectedInstall(root)) return Path.Combine(root, "Data");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!Path.IsPathFullyQualified(local)) throw new IOException("当前 Windows 用户的数据目录不可用。");
        return Path.Combine(local, "QUAVANO", "EFB");
    }

    public static string PackageRoot => ProtectedInstall(AppContext.BaseDirectory)
        ? Path.Combine(DataFor(AppContext.BaseDirectory), "Apps")
        : Path.Combine(AppContext.BaseDirectory, "Apps");

    /// <summary>
    /// Only protected installs are seeded. Others load packages from the Apps folder beside the
    /// binary.
    /// </summary>
    public static void SeedBundledFlight(UpdateManifest? trusted) {
        if (!ProtectedInstall(AppContext.BaseDirectory)) return;
        SeedBundledFlightCore(AppContext.BaseDirectory, PackageRoot, trusted);
    }
}
