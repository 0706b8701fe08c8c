namespace FlightDeck;

/// <summary>
/// Precipitation kinds used by weather data.
/// </summary>
internal enum WeatherPrecipitation
{
    Rain,
    Snow,
    Hail
}
