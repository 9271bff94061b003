using System.Buffers.Binary;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System.IO;
using System.IO.Compression;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    private sealed partial record ImageInventoryItem(string SourcePath, string FileName, IReadOnlyList<int> ProductIds);

    // Backup and restore members; their bodies are written by the backup work.
    public string CreateFullBackup(string? destination = null, bool automatic = false, bool safety = false)
        => throw new NotImplementedException();
    public string CreateValidatedSafetyBackup() => throw new NotImplementedException();
    public BackupManifest ValidateFullBackup(string file) => throw new NotImplementedException();
    private static void ExtractValidatedBundle(string file, BackupManifest manifest, string stageDirectory)
        => throw new NotImplementedException();
    private static void RewriteStagedImagePaths(string database, string imagesFolder, BackupManifest manifest)
        => throw new NotImplementedException();
    public RestoreResult RestoreFullBackup(string file, Action<string>? legacyFault)
        => throw new NotImplementedException();
    public RestoreResult RestoreLegacyBackup(string file) => throw new NotImplementedException();
    internal static string Sha256(string path) => throw new NotImplementedException();
    private static IReadOnlyList<ImageInventoryItem> ReadImageInventory(string database, bool requireFiles, string? imagesFolder)
        => throw new NotImplementedException();
    private static void ValidateDatabaseSnapshot(string database, int schemaVersion) => throw new NotImplementedException();
    private static int ReadSchemaVersion(string database) => throw new NotImplementedException();
    private static void TryDeleteFile(string path) => throw new NotImplementedException();
    private static void TryDeleteDirectory(string path) => throw new NotImplementedException();
}
