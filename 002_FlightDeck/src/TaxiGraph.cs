using System.Collections.Generic;

namespace FlightDeck;

internal sealed record TaxiParking(
    TaxiPosition Position,
    int Name,
    int Number,
    int Suffix);

internal sealed record TaxiPath(
    int Type,
    int Start,
    int End,
    int NameIndex,
    float Width);

internal sealed record TaxiNode(
    int Id,
    TaxiPosition Position,
    string Label,
    bool HoldShort,
    bool Parking);

/// <summary>
/// CrossesRunway defaults to false, so an edge built without it counts as routable when its kind
/// allows.
/// </summary>
internal sealed record TaxiEdge(
    int From,
    int To,
    int Type,
    string Name,
    double Length,
    double Width,
    bool CrossesRunway = false)
{
    /// <summary>
    /// Usable for routing only when the edge does not cross a runway and its path kind is one of 1,
    /// 3 or 4; any other kind is always excluded.
    /// </summary>
    public bool Routable =>
        !CrossesRunway &&
        (Type is 1 or 3 or 4);
}

internal sealed record TaxiRoute(
    IReadOnlyList<TaxiEdge> Legs,
    double Distance);

internal sealed record TaxiProgress(
    int Leg,
    double Offset,
    double Remaining,
    double UntilTurn,
    string Turn);
