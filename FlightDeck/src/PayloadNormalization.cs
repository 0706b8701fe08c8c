/*
 * Pairs normalized plan JSON with changed field names and a Managed flag.
 */
using System.Text.Json;

namespace FlightDeck;

public sealed record PayloadNormalization(JsonElement Plan, IReadOnlyList<string> ChangedFields, bool Managed);
