/*
 * Holds one training runway's position, size, crossing height and displaced length, with a
 * true-heading label.
 */
namespace FlightDeck;

internal sealed record TrainingRunway(string Airport, string Number, double Latitude, double Longitude, double Heading, double ElevationFeet, double CrossingHeightFeet, double LengthFeet, double WidthFeet, double DisplacedFeet)
{
    public string Label => $"跑道 {Number} · {Heading:000}° 真";
}
