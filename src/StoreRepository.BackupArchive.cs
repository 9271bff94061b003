using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System.IO;
using System.IO.Compression;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    private sealed partial record ImageInventoryItem(string SourcePath, string FileName, IReadOnlyList<int> ProductIds);

    private const string ManifestEntryName = "manifest.json";
    private const string DatabaseEntryName = "retailmanager.db";
    private const string ImagesEntryFolder = "ProductImages/";

    /// <summary>
    /// Writes a zip of manifest.json, the database as "retailmanager.db" and each referenced image
    /// as "ProductImages/name". Without a destination it goes to the backup folder, named with
    /// the Auto, Safety or Manual prefix that RecentBackups reads back as the kind.
    /// </summary>
    public string CreateFullBackup(string? destination = null, bool automatic = false, bool safety = false)
    {
        var prefix = automatic ? "Auto" : safety ? "Safety" : "Manual";
        var path = Path.GetFullPath(destination ?? Path.Combine(BackupFolder, $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}{BackupExtension}"));
        var images = ReadImageInventory(DatabasePath, true, ProductImagesFolder);
        var manifest = new BackupManifest(BackupFormat, BackupFormatVersion, DateTime.UtcNow, ReadSchemaVersion(DatabasePath),
            new(DatabaseEntryName, Sha256(DatabasePath), new FileInfo(DatabasePath).Length),
            images.Select(image => new BackupImageManifest(ImagesEntryFolder + image.FileName, Sha256(image.SourcePath), new FileInfo(image.SourcePath).Length, image.ProductIds)).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The zip is written beside the target and moved over it only when complete, so a failed
        // backup never leaves a partial file under the backup's name.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                using (var stream = archive.CreateEntry(ManifestEntryName).Open()) JsonSerializer.Serialize(stream, manifest, ManifestJson);
                archive.CreateEntryFromFile(DatabasePath, DatabaseEntryName);
                foreach (var image in images) archive.CreateEntryFromFile(image.SourcePath, ImagesEntryFolder + image.FileName);
            }
            File.Move(temporary, path, true);
            return path;
        }
        finally { TryDeleteFile(temporary); }
    }

    public string CreateValidatedSafetyBackup()
    {
        var backup = CreateFullBackup(null, false, true);
        ValidateFullBackup(backup);
        return backup;
    }

    /// <summary>
    /// Checks the archive against the Maximum* limits, the manifest's format, names, lengths and
    /// hashes, and the database it holds: a store this version can open, with the schema version
    /// the manifest claims and exactly the image references the manifest lists. Any mismatch is an
    /// InvalidDataException.
    /// </summary>
    public BackupManifest ValidateFullBackup(string file)
    {
        if (new FileInfo(file).Length > MaximumArchiveBytes) throw new InvalidDataException("The backup is too large.");
        using var archive = ZipFile.OpenRead(file);
        var manifestEntry = archive.GetEntry(ManifestEntryName);
        if (manifestEntry == null || manifestEntry.Length > MaximumManifestBytes) throw new InvalidDataException("The backup manifest is missing or too large.");
        BackupManifest? manifest;
        try { using var stream = manifestEntry.Open(); manifest = JsonSerializer.Deserialize<BackupManifest>(stream, ManifestJson); }
        catch (JsonException error) { throw new InvalidDataException("The backup manifest is not valid.", error); }
        if (manifest == null || manifest.Format != BackupFormat || manifest.FormatVersion != BackupFormatVersion || manifest.Database?.ArchivePath != DatabaseEntryName ||
            manifest.Images == null || manifest.Images.Count > MaximumImageCount ||
            manifest.Images.Any(image => image?.ProductIds == null || image.Length > MaximumImageBytes))
            throw new InvalidDataException("The backup manifest is not valid.");
        foreach (var (name, sha256, length) in manifest.Images.Select(image => (image.ArchivePath, image.Sha256, image.Length)).Prepend((manifest.Database.ArchivePath, manifest.Database.Sha256, manifest.Database.Length)))
        {
            var entry = archive.GetEntry(name);
            if (entry == null || entry.Length != length || !string.Equals(Sha256(entry.Open()), sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"The backup entry {name} does not match its manifest.");
        }
        var database = Path.Combine(Path.GetTempPath(), $"backup-check-{Guid.NewGuid():N}.db");
        try
        {
            archive.GetEntry(DatabaseEntryName)!.ExtractToFile(database);
            ValidateDatabaseSnapshot(database, manifest.SchemaVersion);
            static string Key(string name, IEnumerable<int> ids) => $"{name.ToLowerInvariant()}:{string.Join(',', ids.Order())}";
            var referenced = ReadImageInventory(database, false, null).Select(image => Key(image.FileName, image.ProductIds)).Order();
            if (!referenced.SequenceEqual(manifest.Images.Select(image => Key(Path.GetFileName(image.ArchivePath), image.ProductIds)).Order()))
                throw new InvalidDataException("The backup images do not match the products that use them.");
        }
        finally { TryDeleteFile(database); }
        return manifest;
    }

    /// <summary>
    /// Lays the bundle out as the restore expects it: stage/retailmanager.db and
    /// stage/ProductImages (created even when empty).
    /// </summary>
    private static void ExtractValidatedBundle(string file, BackupManifest manifest, string stageDirectory)
    {
        using var archive = ZipFile.OpenRead(file);
        var images = Path.Combine(stageDirectory, "ProductImages");
        Directory.CreateDirectory(images);
        var targets = manifest.Images.Select(image => (image.ArchivePath, Target: Path.Combine(images, Path.GetFileName(image.ArchivePath))))
            .Prepend((manifest.Database.ArchivePath, Path.Combine(stageDirectory, DatabaseEntryName)));
        foreach (var (name, target) in targets)
            (archive.GetEntry(name) ?? throw new InvalidDataException($"The backup entry {name} is missing.")).ExtractToFile(target);
    }

    /// <summary>
    /// Points each product listed in the manifest at its image's place in the live images folder.
    /// </summary>
    private static void RewriteStagedImagePaths(string database, string imagesFolder, BackupManifest manifest)
        => RewriteStagedImagePaths(database, imagesFolder, manifest.Images.Select(image => (Path.GetFileName(image.ArchivePath), image.ProductIds)));

    private static void RewriteStagedImagePaths(string database, string imagesFolder, IEnumerable<(string FileName, IReadOnlyList<int> ProductIds)> images)
    {
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var image in images)
            foreach (var id in image.ProductIds)
            {
                using var command = connection.CreateCommand(); command.Transaction = transaction;
                command.CommandText = "UPDATE Products SET ImagePath=$path WHERE Id=$id";
                command.Parameters.AddWithValue("$path", Path.Combine(imagesFolder, image.FileName));
                command.Parameters.AddWithValue("$id", id);
                command.ExecuteNonQuery();
            }
        transaction.Commit();
    }

    public RestoreResult RestoreFullBackup(string file, Action<string>? legacyFault)
        => RestoreFullBackupCore(file, legacyFault, null);

    /// <summary>
    /// A bare database replaces only the live database, through the same journal with SwapsImages
    /// false; the images it refers to must already be in the live images folder, where its products
    /// are pointed. Failures before anything live moves are thrown as they are.
    /// </summary>
    public RestoreResult RestoreLegacyBackup(string file)
    {
        DatabaseSchema.ValidateRestoreCandidate(file);
        var journal = new RestoreJournal(RestoreJournalFormatVersion, Guid.NewGuid(), DateTime.UtcNow, RestoreJournalPhase.Prepared, false, Sha256(file), new(string.Empty, []), new(string.Empty, []));
        var paths = JournalPaths(journal);
        var staged = Path.Combine(paths.Stage, DatabaseEntryName);
        try
        {
            Directory.CreateDirectory(paths.Stage); File.Copy(file, staged);
            DatabaseSchema.Initialize(staged);
            ValidateDatabaseSnapshot(staged, ReadSchemaVersion(staged));
            try { RewriteStagedImagePaths(staged, ProductImagesFolder, ReadImageInventory(staged, true, ProductImagesFolder).Select(image => (image.FileName, image.ProductIds))); }
            catch (BackupRequiredImageException) { throw new LegacyBackupImagesMissingException(); }
            journal = journal with { Original = GenerationEvidence(DatabasePath, ProductImagesFolder), Candidate = GenerationEvidence(staged, ProductImagesFolder) };
        }
        catch { TryDeleteDirectory(paths.Transaction); throw; }
        InstallStagedGeneration(journal, null, null);
        return new RestoreResult(true);
    }

    internal static string Sha256(string path) => Sha256(File.OpenRead(path));

    /// <summary>Hashes the stream to lower-case hex and closes it.</summary>
    private static string Sha256(Stream stream)
    {
        using (stream) return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// The images the products refer to, one item per file name with the ids of every product
    /// using it. With an images folder the file is looked up there by name; otherwise at the stored
    /// path. requireFiles throws BackupRequiredImageException for a file that is not there.
    /// </summary>
    private static IReadOnlyList<ImageInventoryItem> ReadImageInventory(string database, bool requireFiles, string? imagesFolder)
    {
        var rows = new List<(int Id, string Path)>();
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Id,ImagePath FROM Products WHERE ImagePath IS NOT NULL AND TRIM(ImagePath)<>'' ORDER BY Id";
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetInt32(0), reader.GetString(1)));
        }
        return rows.GroupBy(row => Path.GetFileName(row.Path), StringComparer.OrdinalIgnoreCase).Select(group =>
        {
            var source = imagesFolder == null ? group.First().Path : Path.Combine(imagesFolder, group.Key);
            if (requireFiles && !File.Exists(source)) throw new BackupRequiredImageException(group.Key);
            return new ImageInventoryItem(source, group.Key, group.Select(row => row.Id).ToArray());
        }).ToList();
    }

    /// <summary>
    /// The file must be a store this version can open (not corrupt, newer or unrecognised) and
    /// carry the given schema version.
    /// </summary>
    private static void ValidateDatabaseSnapshot(string database, int schemaVersion)
    {
        DatabaseSchema.ValidateRestoreCandidate(database);
        if (ReadSchemaVersion(database) != schemaVersion) throw new InvalidDataException("The database schema version does not match.");
    }

    /// <summary>
    /// Reads user_version straight from the SQLite header: a big-endian integer at offset 60.
    /// </summary>
    private static int ReadSchemaVersion(string database)
    {
        var header = new byte[100];
        using (var stream = File.OpenRead(database)) stream.ReadExactly(header);
        if (!header.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8)) throw new InvalidDataException("The file is not a SQLite database.");
        return BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(60, 4));
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
