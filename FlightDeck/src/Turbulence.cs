/*
 * Classifies in-flight turbulence by the RMS of absolute load-factor changes between consecutive
 * accepted samples, which are kept in a sliding window of up to eight. Each Observe call either
 * extends the window from the stored previous sample or, on any disqualifying condition, calls
 * Reset, which clears the window and reseeds or drops the previous sample. Current always holds
 * the last returned reading.
 */
namespace FlightDeck;

internal sealed record TurbulenceReading(
    TurbulenceStatus Status,
    double? LoadG = null,
    double? RmsChange = null,
    double? PeakChange = null,
    int Samples = default);

internal sealed class TurbulenceObservation
{
    private const int Window = 8;
    private const int Minimum = 6;
    private readonly Queue<double> changes = new(Window);
    private TurbulenceSample? previous;

    public TurbulenceReading Current { get; private set; } = new(TurbulenceStatus.Disconnected);

    public TurbulenceReading Observe(TurbulenceSample sample)
    {
        if (!sample.Live || sample.Time is null || string.IsNullOrWhiteSpace(sample.Aircraft))
            return Reset(TurbulenceStatus.Disconnected);
        if (sample.Paused)
            return Reset(TurbulenceStatus.Paused);
        // Load that is non-finite or outside -4 to 9 g counts as missing, which yields Unsupported
        // unless the aircraft is on the ground.
        double? load = sample.LoadG is { } g && double.IsFinite(g) && g is >= -4 and <= 9 ? g : null;
        if (sample.OnGround)
            return Reset(TurbulenceStatus.GroundMotion, load);
        if (load is null || !double.IsFinite(sample.Pitch) || !double.IsFinite(sample.Bank))
            return Reset(TurbulenceStatus.Unsupported);
        if (Math.Abs(sample.Bank) >= 20)
            return Reset(TurbulenceStatus.Maneuver, load);
        if (previous is not { } earlier || earlier.Aircraft != sample.Aircraft)
            return Reset(TurbulenceStatus.Gathering, load, sample);
        var delta = (sample.Time.Value - earlier.Time!.Value).TotalSeconds;
        // A repeated timestamp returns the last reading and leaves the window and the previous
        // sample untouched.
        if (delta == 0)
            return Current;
        // Gaps under 0.4 s, including time going backwards, or over 2.5 s restart the window from
        // this sample.
        if (delta is < .4 or > 2.5)
            return Reset(TurbulenceStatus.Gathering, load, sample);
        // Fast attitude change counts as a maneuver: bank moving from 2 to 8 over 1 s is 6 per
        // second, which is at least 5.
        if (Math.Abs(sample.Bank - earlier.Bank) / delta >= 5 || Math.Abs(sample.Pitch - earlier.Pitch) / delta >= 3)
            return Reset(TurbulenceStatus.Maneuver, load, sample);

        previous = sample;
        if (changes.Count == Window)
            changes.Dequeue();
        // Every seeded previous sample passed the load check, so its LoadG is set.
        changes.Enqueue(Math.Abs(load.Value - earlier.LoadG!.Value));
        if (changes.Count < Minimum)
            return Current = new(TurbulenceStatus.Gathering, load, null, null, changes.Count);

        // Six changes of 0.1 each give an RMS of 0.1, which falls in Low.
        var rms = Math.Sqrt(changes.Average(change => change * change));
        // Near-zero load with an almost flat window is reported as Unsupported rather than Smooth.
        if (Math.Abs(load.Value) < .1 && rms < .001)
            return Reset(TurbulenceStatus.Unsupported, load);
        var status = rms switch
        {
            < .07 => TurbulenceStatus.Smooth,
            < .15 => TurbulenceStatus.Low,
            < .27 => TurbulenceStatus.Elevated,
            _ => TurbulenceStatus.High
        };
        return Current = new(status, load, rms, changes.Max(), changes.Count);
    }

    private TurbulenceReading Reset(TurbulenceStatus status, double? load = null, TurbulenceSample? seed = null)
    {
        previous = seed;
        changes.Clear();
        return Current = new(status, load);
    }
}

/// <summary>
/// One per-second sample for TurbulenceObservation, taken one to one from a FlightSnapshot.
/// </summary>
internal sealed record TurbulenceSample(bool Live, DateTimeOffset? Time, string Aircraft, bool Paused,
    double? LoadG, bool OnGround, double Pitch, double Bank)
{
    public static TurbulenceSample From(FlightSnapshot snapshot) => new(snapshot.Live, snapshot.Updated,
        snapshot.Aircraft, snapshot.Paused == true, snapshot.GForce, snapshot.OnGround, snapshot.Pitch, snapshot.Bank);
}
