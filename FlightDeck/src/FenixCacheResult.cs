/*
 * Immutable result with a status, optional HTTP status code, relay-observed flag and error text.
 */
namespace FlightDeck;

public sealed record FenixCacheResult(FenixCacheStatus Status, int? HttpStatus = null, bool RelayObserved = false, string Error = "");
