/*
 * Publishes numbered snapshots, polls for commands and acknowledges handled commands by id.
 */
namespace FlightDeck;

public interface ICompanionTransport
{
    string RunNonce { get; }
    bool Available { get; }
    Task<CompanionAccepted> Publish(long sequence, CompanionSnapshot snapshot, CancellationToken ct);
    Task<CompanionPoll> Poll(CancellationToken ct);
    Task Acknowledge(string commandId, CompanionCommandResult result, CancellationToken ct);
}
