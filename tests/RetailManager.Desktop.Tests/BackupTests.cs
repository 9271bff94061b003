/*
 * Tests backup, restore, reset and deletion through the store repository. Each test first saves
 * sample data in the test store under Root, then takes a backup or triggers one. It then checks
 * the products, days, image bytes and backup kinds that result. Failure paths are driven through
 * callbacks that throw at a named stage or fault point. Restore tests finish by checking that no
 * journal or transaction entries are left under Root.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using RetailManager.Desktop;
using Xunit;

namespace RetailManager.Desktop.Tests;

public sealed class BackupTests : StoreTestBase
{
    /// <summary>
    /// Known image bytes, compared after a restore to prove the content came through unchanged;
    /// other tests use different bytes so a mix-up would show.
    /// </summary>
    private static readonly byte[] Picture = [1, 2, 3, 4];

    /// <summary>Imports a picture for the product through the store and returns the stored path.</summary>
    private string GiveImage(StoreRepository store, Product product, byte[] bytes)
    {
        // A fresh GUID name gives each call its own source file. The store imports a copy and
        // returns its own path for it, which the tests compare against.
        var source = Path.Combine(Root, $"{Guid.NewGuid():N}.png");
        File.WriteAllBytes(source, bytes);
        var image = store.ImportProductImage(source);
        // The with expression copies the product with the new image path, and saving that copy
        // links the image to the product.
        store.SaveProduct(product with { ImagePath = image });
        return image;
    }

    /// <summary>
    /// Sorting the names lets assertions compare fixed arrays whatever order the query returns.
    /// </summary>
    private string[] ProductNames(StoreRepository store) => store.Products().Select(product => product.Name).Order().ToArray();

    /// <summary>
    /// True if a restore journal file exists or the transactions folder holds any entry; an empty
    /// folder counts as clean.
    /// </summary>
    private bool RestoreLeftovers => File.Exists(Path.Combine(Root, "restore-journal.json")) ||
        Directory.Exists(Path.Combine(Root, ".restore-transactions")) && Directory.EnumerateFileSystemEntries(Path.Combine(Root, ".restore-transactions")).Any();

    [Fact]
    public void FullBackupRestoresDatabaseAndImagesIntoAnotherDataRoot()
    {
        var (tea, _, _) = SaveSampleDay();
        var image = GiveImage(Store, tea, Picture);
        var backup = Store.CreateBackup();
        // A backup made by hand is the only recent entry, of kind Manual, and lies directly in the
        // backup folder.
        Assert.Equal(("Manual", Store.BackupFolder), (Store.RecentBackups().Single().Kind, Path.GetDirectoryName(backup)));
        var manifest = Store.ValidateFullBackup(backup);
        Assert.Equal(("retailmanager.db", "ProductImages/" + Path.GetFileName(image), tea.Id),
            (manifest.Database.ArchivePath, manifest.Images.Single().ArchivePath, manifest.Images.Single().ProductIds.Single()));

        // A second store under its own data root gets a category of its own, so the restore can be
        // shown to replace data rather than merge it: the category is gone afterwards.
        var other = new StoreRepository(Path.Combine(Root, "other"));
        other.Initialize();
        var replaced = other.CreateCategory("Own", "Своё", "خاص");
        Assert.False(other.Restore(backup).IsLegacyDatabaseOnly);
        Assert.Null(other.Category(replaced.Id));

        Assert.Equal(["Juice", "Tea"], ProductNames(other));
        Assert.Equal(Day, other.Days(Day, Day.AddDays(1)).Single().Date);
        var restoredImage = other.Products().Single(product => product.Id == tea.Id).ImagePath!;
        // The image path is rebuilt under the new root's images folder from the file name, not
        // kept from the source store.
        Assert.Equal(Path.Combine(other.ProductImagesFolder, Path.GetFileName(image)), restoredImage);
        Assert.Equal(Picture, File.ReadAllBytes(restoredImage));
        // The restore took a safety backup of what it replaced.
        Assert.Equal("Safety", other.RecentBackups().Single().Kind);
        Assert.False(RestoreLeftovers);
    }

    [Fact]
    public void LegacyDatabaseReplacesOnlyTheDatabaseAndNeedsItsImagesPresent()
    {
        var (tea, _, _) = SaveSampleDay();
        var image = GiveImage(Store, tea, Picture);
        // A plain copy of the database file, with no images or manifest, serves as a database-only
        // legacy backup.
        var legacy = Path.Combine(Root, "old.db");
        File.Copy(Store.DatabasePath, legacy);
        using (var connection = new SqliteConnection($"Data Source={legacy};Pooling=False"))
        {
            // The old store kept its images in another folder; the file names still match.
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE Products SET ImagePath=$path WHERE ImagePath IS NOT NULL";
            command.Parameters.AddWithValue("$path", Path.Combine(Root, "elsewhere", Path.GetFileName(image)));
            command.ExecuteNonQuery();
        }
        // Coffee exists only in the live store, so its absence after the restore proves the
        // database was replaced.
        AddProduct("Coffee", tea.CategoryId, 1, 2);

        Assert.True(Store.Restore(legacy).IsLegacyDatabaseOnly);
        Assert.Equal(["Juice", "Tea"], ProductNames(Store));
        // Although the legacy database points elsewhere, the path comes back as the current images
        // folder with the same file name.
        Assert.Equal(image, Store.Products().Single(product => product.Name == "Tea").ImagePath);
        Assert.Equal(Picture, File.ReadAllBytes(image));

        AddProduct("Cola", tea.CategoryId, 1, 2);
        // With the image file gone, the legacy restore is refused, and Cola surviving shows the
        // check happens before anything is replaced.
        File.Delete(image);
        Assert.Throws<LegacyBackupImagesMissingException>(() => Store.Restore(legacy));
        Assert.Equal(["Cola", "Juice", "Tea"], ProductNames(Store));
        Assert.False(RestoreLeftovers);
    }

    [Fact]
    public void EachResetScopeClearsItsAreaAfterAValidatedSafetyBackup()
    {
        SaveSampleDay();
        Store.SaveExpense(new Expense(0, Day, "Cleaning", 4, "Daily"));
        var settings = Store.Settings();
        settings.ThemeMode = "Dark"; settings.BaseCurrency = "USD";
        Store.SaveSettings(settings);
        Store.SavePasswordMetadata("hash");
        (int Days, decimal DayExpense, int Expenses, int Products, int Categories, string Theme, string Currency, string Password) State()
        {
            // Snapshots one day's count and expense sum, the expense, product and category counts,
            // two settings and the password hash.
            var days = Store.Days(Day, Day.AddDays(1));
            return (days.Count, days.Sum(day => day.DailyExpense), Store.Expenses(Day, Day.AddDays(1)).Count, Store.Products().Count,
                Store.Categories("en", true).Count, Store.Settings().ThemeMode, Store.Settings().BaseCurrency, Store.PasswordMetadata());
        }
        Assert.Equal((1, 4m, 1, 2, 1, "Dark", "USD", "hash"), State());

        // The scopes run from narrowest to widest on the same store, so each expected state also
        // carries the earlier resets. After Settings the theme returns to Light, and only Full
        // returns the currency to RUB.
        var expected = new (ResetScope Scope, (int, decimal, int, int, int, string, string, string) State)[]
        {
            // The base currency stays while financial data remains; the password always stays.
            (ResetScope.Settings, (1, 4m, 1, 2, 1, "Light", "USD", "hash")),
            (ResetScope.Expenses, (1, 0m, 0, 2, 1, "Light", "USD", "hash")),
            (ResetScope.Sales, (0, 0m, 0, 2, 1, "Light", "USD", "hash")),
            (ResetScope.Products, (0, 0m, 0, 0, 1, "Light", "USD", "hash")),
            (ResetScope.Full, (0, 0m, 0, 0, 0, "Light", "RUB", "hash")),
        };
        foreach (var (scope, state) in expected)
        {
            // Each reset returns the path of a Safety_ backup, which must pass full validation
            // before the state is checked.
            var backup = Store.ResetData(scope);
            Assert.StartsWith("Safety_", Path.GetFileName(backup));
            Store.ValidateFullBackup(backup);
            Assert.Equal(state, State());
        }
        Assert.All(Store.RecentBackups(), entry => Assert.Equal("Safety", entry.Kind));
    }

    [Fact]
    public void AllBusinessDataIsDeletedAndAnInterruptedDeletionIsFinishedOnRecovery()
    {
        var (tea, _, _) = SaveSampleDay();
        GiveImage(Store, tea, Picture);
        // A verified backup is written to a path outside the backup folder before anything is
        // deleted, so the data can be brought back later.
        var backup = Store.CreateVerifiedFullBackupForDeletion(Path.Combine(Root, "kept", "before-delete.selbetix-backup"));

        Assert.Throws<BusinessDataDeletionInterruptionException>(() => Store.DeleteAllBusinessData(point =>
        {
            // Throwing at the DatabaseQuarantined point stops the deletion partway. The store then
            // reports it unresolved and refuses a new deletion until recovery runs.
            if (point == BusinessDataDeletionFaultPoint.DatabaseQuarantined) throw new BusinessDataDeletionInterruptionException();
        }));
        Assert.True(Store.HasUnresolvedBusinessDataDeletion);
        Assert.Throws<BusinessDataDeletionException>(() => Store.DeleteAllBusinessData());
        Store.RecoverInterruptedBusinessDataDeletion();
        // Recovery finishes the deletion rather than undoing it: neither the database nor the
        // images folder remains.
        Assert.False(Store.HasUnresolvedBusinessDataDeletion || File.Exists(Store.DatabasePath) || Directory.Exists(Store.ProductImagesFolder));

        // The backup taken first brings everything back into a fresh store, and deleting again
        // without interruption removes both the database and the images.
        Store.Initialize();
        Store.Restore(backup);
        Assert.Equal(["Juice", "Tea"], ProductNames(Store));
        Assert.Equal(new BusinessDataDeletionResult(true, true), Store.DeleteAllBusinessData());
        Assert.False(File.Exists(Store.DatabasePath) || Directory.Exists(Store.ProductImagesFolder));
    }

    [Fact]
    public void AutomaticAndShutdownBackupsRunOnlyWhenDueAndLogFailures()
    {
        // With no business data saved yet, neither an automatic nor a shutdown backup is
        // attempted.
        Assert.False(Store.TryAutomaticBackupDetailed().Attempted);
        Assert.False(Store.TryShutdownBackup(true).Attempted);

        var (tea, _, _) = SaveSampleDay();
        var daily = Store.TryAutomaticBackupDetailed();
        Assert.True(daily.Succeeded);
        // Automatic backups are named Auto_ followed by today's local date in yyyyMMdd form.
        Assert.StartsWith($"Auto_{DateTime.Now:yyyyMMdd}_", Path.GetFileName(daily.Path));
        Assert.Equal("Automatic", Store.RecentBackups().Single().Kind);
        // Right after a successful automatic backup, another is not due.
        Assert.False(Store.TryAutomaticBackupDetailed().Attempted);

        // Passing false skips the shutdown backup even when data exists.
        Assert.False(Store.TryShutdownBackup(false).Attempted);
        var shutdown = Store.TryShutdownBackup(true);
        Assert.True(shutdown.Succeeded && File.Exists(shutdown.Path));
        Store.ValidateFullBackup(shutdown.Path!);

        // A product image that is gone makes the backup fail rather than leave it out.
        File.Delete(GiveImage(Store, tea, Picture));
        var failed = Store.TryShutdownBackup(true);
        Assert.True(failed.Failed);
        Assert.IsType<BackupRequiredImageException>(failed.Error);
        // The failure is appended to backup-failures.log under Root with its kind, Shutdown.
        Assert.Contains("| Shutdown |", File.ReadAllText(Path.Combine(Root, "backup-failures.log")));
        // The failed attempt adds no entry; the two are the automatic and the first shutdown
        // backup.
        Assert.Equal(2, Store.RecentBackups().Count);
    }

    [Fact]
    public void TamperedBackupIsRefusedBeforeAnythingChanges()
    {
        var (tea, _, _) = SaveSampleDay();
        var image = GiveImage(Store, tea, Picture);
        var backup = Store.CreateBackup();
        // The archive is edited in place so the image entry holds different bytes from those
        // backed up. The restore must refuse it, and later must also refuse a manifest that is not
        // valid JSON.
        using (var archive = ZipFile.Open(backup, ZipArchiveMode.Update))
        {
            var name = "ProductImages/" + Path.GetFileName(image);
            archive.GetEntry(name)!.Delete();
            using var stream = archive.CreateEntry(name).Open();
            stream.Write([4, 3, 2, 1]);
        }
        AddProduct("Coffee", tea.CategoryId, 1, 2);

        Assert.Throws<InvalidDataException>(() => Store.Restore(backup));
        using (var archive = ZipFile.Open(backup, ZipArchiveMode.Update))
        {
            archive.GetEntry("manifest.json")!.Delete();
            using var stream = archive.CreateEntry("manifest.json").Open();
            stream.Write("{ not json"u8);
        }
        Assert.Throws<InvalidDataException>(() => Store.Restore(backup));
        // Coffee, added after the backup, is still there, showing that neither refusal changed the
        // store.
        Assert.Equal(["Coffee", "Juice", "Tea"], ProductNames(Store));
        Assert.Equal(Picture, File.ReadAllBytes(image));
        Assert.False(RestoreLeftovers);
    }

    [Fact]
    public void RestoreFailingAfterTheSwapRollsBackToTheOriginalData()
    {
        var (tea, _, _) = SaveSampleDay();
        GiveImage(Store, tea, Picture);
        var backup = Store.CreateBackup();
        var coffee = AddProduct("Coffee", tea.CategoryId, 1, 2);
        var coffeeImage = GiveImage(Store, coffee, [9, 9]);

        // Throwing an IOException at the candidate-state-moved stage fails the restore after the
        // swap. It surfaces as a FullRestoreException whose rollback succeeded, leaving Coffee and
        // its image as they were.
        var error = Assert.Throws<FullRestoreException>(() => Store.RestoreFullBackup(backup, stage =>
        {
            if (stage == "candidate-state-moved") throw new IOException("disk full");
        }));
        Assert.False(error.RollbackFailed);
        Assert.Equal(["Coffee", "Juice", "Tea"], ProductNames(Store));
        Assert.Equal([9, 9], File.ReadAllBytes(coffeeImage));
        Assert.False(RestoreLeftovers);
    }
}
