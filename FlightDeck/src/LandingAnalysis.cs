/*
 * Detects a touchdown in a time-ordered stream of flight samples and scores it. Each sample goes
 * to LandingAnalysis.Observe, which builds a run of airborne samples, keeps a short trace of the
 * low part of the descent, and waits for ground contact. Once contact has lasted half a second, it
 * returns a LandingReport holding the last airborne sample, the first ground sample and the trace.
 * Invalid samples, time gaps, aircraft changes or position jumps clear this state. EstimateScore
 * then rates the report on descent rate and bank.
 */
namespace FlightDeck;

internal sealed record LandingSample(
    DateTimeOffset Time,
    string Aircraft,
    bool OnGround,
    double AglFeet,
    double AltitudeFeet,
    double VerticalFeetPerMinute,
    double AirspeedKnots,
    double GroundSpeedKnots,
    double Pitch,
    double Bank,
    double TrueHeading,
    double? Latitude = null,
    double? Longitude = null,
    string PlannedArrival = "");

internal sealed record LandingReport(
    LandingSample LastAirborne,
    LandingSample FirstGround,
    IReadOnlyList<LandingSample> Trace)
{
    public TimeSpan ContactSampleGap => FirstGround.Time - LastAirborne.Time;

    public const string ScoreRubric = "满分 100。触地前下降率占 70 分，≤100 ft/min 满分，≥600 ft/min 为 0。首次地面样本的绝对横滚角占 30 分，≤1° 满分，≥10° 为 0。两项在区间内线性扣分，合计四舍五入。";

    public (int? Score, string Reason) EstimateScore()
    {
        // The two samples must straddle contact for one aircraft, with a gap above zero and no
        // more than 1.5 s.
        if (LastAirborne.OnGround || !FirstGround.OnGround ||
            LastAirborne.Aircraft != FirstGround.Aircraft ||
            ContactSampleGap <= TimeSpan.Zero || ContactSampleGap > TimeSpan.FromSeconds(1.5))
            return (null, "两次触地附近采样须连续，间隔最多 1.5 秒。");
        if (!double.IsFinite(LastAirborne.AglFeet) || !double.IsFinite(FirstGround.AglFeet) ||
            LastAirborne.AglFeet is < -5 or > 35 || Math.Abs(FirstGround.AglFeet) > 35)
            return (null, "触地附近没有足够低的有效离地高度采样。");
        var descent = -LastAirborne.VerticalFeetPerMinute;
        var bank = Math.Abs(FirstGround.Bank);
        if (!double.IsFinite(descent) || descent <= 0 || !double.IsFinite(bank) || bank > 90)
            return (null, "缺少有效的下降率或横滚角。");
        // Example: a descent of 350 ft/min gives (600-350)/500 = 0.5, so 35 points, and a bank of
        // 5.5° gives (10-5.5)/9 = 0.5, so 15 points, for a total of 50.
        double vs = 70 * Math.Clamp((600 - descent) / 500, 0, 1);
        double roll = 30 * Math.Clamp((10 - bank) / 9, 0, 1);
        // AwayFromZero rounds a midpoint upward here, so a total of 49.5 becomes 50.
        return ((int)Math.Round(vs + roll, MidpointRounding.AwayFromZero), "");
    }
}

internal sealed class LandingAnalysis
{
    private LandingSample? previous;
    private LandingSample? lastAirborne;
    private LandingSample? firstGround;
    private DateTimeOffset airborneSince;
    private int airSamples;

    private static readonly TimeSpan SampleTimeout = TimeSpan.FromSeconds(3.5);

    /// <summary>
    /// airSamples is capped at 3, and lastAirborne is set whenever it is non-zero. Armed therefore
    /// means at least three airborne samples covering 1.5 s or more.
    /// </summary>
    public bool Armed => airSamples >= 3 && lastAirborne!.Time - airborneSince >= TimeSpan.FromSeconds(1.5);

    public void Discontinue()
    {
        previous = null;
        ResetApproach();
    }

