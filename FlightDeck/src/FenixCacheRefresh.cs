/*
 * Sends a forced-refresh POST to a local relay endpoint for one gateway PID and plan identity, and
 * records which key was last tried and which last succeeded. Callers get a revision number from
 * Invalidate and pass it to RefreshAsync. Before each change to shared state, RefreshAsync checks
 * that revision under stateGate, so a later Invalidate or Dispose turns a call in progress into
 * Superseded. requestGate lets only one refresh run at a time. NeedsAutomaticRefresh reads the
 * same two keys to tell whether a key is neither prepared nor tried.
 */
namespace FlightDeck;

/// <summary>
/// Issues one Fenix relay cache refresh for an already-used SimBrief plan.
/// Revisions and a single-flight gate, keyed by the gateway PID and plan,
/// keep a second automatic cache request from being sent.
/// </summary>
public sealed class FenixCacheRefresh : IDisposable
{
    private readonly object stateGate = new();
    /// <summary>
    /// Serializes whole refreshes; a second caller waits here and then returns AlreadyPrepared or
    /// AlreadyAttempted for the same key instead of sending again.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private readonly HttpClient client;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Replaced on each Invalidate; RefreshAsync captures its token once, so cancelling the old
    /// source reaches every call started under the earlier revision.
    /// </summary>
    private CancellationTokenSource cancellation = new();
    private int revision;
    private bool disposed;
    /// <summary>
    /// Key of the last successful refresh; Key always contains a colon, so the initial value never
    /// matches a real key.
    /// </summary>
    private string preparedKey = "";
    /// <summary>
    /// Key of the last sent request, set before sending so that a failed or timed-out POST still
    /// blocks automatic repeats.
    /// </summary>
    private string attemptedKey = "";

    public FenixCacheRefresh(HttpMessageHandler? handler = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Requests go straight to loopback without a proxy, and each POST is bounded to eight
        // seconds.
        client = new HttpClient(handler ?? new HttpClientHandler { UseProxy = false })
        { Timeout = TimeSpan.FromSeconds(8) };
        this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
    }

    /// <summary>
    /// For example, PID 4120 and identity "A1" give "4120:A1".
    /// </summary>
    private static string Key(int pid, string identity) => pid + ":" + identity;

    /// <summary>Invalidates any waiting or running auto refresh.</summary>
    public int Invalidate()
    {
        CancellationTokenSource old;
        int updated;
        lock (stateGate)
        {
            // After Dispose the revision is not bumped again, so callers get the final value.
            if (disposed) return revision;
            old = cancellation;
            cancellation = new CancellationTokenSource();
            updated = ++revision;
        }
        // Cancelling outside the lock lets callbacks registered on the old token run without
        // holding stateGate.
        old.Cancel();
        old.Dispose();
        return updated;
    }

    public bool NeedsAutomaticRefresh(int gatewayPid, string planIdentity)
    {
        if (gatewayPid <= 0 || string.IsNullOrEmpty(planIdentity)) return false;
        lock (stateGate)
        {
            string key = Key(gatewayPid, planIdentity);
            return !disposed && key != preparedKey && key != attemptedKey;
        }
    }

    /// <summary>
    /// Refreshes the relay cache for this gateway PID and plan at most once,
    /// unless a retry is explicitly allowed.
    /// </summary>
    public async Task<FenixCacheResult> RefreshAsync(int expectedRevision,
        int gatewayPid, string planIdentity, Func<bool> redirectReady,
        Func<int> relayRequests, bool allowRetry = false)
    {
        CancellationToken token;
        lock (stateGate)
        {
            // Quick check before queueing on requestGate; it is repeated after the wait and around
            // the POST, since Invalidate may run at any await.
            if (disposed || expectedRevision != revision)
                return new FenixCacheResult(FenixCacheStatus.Superseded, null, false, "");
            token = cancellation.Token;
        }

        if (gatewayPid <= 0)
            return new FenixCacheResult(FenixCacheStatus.NoGateway, null, false, "");
        if (string.IsNullOrEmpty(planIdentity))
            return new FenixCacheResult(FenixCacheStatus.Failed, null, false, "尚未发布有效计划。");

        bool entered = false;
        string key = Key(gatewayPid, planIdentity);
        try
        {
            // The wait is cancellable, so an Invalidate while queued ends as Superseded with
            // entered still false.
            await requestGate.WaitAsync(token);
            entered = true;
            lock (stateGate)
            {
                if (disposed || expectedRevision != revision)
                    return new FenixCacheResult(FenixCacheStatus.Superseded, null, false, "");
                if (preparedKey == key)
                    return new FenixCacheResult(FenixCacheStatus.AlreadyPrepared, null, false, "");
                if (!allowRetry && attemptedKey == key)
                    return new FenixCacheResult(FenixCacheStatus.AlreadyAttempted, null, false, "");
            }

            // Polls redirectReady up to 30 times at 500 ms intervals, about 15 seconds at most.
            for (int attempt = 0; attempt < 30 && !redirectReady(); attempt++)
                await delay(TimeSpan.FromMilliseconds(500), token);
            token.ThrowIfCancellationRequested();
            if (!redirectReady())
                return new FenixCacheResult(FenixCacheStatus.RedirectNotReady, null, false, "");

            // Relay request count before the POST; the third result argument is true only if the
            // count rose by the time the response arrived.
            int baseline = relayRequests();
            lock (stateGate)
            {
                if (disposed || expectedRevision != revision)
                    return new FenixCacheResult(FenixCacheStatus.Superseded, null, false, "");
                // The key is marked attempted and the prepared mark cleared before sending, so
                // even a failed or interrupted POST counts as tried and leaves the key unprepared.
                attemptedKey = key;
                preparedKey = "";
            }
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "http://127.0.0.1:8083/fenix/simbrief/import?forceRefresh=true")
            { Content = new StringContent("{}",
                System.Text.Encoding.UTF8, "application/json") };
            // An HttpClient timeout also throws a cancellation exception, but with token not
            // cancelled it skips the first catch and is reported as Failed with its message.
            using var response = await client.SendAsync(request, token);
            token.ThrowIfCancellationRequested();
            lock (stateGate)
            {
                if (disposed || expectedRevision != revision)
                    return new FenixCacheResult(FenixCacheStatus.Superseded, null, false, "");
                // Only a success status marks the key prepared; otherwise it stays attempted and
                // is only sent again with allowRetry.
                if (response.IsSuccessStatusCode) preparedKey = key;
            }
            return new FenixCacheResult(response.IsSuccessStatusCode
                ? FenixCacheStatus.Prepared : FenixCacheStatus.Failed,
                (int)response.StatusCode, relayRequests() > baseline, "");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new FenixCacheResult(FenixCacheStatus.Superseded, null, false, "");
        }
        catch (Exception ex)
        {
            return new FenixCacheResult(FenixCacheStatus.Failed, null, false, ex.Message);
        }
        finally
        {
            // Releases only a slot that was actually taken; releasing an untaken slot of this
            // one-slot semaphore would throw.
            if (entered) requestGate.Release();
        }
    }

    public void Dispose()
    {
        CancellationTokenSource old;
        lock (stateGate)
        {
            if (disposed) return;
            disposed = true;
            // Bumping the revision makes every pending RefreshAsync recheck return Superseded.
            revision++;
            old = cancellation;
        }
        old.Cancel();
        client.Dispose();
        old.Dispose();
    }
}
