/*
 * Possible outcomes of a cache preparation attempt: skipped, prepared, rejected or failed.
 */
namespace FlightDeck;

public enum FenixCacheStatus
{
    NoGateway,
    Superseded,
    AlreadyPrepared,
    AlreadyAttempted,
    RedirectNotReady,
    Prepared,
    Rejected,
    Failed
}
