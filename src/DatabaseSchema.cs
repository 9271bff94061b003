using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

internal static class DatabaseSchema
{
    /// <summary>
    /// The highest user_version this code accepts; Inspect reports anything above it as
    /// UnsupportedNewer.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The minimum columns for each table of an unversioned database; a table may have more
    /// columns, but a table missing from this map makes the whole file unrecognized.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> LegacyTableColumns = new Dictionary<string, string[]>
    {
        ["Categories"] = ["Id", "EnglishName", "RussianName", "ArabicName", "DisplayOrder", "Active"],
        ["Products"] = ["Id", "Name", "Category", "Purchase", "Selling", "Active"],
        ["DailySales"] = ["Date", "Cash", "Card", "EmployeePay", "GrossSales", "GrossProfit", "DailyExpense", "NetProfit", "Locked"],
        ["SaleItems"] = ["Id", "SalesDate", "ProductId", "Name", "Category", "Quantity", "UnitSelling", "UnitPurchase", "UnitProfit"],
        ["SaleItemDiscounts"] = ["Id", "SaleItemId", "SalesDate", "ProductId", "Quantity", "DiscountPerUnit", "OriginalSellingPriceSnapshot", "PurchasePriceSnapshot", "FinalSellingPriceSnapshot", "TotalDiscount"],
        ["DamagedItems"] = ["Id", "Date", "ProductId", "ProductName", "Quantity", "UnitPurchasePriceSnapshot", "TotalDamageCost", "CreatedAt"],
        ["Expenses"] = ["Id", "Date", "Description", "Amount", "Type"],
        ["Settings"] = ["Key", "Value"],
    };

    /// <summary>
    /// The minimum tables and columns of version 1, checked by HasVersionOneSchema; extra tables or
    /// columns still pass.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> VersionOneColumns = new Dictionary<string, string[]>
    {
        ["Categories"] = ["Id", "EnglishName", "RussianName", "ArabicName", "IconKey", "DisplayOrder", "Active"],
        ["Products"] = ["Id", "Name", "Category", "Purchase", "Selling", "Active", "ImagePath", "AlternativeName1", "AlternativeName2"],
        ["DailySales"] = ["Date", "Cash", "Card", "CardFee", "EmployeePay", "EmployeeBonus", "GrossSales", "GrossProfit", "DailyExpense", "NetProfit", "Locked", "TotalDiscount", "DamageCost", "TotalDiscountAmount", "OriginalGrossSales", "OriginalGrossProfit"],
        ["SaleItems"] = ["Id", "SalesDate", "ProductId", "Name", "Category", "Quantity", "UnitSelling", "UnitPurchase", "UnitProfit", "EffectiveRevenue", "EffectiveProfit", "TotalDiscount"],
        ["SaleItemDiscounts"] = ["Id", "SaleItemId", "SalesDate", "ProductId", "Quantity", "DiscountPerUnit", "OriginalSellingPriceSnapshot", "PurchasePriceSnapshot", "FinalSellingPriceSnapshot", "TotalDiscount"],
        ["DamagedItems"] = ["Id", "Date", "ProductId", "ProductName", "Quantity", "UnitPurchasePriceSnapshot", "TotalDamageCost", "CreatedAt"],
        ["Expenses"] = ["Id", "Date", "Description", "Amount", "Type", "Note", "Classification"],
        ["Settings"] = ["Key", "Value"],
    };

    /// <summary>
    /// Looked up by FromVersion in the Initialize loop; two entries with the same FromVersion would
    /// make SingleOrDefault throw, and that surfaces as MigrationFailed.
    /// </summary>
    private static readonly IReadOnlyList<SchemaMigration> Migrations =
    [
        new(0, 1, UpgradeLegacyToVersionOne),
    ];

