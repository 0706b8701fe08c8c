namespace FlightDeck;

/// <summary>Immutable result of a release probe.</summary>
public sealed record ReleaseInfo(string Version, string ManifestUrl, string Channel, string Message);
