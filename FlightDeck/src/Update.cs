/*
 * Records for an update: manifest files with size, SHA-256 and URL, a signed payload, and a staged
 * result counting downloaded bytes and reused files.
 */
namespace FlightDeck;

public sealed record UpdateFile(string Path, long Size, string Sha256, string Url);

public sealed record UpdateManifest(
    string Id,
    string Version,
    string MinHostVersion,
    UpdateFile[] Files,
    long TotalBytes);

public sealed record SignedUpdate(string Payload, string Signature);

public sealed record StagedUpdate(
    string Directory,
    UpdateManifest Manifest,
    long DownloadedBytes,
    int ReusedFiles);
