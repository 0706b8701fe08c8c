/*
 * Computes straight-in approach geometry around a training runway on a spherical earth. It places
 * a start point on the extended centreline, splits a position into along-track and cross-track
 * distances, and compares altitude with a glide path that rises from threshold elevation plus
 * crossing height at the given slope. Deviation builds on Project and ReferenceAltitude, so all
 * three share the same reciprocal-heading reference course.
 */
namespace FlightDeck;

internal readonly record struct RunwayProjection(double AlongNm, double RightNm);

internal static class ApproachGeometry
{
    private const double EarthRadiusNm = 3440.065;
    internal const double FeetPerNm = 6076.1155;
    private static double Radians(double degrees) => degrees * Math.PI / 180;
    private static double Degrees(double radians) => radians * 180 / Math.PI;
    internal static ApproachPosition Start(TrainingRunway runway, double distanceNm, double slope)
    {
        var lat = Radians(runway.Latitude);
        var lon = Radians(runway.Longitude);
        // Adding 180 to the heading points outward from the threshold, so the start lies on the
        // approach side.
        var bearing = Radians(runway.Heading + 180);
        var angularDistance = distanceNm / EarthRadiusNm;
        var latitude = Math.Asin(Math.Sin(lat) * Math.Cos(angularDistance) + Math.Cos(lat) * Math.Sin(angularDistance) * Math.Cos(bearing));
        var longitude = lon + Math.Atan2(Math.Sin(bearing) * Math.Sin(angularDistance) * Math.Cos(lat), Math.Cos(angularDistance) - Math.Sin(lat) * Math.Sin(latitude));
        // Adding 540, taking modulo 360 and subtracting 180 wraps longitude into [-180, 180): 190
        // becomes 730 % 360 - 180 = -170.
        return new ApproachPosition(Degrees(latitude), (Degrees(longitude) + 540) % 360 - 180, ReferenceAltitude(runway, distanceNm, slope));
    }
    internal static ApproachDeviation? Deviation(TrainingRunway runway, double latitude, double longitude, double altitudeFeet, double slope)
    {
        if (!double.IsFinite(altitudeFeet)) return null;
        var projection = Project(runway, latitude, longitude, 25);
        // A position beyond 25 nm, or more than 0.01 nm past the threshold, yields null; a smaller
        // overshoot is clamped to zero.
        if (projection is not { } actual || actual.AlongNm < -0.01) return null;
        var along = Math.Max(0, actual.AlongNm);
        return new(along, actual.RightNm, altitudeFeet - ReferenceAltitude(runway, along, slope));
    }
    internal static RunwayProjection? Project(TrainingRunway runway, double latitude, double longitude, double maxDistance)
    {
        if (!MapPosition.Valid(latitude, longitude)) return null;
        var from = Radians(runway.Latitude);
        var to = Radians(latitude);
        var deltaLongitude = Radians(longitude - runway.Longitude);
        var a = Math.Pow(Math.Sin((to - from) / 2), 2) + Math.Cos(from) * Math.Cos(to) * Math.Pow(Math.Sin(deltaLongitude / 2), 2);
        var angularDistance = 2 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
        if (angularDistance * EarthRadiusNm > maxDistance) return null;
        var bearing = Math.Atan2(Math.Sin(deltaLongitude) * Math.Cos(to), Math.Cos(from) * Math.Sin(to) - Math.Sin(from) * Math.Cos(to) * Math.Cos(deltaLongitude));
        var courseDelta = bearing - Radians(runway.Heading + 180);
        var along = EarthRadiusNm * Math.Atan2(Math.Sin(angularDistance) * Math.Cos(courseDelta), Math.Cos(angularDistance));
        // The negation measures the sign against the inbound direction rather than the outbound
        // reciprocal course.
        var right = -EarthRadiusNm * Math.Asin(Math.Clamp(Math.Sin(angularDistance) * Math.Sin(courseDelta), -1, 1));
        return new(along, right);
    }
    /// <summary>
    /// At 3 degrees and 1 nm, 6076.1155 × tan(3°) ≈ 318 ft above elevation plus crossing height.
    /// </summary>
    private static double ReferenceAltitude(TrainingRunway runway, double distanceNm, double slope) => runway.ElevationFeet + runway.CrossingHeightFeet + distanceNm * FeetPerNm * Math.Tan(Radians(slope));
}
