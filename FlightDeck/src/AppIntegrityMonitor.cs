/*
 * Checks the top-level .exe, .dll and .runtimeconfig.json files of a verified tablet manifest
 * against their expected size and SHA-256. Watcher events, watcher errors and a periodic full
 * sweep add names to a dirty set under `gate`. A background loop drains that set once changes have
 * settled and the minimum interval has passed. It reports a file only when two fingerprints taken
 * `confirmationDelay` apart agree on the same mismatch, and that result differs from what was last
 * reported. `Start` runs once; `Dispose` stops the watcher and cancels the loop.
 */
using System.Security.Cryptography;

namespace FlightDeck;

/// <summary>Fingerprints active native release files and reports observed evidence after repeated differences.</summary>
public sealed class AppIntegrityMonitor : IDisposable
{
    private readonly string root;
    /// <summary>
    /// Keyed case-insensitively by bare file name and limited to entries accepted by `IsCoreFile`.
    /// </summary>
    private readonly Dictionary<string, UpdateFile> baseline;
    private readonly Action<string> report;
    private readonly TimeSpan debounce;
    private readonly TimeSpan minimumInterval;
    private readonly TimeSpan periodicInterval;
    private readonly TimeSpan confirmationDelay;
    /// <summary>
    /// Guards `dirty`, `lastChange`, `lastScan` and `lastPeriodic`, which are shared by the watcher
    /// callbacks and the loop.
    /// </summary>
    private readonly object gate = new();
    private readonly HashSet<string> dirty = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last reported evidence for each file, so a stable mismatch is reported once. Only
    /// the loop touches it.
    /// </summary>
    private readonly Dictionary<string, string> reported = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stop = new();
    private FileSystemWatcher? watcher;
    private Task? worker;
    private DateTimeOffset lastChange;
    private DateTimeOffset lastScan;
    private DateTimeOffset lastPeriodic;
    /// <summary>
    /// Stored as ints so that `Interlocked.Exchange` can make `Start` and `Dispose` run once.
    /// </summary>
    private int started;
    private int disposed;
    /// <summary>
    /// Defaults: 2 s debounce, 15 s between scans, a 5 min full sweep and a 600 ms confirmation
    /// delay.
    /// </summary>
    public AppIntegrityMonitor(string installRoot, UpdateManifest verifiedManifest, Action<string> report) : this(installRoot, verifiedManifest, report, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(5), TimeSpan.FromMilliseconds(600)) { }
    internal AppIntegrityMonitor(string installRoot, UpdateManifest verifiedManifest, Action<string> report, TimeSpan debounce, TimeSpan minimumInterval, TimeSpan periodicInterval, TimeSpan confirmationDelay)
    {
        ArgumentNullException.ThrowIfNull(verifiedManifest);
        ArgumentNullException.ThrowIfNull(report);
        // The manifest's Id must be "tablet" and it must list between 1 and 10000 files.
        if (verifiedManifest.Id != "tablet" || verifiedManifest.Files is not { Length: > 0 and <= 10000 }) throw new ArgumentException("自检需要已验证的平板发行清单。");
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        this.report = report;
        this.debounce = debounce;
        this.minimumInterval = minimumInterval;
        this.periodicInterval = periodicInterval;
        this.confirmationDelay = confirmationDelay;
        baseline = new(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFile file in verifiedManifest.Files.Where(IsCoreFile))
        {
            // Each core entry needs a path of at most 200 characters drawn from ASCII letters,
            // digits, '-', '.' and '_'. Its size must be 0 to 536870912 bytes (512 MiB) and its
            // hash exactly 64 hex digits. A path that repeats when case is ignored also throws.
            if (file.Path.Length > 200 || !file.Path.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') || file.Size is < 0 or > 536870912 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigit) || !baseline.TryAdd(file.Path, file)) throw new ArgumentException("核心文件自检清单无效。");
        }
        // Allows 1 to 256 core files and requires FlightDeck.dll among them.
        if (baseline.Count is < 1 or > 256 || !baseline.ContainsKey("FlightDeck.dll")) throw new ArgumentException("核心文件自检范围无效。");
    }
    /// <summary>
    /// Excludes any path with a separator, so only files directly in the install root are checked.
    /// </summary>
    private static bool IsCoreFile(UpdateFile file) => !file.Path.Contains('/') && !file.Path.Contains('\\') && (file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase));
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        // The first full sweep comes one `periodicInterval` after `Start`.
        lastPeriodic = DateTimeOffset.UtcNow;
        try
        {
            watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 8192
            };
            watcher.Changed += Changed;
            watcher.Created += Changed;
            watcher.Deleted += Changed;
            watcher.Renamed += Renamed;
            watcher.Error += (_, _) => MarkAll();
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            watcher?.Dispose();
            watcher = null;
            // Without a watcher, this initial mark and the periodic sweeps are the only triggers.
            MarkAll();
        }
        worker = Task.Run(Observe);
    }
    private void Changed(object sender, FileSystemEventArgs args) => Mark(args.Name);
    private void Renamed(object sender, RenamedEventArgs args)
    {
        // Both names are marked; `Mark` drops any name that is not in the baseline.
        Mark(args.OldName);
        Mark(args.Name);
    }
    private void Mark(string? name)
    {
        // Events that arrive after disposal are ignored.
        if (name is null || !baseline.ContainsKey(name) || Volatile.Read(ref disposed) != 0) return;
        lock (gate)
        {
            dirty.Add(name);
            lastChange = DateTimeOffset.UtcNow;
        }
    }
    private void MarkAll()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        lock (gate)
        {
            dirty.UnionWith(baseline.Keys);
            lastChange = DateTimeOffset.UtcNow;
        }
    }
    private async Task Observe()
    {
        CancellationToken ct = stop.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Polls at half the debounce, clamped to 50–1000 ms; with the 2 s default this is
                // every 1000 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(debounce.TotalMilliseconds / 2, 50, 1000)), ct).ConfigureAwait(false);
                DateTimeOffset now = DateTimeOffset.UtcNow;
                string[] due;
                lock (gate)
                {
                    if (now - lastPeriodic >= periodicInterval) { dirty.UnionWith(baseline.Keys); lastPeriodic = now; }
                    // Leaves the dirty set intact until no mark has arrived for `debounce` and
                    // `minimumInterval` has passed since the last scan. With the defaults, that is
                    // 2 s of quiet and 15 s since the previous scan.
                    if (dirty.Count == 0 || now - lastChange < debounce || now - lastScan < minimumInterval) continue;
                    due = dirty.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                    // Cleared under the lock, so marks made during the scan queue up for the next
                    // round.
                    dirty.Clear();
                    lastScan = now;
                }
                foreach (string name in due)
                {
                    ct.ThrowIfCancellationRequested();
                    UpdateFile expected = baseline[name];
                    string first = await Fingerprint(expected, ct).ConfigureAwait(false);
                    // A file that changed while being hashed is marked again, which also restarts
                    // the debounce.
                    if (first == "match") reported.Remove(name);
                    else if (first == "changing") Mark(name);
                    else
                    {
                        // Confirms a mismatch with a second reading. If the two readings differ,
                        // the file is re-queued instead of being reported.
                        await Task.Delay(confirmationDelay, ct).ConfigureAwait(false);
                        string second = await Fingerprint(expected, ct).ConfigureAwait(false);
                        // A match clears the reported state, so a later recurrence is reported
                        // again.
                        if (second == "match") reported.Remove(name);
                        else if (second != first) Mark(name);
                        else if (!reported.TryGetValue(name, out string? previous) || previous != second)
                        {
                            reported[name] = second;
                            // Hash evidence shows the first 12 hex digits of the expected and
                            // observed hashes. Size evidence shows both lengths.
                            string evidence = second.StartsWith("hash:", StringComparison.Ordinal)
                                ? "内容与受信版本不一致（预期 " + expected.Sha256[..12] + "，观测 " + second[5..17] + "）"
                                : second.StartsWith("size:", StringComparison.Ordinal)
                                    ? "大小与受信版本不一致（预期 " + expected.Size + "，观测 " + second[5..] + "）"
                                    : second == "missing" ? "连续两次未找到文件"
                                        : second == "link" ? "连续两次观测到链接文件"
                                            : "连续两次无法读取文件（" + second + "）";
                            if (Volatile.Read(ref disposed) == 0)
                            {
                                // Exceptions thrown by the callback are swallowed, so the loop
                                // keeps running.
                                try { report("自检观测：" + name + "，" + evidence + "。可能为未完成更新、磁盘问题或文件修改，请复核。"); }
                                catch { }
                            }
                            await Task.Delay(TimeSpan.FromMilliseconds(50), ct).ConfigureAwait(false);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
    private async Task<string> Fingerprint(UpdateFile expected, CancellationToken ct)
    {
        string path = Path.Combine(root, expected.Path);
        try
        {
            // Walks from the root up through every ancestor directory; a reparse point anywhere
            // returns "link".
            for (string? current = root; current is not null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return "link";
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return "link";
            var file = new FileInfo(path);
            // Length and write time are captured before hashing and compared afterwards, to detect
            // a file rewritten mid-read.
            long length = file.Length;
            DateTime written = file.LastWriteTimeUtc;
            // A size mismatch returns immediately without hashing.
            if (length != expected.Size) return "size:" + length;
            // Shares ReadWrite and Delete access so that other writers are not blocked.
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
            var after = new FileInfo(path);
            if (after.Length != length || after.LastWriteTimeUtc != written) return "changing";
            // `Convert.ToHexString` returns uppercase, so the hash comparison ignores case. Other
            // possible results are "size:<n>", "changing", "missing", "link", "access-denied" and
            // "read-error".
            return hash.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase) ? "match" : "hash:" + hash;
        }
        catch (OperationCanceledException) { throw; }
        catch (FileNotFoundException) { return "missing"; }
        catch (DirectoryNotFoundException) { return "missing"; }
        catch (UnauthorizedAccessException) { return "access-denied"; }
        catch (IOException) { return "read-error"; }
    }
    public void Dispose()
    {
        // Only the first call acts; later calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        watcher?.Dispose();
        watcher = null;
        stop.Cancel();
        // `stop` is disposed only after the worker finishes, because the loop still uses its
        // token. `Dispose` does not wait for that.
        if (worker is not null) worker.ContinueWith(_ => stop.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        else stop.Dispose();
    }
}
