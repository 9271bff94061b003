using System.Collections.Generic;

namespace RetailManager.Desktop;

/// <summary>An image snapshot and the live product IDs to restore it to.</summary>
public sealed record BackupImageManifest(
    string ArchivePath,
    string Sha256,
    long Length,
    IReadOnlyList<int> ProductIds);
