/*
 * Pushes state and telemetry messages through the send delegate without redundant sends. Full
 * queues at most one scheduled snapshot at a time and reads the state only when it runs, while
 * Telemetry drops a value equal to the last one sent or taken from a snapshot.
 */
namespace FlightDeck;

/// <summary>
/// Coalesce full snapshots and drop repeated telemetry.
/// </summary>
internal sealed class LatestMessagePump<TState, TTelemetry>
{
    private readonly Func<bool> available;
    private readonly Func<TState> snapshot;
    private readonly Func<TState, TTelemetry> telemetryOf;
    private readonly Action<object> send;
    private readonly Action<Action> schedule;
    private bool queued;
    private bool hasTelemetry;
    private TTelemetry? lastTelemetry;

    public LatestMessagePump(
        Func<bool> available,
        Func<TState> snapshot,
        Func<TState, TTelemetry> telemetryOf,
        Action<object> send,
        Action<Action> schedule)
    {
        this.available = available;
        this.snapshot = snapshot;
        this.telemetryOf = telemetryOf;
        this.send = send;
        this.schedule = schedule;
    }

    public void Telemetry(TTelemetry value)
    {
        if (!available() || (hasTelemetry && EqualityComparer<TTelemetry>.Default.Equals(lastTelemetry, value)))
        {
            return;
        }
        send(new { type = "telemetry", value });
        lastTelemetry = value;
        hasTelemetry = true;
    }

    public void Full()
    {
        if (!available() || queued)
        {
            return;
        }
        queued = true;
        // Snapshot the latest state immediately before serialization.
        schedule(() =>
        {
            // Cleared first so a later Full call can queue a fresh snapshot; if the pump is
            // unavailable by now, this snapshot is dropped.
            queued = false;
            if (!available())
            {
                return;
            }
            var state = snapshot();
            send(new { type = "state", value = state });
            // Records the snapshot's telemetry so a matching Telemetry call right after is
            // skipped.
            lastTelemetry = telemetryOf(state);
            hasTelemetry = true;
        });
    }
}
