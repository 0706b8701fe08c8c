namespace FlightDeck;

/// <summary>A manifest dependency edge: this package's package id and version.</summary>
internal sealed record PluginDependency(string Id, string Version);

/// <summary>
/// The user-relevant summary of one installed community package. A package that
/// failed to read is still represented, with ReadIssue saying why.
/// </summary>
internal sealed record CommunityPlugin(
    string Id,
    string Folder,
    string Path,
    string Title,
    string Creator,
    string Type,
    string Version,
    string OrderHint,
    IReadOnlyList<PluginDependency> Dependencies,
    bool Linked,
    string? ReadIssue)
{
    /// <summary>
    /// What the community folder shows for this package — the folder it lives in, plus
    /// the package id inside it.
    /// </summary>
    public string Label => $"{Folder} / {Id}";

    /// <summary>True when the package is not a link and nothing failed to read.</summary>
    public bool Readable => !Linked && ReadIssue is null;
}

/// <summary>One problem found across packages: its kind, its subject and the packages involved.</summary>
internal sealed record PluginConflict(string Kind, string Subject, IReadOnlyList<string> Packages);

/// <summary>One ordering group: packages that share an OrderHint.</summary>
internal sealed record PluginOrderGroup(string Hint, IReadOnlyList<CommunityPlugin> Packages);

/// <summary>Everything one walk of the community tree found.</summary>
internal sealed record PluginScan(
    IReadOnlyList<string> Roots,
    IReadOnlyList<CommunityPlugin> Packages,
    IReadOnlyList<PluginConflict> Conflicts,
    IReadOnlyList<string> Notices,
    int LayoutsRead,
    int LayoutsOmitted);
