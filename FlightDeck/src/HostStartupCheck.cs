namespace FlightDeck;

/// <summary>Result of the startup check for the host.</summary>
public sealed record HostStartupCheck(bool Allowed, string Message);
