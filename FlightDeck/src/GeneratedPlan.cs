/*
 * Pairs a draft of named string values with an untyped planning object.
 */
namespace FlightDeck;

public record GeneratedPlan(IReadOnlyDictionary<string,string> Draft,object Planning);
