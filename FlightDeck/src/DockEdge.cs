/*
 * Names one of four edges, or None for no edge.
 */
namespace FlightDeck;

public enum DockEdge
{
    None,
    Left,
    Right,
    Top,
    Bottom
}
