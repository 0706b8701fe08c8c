namespace FlightDeck;

/// <summary>
/// How far along the route the aircraft is, for the edge strip and the status bar.
/// </summary>
public static class RouteProgress
{
    /// <summary>
    /// The share of the way from the plan's first point (the departure) to its last (the
    /// arrival): the distance flown from the departure over that distance plus the distance still
    /// to go. Null without a position or a plan with two distinct end points.
    /// </summary>
    public static double? Fraction(CheckedPlan? plan, double? latitude, double? longitude)
    {
        if (plan is not { Legs.Count: >= 2 } || latitude is not { } lat || longitude is not { } lon || !FlightAlertEngine.Valid(lat, lon)) return null;
        NavPoint departure = plan.Legs[0].Point, arrival = plan.Legs[^1].Point;
        double flown = FlightLocationResolver.Distance(departure.Latitude, departure.Longitude, lat, lon);
        double remaining = FlightLocationResolver.Distance(lat, lon, arrival.Latitude, arrival.Longitude);
        return flown + remaining > 0 ? flown / (flown + remaining) : null;
    }
}
