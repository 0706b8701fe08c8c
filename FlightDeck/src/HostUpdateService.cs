/*
 * Checks a platform service for host updates, verifies the running host's own files at startup,
 * and installs updates either through a downloaded setup program or through a separate updater
 * process. CheckStartupAsync confirms that the served signing key equals the pinned one and
 * compares the running version to the service minimum. It then hashes top-level program files
 * against a signed manifest and sets RequiredUpdate when an update or repair is needed.
 * InstallHostUpdateAsync later prefers RequiredUpdate over a fresh CheckAsync. Channel,
 * RequiredUpdate and TrustedHostManifest are static state shared by all callers.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace FlightDeck;

public static class HostUpdateService {
	/// <summary>
	/// Read from the preferences file the first time the class is used, and changed afterwards only
	/// by SetChannel.
	/// </summary>
	public static string Channel { get; private set; } = ReadChannel();
	/// <summary>
	/// Cleared at the start of each CheckStartupAsync. It is set only when the running version is
	/// below the minimum or a local file fails its hash check.
	/// </summary>
	public static ReleaseInfo? RequiredUpdate { get; private set; }
	/// <summary>
	/// Set only once a startup check has reached the manifest, and not cleared if a later startup
	/// check fails.
	/// </summary>
	public static UpdateManifest? TrustedHostManifest { get; private set; }
	private static string Preferences => Path.Combine(InstallLocations.DataFor(AppContext.BaseDirectory), "update-channel.json");
	private static Uri Address => PlatformSession.Current?.BaseUri ?? PlatformClient.Address;

	private static string ReadChannel() {
		// A public version containing a hyphen, such as "2.1.0-beta", defaults to "preview", while
		// "2.1.0" defaults to "stable".
		string fallback = ProductVersion.PublicVersion.Contains('-') ? "preview" : "stable";
		// A missing file, bad JSON, an absent "channel" property or a non-string value all land in
		// the catch and give the fallback.
		try {
			using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Preferences));
			string? value = document.RootElement.GetProperty("channel").GetString();
			return value is "stable" or "preview" ? value : fallback;
		} catch { return fallback; }
	}

	public static void SetChannel(string channel) {
		if (channel is not "preview" and not "stable") throw new ArgumentException("无效的更新渠道。");
		Directory.CreateDirectory(Path.GetDirectoryName(Preferences)!);
		// The new value is written to a side file and then moved over the preferences file, so the
		// preferences file is replaced in one step rather than rewritten in place.
		File.WriteAllText(Preferences + ".tmp", JsonSerializer.Serialize(new { channel }));
		File.Move(Preferences + ".tmp", Preferences, overwrite: true);
		// The in-memory channel changes only after the move succeeds, so a failed write leaves the
		// old channel in effect.
		Channel = channel;
	}

	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Url is a path relative to the service address, Size is a byte count and Sha256 is a hex
	/// digest.
	/// </summary>
	public sealed record SetupDescriptor(string Version, string Url, long Size, string Sha256);

	/// <summary>
	/// Requiring an exact Url pins the download to one path per version: a requested version of
	/// "2.3.0" must come with "/api/v1/distribution/setup/2.3.0". Size must be from 1 byte to 512
	/// MiB, and the hash must be 64 hex digits in either case.
	/// </summary>
	internal static void ValidateSetup(SetupDescriptor setup, string requestedVersion) {
		if (!VerifiedPackageClient.ValidVersion(requestedVersion) || setup.Version != requestedVersion ||
			setup.Url != "/api/v1/distribution/setup/" + requestedVersion ||
			setup.Size is <= 0 or > 512L * 1024 * 1024 || setup.Sha256 is not { Length: 64 } ||
			!setup.Sha256.All(char.IsAsciiHexDigit))
			throw new InvalidDataException("安装包与请求版本不匹配。");
	}

	// Keep the installer open against writes while its hash is checked and it is launched.
	internal static async Task<bool> LaunchVerifiedSetup(string file, SetupDescriptor setup, Func<string, bool> launch, CancellationToken ct) {
		// Passing the descriptor's own version checks only its internal consistency. The caller is
		// responsible for matching it to the requested release.
		ValidateSetup(setup, setup.Version);
		VerifiedPackageClient.RejectLinks(file);
		await using FileStream verified = new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
		// The length is checked before hashing. The uppercase hex from ToHexString is compared
		// case-insensitively with the descriptor's digest.
		if (verified.Length != setup.Size || !Convert.ToHexString(await SHA256.HashDataAsync(verified, ct))
				.Equals(setup.Sha256, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("安装包校验失败。");
		// Checked after hashing so that a request cancelled during the hash never starts the
		// installer.
		ct.ThrowIfCancellationRequested();
		bool started;
		// A Win32Exception with native code 1223 counts as "not started" instead of an error; any
		// other exception propagates.
		try { started = launch(file); } catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { started = false; }
		return started;
	}

	private static async Task<bool> InstallSetupUpdateAsync(IProgress<string>? progress, CancellationToken ct) {
		ReleaseInfo release = RequiredUpdate ?? await CheckAsync(ct) ?? throw new InvalidOperationException("所选渠道尚无发行版本。");
		// An equal version is accepted, so the current release can be reinstalled, but an older
		// one is refused.
		if (Compare(release.Version, ProductVersion.PublicVersion) < 0) throw new InvalidDataException("不接受旧版本安装包。");
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(TimeSpan.FromMinutes(10));
		// From here on, every call uses the linked token, so the whole download shares one
		// ten-minute limit as well as the caller's cancellation.
		ct = deadline.Token;
		using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Address, Timeout = TimeSpan.FromMinutes(10), MaxResponseContentBufferSize = 64 * 1024 };
		progress?.Report("正在核验 Windows 安装包…");
		using HttpResponseMessage metadata = await http.GetAsync("/api/v1/packages/tablet/" + release.Version + "/setup", ct);
		metadata.EnsureSuccessStatusCode();
		// The declared length is checked first, and the actual byte count is checked afterwards
		// because the header may be absent.
		if (metadata.Content.Headers.ContentLength is > 64 * 1024) throw new InvalidDataException("安装包资料过大。");
		byte[] metadataBytes = await metadata.Content.ReadAsByteArrayAsync(ct);
		if (metadataBytes.Length > 64 * 1024) throw new InvalidDataException("安装包资料过大。");
		SignedUpdate signed = JsonSerializer.Deserialize<SignedUpdate>(metadataBytes, Json) ?? throw new InvalidDataException("缺少安装包签名。");
		// The signature covers the raw payload, and the descriptor is decoded only from a payload
		// that passed this check.
		if (!PlatformTrust.Verify(signed.Payload, signed.Signature)) throw new InvalidDataException("安装包签名无效。");
		SetupDescriptor setup = JsonSerializer.Deserialize<SetupDescriptor>(PlatformTrust.Decode(signed.Payload), Json) ?? throw new InvalidDataException("安装包资料无效。");
		ValidateSetup(setup, release.Version);
		// Each attempt gets its own GUID folder, so the CreateNew open below never meets a file
		// left by an earlier attempt.
		string directory = Path.Combine(Path.Combine(InstallLocations.DataFor(AppContext.BaseDirectory), "SetupUpdates"), Guid.NewGuid().ToString("N"));
		string file = Path.Combine(directory, "Quavano-EFB-Setup.exe");
		VerifiedPackageClient.EnsureParent(file);
		progress?.Report("正在下载平板安装包；独立 App 更新仍只下载变化文件…");
		using HttpResponseMessage response = await http.GetAsync(setup.Url, HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();
		// A missing Content-Length is allowed; the byte count in the loop still enforces the size.
		if (response.Content.Headers.ContentLength is { } supplied && supplied != setup.Size) throw new InvalidDataException("安装包长度不符。");
		await using Stream input = await response.Content.ReadAsStreamAsync(ct);
		await using (FileStream output = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous)) {
			byte[] buffer = new byte[64 * 1024];
			long written = 0;
			for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) {
				// The download stops as soon as the running total passes the declared size. For
				// example, with Size 100000, a second 64 KiB chunk brings the total to 131072 and
				// throws.
				written += read; if (written > setup.Size) throw new InvalidDataException("安装包超过声明大小。");
				await output.WriteAsync(buffer.AsMemory(0, read), ct);
			}
			if (written != setup.Size) throw new InvalidDataException("安装包下载不完整。");
		}
		// The file is rehashed once the output stream is closed. LaunchVerifiedSetup then hashes
		// it a third time while holding it open against writes.
		if (!await VerifiedPackageClient.Matches(file, new UpdateFile("Quavano-EFB-Setup.exe", setup.Size, setup.Sha256, setup.Url), ct))
			throw new InvalidDataException("安装包校验失败。");
		progress?.Report("安装包已核验。请在 Windows 提示中确认更新。新版本会保留个人数据。");
		// The "runas" verb asks Windows for elevation. A null Process from Start is reported as
		// not started.
		bool started = await LaunchVerifiedSetup(file, setup, path => {
			ProcessStartInfo start = new(path) { UseShellExecute = true, Verb = "runas" };
			using Process? launched = Process.Start(start);
			return launched != null;
		}, ct);
		if (!started) progress?.Report("安装授权已取消，当前程序继续运行。");
		return started;
	}

	public static async Task<HostStartupCheck> CheckStartupAsync(IProgress<string>? progress = null, CancellationToken ct = default) {
		RequiredUpdate = null;
		try {
			progress?.Report("正在核验版本与运行文件…");
			using JsonDocument platform = await Get("/api/v1/platform", ct);
			JsonElement platformRoot = platform.RootElement;
			// A mismatch, or an empty pinned key, returns a failed check instead of throwing.
			if (platformRoot.GetProperty("signingPublicKey").GetString() !=
				PlatformTrust.PinnedSpki || PlatformTrust.PinnedSpki.Length == 0)
				return new HostStartupCheck(false, "服务信任信息尚未配置，请使用官方发行包。");
			// A missing minHostVersion property makes GetProperty throw, which the general catch
			// turns into a failed check.
			string minimum = platformRoot.GetProperty("minHostVersion").GetString() ?? "";
			// The latest release is fetched before the comparison so that both failure paths below
			// can record it in RequiredUpdate.
			ReleaseInfo? latest = await CheckAsync(ct);
			if (Compare(ProductVersion.PublicVersion, minimum) < 0) {
				RequiredUpdate = latest;
				return new HostStartupCheck(false, "当前版本已停止支持，请先完成必要更新。");
			}
			using VerifiedPackageClient packages = new(Address, null, null, null);
			UpdateManifest manifest = await packages.Manifest("tablet", ProductVersion.PublicVersion, ct);
			TrustedHostManifest = manifest;
			// Only top-level .dll, .exe and .runtimeconfig.json entries are hashed here; entries
			// containing '/' are skipped.
			UpdateFile[] root = manifest.Files.Where(file => !file.Path.Contains('/') && (file.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))).ToArray();
			// Requiring the main assembly keeps a manifest with no matching root files from
			// passing the check.
			if (!root.Any(file => file.Path == "FlightDeck.dll"))
				return new HostStartupCheck(false, "发行包缺少主程序校验信息。");
			foreach (UpdateFile file in root) {
				if (!await VerifiedPackageClient.Matches(VerifiedPackageClient.In(AppContext.BaseDirectory, file.Path), file, ct)) {
					// Without a newer release, RequiredUpdate points at the current version's own
					// manifest. InstallHostUpdateAsync then accepts it as an equal version and
					// restages the same files as a repair.
					RequiredUpdate = latest ?? new ReleaseInfo(ProductVersion.PublicVersion, "/api/v1/packages/tablet/" + ProductVersion.PublicVersion + "/manifest", Channel, "修复当前版本");
					App.Log?.Write("ERROR", "Integrity", "Startup application file verification failed: " + file.Path, null);
					return new HostStartupCheck(false, "运行文件与官方发行包不一致，请修复后登录。");
				}
			}
			return new HostStartupCheck(true, "版本与快速检查已通过。");
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
			throw;
		} catch {
			return new HostStartupCheck(false, "暂时无法安全完成启动校验，请检查网络和系统时间后重试。");
		}
	}

	public static async Task<ReleaseInfo?> CheckAsync(CancellationToken ct = default) {
		using JsonDocument document = await Get("/api/v1/distribution/latest?channel=" + Channel + "&currentVersion=" + Uri.EscapeDataString(ProductVersion.PublicVersion), ct);
		JsonElement root = document.RootElement;
		// A missing or JSON-null latestVersion means the channel has no release, and null is
		// returned.
		if (!root.TryGetProperty("latestVersion", out JsonElement version) || version.GetString() is not { } latestVersion) return null;
		string url = root.GetProperty("manifestUrl").GetString() ?? throw new InvalidDataException("缺少更新清单地址。");
		// For latestVersion "2.3.0", the manifest URL must be exactly
		// "/api/v1/packages/tablet/2.3.0/manifest".
		if (!VerifiedPackageClient.ValidVersion(latestVersion) || url != "/api/v1/packages/tablet/" + latestVersion + "/manifest") throw new InvalidDataException("无效的更新版本。");
		return new ReleaseInfo(latestVersion, url, Channel, root.TryGetProperty("message", out JsonElement message) ? message.GetString() ?? "" : "");
	}

	public static async Task<bool> InstallHostUpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default) {
		// Protected install locations are updated through the elevated setup program rather than
		// in-place file staging.
		if (InstallLocations.ProtectedInstall(AppContext.BaseDirectory))
			return await InstallSetupUpdateAsync(progress, ct);
		ReleaseInfo latest = RequiredUpdate ?? await CheckAsync(ct) ?? throw new InvalidOperationException("所选渠道尚无发行版本。");
		if (Compare(latest.Version, ProductVersion.PublicVersion) < 0) throw new InvalidOperationException("不接受旧于当前版本的更新。");
		using VerifiedPackageClient client = new(Address, null, null, null);
		UpdateManifest manifest = await client.Manifest("tablet", latest.Version, ct);
		string parent = Path.Combine(AppContext.BaseDirectory, "Data", "Updates");
		StagedUpdate staged = await client.Stage(manifest, AppContext.BaseDirectory, parent, progress, ct);
		if (!File.Exists(Path.Combine(staged.Directory, "Quavano.Updater.exe")))
			throw new InvalidOperationException("独立更新器缺失，请使用官方完整安装包修复。");
		// The updater runs from its own GUID-named copy, separate from both the staged directory
		// and the install folder.
		string runner = Path.Combine(parent, "runner-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(runner);
		progress?.Report("正在准备独立更新器…");
		// Selects the updater's own files plus a private runtime: the host folder, the shared core
		// framework and dotnet.exe.
		UpdateFile[] runnerFiles = manifest.Files.Where(f => f.Path.StartsWith("Quavano.Updater.", StringComparison.Ordinal) || f.Path.StartsWith("runtime/host/", StringComparison.Ordinal) || f.Path.StartsWith("runtime/shared/Microsoft.NETCore.App/", StringComparison.Ordinal) || f.Path == "runtime/dotnet.exe").ToArray();
		string[] required = ["Quavano.Updater.exe", "Quavano.Updater.dll", "Quavano.Updater.deps.json", "Quavano.Updater.runtimeconfig.json", "runtime/dotnet.exe"];
		foreach (string requiredFile in required)
			if (!runnerFiles.Any(f => f.Path == requiredFile)) throw new InvalidDataException("更新器运行依赖不完整。");
		// Any version folder will do, but there must be at least one hostfxr.dll and at least one
		// coreclr.dll.
		if (!runnerFiles.Any(f => f.Path.StartsWith("runtime/host/fxr/", StringComparison.Ordinal) && f.Path.EndsWith("/hostfxr.dll", StringComparison.Ordinal))
				|| !runnerFiles.Any(f => f.Path.StartsWith("runtime/shared/Microsoft.NETCore.App/", StringComparison.Ordinal) && f.Path.EndsWith("/coreclr.dll", StringComparison.Ordinal)))
			throw new InvalidDataException("更新器私有运行环境缺失。");
		// Each copy is rehashed after File.Copy. Copy without overwrite would throw on an existing
		// target, which the fresh runner folder rules out.
		await Task.Run(async () => {
			foreach (UpdateFile fileInfo in runnerFiles) {
				ct.ThrowIfCancellationRequested();
				string target = VerifiedPackageClient.In(runner, fileInfo.Path);
				VerifiedPackageClient.EnsureParent(target);
				File.Copy(VerifiedPackageClient.In(staged.Directory, fileInfo.Path), target);
				if (!await VerifiedPackageClient.Matches(target, fileInfo, ct)) throw new InvalidDataException("更新器副本校验失败。");
			}
		}, ct);
		ProcessStartInfo start = new(Path.Combine(runner, "Quavano.Updater.exe")) { UseShellExecute = false, CreateNoWindow = true };
		string ready = Path.Combine(staged.Directory, ".quavano-updater-ready");
		// Arguments in order: the mode flag, the staged directory, the full install path, this
		// process's id, and the ready-file flag followed by its path.
		foreach (string argument in new[] { "--apply", staged.Directory, Path.GetFullPath(AppContext.BaseDirectory), Environment.ProcessId.ToString(), "--ready-file", ready })
			start.ArgumentList.Add(argument);
		using Process process = Process.Start(start) ?? throw new InvalidOperationException("无法启动独立更新器。");
		using CancellationTokenSource readyDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// If 30 seconds pass, or the caller cancels, Delay or ReadAllTextAsync throws
		// OperationCanceledException out of this method. Disposing the Process object does not
		// stop the updater.
		readyDeadline.CancelAfter(TimeSpan.FromSeconds(30));
		for (;;) {
			if (process.HasExited) throw new InvalidOperationException("独立更新器未能就绪，当前程序继续运行。");
			if (File.Exists(ready)) {
				VerifiedPackageClient.RejectLinks(ready);
				try {
					string text = await File.ReadAllTextAsync(ready, readyDeadline.Token);
					// Readiness counts only when the file holds the updater's own process id, such
					// as "4812". Any other text keeps the loop polling.
					if (text == process.Id.ToString())
						return true;
				} catch (IOException) {
					// The updater may hold the rendezvous file while it performs the handoff.
				}
			}
			await Task.Delay(100, readyDeadline.Token);
		}
	}

	/// <summary>
	/// Uses a fresh client with redirects disabled and a 20-second limit linked to the caller. The
	/// body is capped at 1 MiB both by its declared length and by the bytes actually read: with
	/// 1048000 bytes buffered, one more 8192-byte read totals 1056192 and throws.
	/// </summary>
	private static async Task<JsonDocument> Get(string path, CancellationToken ct) {
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(TimeSpan.FromSeconds(20));
		ct = deadline.Token;
		using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
			BaseAddress = Address, Timeout = TimeSpan.FromSeconds(20) };
		using HttpResponseMessage response = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();
		if (response.Content.Headers.ContentLength > 1024 * 1024) throw new InvalidDataException("更新响应过大。");
		await using Stream input = await response.Content.ReadAsStreamAsync(ct);
		await using MemoryStream data = new();
		byte[] buffer = new byte[8192];
		for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) {
			if (data.Length + read > 1024 * 1024) throw new InvalidDataException("更新响应过大。");
			data.Write(buffer, 0, read);
		}
		// The caller owns the returned document and must dispose it.
		return JsonDocument.Parse(data.ToArray());
	}

	public static int Compare(string first, string second) => VerifiedPackageClient.CompareVersions(first, second);
}
