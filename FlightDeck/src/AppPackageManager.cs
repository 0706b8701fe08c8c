/*
 * Fetches the app store catalog and stages and installs signed packages for the ids "flight" and
 * "announcer". Catalog reads at most 64 KiB within 20 seconds and maps the "apps" array to
 * StorePackage records. Prepare checks the session, entitlement and host version, then has
 * VerifiedPackageClient stage the files. Its StagedUpdate is later passed to Commit. Commit
 * re-checks the staged directory and swaps it into place under a single-permit gate, keeping a
 * backup until the swap succeeds.
 */
using System.Text.Json;

namespace FlightDeck;

public sealed record StorePackage(string Id, string Name, string Sku, string Version, string MinHostVersion, bool DownloadAvailable, string ManifestUrl);

/// Signed application updates only.
public static class AppPackageManager
{
    /// <summary>
    /// The gate has one permit, so two commits never move package directories at once. Catalog and
    /// Prepare do not take it.
    /// </summary>
    static readonly SemaphoreSlim InstallGate = new(1, 1);
    public static async Task<StorePackage[]> Catalog(CancellationToken ct = default)
    {
        // The linked source cancels on either the caller's token or the 20-second limit.
        // Reassigning ct makes every later await observe both.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        ct = deadline.Token;
        // With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = PlatformSession.Current?.BaseUri ?? PlatformClient.Address,
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Reading headers first lets the declared length be rejected before any body is buffered.
        using var result = await http.GetAsync("/api/v1/store/catalog", HttpCompletionOption.ResponseHeadersRead, ct);
        result.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false, so the loop below still enforces the cap.
        if (result.Content.Headers.ContentLength > 64 * 1024) throw new InvalidDataException("应用目录过大。");
        await using var input = await result.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        for (int n; (n = await input.ReadAsync(buffer, ct)) > 0;)
        {
            // With 60000 bytes already buffered, an 8192-byte read gives 68192, which throws
            // before anything is written.
            if (data.Length + n > 65536) throw new InvalidDataException("应用目录过大。");
            data.Write(buffer, 0, n);
        }
        using var json = JsonDocument.Parse(data.ToArray());
        // Web defaults match camelCase names case-insensitively. A missing "apps" property throws,
        // and a JSON null yields an empty array.
        return json.RootElement.GetProperty("apps").Deserialize<StorePackage[]>(new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
    }
    public static async Task<StagedUpdate> Prepare(string id, string version, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The id becomes a directory name below, so only the two known values pass.
        if (id is not ("flight" or "announcer")) throw new InvalidDataException("应用类型无效。");
        var session = PlatformSession.Current ?? throw new InvalidOperationException("请先登录。");
        if (id == "announcer" && !session.Has("quavano.announcer")) throw new InvalidOperationException("请先在个人中心激活语音广播。");
        using var packages = new VerifiedPackageClient(session.BaseUri, session.GetAccessTokenAsync);
        var manifest = await packages.Manifest(id, version, ct);
        // A negative result means the running host is older than the manifest's minimum.
        if (HostUpdateService.Compare(ProductVersion.PublicVersion, manifest.MinHostVersion) < 0) throw new InvalidOperationException("请先更新平板，再安装此版本应用。");
        return await packages.Stage(manifest, Path.Combine(AppCatalog.Packages, id), Path.Combine(App.UserDataRoot, "Updates"), progress, ct);
    }
    /// <summary>
    /// If ct is already cancelled, Task.Run returns a cancelled task without running CommitCore.
    /// </summary>
    public static Task Commit(StagedUpdate update, CancellationToken ct = default) => Task.Run(() => CommitCore(update, ct), ct);
    static async Task CommitCore(StagedUpdate update, CancellationToken ct)
    {
        // The StagedUpdate comes from the caller, so its id is checked again before it forms a
        // path.
        if (update.Manifest.Id is not ("flight" or "announcer")) throw new InvalidDataException("应用类型无效。");
        await InstallGate.WaitAsync(ct);
        var destination = Path.Combine(AppCatalog.Packages, update.Manifest.Id);
        // A fresh GUID in "N" form keeps the backup name from clashing with any leftover backup.
        var backup = destination + ".previous-" + Guid.NewGuid().ToString("N");
        var moved = false;
        try
        {
            // Verify a second time so an install cannot trust a directory edited
            // after the early digest check.
            var signature = JsonSerializer.Deserialize<SignedUpdate>(await File.ReadAllTextAsync(Path.Combine(update.Directory, ".quavano-signature.json"), ct), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("缺少应用签名。");
            var envelope = VerifiedPackageClient.ReadEnvelope(signature);
            // A signature for another app or version cannot vouch for this staged directory.
            if (envelope.Id != update.Manifest.Id || envelope.Version != update.Manifest.Version) throw new InvalidDataException("应用签名与版本不匹配。");
            foreach (var file in envelope.Files) if (!await VerifiedPackageClient.Matches(VerifiedPackageClient.In(update.Directory, file.Path), file, ct)) throw new InvalidDataException("暂存应用校验失败。");
            using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(update.Directory, "app.json"), ct));
            // A missing id, version or kind property throws. Only a "web" kind is installed.
            if (manifest.RootElement.GetProperty("id").GetString() != update.Manifest.Id || manifest.RootElement.GetProperty("version").GetString() != update.Manifest.Version || manifest.RootElement.GetProperty("kind").GetString() != "web") throw new InvalidDataException("应用标识或版本与发行清单不匹配。");
            Directory.CreateDirectory(AppCatalog.Packages);
            VerifiedPackageClient.RejectLinks(AppCatalog.Packages);
            if (Directory.Exists(destination))
            {
                VerifiedPackageClient.RejectLinks(destination);
                // Directory.Move fails if the target exists, so the old copy is moved aside first.
                Directory.Move(destination, backup);
                moved = true;
            }
            try { Directory.Move(update.Directory, destination); }
            catch
            {
                // The backup is restored only if it was actually moved, and the original error is
                // rethrown.
                if (moved) Directory.Move(backup, destination);
                throw;
            }
            // Once the new copy holds the name, the previous one is removed.
            if (moved) Directory.Delete(backup, true);
            App.Log.Write("INFO", "AppUpdate", $"Installed {update.Manifest.Id}; version={update.Manifest.Version}; downloadedBytes={update.DownloadedBytes}; reusedFiles={update.ReusedFiles}");
        }
        finally { InstallGate.Release(); }
    }
}
