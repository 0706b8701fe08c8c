using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FlightDeck;

/// <summary>
/// Size together with SHA-256 identifies a file's content for verification.
/// </summary>
sealed record FileStamp(long Size, string Sha256);
sealed record BackupFile(string Path, bool Existed, FileStamp? Original);
sealed record RollbackResult(bool Verified, int Restored, int Removed, string[] Problems);

/// <summary>
/// The updater's file rules: path boundaries, version order, stamps, atomic writes, backup and
/// rollback. Every refusal is an UpdaterFault with a code.
/// </summary>
static class UpdaterSafety
{
    const string ReadyName = ".quavano-updater-ready";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The full path without a trailing separator.</summary>
    public static string Canonical(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl)) throw new UpdaterFault("INVALID_BOUNDARY");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>The ready file must be the one the host names inside the stage, and no link or folder.</summary>
    public static void ValidateReadyPath(string stage, string ready)
    {
        if (!Canonical(ready).Equals(Path.Combine(Canonical(stage), ReadyName), StringComparison.OrdinalIgnoreCase))
            throw new UpdaterFault("INVALID_READY_PATH");
        RejectEntry(ready);
    }

    /// <summary>
    /// The path may not exist yet; when it does it is neither a link nor a folder, and no parent is
    /// a link.
    /// </summary>
    public static void RejectEntry(string path)
    {
        var full = Canonical(path);
        if (Path.GetDirectoryName(full) is { } parent && Directory.Exists(parent)) VerifiedPackageClient.RejectLinks(parent);
        if (!File.Exists(full) && !Directory.Exists(full)) return;
        var attributes = File.GetAttributes(full);
        if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0) throw new UpdaterFault("UNSAFE_ENTRY");
    }

    /// <summary>
    /// The installed host's public version: the informational version of FlightDeck.dll without
    /// build metadata, as ProductVersion.PublicVersion reads it.
    /// </summary>
    public static string InstalledVersion(string target)
    {
        var dll = Path.Combine(target, "FlightDeck.dll");
        RejectEntry(dll);
        if (!File.Exists(dll)) throw new UpdaterFault("INSTALLED_VERSION_UNAVAILABLE");
        var info = FileVersionInfo.GetVersionInfo(dll);
        var version = (info.ProductVersion ?? $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}").Split('+', 2)[0];
        return VerifiedPackageClient.ValidVersion(version) ? version : throw new UpdaterFault("INSTALLED_VERSION_UNAVAILABLE");
    }

    /// <summary>A lower version is refused; the same version passes, since a repair reinstalls it.</summary>
    public static void AssertNotDowngrade(string attempted, string installed)
    {
        if (VerifiedPackageClient.CompareVersions(attempted, installed) < 0) throw new UpdaterFault("DOWNGRADE_REFUSED");
    }

    /// <summary>The package carries the host's own top-level FlightDeck.exe and FlightDeck.dll, and both are staged.</summary>
    public static void AssertHostPayload(UpdateManifest manifest, string stage)
    {
        foreach (var name in new[] { "FlightDeck.exe", "FlightDeck.dll" })
            if (!manifest.Files.Any(file => file.Path.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                !File.Exists(VerifiedPackageClient.In(stage, name)))
                throw new UpdaterFault("HOST_PAYLOAD_MISSING");
    }

    /// <summary>Size and SHA-256 (hex) of a file, or null when it does not exist.</summary>
    public static async Task<FileStamp?> Stamp(string path)
    {
        if (!File.Exists(path)) return null;
        VerifiedPackageClient.RejectLinks(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        return new FileStamp(input.Length, Convert.ToHexString(await SHA256.HashDataAsync(input)));
    }

    /// <summary>Writes exactly the process id, which the host compares with the process it started.</summary>
    public static void WriteReady(string stage, string ready, int pid)
    {
        ValidateReadyPath(stage, ready);
        WriteText(ready, pid.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Copies the current file, if any, under the backup folder and checks the copy.</summary>
    public static async Task<BackupFile> Backup(string target, string backup, string relative)
    {
        var current = VerifiedPackageClient.In(target, relative);
        var original = await Stamp(current);
        if (original is null) return new BackupFile(relative, false, null);
        var copy = VerifiedPackageClient.In(backup, relative);
        VerifiedPackageClient.EnsureParent(copy);
        RejectEntry(copy);
        File.Copy(current, copy, true);
        if (await Stamp(copy) != original) throw new UpdaterFault("BACKUP_MISMATCH");
        return new BackupFile(relative, true, original);
    }

    public static void WriteJson<T>(string path, T value) => WriteText(path, JsonSerializer.Serialize(value, Json));

    /// <summary>Atomic: a temporary file beside the target, then a move over it.</summary>
    public static void WriteText(string path, string text)
    {
        VerifiedPackageClient.EnsureParent(path);
        RejectEntry(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Undoes the changed files in reverse order: restores each file that existed and checks it
    /// against its stamp, removes each file that was new. Verified when nothing failed.
    /// </summary>
    public static async Task<RollbackResult> Rollback(string target, string backup, List<BackupFile> changed)
    {
        int restored = 0, removed = 0;
        var problems = new List<string>();
        for (var i = changed.Count - 1; i >= 0; i--)
        {
            var file = changed[i];
            try
            {
                var destination = VerifiedPackageClient.In(target, file.Path);
                RejectEntry(destination);
                if (file.Existed)
                {
                    File.Copy(VerifiedPackageClient.In(backup, file.Path), destination, true);
                    if (await Stamp(destination) == file.Original) restored++;
                    else problems.Add("restore-mismatch:" + file.Path);
                }
                else
                {
                    if (File.Exists(destination)) File.Delete(destination);
                    removed++;
                }
            }
            catch (Exception error) { problems.Add(file.Path + ":" + error.GetType().Name); }
        }
        return new RollbackResult(problems.Count == 0, restored, removed, [.. problems]);
    }

    /// <summary>The host's exe and dll still match the stamps taken before the update.</summary>
    public static async Task<bool> OldHostMatches(string target, FileStamp? exe, FileStamp? dll)
    {
        try
        {
            return exe is not null && await Stamp(Path.Combine(target, "FlightDeck.exe")) == exe &&
                await Stamp(Path.Combine(target, "FlightDeck.dll")) == dll;
        }
        catch (IOException) { return false; }
    }
}
