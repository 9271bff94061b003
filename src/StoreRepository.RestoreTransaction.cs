/*
 * Imports product transfer packages into the store database, and swaps the live database and
 * product image folder to a full backup in steps that can be recovered after a crash. A restore
 * extracts and migrates the backup into a per-transaction stage folder. It records hash evidence
 * for the live (original) and staged (candidate) generations in an on-disk journal, then moves
 * files one at a time, advancing the journal phase around each move. RecoverInterruptedRestore
 * reads that journal after a crash or failure: a Committed journal keeps the re-validated
 * candidate, and any other phase puts the original back. The journal is deleted only after the
 * transaction folder, so an unfinished cleanup is retried.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
namespace RetailManager.Desktop;
public sealed partial class StoreRepository
{
    private static readonly JsonSerializerOptions ManifestJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, WriteIndented = true };
    /// <summary>
    /// Matching is case-sensitive camelCase, so a journal whose property names differ in case
    /// leaves those members at their defaults (an empty TransactionId, a null Original), which
    /// ReadRestoreJournal then rejects.
    /// </summary>
    private static readonly JsonSerializerOptions RestoreJournalJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, WriteIndented = true };
    /// <summary>
    /// Returns the path of the safety backup taken before anything changes. Images are written to
    /// disk first, and all database writes share one transaction. If anything throws, the staged
    /// image files are deleted and the disposed, uncommitted transaction leaves the database
    /// unchanged.
    /// </summary>
    public string ImportProductTransfer(ProductTransferPackage package, ProductImportConflictMode mode)
    {
        var safetyBackup = CreateValidatedSafetyBackup();
        // Only format version 2 packages carry alternative names, so the SQL chosen below writes
        // those columns only in this case.
        var portable = package.Manifest.FormatVersion==2;
        var staged = new List<string>();
        try
        {
            Directory.CreateDirectory(ProductImagesFolder);
            // Every package image is copied under a fresh random name that keeps its extension, so
            // it cannot overwrite an existing file. Each copy is tracked in staged so the catch
            // block can remove it.
            var imagePaths = package.Images.ToDictionary(pair=>pair.Key, pair=>{
                var destination = Path.Combine(ProductImagesFolder, $"{Guid.NewGuid():N}{Path.GetExtension(pair.Key)}");
                File.WriteAllBytes(destination, pair.Value); staged.Add(destination); return destination;});
            using var db = Open();
            using var transaction = db.BeginTransaction();
            var categories = Categories("en",true).ToList();
            foreach (var product in package.Products)
            {
                using var find = db.CreateCommand(); find.Transaction=transaction;
                // Every product row is read and compared with ProductKey in memory, because SQL
                // cannot apply that key. One name with two keyed matches in the table aborts the
                // import as ambiguous.
                find.CommandText="SELECT Id,Name,ImagePath FROM Products"; using var reader=find.ExecuteReader();
                var matches=new List<(int Id,string? Image)>();
                while(reader.Read()) if(ProductTransferService.ProductKey(reader.GetString(1))==ProductTransferService.ProductKey(product.Name)) matches.Add((reader.GetInt32(0),reader.IsDBNull(2)?null:reader.GetString(2)));
                // Closing the reader frees the connection for the insert and update commands
                // issued later in this iteration.
                reader.Close();
                if(matches.Count>1) throw new InvalidDataException(Localization.T("ProductTransferAmbiguous"));
                bool exists=matches.Count==1;
                int id=exists?matches[0].Id:0; string? existingImage=exists?matches[0].Image:null;
                // A skipped product's staged image is deleted right away and dropped from staged,
                // since nothing will reference it.
                if(exists && mode==ProductImportConflictMode.SkipExisting){ if(product.ImageEntry!=null) {File.Delete(imagePaths[product.ImageEntry]); staged.Remove(imagePaths[product.ImageEntry]);} continue; }
                var category = ProductTransferService.MatchCategory(categories,product.Category,package.Manifest.FormatVersion);
                // When no category matches, one is created inside the same transaction. Its Id
                // comes from the package only when the format carries a portable identity;
                // otherwise a new one is created. DisplayOrder is max plus one (a max of 7 gives
                // 8, and an empty table gives 1). The new category is added to the local list so
                // later products in the package reuse it.
                if(category==null){var names=ValidateCategoryNames(product.Category.EnglishName,product.Category.RussianName,product.Category.ArabicName); var categoryId=ProductTransferService.UsesPortableCategoryIdentity(product.Category,package.Manifest.FormatVersion)?product.Category.Id:CategoryTransferIdentity.Create(); EnsureCategoryIdentityAvailable(db,names,null,transaction); using var create=db.CreateCommand(); create.Transaction=transaction; create.CommandText="INSERT INTO Categories(Id,EnglishName,RussianName,ArabicName,IconKey,DisplayOrder,Active) VALUES($id,$en,$ru,$ar,$icon,(SELECT COALESCE(MAX(DisplayOrder),0)+1 FROM Categories),1)"; create.Parameters.AddWithValue("$id",categoryId); create.Parameters.AddWithValue("$en",names.English); create.Parameters.AddWithValue("$ru",names.Russian); create.Parameters.AddWithValue("$ar",names.Arabic); create.Parameters.AddWithValue("$icon",string.IsNullOrWhiteSpace(product.Category.IconKey)?"tag":product.Category.IconKey); create.ExecuteNonQuery(); category=new(categoryId,names.English,names.English,names.Russian,names.Arabic,product.Category.IconKey,0,true); categories.Add(category);}
                // A product without an image entry keeps its current image path, which is null for
                // a new product.
                var imagePath = product.ImageEntry!=null?imagePaths[product.ImageEntry]:existingImage;
                using var command=db.CreateCommand(); command.Transaction=transaction; command.CommandText = exists ? portable ? "UPDATE Products SET Category=$category,Purchase=$purchase,Selling=$selling,Active=$active,ImagePath=$image,AlternativeName1=$alternativeName1,AlternativeName2=$alternativeName2 WHERE Id=$id" : "UPDATE Products SET Category=$category,Purchase=$purchase,Selling=$selling,Active=$active,ImagePath=$image WHERE Id=$id" : portable ? "INSERT INTO Products(Name,Category,Purchase,Selling,Active,ImagePath,AlternativeName1,AlternativeName2) VALUES($name,$category,$purchase,$selling,$active,$image,$alternativeName1,$alternativeName2)" : "INSERT INTO Products(Name,Category,Purchase,Selling,Active,ImagePath) VALUES($name,$category,$purchase,$selling,$active,$image)";
                // Active is stored as 0 only when it is explicitly false, so a missing value
                // imports as active.
                command.Parameters.AddWithValue("$name",EntityNamePolicy.Normalize(product.Name)); command.Parameters.AddWithValue("$category",category.Id); command.Parameters.AddWithValue("$purchase",Money(product.Purchase)); command.Parameters.AddWithValue("$selling",Money(product.Selling)); command.Parameters.AddWithValue("$active",product.Active==false?0:1); command.Parameters.AddWithValue("$image",(object?)imagePath??DBNull.Value); if(portable){command.Parameters.AddWithValue("$alternativeName1",(object?)ProductTransferService.NormalizeAlternativeName(product.AlternativeName1)??DBNull.Value); command.Parameters.AddWithValue("$alternativeName2",(object?)ProductTransferService.NormalizeAlternativeName(product.AlternativeName2)??DBNull.Value);} if(exists)command.Parameters.AddWithValue("$id",id); command.ExecuteNonQuery();
            }
            // The flag and return happen only after the commit succeeds. From then on the staged
            // images stay, because committed rows point at them.
            transaction.Commit(); HasMeaningfulChanges=true; return safetyBackup;
        }
        catch{foreach(var path in staged){try{File.Delete(path);}catch{}} throw;}
    }
    private string RestoreJournalPath => Path.Combine(root, RestoreJournalFileName);
    private string RestoreTransactionsRoot => Path.Combine(root, ".restore-transactions");
    private sealed record DeleteJournal(int FormatVersion, string Id, string Phase);
    private sealed partial record ImageInventoryItem;
    /// <summary>
    /// Without a journal, any leftover transaction evidence is treated as needing manual recovery
    /// rather than silently ignored. Every failure except an existing
    /// RestoreRecoveryRequiredException is logged, on a best-effort basis, and rethrown wrapped in
    /// one.
    /// </summary>
    internal RestoreRecoveryResult RecoverInterruptedRestore()
    {
        if(!File.Exists(RestoreJournalPath))
        {
            if(HasTransactionEvidence(RestoreTransactionsRoot))
                throw new RestoreRecoveryRequiredException();
            return new(RestoreRecoveryResultKind.NoRecoveryNeeded);
        }
        try
        {
            var journal=ReadRestoreJournal();
            var paths=JournalPaths(journal);
            if(journal.Phase==RestoreJournalPhase.Committed)
            {
                // Committed means the candidate was fully installed and validated, so recovery
                // only re-checks it and cleans up.
                ValidateGeneration(DatabasePath,ProductImagesFolder,journal.Candidate);
                FinishRestoreCleanup(paths);
                return new(RestoreRecoveryResultKind.CommittedCandidateRecovered);
            }
            RecoverOriginalGeneration(journal,paths);
            return new(RestoreRecoveryResultKind.RecoveredOriginal);
        }
        catch(RestoreRecoveryRequiredException)
        {
            throw;
        }
        catch(Exception error)
        {
            try{LogBackupFailure("RestoreRecovery",error);}catch{}
            throw new RestoreRecoveryRequiredException(error);
        }
    }
    private RestoreJournal ReadRestoreJournal()
    {
        try
        {
            var journal=JsonSerializer.Deserialize<RestoreJournal>(File.ReadAllText(RestoreJournalPath),RestoreJournalJson) ?? throw new InvalidDataException();
            // A persisted journal must have real evidence. The empty database hashes used as
            // placeholders during preparation fail here.
            if(journal.FormatVersion!=RestoreJournalFormatVersion || journal.TransactionId==Guid.Empty || journal.CreatedAtUtc.Kind!=DateTimeKind.Utc || journal.Original==null || journal.Candidate==null || string.IsNullOrWhiteSpace(journal.Original.DatabaseSha256) || string.IsNullOrWhiteSpace(journal.Candidate.DatabaseSha256)) throw new InvalidDataException();
            // Paths are resolved here only to validate the transaction folder before the journal
            // is accepted.
            JournalPaths(journal); return journal;
        }
        catch(Exception error){throw new RestoreRecoveryRequiredException(error);}
    }
    private (string Transaction,string Stage,string Rollback,string Quarantine) JournalPaths(RestoreJournal journal)
    {
        // The folder name is the GUID in "N" form. The prefix, exact-name and reparse-point checks
        // keep recovery from deleting or moving anything outside the transactions root, including
        // a link that points elsewhere.
        var expected=journal.TransactionId.ToString("N"); var transaction=Path.GetFullPath(Path.Combine(RestoreTransactionsRoot,expected));
        if(!transaction.StartsWith(Path.GetFullPath(RestoreTransactionsRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) || Path.GetFileName(transaction)!=expected || IsReparsePoint(transaction)) throw new RestoreRecoveryRequiredException();
        return (transaction,Path.Combine(transaction,"stage"),Path.Combine(transaction,"rollback"),Path.Combine(transaction,"quarantine"));
    }
    private static bool IsReparsePoint(string path)=>(Directory.Exists(path)||File.Exists(path))&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;
    private void WriteRestoreJournal(RestoreJournal journal)
    {
        // The journal is written to a unique temporary file, flushed to disk, then moved over the
        // real journal. A crash therefore leaves either the old or the new journal, never a
        // partial one. The finally block removes the temporary file only when the move did not
        // happen.
        Directory.CreateDirectory(root); var temporary=Path.Combine(root,$".{RestoreJournalFileName}.{Guid.NewGuid():N}.tmp");
        try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,journal,RestoreJournalJson);stream.Flush(true);}File.Move(temporary,RestoreJournalPath,true);}
        finally{TryDeleteFile(temporary);}
    }
    /// <summary>
    /// Records are immutable, so callers must keep the returned journal or later phases will be
    /// written from a stale copy.
    /// </summary>
    private RestoreJournal Advance(RestoreJournal journal,RestoreJournalPhase phase){var next=journal with{Phase=phase};WriteRestoreJournal(next);return next;}
    private static RestoreGenerationEvidence GenerationEvidence(string database,string imagesFolder)
    {
        // Evidence lists each image named by the database's inventory with its hash, length and
        // sorted product ids. Sorting by name, case-insensitively, makes the list comparable with
        // ValidateGeneration's.
        var images=ReadImageInventory(database,false,null).Select(image=>new RestoreJournalImage(image.FileName,Sha256(Path.Combine(imagesFolder,image.FileName)),new FileInfo(Path.Combine(imagesFolder,image.FileName)).Length,image.ProductIds.Order().ToArray())).OrderBy(image=>image.FileName,StringComparer.OrdinalIgnoreCase).ToArray();
        return new(Sha256(database),images);
    }
    private static bool MatchesDatabase(string path,RestoreGenerationEvidence evidence)=>File.Exists(path)&&string.Equals(Sha256(path),evidence.DatabaseSha256,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only listed images are checked, so extra files in the folder do not cause a mismatch. A
    /// missing folder matches only when no images are expected, and any I/O error counts as a
    /// mismatch.
    /// </summary>
    private static bool MatchesImages(string folder,RestoreGenerationEvidence evidence)
    {
        try
        {
            if(!Directory.Exists(folder))return evidence.Images.Count==0;
            foreach(var image in evidence.Images){var path=Path.Combine(folder,image.FileName);if(!File.Exists(path)||new FileInfo(path).Length!=image.Length||!string.Equals(Sha256(path),image.Sha256,StringComparison.OrdinalIgnoreCase))return false;}
            return true;
        }catch{return false;}
    }
    /// <summary>
    /// Checks three layers in turn: file hashes, the database snapshot for its schema version, and
    /// finally that the database's image inventory names the same files for the same products as
    /// the evidence.
    /// </summary>
    private static void ValidateGeneration(string database,string imagesFolder,RestoreGenerationEvidence evidence)
    {
        if(!MatchesDatabase(database,evidence)||!MatchesImages(imagesFolder,evidence))throw new RestoreRecoveryRequiredException();
        ValidateDatabaseSnapshot(database,ReadSchemaVersion(database));
        var actual=ReadImageInventory(database,true,imagesFolder).Select(image=>(image.FileName,ProductIds:image.ProductIds.Order().ToArray())).OrderBy(image=>image.FileName,StringComparer.OrdinalIgnoreCase).ToArray();
        var expected=evidence.Images.Select(image=>(image.FileName,ProductIds:image.ProductIds.Order().ToArray())).OrderBy(image=>image.FileName,StringComparer.OrdinalIgnoreCase).ToArray();
        if(actual.Length!=expected.Length||actual.Where((image,index)=>!string.Equals(image.FileName,expected[index].FileName,StringComparison.OrdinalIgnoreCase)||!image.ProductIds.SequenceEqual(expected[index].ProductIds)).Any())throw new RestoreRecoveryRequiredException();
    }
    /// <summary>
    /// The live state is repaired one component at a time. A component already matching the
    /// original stays put; otherwise its rollback copy must match the original before anything
    /// moves.
    /// </summary>
    private void RecoverOriginalGeneration(RestoreJournal journal,(string Transaction,string Stage,string Rollback,string Quarantine) paths)
    {
        var liveOriginal=MatchesDatabase(DatabasePath,journal.Original)&&MatchesImages(ProductImagesFolder,journal.Original);
        if(liveOriginal)
        {
            ValidateGeneration(DatabasePath,ProductImagesFolder,journal.Original);
            Advance(journal,RestoreJournalPhase.RolledBack); FinishRestoreCleanup(paths); return;
        }
        var rollbackDatabase=Path.Combine(paths.Rollback,"retailmanager.db");
        var rollbackImages=Path.Combine(paths.Rollback,"ProductImages");
        var originalDatabaseLive=MatchesDatabase(DatabasePath,journal.Original);
        var originalImagesLive=MatchesImages(ProductImagesFolder,journal.Original);
        if(!originalDatabaseLive && !MatchesDatabase(rollbackDatabase,journal.Original)) throw new RestoreRecoveryRequiredException();
        if(journal.SwapsImages && !originalImagesLive && !MatchesImages(rollbackImages,journal.Original)) throw new RestoreRecoveryRequiredException();
        // RecoveringOriginal is written before any move, so a crash during recovery re-enters this
        // method with the same journal.
        journal=Advance(journal,RestoreJournalPhase.RecoveringOriginal);Directory.CreateDirectory(paths.Quarantine);
        // Whatever occupies the live database path is quarantined, not deleted, and is removed
        // with the transaction folder only after validation succeeds.
        if(!originalDatabaseLive && File.Exists(DatabasePath))File.Move(DatabasePath,Path.Combine(paths.Quarantine,"candidate-retailmanager.db"),true);
        if(!originalDatabaseLive)File.Move(rollbackDatabase,DatabasePath);
        if(journal.SwapsImages)
        {
            if(!originalImagesLive && Directory.Exists(ProductImagesFolder))Directory.Move(ProductImagesFolder,Path.Combine(paths.Quarantine,"candidate-ProductImages"));
            if(!originalImagesLive)Directory.Move(rollbackImages,ProductImagesFolder);
        }
        // With no original images, no rollback folder may exist to move back, so an empty folder
        // is created for the app and for validation.
        if(!Directory.Exists(ProductImagesFolder))Directory.CreateDirectory(ProductImagesFolder);
        ValidateGeneration(DatabasePath,ProductImagesFolder,journal.Original); Advance(journal,RestoreJournalPhase.RolledBack); FinishRestoreCleanup(paths);
    }
    private void FinishRestoreCleanup((string Transaction,string Stage,string Rollback,string Quarantine) paths)
    {
        // If the transaction folder cannot be deleted, the journal is kept so the next recovery
        // finds it and tries the cleanup again.
        try{if(Directory.Exists(paths.Transaction))Directory.Delete(paths.Transaction,true);}catch{return;}
        TryDeleteFile(RestoreJournalPath);
    }
    internal RestoreResult RestoreFullBackupWithFaults(string file,Action<RestoreFaultPoint>? fault)
    {
        return RestoreFullBackupCore(file,null,fault);
    }
    /// <summary>
    /// Everything up to InstallStagedGeneration touches only the stage folder, so a failure there
    /// finds no journal and simply deletes the transaction folder.
    /// </summary>
    private RestoreResult RestoreFullBackupCore(string file,Action<string>? legacyFault,Action<RestoreFaultPoint>? fault)
    {
        var manifest=ValidateFullBackup(file);
        // The empty evidence entries are placeholders. The journal first reaches disk in
        // InstallStagedGeneration, after both have been replaced with real evidence.
        var journal=new RestoreJournal(RestoreJournalFormatVersion,Guid.NewGuid(),DateTime.UtcNow,RestoreJournalPhase.Prepared,true,Sha256(file),new(string.Empty,[]),new(string.Empty,[]));
        var paths=JournalPaths(journal);
        try
        {
            Directory.CreateDirectory(paths.Stage);ExtractValidatedBundle(file,manifest,paths.Stage);
            var stagedDatabase=Path.Combine(paths.Stage,DatabaseEntryName);var stagedImages=Path.Combine(paths.Stage,"ProductImages");
            // Image paths are rewritten to the live image folder and the schema is migrated before
            // hashing. The candidate hash therefore describes the exact file that will be moved
            // into place.
            RewriteStagedImagePaths(stagedDatabase,ProductImagesFolder,manifest);DatabaseSchema.Initialize(stagedDatabase);
            ValidateDatabaseSnapshot(stagedDatabase,ReadSchemaVersion(stagedDatabase));
            return InstallStagedGeneration(journal with{Original=GenerationEvidence(DatabasePath,ProductImagesFolder),Candidate=GenerationEvidence(stagedDatabase,stagedImages)},legacyFault,fault);
        }
        catch(RestoreInterruptionException){throw;}
        catch(FullRestoreException){throw;}
        catch(Exception error){return HandleRestoreFailure(error,paths.Transaction);}
    }
    /// <summary>
    /// Each move is bracketed by a phase written before it and one written after it.
    /// RecoverInterruptedRestore can then tell, from the journal and the hashes, which side of the
    /// move a crash happened on. The fault callbacks run at those boundaries.
    /// </summary>
    private RestoreResult InstallStagedGeneration(RestoreJournal journal,Action<string>? legacyFault,Action<RestoreFaultPoint>? fault)
    {
        var paths=JournalPaths(journal);
        try
        {
            // A full backup of the live state is taken before the journal exists. A failure here
            // therefore reaches HandleRestoreFailure with no journal, and nothing live has moved
            // yet.
            CreateFullBackup(null,false,true);WriteRestoreJournal(journal);if(fault!=null)fault(RestoreFaultPoint.JournalPrepared);
            Directory.CreateDirectory(paths.Rollback);journal=Advance(journal,RestoreJournalPhase.MovingOriginalDatabase);
            File.Move(DatabasePath,Path.Combine(paths.Rollback,"retailmanager.db"));journal=Advance(journal,RestoreJournalPhase.OriginalDatabasePreserved);
            if(fault!=null)fault(RestoreFaultPoint.OriginalDatabasePreserved);
            journal=Advance(journal,RestoreJournalPhase.MovingOriginalImages);
            // A missing live image folder is not an error. It is then absent from rollback, and
            // recovery handles that through MatchesImages' rule for an empty folder.
            if(journal.SwapsImages&&Directory.Exists(ProductImagesFolder))Directory.Move(ProductImagesFolder,Path.Combine(paths.Rollback,"ProductImages"));
            journal=Advance(journal,RestoreJournalPhase.OriginalImagesPreserved);if(legacyFault!=null)legacyFault("live-state-moved");if(fault!=null)fault(RestoreFaultPoint.OriginalImagesPreserved);
            journal=Advance(journal,RestoreJournalPhase.InstallingCandidateDatabase);File.Move(Path.Combine(paths.Stage,DatabaseEntryName),DatabasePath);
            journal=Advance(journal,RestoreJournalPhase.CandidateDatabaseInstalled);if(fault!=null)fault(RestoreFaultPoint.CandidateDatabaseInstalled);
            if(journal.SwapsImages)
            {
                journal=Advance(journal,RestoreJournalPhase.InstallingCandidateImages);Directory.Move(Path.Combine(paths.Stage,"ProductImages"),ProductImagesFolder);
                journal=Advance(journal,RestoreJournalPhase.CandidateImagesInstalled);if(legacyFault!=null)legacyFault("candidate-state-moved");if(fault!=null)fault(RestoreFaultPoint.CandidateImagesInstalled);
            }
            journal=Advance(journal,RestoreJournalPhase.ValidatingCandidate);ValidateGeneration(DatabasePath,ProductImagesFolder,journal.Candidate);if(fault!=null)fault(RestoreFaultPoint.CandidateValidated);
            // After Committed, recovery keeps the candidate instead of rolling back, even if
            // cleanup later fails.
            journal=Advance(journal,RestoreJournalPhase.Committed);if(fault!=null)fault(RestoreFaultPoint.Committed);
            HasMeaningfulChanges=false; if(fault!=null)fault(RestoreFaultPoint.Cleanup);FinishRestoreCleanup(paths);
            return new RestoreResult(false);
        }
        catch(RestoreInterruptionException){throw;}
        catch(Exception error){return HandleRestoreFailure(error,paths.Transaction);}
    }
    /// <summary>
    /// Always throws. The return type only lets callers write "return HandleRestoreFailure(...)".
    /// Without a journal, nothing live was changed, so only the transaction folder is removed. With
    /// one, recovery runs, and a failed recovery is reported as needing recovery, carrying both
    /// errors.
    /// </summary>
    private RestoreResult HandleRestoreFailure(Exception error,string? transaction=null)
    {
        if(!File.Exists(RestoreJournalPath))
        {
            if(transaction!=null)TryDeleteDirectory(transaction);
            throw new FullRestoreException(false,error);
        }
        try
        {
            throw new FullRestoreException(RecoverInterruptedRestore().Kind==RestoreRecoveryResultKind.RecoveryRequired,error);
        }
        catch(RestoreRecoveryRequiredException recoveryError)
        {
            throw new FullRestoreException(true,new AggregateException(error,recoveryError));
        }
    }
}
