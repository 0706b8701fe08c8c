/*
 * Immutable records describe one checklist line and a named, ordered group of such lines.
 */
namespace FlightDeck;

public sealed record ChecklistItem(string Key, string Text, string Action, string Result = "",
    string Kind = "ITEM", string? Signal = null)
{
    /// <summary>
    /// Other Kind values are treated as non-checkable lines.
    /// </summary>
    public bool IsCheckable => Kind is "ITEM" or "SUBLISTITEM";
}

public sealed record ChecklistGroup(string Name, IReadOnlyList<ChecklistItem> Items);