    /// <summary>
    /// afterMigrationMutationForTests runs inside the open transaction after each migration step
    /// and before validation, so whatever it changes is validated and committed or rolled back with
    /// the migration.
    /// </summary>
    internal static DatabaseInitializationResult Initialize(
        string databasePath,
        Action<SqliteConnection, SqliteTransaction>? afterMigrationMutationForTests = null)
    {
        // A missing file is treated like an empty version-0 file and is created by OpenReadWrite
        // below.
        var inspection = File.Exists(databasePath)
            ? Inspect(databasePath)
            : new DatabaseInspection(DatabaseState.Fresh, 0);
        if (inspection.State == DatabaseState.UnsupportedNewer)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.UnsupportedNewerDatabase);
        }

        if (inspection.State == DatabaseState.Corrupt)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.CorruptDatabase);
        }

        if (inspection.State == DatabaseState.Unrecognized)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.IncompleteOrUnrecognizedDatabase);
        }

        // A supported file is returned without being opened for writing.
        if (inspection.State == DatabaseState.Supported)
        {
            return new DatabaseInitializationResult(DatabaseInitializationKind.SupportedDatabase, CurrentSchemaVersion);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
            using var connection = OpenReadWrite(databasePath);
            // All writes share this transaction; if anything throws before Commit, disposing it
            // discards the schema changes and the version bump together.
            using var transaction = connection.BeginTransaction();
            if (inspection.State == DatabaseState.Fresh)
            {
                CreateVersionOneSchema(connection, transaction);
                ValidateVersionOneSchema(connection, transaction);
                SetVersion(connection, transaction, CurrentSchemaVersion);
                transaction.Commit();
                return new DatabaseInitializationResult(DatabaseInitializationKind.FreshDatabase, CurrentSchemaVersion);
            }

            var version = inspection.Version;
            while (version < CurrentSchemaVersion)
            {
                // Starting from Legacy at version 0, the loop applies the 0→1 step, validates,
                // sets user_version to 1 and exits. A version with no registered step stops with
                // MigrationFailed.
                var migration = Migrations.SingleOrDefault(item => item.FromVersion == version)
                    ?? throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.MigrationFailed);
                migration.Apply(connection, transaction);
                afterMigrationMutationForTests?.Invoke(connection, transaction);
                ValidateVersionOneSchema(connection, transaction);
                SetVersion(connection, transaction, migration.ToVersion);
                version = migration.ToVersion;
            }

            transaction.Commit();
            return new DatabaseInitializationResult(DatabaseInitializationKind.LegacyDatabaseMigrated, CurrentSchemaVersion);
        }
        catch (DatabaseCompatibilityException)
        {
            // Rethrown unchanged so a specific failure is not wrapped again as MigrationFailed.
            throw;
        }
        catch (Exception exception)
        {
            // Validation failures (InvalidDataException), SQL errors and any other exception are
            // all reported as MigrationFailed, with the cause kept as the inner exception.
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.MigrationFailed, exception);
        }
    }

    /// <summary>
    /// Returns normally for Supported and Legacy files and throws for all others. A file with no
    /// tables is refused here, although Initialize would build a schema in it.
    /// </summary>
    internal static void ValidateRestoreCandidate(string databasePath)
    {
        var inspection = Inspect(databasePath);
        if (inspection.State == DatabaseState.UnsupportedNewer)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.UnsupportedNewerDatabase);
        }

        if (inspection.State == DatabaseState.Corrupt)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.CorruptDatabase);
        }

        if (inspection.State is DatabaseState.Unrecognized or DatabaseState.Fresh)
        {
            throw new DatabaseCompatibilityException(DatabaseCompatibilityFailure.IncompleteOrUnrecognizedDatabase);
        }
    }

    private static DatabaseInspection Inspect(string databasePath)
    {
        try
        {
            // Read-only mode leaves the file unchanged while it is judged, and turning pooling off
            // means disposing the connection releases the file instead of keeping it in a pool.
            var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (var check = connection.CreateCommand())
            {
                check.CommandText = "PRAGMA quick_check";
                // The result is compared with "ok" without regard to case; any other answer marks
                // the file Corrupt before its version is trusted.
                if (!string.Equals(Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return new DatabaseInspection(DatabaseState.Corrupt, 0);
                }
            }

            var version = ReadVersion(connection);
            if (version > CurrentSchemaVersion)
            {
                return new DatabaseInspection(DatabaseState.UnsupportedNewer, version);
            }

            // user_version is a signed 32-bit header field, so a negative value can be stored; it
            // matches no known version.
            if (version < 0)
            {
                return new DatabaseInspection(DatabaseState.Unrecognized, version);
            }

            var tables = TableNames(connection, null);
            if (version == 0)
            {
                // With version 0, an empty file counts as Fresh. A file whose every table is a
                // known legacy table with its legacy columns counts as Legacy, even when some
                // legacy tables are absent; for example, only Products and Settings. The migration
                // later creates the missing tables.
                return tables.Count == 0
                    ? new DatabaseInspection(DatabaseState.Fresh, 0)
                    : IsRecognizableLegacySchema(connection, tables)
                        ? new DatabaseInspection(DatabaseState.Legacy, 0)
                        : new DatabaseInspection(DatabaseState.Unrecognized, 0);
            }

            // Only version 1 reaches this point, because higher values returned earlier.
            return HasVersionOneSchema(connection)
                ? new DatabaseInspection(DatabaseState.Supported, version)
                : new DatabaseInspection(DatabaseState.Unrecognized, version);
        }
        catch (SqliteException)
        {
            // A file SQLite cannot open or read as a database raises one of these two exceptions,
            // and both are reported as Corrupt instead of being thrown.
            return new DatabaseInspection(DatabaseState.Corrupt, 0);
        }
        catch (IOException)
        {
            return new DatabaseInspection(DatabaseState.Corrupt, 0);
        }
    }

    private static SqliteConnection OpenReadWrite(string databasePath)
    {
        // Uses the default open mode, which creates the file if it is missing; pooling is off, as
        // in Inspect.
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    private static void CreateVersionOneSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        // Execute below sends several CREATE statements as one command text, and all of them run.
        Execute(connection, transaction, "PRAGMA foreign_keys=ON;");
        // IF NOT EXISTS lets the upgrade reuse this method: existing legacy tables stay as they
        // are and only missing tables are created. Amounts are stored as TEXT and cast to REAL
        // where sums are computed.
        Execute(connection, transaction, """
            CREATE TABLE IF NOT EXISTS Categories(Id TEXT PRIMARY KEY, EnglishName TEXT NOT NULL, RussianName TEXT NOT NULL, ArabicName TEXT NOT NULL, IconKey TEXT NOT NULL DEFAULT 'tag', DisplayOrder INTEGER NOT NULL, Active INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS Products(Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Category TEXT NOT NULL, Purchase TEXT NOT NULL, Selling TEXT NOT NULL, Active INTEGER NOT NULL DEFAULT 1, ImagePath TEXT NULL, AlternativeName1 TEXT NULL, AlternativeName2 TEXT NULL);
            CREATE TABLE IF NOT EXISTS DailySales(Date TEXT PRIMARY KEY, Cash TEXT NOT NULL, Card TEXT NOT NULL, CardFee TEXT NOT NULL, EmployeePay TEXT NOT NULL, EmployeeBonus TEXT NOT NULL DEFAULT '0', GrossSales TEXT NOT NULL, GrossProfit TEXT NOT NULL, DailyExpense TEXT NOT NULL, NetProfit TEXT NOT NULL, Locked INTEGER NOT NULL DEFAULT 0, TotalDiscount TEXT NOT NULL DEFAULT '0', DamageCost TEXT NOT NULL DEFAULT '0', TotalDiscountAmount TEXT NULL, OriginalGrossSales TEXT NULL, OriginalGrossProfit TEXT NULL);
            CREATE TABLE IF NOT EXISTS SaleItems(Id INTEGER PRIMARY KEY AUTOINCREMENT, SalesDate TEXT NOT NULL, ProductId INTEGER NOT NULL, Name TEXT NOT NULL, Category TEXT NOT NULL, Quantity INTEGER NOT NULL, UnitSelling TEXT NOT NULL, UnitPurchase TEXT NOT NULL, UnitProfit TEXT NOT NULL, EffectiveRevenue TEXT NULL, EffectiveProfit TEXT NULL, TotalDiscount TEXT NULL);
            CREATE TABLE IF NOT EXISTS SaleItemDiscounts(Id INTEGER PRIMARY KEY AUTOINCREMENT, SaleItemId INTEGER NOT NULL, SalesDate TEXT NOT NULL, ProductId INTEGER NOT NULL, Quantity INTEGER NOT NULL, DiscountPerUnit TEXT NOT NULL, OriginalSellingPriceSnapshot TEXT NOT NULL, PurchasePriceSnapshot TEXT NOT NULL, FinalSellingPriceSnapshot TEXT NOT NULL, TotalDiscount TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS DamagedItems(Id INTEGER PRIMARY KEY AUTOINCREMENT, Date TEXT NOT NULL, ProductId INTEGER NOT NULL, ProductName TEXT NOT NULL, Quantity INTEGER NOT NULL, UnitPurchasePriceSnapshot TEXT NOT NULL, TotalDamageCost TEXT NOT NULL, CreatedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS Expenses(Id INTEGER PRIMARY KEY AUTOINCREMENT, Date TEXT NOT NULL, Description TEXT NOT NULL, Amount TEXT NOT NULL, Type TEXT NOT NULL, Note TEXT NOT NULL DEFAULT '', Classification TEXT NOT NULL DEFAULT 'Daily');
            CREATE TABLE IF NOT EXISTS Settings(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
            """);
        EnsureVersionOneSettings(connection, transaction);
    }

    /// <summary>
    /// The order matters: missing tables and columns must exist before MigrateDailyDiscounts reads
    /// CardFee, DamageCost and the new total columns, and before Expenses and Categories are
    /// rewritten.
    /// </summary>
    private static void UpgradeLegacyToVersionOne(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, "PRAGMA foreign_keys=ON;");
        CreateVersionOneSchema(connection, transaction);
        // SQLite rejects ADD COLUMN with NOT NULL unless a non-null default is given, so every NOT
        // NULL declaration here carries a DEFAULT, which also fills the existing rows.
        EnsureColumn(connection, transaction, "Categories", "IconKey", "TEXT NOT NULL DEFAULT 'tag'");
        EnsureColumn(connection, transaction, "Products", "ImagePath", "TEXT NULL");
        EnsureColumn(connection, transaction, "Products", "AlternativeName1", "TEXT NULL");
        EnsureColumn(connection, transaction, "Products", "AlternativeName2", "TEXT NULL");
        EnsureColumn(connection, transaction, "Expenses", "Note", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "Expenses", "Classification", "TEXT NOT NULL DEFAULT 'Daily'");
        EnsureColumn(connection, transaction, "DailySales", "CardFee", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(connection, transaction, "DailySales", "TotalDiscount", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(connection, transaction, "DailySales", "DamageCost", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(connection, transaction, "DailySales", "TotalDiscountAmount", "TEXT NULL");
        EnsureColumn(connection, transaction, "DailySales", "OriginalGrossSales", "TEXT NULL");
        EnsureColumn(connection, transaction, "DailySales", "OriginalGrossProfit", "TEXT NULL");
        EnsureColumn(connection, transaction, "DailySales", "EmployeeBonus", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn(connection, transaction, "SaleItems", "EffectiveRevenue", "TEXT NULL");
        EnsureColumn(connection, transaction, "SaleItems", "EffectiveProfit", "TEXT NULL");
        EnsureColumn(connection, transaction, "SaleItems", "TotalDiscount", "TEXT NULL");
        MigrateDailyDiscounts(connection, transaction);
        EnsureVersionOneSettings(connection, transaction);
        // Freshly added Classification columns hold 'Daily' in every row, so those rows are
        // reclassified from Type. For example, Type ' Tax Payment ' is trimmed and lowercased to
        // 'tax payment' and becomes 'TaxPayment', and 'Fixed' becomes 'Monthly'. Rows already
        // marked Monthly or TaxPayment are left alone.
        Execute(connection, transaction, "UPDATE Expenses SET Classification=CASE LOWER(TRIM(COALESCE(Type,''))) WHEN 'monthly' THEN 'Monthly' WHEN 'fixed' THEN 'Monthly' WHEN 'monthlyfixed' THEN 'Monthly' WHEN 'taxpayment' THEN 'TaxPayment' WHEN 'tax payment' THEN 'TaxPayment' WHEN 'tax' THEN 'TaxPayment' ELSE 'Daily' END WHERE Classification IS NULL OR Classification='' OR Classification='Daily'");
        // Catches blank icons in a Categories table that already had an IconKey column; newly
        // added columns were filled with 'tag' by their default.
        Execute(connection, transaction, "UPDATE Categories SET IconKey='tag' WHERE IconKey IS NULL OR TRIM(IconKey)=''");
    }

    /// <summary>
    /// ON CONFLICT DO NOTHING adds a default only where the key is missing, so values a user has
    /// already saved are kept.
    /// </summary>
    private static void EnsureVersionOneSettings(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, "INSERT INTO Settings(Key,Value) VALUES('BaseCurrency','RUB') ON CONFLICT(Key) DO NOTHING");
        Execute(connection, transaction, "INSERT INTO Settings(Key,Value) VALUES('ThemeMode','Light') ON CONFLICT(Key) DO NOTHING");
        Execute(connection, transaction, "INSERT INTO Settings(Key,Value) VALUES('AccentColor','Blue') ON CONFLICT(Key) DO NOTHING");
    }

    /// <summary>
    /// The first UPDATE fills each missing total from the day's SaleItems or SaleItemDiscounts
    /// rows, or, when there are none (SUM of no rows is NULL), from the day's own columns. The
    /// second statement sees those values and recomputes GrossSales, GrossProfit and NetProfit for
    /// every row. Example: 2 items selling at 100 with UnitProfit 40 and discounts of 30 give 200,
    /// 80 and 30, so GrossSales 170 and GrossProfit 50. With EmployeePay 50, DailyExpense 20 and
    /// zero CardFee and DamageCost, NetProfit is 80−30−50−0−20−0 = −20.
    /// </summary>
    private static void MigrateDailyDiscounts(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, """
            UPDATE DailySales
            SET OriginalGrossSales = COALESCE(OriginalGrossSales, (SELECT SUM(CAST(i.UnitSelling AS REAL) * i.Quantity) FROM SaleItems i WHERE i.SalesDate=DailySales.Date), CAST(GrossSales AS REAL) + COALESCE(CAST(TotalDiscount AS REAL),0)),
                OriginalGrossProfit = COALESCE(OriginalGrossProfit, (SELECT SUM(CAST(i.UnitProfit AS REAL) * i.Quantity) FROM SaleItems i WHERE i.SalesDate=DailySales.Date), CAST(GrossProfit AS REAL) + COALESCE(CAST(TotalDiscount AS REAL),0)),
                TotalDiscountAmount = COALESCE(TotalDiscountAmount, (SELECT SUM(CAST(d.TotalDiscount AS REAL)) FROM SaleItemDiscounts d WHERE d.SalesDate=DailySales.Date), CAST(TotalDiscount AS REAL), 0);
            UPDATE DailySales
            SET GrossSales = CAST(OriginalGrossSales AS REAL) - CAST(TotalDiscountAmount AS REAL), GrossProfit = CAST(OriginalGrossProfit AS REAL) - CAST(TotalDiscountAmount AS REAL), NetProfit = CAST(OriginalGrossProfit AS REAL) - CAST(TotalDiscountAmount AS REAL) - CAST(EmployeePay AS REAL) - CAST(CardFee AS REAL) - CAST(DailyExpense AS REAL) - CAST(DamageCost AS REAL);
            """);
    }

    /// <summary>
    /// Column 1 of table_info is the column name, matched without regard to case. The reader is
    /// closed before ALTER TABLE runs on the same connection. Table and column names are joined
    /// into the SQL text, and every call here passes literals.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, SqliteTransaction transaction, string table, string column, string declaration)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        var exists = false;
        while (reader.Read())
        {
            if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase)) exists = true;
        }
        reader.Close();
        if (!exists) Execute(connection, transaction, $"ALTER TABLE {table} ADD COLUMN {column} {declaration}");
    }

    /// <summary>
    /// TableNames ignores case, so a table named "products" satisfies "Products"; extra tables do
    /// not affect the result.
    /// </summary>
    private static bool HasVersionOneSchema(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var tables = TableNames(connection, transaction);
        return VersionOneColumns.All(expected => tables.Contains(expected.Key) && ColumnNames(connection, transaction, expected.Key).IsSupersetOf(expected.Value));
    }

    /// <summary>
    /// Runs on the read-only inspection connection, hence no transaction.
    /// </summary>
    private static bool IsRecognizableLegacySchema(SqliteConnection connection, HashSet<string> tables)
    {
        return tables.Count > 0 && tables.All(table => LegacyTableColumns.TryGetValue(table, out var required)
            && ColumnNames(connection, null, table).IsSupersetOf(required));
    }

    /// <summary>
    /// Both failures throw InvalidDataException, which Initialize turns into MigrationFailed, so
    /// nothing of the attempt is committed.
    /// </summary>
    private static void ValidateVersionOneSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        if (!HasVersionOneSchema(connection, transaction))
        {
            throw new InvalidDataException("Migration did not produce schema version 1.");
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Unlike Inspect's quick_check, this runs the full integrity_check on the schema produced
        // inside the open transaction.
        command.CommandText = "PRAGMA integrity_check";
        if (!string.Equals(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Migration integrity check failed.");
        }
    }
    private static HashSet<string> TableNames(SqliteConnection connection, SqliteTransaction? transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // SQLite's internal tables, such as sqlite_sequence created for AUTOINCREMENT, are left
        // out; otherwise they would make a legacy file look unrecognized.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
        using var reader = command.ExecuteReader();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// A missing table yields no rows and so an empty set, which fails every superset check.
    /// </summary>
    private static HashSet<string> ColumnNames(SqliteConnection connection, SqliteTransaction? transaction, string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = command.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
        }

        return columns;
    }

    private static int ReadVersion(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A newly created SQLite file reads 0 here, which is why version 0 is treated as
        // unversioned.
        command.CommandText = "PRAGMA user_version";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value is written inside the migration transaction, so it is committed only together with
    /// the schema it describes.
    /// </summary>
    private static void SetVersion(SqliteConnection connection, SqliteTransaction transaction, int version) =>
        Execute(connection, transaction, $"PRAGMA user_version={version}");

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inspect's verdict on a file: Fresh (empty, version 0), Legacy (unversioned but known
    /// tables), Supported (version 1 with its columns), or the three rejected states.
    /// </summary>
    private enum DatabaseState {
        Fresh,
        Legacy,
        Supported,
        UnsupportedNewer,
        Corrupt,
        Unrecognized,
    }

    /// <summary>
    /// Version holds the user_version that was read, or 0 when the file is fresh or could not be
    /// read.
    /// </summary>
    private sealed record DatabaseInspection(DatabaseState State, int Version);
}
