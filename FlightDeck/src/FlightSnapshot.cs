/*
 * Holds one immutable reading of flight state; every parameter has a default, so an empty
 * constructor gives an on-ground, zeroed snapshot with placeholder texts, and nullable fields mark
 * readings that are unavailable.
 */
namespace FlightDeck;

public sealed record FlightSnapshot(
    string Connection = "等待模拟器",
    string Aircraft = "",
    bool Live = false,
    double Pitch = 0,
    double Bank = 0,
    double Heading = 0,
    double Altitude = 0,
    double Airspeed = 0,
    double VerticalSpeed = 0,
    bool OnGround = true,
    string Departure = "",
    string Arrival = "",
    string Eta = "—",
    string Takeoff = "—",
    string Duration = "—",
    DateTimeOffset? Updated = null,
    double? Latitude = null,
    double? Longitude = null,
    double Agl = 0,
    double GroundSpeed = 0,
    bool Logo = false, bool Beacon = false, bool LandingLights = false,
    bool Engine = false, bool ParkingBrake = false, bool Seatbelt = false,
    bool? StallWarning = null, bool? OverspeedWarning = null, bool? Paused = null,
    double? GForce = null);
