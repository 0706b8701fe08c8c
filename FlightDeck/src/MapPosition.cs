/*
 * Checks that a position is present, finite and within latitude/longitude range, and that a
 * snapshot is live with one.
 */
namespace FlightDeck;

public static class MapPosition
{
    public static bool Valid(double? latitude, double? longitude) =>
        latitude.HasValue && longitude.HasValue && double.IsFinite(latitude.Value) && double.IsFinite(longitude.Value) &&
        latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;

    public static bool Current(FlightSnapshot snapshot) => snapshot.Live && Valid(snapshot.Latitude, snapshot.Longitude);
}
