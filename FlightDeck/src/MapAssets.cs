/*
 * Maps a fixed set of relative asset names to their HTTP content types and resolves each one to a
 * path under the Map folder next to the application binaries. TryFile treats a null or empty name
 * as index.html and rejects any name not in the table. It reports success only when the resolved
 * file exists on disk.
 */
namespace FlightDeck;

public static class MapAssets
{
    /// <summary>
    /// Keys are exact and case-sensitive. A name outside this table never reaches the filesystem,
    /// so a new asset needs both its key and its content type here.
    /// </summary>
    static readonly Dictionary<string, string> Files = new(StringComparer.Ordinal)
    {
        ["index.html"] = "text/html; charset=utf-8", ["map-aviation.js"] = "text/javascript; charset=utf-8",
        ["map.js"] = "text/javascript; charset=utf-8", ["map-model.js"] = "text/javascript; charset=utf-8",
        ["map.css"] = "text/css; charset=utf-8", ["config.json"] = "application/json; charset=utf-8",
        ["vendor/leaflet.js"] = "text/javascript; charset=utf-8", ["vendor/leaflet.css"] = "text/css; charset=utf-8",
        ["vendor/LICENSE"] = "text/plain; charset=utf-8", ["vendor/images/layers.png"] = "image/png",
        ["vendor/images/layers-2x.png"] = "image/png", ["vendor/images/marker-icon.png"] = "image/png", ["vendor/images/marker-icon-2x.png"] = "image/png", ["vendor/images/marker-shadow.png"] = "image/png",
    };

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Map");
    public static bool TryFile(string name, out string file, out string type)
    {
        name = string.IsNullOrEmpty(name) ? "index.html" : name;
        if (Files.TryGetValue(name, out type!))
        { file = Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar)); return File.Exists(file); }
        // On a miss, both out values are set to empty strings.
        file = type = "";
        return false;
    }
}
