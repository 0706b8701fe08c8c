/*
 * Keeps the user's chosen sound pack folder, saved as a JSON string in the per-user data root,
 * plus a per-user folder of override sounds with one file per tag. Set changes and saves the pack
 * folder, and Replace installs or clears an override. List reports the pack's .ogg files together
 * with the current overrides.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlightDeck;

public static class AnnouncerPack
{
    /// <summary>
    /// Read once when the class initializes. A missing or unreadable config file gives an empty
    /// folder.
    /// </summary>
    public static string Folder { get; private set; } = Load();

    /// <summary>
    /// Built from App.UserDataRoot on each use, so it points into whichever user's folder is set at
    /// that moment.
    /// </summary>
    static string Config => Path.Combine(App.UserDataRoot, "announcer-pack.json");
    static string Load()
    {
        try { return File.Exists(Config) ? JsonSerializer.Deserialize<string>(File.ReadAllText(Config)) ?? "" : ""; }
        catch { return ""; }
    }
    public static void Set(string folder)
    {
        // Stored as a full path, so a relative choice is resolved against the current directory at
        // this point. The log line leaves the path out.
        folder = Path.GetFullPath(folder); Folder = folder; File.WriteAllText(Config, JsonSerializer.Serialize(folder));
        App.Log.Write("INFO", "Announcer", "Sound pack folder selected");
    }
    public static string OverrideFolder => Path.Combine(App.UserDataRoot, "SoundOverrides");
    public static object OverrideFiles()
    {
        Directory.CreateDirectory(OverrideFolder);
        // Lists only .ogg, .wav and .mp3 files. Each is keyed by its name without extension (the
        // tag) and maps to its file name and an escaped URL on a fixed local host name.
        return Directory.EnumerateFiles(OverrideFolder).Where(p => new[] { ".ogg", ".wav", ".mp3" }.Contains(Path.GetExtension(p).ToLowerInvariant())).ToDictionary(p => Path.GetFileNameWithoutExtension(p), p => (object)new { name = Path.GetFileName(p), url = "https://overrides.flightdeck.local/" + Uri.EscapeDataString(Path.GetFileName(p)) });
    }
    public static void Replace(string tag, string? file)
    {
        // Letters and digits only, 1 to 60 of them, so a tag cannot put separators or wildcards
        // into the target path or the search pattern below.
        if (!Regex.IsMatch(tag, "^[A-Za-z0-9]{1,60}$")) throw new InvalidOperationException("无效语音项目。");
        Directory.CreateDirectory(OverrideFolder);
        var target = "";
        if (file is not null)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (!new[] { ".ogg", ".wav", ".mp3" }.Contains(ext)) throw new InvalidOperationException("请选择 OGG、WAV 或 MP3。");
            target = Path.Combine(OverrideFolder, tag + ext);
            File.Copy(file, target, true);
        }
        // The tag's other files are removed once the new one is in place, so one tag never keeps
        // two formats and a failed copy keeps the previous override; a null file just clears it.
        foreach (var old in Directory.EnumerateFiles(OverrideFolder, tag + ".*")) if (!old.Equals(target, StringComparison.OrdinalIgnoreCase)) File.Delete(old);
    }
    public static object List()
    {
        // If the scan fails, it is logged and the result holds only an empty files list, with no
        // name or overrides.
        try
        {
            // Pack files are every .ogg under the folder, searched recursively and skipping
            // reparse points. The list stops at 10000 and gives forward-slash paths relative to
            // the folder; a missing folder gives none.
            return new { name = Path.GetFileName(Path.TrimEndingDirectorySeparator(Folder)), overrides = OverrideFiles(), files = Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, "*.ogg", SearchOption.AllDirectories).Where(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) == 0).Take(10000).Select(x => Path.GetRelativePath(Folder, x).Replace('\\', '/')).ToArray() : Array.Empty<string>() };
        }
        catch (Exception ex) { App.Log.Write("WARN", "Announcer", "Sound pack scan failed", ex); return new { files = Array.Empty<string>() }; }
    }
}
