/*
 * Chooses at most one runway alert for an aircraft. Each runway with sane dimensions is projected
 * into an along/right frame in feet. The aircraft counts for a runway if it is on the surface, or
 * if it would reach the surface within 300 feet along its heading. The loop keeps the best
 * candidate seen so far and returns it.
 */
namespace FlightDeck;

internal static class RunwayAdvisory
{
    internal static bool HasGeometry(TrainingRunway runway) =>
        runway.LengthFeet is >= 1000 and <= 20000 &&
        runway.WidthFeet is >= 30 and <= 350 &&
        runway.DisplacedFeet >= 0 &&
        runway.DisplacedFeet < runway.LengthFeet;

    internal static RunwayAlert? Observe(IEnumerable<TrainingRunway> runways, double latitude, double longitude,
        double heading, double speed)
    {
        if (!double.IsFinite(heading) || !double.IsFinite(speed)) return null;
        RunwayAlert? selected = null;
        double bestHeading = double.PositiveInfinity;
        foreach (var runway in runways)
        {
            if (!HasGeometry(runway) || ApproachGeometry.Project(runway, latitude, longitude, 4) is not { } p) continue;
            double along = p.AlongNm * ApproachGeometry.FeetPerNm;
            double right = p.RightNm * ApproachGeometry.FeetPerNm;
            double accessible = runway.DisplacedFeet;
            double threshold = accessible - runway.LengthFeet;
            double half = runway.WidthFeet / 2;
            double alignment = (heading - runway.Heading) * Math.PI / 180;
            // Wraps the heading difference into 0..π. For example, heading 350 on a runway of
            // heading 10 gives -20 degrees, an error of about 0.35 radians.
            double err = Math.Abs(Math.Atan2(Math.Sin(alignment), Math.Cos(alignment)));
            bool onSurface = along >= threshold && along <= accessible && Math.Abs(right) <= half;
            double distance = 0;
            if (!onSurface)
            {
                if (speed is < 3 or > 90) continue;
                // Off the runway, report only the reached threshold datum. Never
                // recognize the eventual landing spot or extrapolate the current
                // heading over a long finals leg.
                const double Lookahead = 300;
                double from = 0, to = Lookahead;
                if (!Intersect(along, -Math.Cos(alignment), threshold, accessible, ref from, ref to) ||
                    !Intersect(right, Math.Sin(alignment), -half, half, ref from, ref to)) continue;
                distance = from;
            }
            // A candidate on the surface beats one off the surface. Within the same class, a
            // candidate more than 10 feet nearer wins. Inside that margin the smaller heading
            // error wins, and an exact tie keeps the earlier runway.
            if (selected is { } current &&
                (current.OnRunway && !onSurface || current.OnRunway == onSurface &&
                 (distance > current.DistanceFeet + 10 || Math.Abs(distance - current.DistanceFeet) <= 10 && err >= bestHeading))) continue;
            selected = new RunwayAlert(runway.Number, onSurface, distance);
            bestHeading = err;
        }
        return selected;
    }

    /// <summary>
    /// Slab clipping along one axis: narrows [from, to] to where position plus t times direction
    /// stays within [min, max]. A parallel path keeps the range only if it is already inside.
    /// Example: position 600, direction -1 and bounds -7500..500 give entry 100 and exit 8100, so
    /// 0..300 becomes 100..300.
    /// </summary>
    private static bool Intersect(double position, double direction, double min, double max, ref double from, ref double to)
    {
        if (Math.Abs(direction) < 0.00001) return position >= min && position <= max;
        double a = (min - position) / direction, b = (max - position) / direction;
        from = Math.Max(from, Math.Min(a, b));
        to = Math.Min(to, Math.Max(a, b));
        return from <= to;
    }
}
