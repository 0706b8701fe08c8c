/// <summary>
/// Size together with SHA-256 identifies a file's content for verification.
/// </summary>
sealed record FileStamp(long Size, string Sha256);
sealed record BackupFile(string Path, bool Existed, FileStamp? Original);
sealed record RollbackResult(bool Verified, int Restored, int Removed, string[] Problems);
