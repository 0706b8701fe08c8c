/*
 * Immutable, value-equal records for a companion: a snapshot bundles optional aircraft and route,
 * phase, health, capabilities and alerts, while a poll carries commands.
 */
namespace FlightDeck;

public sealed record FlightAlert(
    string Id,
    string Kind,
    string Severity,
    string Message,
    DateTimeOffset StartedUtc);

public sealed record CompanionSnapshot(
    DateTimeOffset CapturedUtc,
    CompanionAircraft? Aircraft,
    CompanionRoute? Route,
    string Phase,
    CompanionHealth Health,
    CompanionCapabilities Capabilities,
    IReadOnlyList<FlightAlert> Alerts);

public sealed record CompanionCommand(
    string Id,
    string Kind,
    bool? Paused,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// Only Status must be given; the error code and Base64 screenshot default to null when omitted.
/// </summary>
public sealed record CompanionCommandResult(
    string Status,
    string? ErrorCode = null,
    string? ScreenshotBase64 = null);

public sealed record CompanionPoll(IReadOnlyList<CompanionCommand> Commands);

public sealed record CompanionAccepted(bool Accepted, long Sequence, DateTimeOffset ServerUtc);
