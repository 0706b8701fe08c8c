/*
 * Value records for an approach position and its along-track, rightward and altitude deviation.
 */
namespace FlightDeck;

internal readonly record struct ApproachPosition(double Latitude, double Longitude, double AltitudeFeet);
internal readonly record struct ApproachDeviation(double AlongNm, double RightNm, double AltitudeFeet);
