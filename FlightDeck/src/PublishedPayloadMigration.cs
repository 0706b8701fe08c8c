/*
 * Immutable record bundling a JSON plan, changed field names, a flag and an optional directory
 * path.
 */
using System.Text.Json;

namespace FlightDeck;

public sealed record PublishedPayloadMigration(
    JsonElement Plan,
    IReadOnlyList<string> ChangedFields,
    bool SyncedLastOfp,
    string? BackupDirectory);
