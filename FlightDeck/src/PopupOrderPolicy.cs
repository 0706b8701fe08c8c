namespace FlightDeck;

/// Pure HWND z-order policy for transient controls owned by an already-topmost
/// FlightDeck window. It never steals focus and modifies only stacking position.
internal static class PopupOrderPolicy
{
    /// <summary>
    /// Flag bits combined into the stacking calls; SafeShowFlags adds 0x40 to SafeRaiseFlags.
    /// </summary>
    public const uint SafeRaiseFlags = 0x200 | 0x10 | 0x2 | 0x1;
    public const uint SafeShowFlags = SafeRaiseFlags | 0x40;

    /// <summary>
    /// A foreground owner gives its popup one step when already topmost, or two steps otherwise; a
    /// background owner gives none.
    /// </summary>
    public static IReadOnlyList<nint> RaiseSteps(bool ownerForeground, bool ownerTopmost) => ownerForeground
        ? (ownerTopmost ? [new nint(-1)] : [new nint(-2), 0])
        : [];

    /// True only when FlightDeck is visible and foreground and the popup is either
    /// not visible or stacked below its owner. Background FlightDeck is never reclaimed.
    public static bool NeedsRecovery(bool ownerVisible, bool ownerForeground, bool popupVisible, bool ownerAbovePopup) =>
        ownerVisible && ownerForeground && (!popupVisible || ownerAbovePopup);
}
