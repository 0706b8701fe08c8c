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

/// <summary>
/// Offsets in metres from the airport's reference point, as the facility packets give them.
/// </summary>
internal sealed record TaxiPosition(float X, float Z);

internal sealed record TaxiPoint(TaxiPosition Position, int Type);

/// <summary>
/// One airport's taxi layout: taxi points become nodes 0..n-1 and parkings the nodes after them.
/// A parking path (kind 3) ends at a parking; every other path joins two taxi points. Runway
/// paths (kind 2) are marked as crossing the runway.
/// </summary>
internal sealed class TaxiNavigation
{
    public string Airport { get; }
    public double Latitude { get; }
    public double Longitude { get; }
    public IReadOnlyList<TaxiNode> Nodes { get; }
    public IReadOnlyList<TaxiEdge> Edges { get; }

    public TaxiNavigation(string airport, double latitude, double longitude, TaxiPoint[] points,
        TaxiParking[] parkings, TaxiPath[] paths, string[] names)
    {
        Airport = airport; Latitude = latitude; Longitude = longitude;
        // Point kinds 2, 4, 5 and 6 are the hold-short kinds (with and without ILS, drawn or not).
        Nodes = points.Select((point, i) => new TaxiNode(i, point.Position, "", point.Type is 2 or 4 or 5 or 6, false))
            .Concat(parkings.Select((parking, i) => new TaxiNode(points.Length + i, parking.Position,
                parking.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), false, true)))
            .ToArray();
        Edges = paths.Select(path =>
        {
            if (path.Start is < 0 || path.Start >= points.Length || path.End < 0
                || path.End >= (path.Type == 3 ? parkings.Length : points.Length))
                throw new System.IO.InvalidDataException("机场设施滑行路径端点无效。");
            int to = path.Type == 3 ? points.Length + path.End : path.End;
            TaxiPosition a = Nodes[path.Start].Position, b = Nodes[to].Position;
            string name = path.NameIndex >= 0 && path.NameIndex < names.Length ? names[path.NameIndex] : "";
            return new TaxiEdge(path.Start, to, path.Type, name, Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Z - a.Z, 2)),
                path.Width, path.Type == 2);
        }).ToArray();
    }
}