    public LandingReport? Observe(LandingSample sample)
    {
        if (!Valid(sample)) { Discontinue(); return null; }
        var old = previous;
        if (old is not null)
        {
            TimeSpan gap = sample.Time - old.Time;
            // Duplicates and samples up to 3.5 s earlier than the previous one are dropped without
            // touching any state.
            if (gap <= TimeSpan.Zero && gap >= -SampleTimeout) return null;
            // The approach resets, but the sample is still processed and becomes the new previous
            // sample.
            if (old.Aircraft != sample.Aircraft || gap <= TimeSpan.Zero ||
                gap > SampleTimeout || PositionJump(old, sample))
                ResetApproach();
        }
        previous = sample;
        if (!sample.OnGround)
        {
            if (airSamples == 0) airborneSince = sample.Time;
            airSamples = Math.Min(3, airSamples + 1);
            lastAirborne = sample; firstGround = null;
            // Above 1000 ft AGL the trace is emptied, so it only ever holds the final low descent.
            if (sample.AglFeet > 1000) trace.Clear();
            else
            {
                trace.Enqueue(sample);
                while (trace.Count > 18) trace.Dequeue();
            }
            return null;
        }
        // Ground samples without an armed airborne run, such as taxiing, keep the state cleared.
        if (!Armed || lastAirborne is not { } last) { ResetApproach(); return null; }
        if (firstGround is null)
        {
            // The first ground sample is accepted only if both heights are near the ground and the
            // altitude has not jumped since the last airborne sample.
            if (Math.Abs(last.AglFeet) > 150 || Math.Abs(sample.AglFeet) > 65 ||
                Math.Abs(last.AltitudeFeet - sample.AltitudeFeet) > 150) ResetApproach();
            else firstGround = sample;
            return null;
        }
        if (Math.Abs(sample.AglFeet) > 65 || Math.Abs(sample.AltitudeFeet - firstGround.AltitudeFeet) > 150)
        { ResetApproach(); return null; }
        // Ground samples inside the first 0.5 s are ignored and are not added to the trace.
        if (sample.Time - firstGround.Time < TimeSpan.FromSeconds(0.5)) return null;

        var report = new LandingReport(last, firstGround, [.. trace, firstGround]);
        ResetApproach();
        return report;
    }

    private void ResetApproach()
    {
        airSamples = 0;
        lastAirborne = firstGround = null;
        trace.Clear();
    }

    /// <summary>
    /// Latitude, Longitude and PlannedArrival are not checked. A missing position only disables
    /// PositionJump.
    /// </summary>
    private static bool Valid(LandingSample sample) => !string.IsNullOrWhiteSpace(sample.Aircraft) &&
        double.IsFinite(sample.AglFeet) && double.IsFinite(sample.AltitudeFeet) &&
        double.IsFinite(sample.VerticalFeetPerMinute) && double.IsFinite(sample.AirspeedKnots) &&
        sample.AirspeedKnots >= 0 && double.IsFinite(sample.GroundSpeedKnots) && sample.GroundSpeedKnots >= 0 &&
        double.IsFinite(sample.Pitch) && double.IsFinite(sample.Bank) && double.IsFinite(sample.TrueHeading);

    private static bool PositionJump(LandingSample a, LandingSample b)
    {
        if (a.Latitude is not { } lat1 || a.Longitude is not { } lon1 ||
            b.Latitude is not { } lat2 || b.Longitude is not { } lon2) return false;
        // Degrees times 60 gives minutes of arc, roughly nautical miles, so the check compares
        // squared distance against 1.5².
        double north = (lat2 - lat1) * 60;
        // The longitude difference is wrapped into [-180, 180). For example, going from 179 to
        // -179 gives (-358+540)%360-180 = 2.
        double east = ((lon2 - lon1 + 540) % 360 - 180) * 60 * Math.Cos((lat1 + lat2) * Math.PI / 360);
        return north * north + east * east > 2.25; // 1.5 NM between adjacent samples
    }

    /// <summary>
    /// Holds at most 18 airborne samples at or below 1000 ft AGL, oldest first.
    /// </summary>
    private readonly Queue<LandingSample> trace = new();
}
