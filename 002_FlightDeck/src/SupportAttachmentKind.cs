namespace FlightDeck;

/// <summary>
/// Kind of file attached to a support request.
/// </summary>
public enum SupportAttachmentKind
{
    Screenshot,
    Log
}
