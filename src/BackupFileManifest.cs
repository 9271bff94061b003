namespace RetailManager.Desktop;

/// <summary>
/// One extracted restore target with its archive path, SHA-256 checksum and length.
/// </summary>
public sealed record BackupFileManifest(string ArchivePath, string Sha256, long Length);

/// <summary>
/// The manifest.json of a full backup: its format and version, when it was taken, the schema
/// version of the database, and the database and images it holds.
/// </summary>
public sealed record BackupManifest(
    string Format,
    int FormatVersion,
    DateTime CreatedAtUtc,
    int SchemaVersion,
    BackupFileManifest Database,
    IReadOnlyList<BackupImageManifest> Images);

/// <summary>
/// One file in the backup folder; Kind is Manual, Automatic, Safety or Legacy.
/// </summary>
public sealed record BackupEntry(string FileName, DateTime Timestamp, long Length, string Kind, bool Exists);

/// <summary>
/// Attempted is false when no backup was due; a result that was attempted and did not succeed is
/// Failed, so a result may be neither succeeded nor failed.
/// </summary>
public sealed record BackupAttemptResult(bool Attempted, bool Succeeded, string? Path, Exception? Error)
{
    public bool Failed => Attempted && !Succeeded;
}
