/*
 * Applies a staged, signed update to an installed FlightDeck host on behalf of the host process
 * that launched it. It first checks its arguments, the folder layout and the parent process, then
 * takes an exclusive lock. Next it validates the signed manifest, refuses a downgrade and verifies
 * the staged hashes. It writes the ready file, waits for the parent to exit, backs up and replaces
 * each differing file with hash checks, then restarts the host. Any exception rolls back the
 * changed files, restarts the old host only if it is provably intact, and records the outcome
 * under Data/Updates. The exit code is 0 on success, 1 on failure and 2 on bad arguments.
 */
using System.Diagnostics;
using System.Text.Json;
using FlightDeck;

static class UpdaterProgram
{
    /// <summary>
    /// Web defaults give case-insensitive camelCase binding, and MaxDepth 16 makes deeper nesting
    /// in the signature file throw.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };

    public static async Task<int> Main(string[] args)
    {
        // Expected form: --apply stage target pid --ready-file ready. The pid must be positive and
        // must not be this process. Returning 2 here writes nothing, since no trusted folder is
        // known yet.
        if (args.Length != 6 || args[0] != "--apply" || args[4] != "--ready-file" ||
            !int.TryParse(args[3], out var parentId) || parentId <= 0 || parentId == Environment.ProcessId)
            return 2;

        // These are declared outside the try so the catch can roll back the changed list and
        // report the phase and versions reached.
        var stage = "";
        var target = "";
        var updates = "";
        var backup = "";
        var phase = "boundary";
        var attemptedVersion = "";
        var installedVersion = "";
        var validBoundary = false;
        var parentExited = false;
        var changed = new List<BackupFile>();
        FileStamp? oldExe = null;
        FileStamp? oldDll = null;
        FileStream? installationLock = null;

        try
        {
            stage = UpdaterSafety.Canonical(args[1]);
            target = UpdaterSafety.Canonical(args[2]);
            updates = Path.Combine(target, "Data", "Updates");
            backup = Path.Combine(updates, "backup-" + Guid.NewGuid().ToString("N"));
            // The separator is appended so a sibling folder such as "Updates2" does not pass the
            // prefix test.
            if (!stage.StartsWith(updates + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(stage).StartsWith("package-tablet-", StringComparison.Ordinal) ||
                !File.Exists(Path.Combine(target, "FlightDeck.exe")))
                throw new UpdaterFault("INVALID_BOUNDARY");

            VerifiedPackageClient.RejectLinks(stage);
            VerifiedPackageClient.RejectLinks(target);
            UpdaterSafety.ValidateReadyPath(stage, args[5]);
            // This throws if the parent has already exited; validBoundary is still false, so the
            // catch records nothing.
            using var parent = Process.GetProcessById(parentId);
            var parentPath = parent.MainModule?.FileName ?? throw new UpdaterFault("PARENT_UNAVAILABLE");
            if (!UpdaterSafety.Canonical(parentPath).Equals(Path.Combine(target, "FlightDeck.exe"), StringComparison.OrdinalIgnoreCase))
                throw new UpdaterFault("PARENT_TARGET_MISMATCH");
            // From here on, failures are written to the last-update files under the updates
            // folder.
            validBoundary = true;
            var lockPath = Path.Combine(updates, ".quavano-updater.lock");
            UpdaterSafety.RejectEntry(lockPath);
            // With FileShare.None, a second updater opening the same lock gets an IOException and
            // ends in the catch; the lock is held until finally.
            installationLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            phase = "signature";
            var signaturePath = Path.Combine(stage, ".quavano-signature.json");
            VerifiedPackageClient.RejectLinks(signaturePath);
            SignedUpdate signature;
            using (var signatureReader = new FileStream(signaturePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size is checked before deserializing; 8,388,608 bytes is 8 MiB.
                if (signatureReader.Length > 8_388_608)
                    throw new UpdaterFault("SIGNATURE_FILE_TOO_LARGE");
                signature = await JsonSerializer.DeserializeAsync<SignedUpdate>(signatureReader, Json) ?? throw new UpdaterFault("MISSING_SIGNATURE");
            }
            var manifest = VerifiedPackageClient.ReadEnvelope(signature, null);
            VerifiedPackageClient.Validate(manifest, "tablet", manifest.Version);
            attemptedVersion = manifest.Version;
            phase = "version";
            installedVersion = UpdaterSafety.InstalledVersion(target);
            UpdaterSafety.AssertNotDowngrade(attemptedVersion, installedVersion);
            phase = "validate-files";
            foreach (var file in manifest.Files)
                if (!await VerifiedPackageClient.Matches(VerifiedPackageClient.In(stage, file.Path), file))
                    throw new UpdaterFault("STAGED_HASH_MISMATCH");
            UpdaterSafety.AssertHostPayload(manifest, stage);

            // The host files are stamped before the ready file is written, so the catch can later
            // prove the old host is unchanged before restarting it.
            oldExe = await UpdaterSafety.Stamp(Path.Combine(target, "FlightDeck.exe"));
            oldDll = await UpdaterSafety.Stamp(Path.Combine(target, "FlightDeck.dll"));
            phase = "ready";
            // The ready file, holding this process id, tells the host it may exit.
            UpdaterSafety.WriteReady(stage, args[5], Environment.ProcessId);
            phase = "wait-parent";
            // After 120 seconds WaitAsync throws a TimeoutException; parentExited stays false and
            // changed is empty, so the record reads "not-applied" and no restart happens.
            await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(120));
            parentExited = true;
            phase = "recheck-version";
            // The installed version is read again because the dll could have changed during the
            // wait.
            UpdaterSafety.AssertNotDowngrade(manifest.Version, UpdaterSafety.InstalledVersion(target));
            phase = "backup";
            VerifiedPackageClient.EnsureParent(Path.Combine(backup, ".quavano-backup.json"));
            foreach (var file in manifest.Files)
            {
                var source = VerifiedPackageClient.In(stage, file.Path);
                var destination = VerifiedPackageClient.In(target, file.Path);
                // Files that already match are neither backed up nor recorded, so rollback leaves
                // them alone and a rerun copies only what remains.
                if (File.Exists(destination) && await VerifiedPackageClient.Matches(destination, file)) continue;
                // The staged file is hashed again in case it changed after the earlier validation
                // pass.
                if (!await VerifiedPackageClient.Matches(source, file)) throw new UpdaterFault("STAGED_FILE_CHANGED");
                phase = "backup";
                var record = await UpdaterSafety.Backup(target, backup, file.Path);
                changed.Add(record);
                // The backup list is rewritten before each copy, so the list on disk always covers
                // every file that may have been overwritten.
                UpdaterSafety.WriteJson(Path.Combine(backup, ".quavano-backup.json"), changed);
                phase = "apply";
                VerifiedPackageClient.EnsureParent(destination);
                UpdaterSafety.RejectEntry(destination);
                File.Copy(source, destination, true);
                if (!await VerifiedPackageClient.Matches(destination, file)) throw new UpdaterFault("APPLIED_HASH_MISMATCH");
            }
            phase = "final-check";
            // This pass covers every manifest file, including the ones skipped as already
            // matching.
            foreach (var file in manifest.Files)
                if (!await VerifiedPackageClient.Matches(VerifiedPackageClient.In(target, file.Path), file))
                    throw new UpdaterFault("FINAL_HASH_MISMATCH");
            phase = "restart";
            // If Restart then throws, the catch rolls back and overwrites this status.
            UpdaterSafety.WriteJson(Path.Combine(updates, "last-update.json"), new
            { status = "files-verified-awaiting-restart", version = manifest.Version, at = DateTimeOffset.UtcNow, files = changed.Count });
            Restart(target);
            // This second status write is best effort: a failure here must not trigger a rollback
            // after the new host has started.
            try
            {
                UpdaterSafety.WriteJson(Path.Combine(updates, "last-update.json"), new
                { status = "applied-restart-started", version = manifest.Version, at = DateTimeOffset.UtcNow, files = changed.Count });
            }
            catch { }
            return 0;
        }
        catch (Exception error)
        {
            // When nothing was changed, the result counts as verified with zero counts.
            var result = new RollbackResult(changed.Count == 0, 0, 0, []);
            var restartStarted = false;
            string? restartError = null;
            if (changed.Count > 0)
            {
                try { result = await UpdaterSafety.Rollback(target, backup, changed); }
                catch (Exception restoreError) { result = new RollbackResult(false, 0, 0, ["rollback:" + restoreError.GetType().Name]); }
            }
            // The old host is restarted only if the parent had exited, the rollback verified and
            // both old stamps still match. A missing old exe stamp always gives false.
            var oldHostVerified = parentExited && result.Verified && await UpdaterSafety.OldHostMatches(target, oldExe, oldDll);
            if (oldHostVerified)
            {
                try
                {
                    Restart(target);
                    restartStarted = true;
                }
                catch (Exception restartFault) { restartError = restartFault.GetType().Name; }
            }
            if (validBoundary)
            {
                // Example: two files changed and one restore mismatched gives
                // "rollback-incomplete".
                var status = changed.Count == 0 ? "not-applied" : result.Verified ? "rollback-verified" : "rollback-incomplete";
                try
                {
                    var record = new
                    {
                        status,
                        phase,
                        error = error.GetType().Name,
                        code = error is UpdaterFault fault ? fault.Code : "UPDATE_IO_OR_VALIDATION_FAILED",
                        installed = installedVersion,
                        attempted = attemptedVersion,
                        files = changed.Count,
                        rollback = result,
                        oldHostVerified,
                        restartStarted,
                        restartError,
                        at = DateTimeOffset.UtcNow
                    };
                    // Every write is inside a catch-all, so a logging failure still returns 1.
                    UpdaterSafety.WriteJson(Path.Combine(updates, "last-update-error.json"), record);
                    UpdaterSafety.WriteJson(Path.Combine(updates, "last-update.json"), record);
                    UpdaterSafety.WriteText(Path.Combine(updates, "last-update-error.txt"),
                        $"{DateTimeOffset.UtcNow:O} status={status}; phase={phase}; error={error.GetType().Name}; rollbackVerified={result.Verified}; oldHostVerified={oldHostVerified}; restartStarted={restartStarted}; problems={string.Join('|', result.Problems)}");
                }
                catch { }
            }
            return 1;
        }
        finally
        {
            // The lock is released on every exit path, after any restart has been started.
            installationLock?.Dispose();
        }
    }

    /// <summary>
    /// Starts the host's exe directly, without the shell, in the target folder, and releases the
    /// Process handle without waiting. A null from Process.Start becomes RESTART_NOT_STARTED.
    /// </summary>
    static void Restart(string target)
    {
        var executable = Path.Combine(target, "FlightDeck.exe");
        VerifiedPackageClient.RejectLinks(executable);
        var restart = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = target };
        using var started = Process.Start(restart) ?? throw new UpdaterFault("RESTART_NOT_STARTED");
    }
}

/// <summary>
/// Carries a short code that the failure record stores; any other exception is recorded as
/// UPDATE_IO_OR_VALIDATION_FAILED.
/// </summary>
sealed class UpdaterFault(string code) : Exception(code)
{
    public string Code { get; } = code;
}
