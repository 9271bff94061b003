namespace RetailManager.Desktop;

/// <summary>
/// One extracted restore target with its archive path, SHA-256 checksum and length.
/// </summary>
public sealed record BackupFileManifest(string ArchivePath, string Sha256, long Length);
