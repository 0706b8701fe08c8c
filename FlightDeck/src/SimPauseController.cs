/*
 * Runs a SimConnect session bound to a WPF window handle and pumps its messages through a window
 * hook, so every callback runs on the UI thread. The session tracks the simulator's pause flags
 * from a subscribed system event and sends a pause-set client event on request. Connect and
 * SetPaused must run on the dispatcher thread. Available turns true only after the open callback
 * has mapped the event and subscribed. SetPaused and the receive callbacks share the pending,
 * wanted and generation fields. A setup, receive or quit failure calls Disconnect, which fails any
 * waiting request and clears the cached state.
 */
namespace FlightDeck;

using System.Windows.Interop;
using SimConnect = Microsoft.FlightSimulator.SimConnect;

public sealed class SimPauseController : IDisposable
{
    private enum Event { PauseState, PauseSet }

    private const int Message = 0x45E;
    private readonly HwndSource source;
    private SimConnect.SimConnect? client;
    private bool disposed, opened;
    /// <summary>
    /// Null means the pause state is unknown, either before the first pause event arrives or after
    /// a disconnect.
    /// </summary>
    private bool? paused;
    private uint? pauseFlags;
    /// <summary>
    /// At most one request is outstanding. A matching pause event completes it with true, while an
    /// exception callback or Disconnect completes it with false.
    /// </summary>
    private TaskCompletionSource<bool>? pending;
    private bool wanted;
    /// <summary>
    /// Counts SetPaused calls, so a finishing call clears pending only if no newer request has
    /// replaced it.
    /// </summary>
    private long generation;

    public bool Available => opened && !disposed;
    public bool? Paused => paused;

    public SimPauseController(HwndSource source)
    {
        this.source = source;
        source.AddHook(Hook);
    }

    public void Connect()
    {
        source.Dispatcher.VerifyAccess();
        // Repeated calls are no-ops while a client exists, and nothing reconnects after Dispose.
        if (disposed || client != null) return;
        try {
            client = new SimConnect.SimConnect("Quavano explicit companion pause", source.Handle, Message,
                null, 0);
            client.OnRecvOpen += (_, _) => {
                // The client may already have been torn down by the time the open callback runs.
                if (client == null) return;
                try {
                    client.MapClientEventToSimEvent(Event.PauseSet, "PAUSE_SET");
                    client.SubscribeToSystemEvent(Event.PauseState, "Pause_EX1");
                    opened = true;
                } catch { Disconnect(); }
            };
            client.OnRecvEvent += (_, e) => {
                if (e.uEventID != (uint)Event.PauseState) return;
                pauseFlags = e.dwData;
                paused = e.dwData != 0;
                // Only pause reports that match the requested state complete the wait; other
                // reports just refresh the cache while the request keeps waiting.
                if (pending != null && Matches(wanted, e.dwData)) {
                    pending.TrySetResult(true);
                    pending = null;
                }
            };
            client.OnRecvQuit += (_, _) => Disconnect();
            // Any exception callback fails the outstanding request with false, which SetPaused
            // reports as PAUSE_NOT_CONFIRMED.
            client.OnRecvException += (_, _) => {
                pending?.TrySetResult(false);
                pending = null;
            };
        } catch {
            Disconnect();
        }
    }

    public async Task<CompanionCommandResult> SetPaused(bool desired, CancellationToken ct)
    {
        source.Dispatcher.VerifyAccess();
        if (!Available || client == null)
            return new CompanionCommandResult("failed", "PAUSE_UNAVAILABLE");
        if (pending != null) return new CompanionCommandResult("failed", "PAUSE_BUSY");
        // Nothing is sent when the cached flags already satisfy the request.
        if (pauseFlags is { } flags && Matches(desired, flags))
            return new CompanionCommandResult("completed");
        var current = ++generation;
        wanted = desired;
        // Asynchronous continuations keep the awaiting code from running inline inside the receive
        // callback that completes the task.
        var task = pending = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try {
            ct.ThrowIfCancellationRequested();
            client.TransmitClientEvent(SimConnect.SimConnect.SIMCONNECT_OBJECT_ID_USER, Event.PauseSet,
                desired ? 1u : 0u, (Event)SimConnect.SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST,
                SimConnect.SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            return await task.Task.WaitAsync(timeout.Token)
                ? new CompanionCommandResult("completed")
                : new CompanionCommandResult("failed", "PAUSE_NOT_CONFIRMED");
        } catch (OperationCanceledException) {
            // Caller cancellation means the command expired; otherwise the three-second timeout
            // fired without a matching pause report.
            return new CompanionCommandResult("failed",
                ct.IsCancellationRequested ? "COMMAND_EXPIRED" : "PAUSE_NOT_CONFIRMED");
        } catch {
            return new CompanionCommandResult("failed", "PAUSE_UNAVAILABLE");
        } finally {
            if (current == generation) pending = null;
        }
    }

    /// <summary>
    /// True matches flags with any bit of mask 11 set, and false matches only zero flags. With
    /// flags 4, for example, 4 &amp; 11 is 0, so neither state matches.
    /// </summary>
    public static bool Matches(bool desired, uint flags)
        => desired ? (flags & 11) != 0 : flags == 0;

    private IntPtr Hook(IntPtr hwnd, int message, IntPtr w, IntPtr l, ref bool handled)
    {
        // The private message number given to SimConnect in Connect routes here, and
        // ReceiveMessage dispatches the queued callbacks synchronously.
        if (message == Message) {
            try { client?.ReceiveMessage(); } catch { Disconnect(); }
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void Disconnect()
    {
        opened = false;
        paused = null;
        pauseFlags = null;
        // Wakes any waiting SetPaused call with false before the client goes away.
        pending?.TrySetResult(false);
        pending = null;
        try { client?.Dispose(); } catch { }
        client = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        source.RemoveHook(Hook);
        Disconnect();
    }
}
