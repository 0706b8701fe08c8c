/*
 * Mirrors a native memory block for marshalling. It holds a fixed-width title followed by 24
 * doubles, including on/off states such as lights, brakes and warnings. Sequential layout with
 * Pack = 1 puts no padding between fields, so field order and types must match the source block
 * exactly.
 */
using System.Runtime.InteropServices;

namespace FlightDeck;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AircraftTelemetry
{
    /// <summary>
    /// ByValTStr with SizeConst 256 marshals the title as an inline fixed buffer rather than a
    /// pointer, which keeps every following field's offset constant.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Title;
    public double Pitch;
    public double Bank;
    public double Heading;
    public double Altitude;
    public double Airspeed;
    public double VerticalSpeed;
    public double Ground;
    public double PlanActive;
    public double Ete;
    public double Zulu;
    public double Absolute;
    public double Latitude;
    public double Longitude;
    public double Agl;
    public double GroundSpeed;
    public double Logo;
    public double Beacon;
    public double LandingLights;
    public double Engine;
    public double ParkingBrake;
    public double Seatbelt;
    public double StallWarning;
    public double OverspeedWarning;
    public double GForce;
}
