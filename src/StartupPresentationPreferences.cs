/*
 * Reads the language, theme and accent from the application's SQLite database before the main UI
 * exists, so the first window can start in the right language, direction and look. Load opens the
 * file read-only without pooling, checks that a Settings table exists, reads the three keys and
 * normalizes each through its catalog. A missing file, a missing table or any exception returns
 * Default, and a missing key keeps its default value.
 */
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop;

public sealed record StartupPresentationPreferences(string Language, string ThemeMode, string AccentColor)
{
    public static StartupPresentationPreferences Default { get; } = new("en", "Light", "Blue");
    /// <summary>
    /// Only "ar" gives right-to-left; every other language code is laid out left-to-right.
    /// </summary>
    public FlowDirection FlowDirection => Language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}

public static class StartupPresentationPreferenceLoader
{
    public static StartupPresentationPreferences Load(string? databasePath = null)
    {
        // With no path given it uses LocalApplicationData\RetailManager\retailmanager.db.
        string path = databasePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RetailManager",
            "retailmanager.db");
        if (!File.Exists(path))
            return StartupPresentationPreferences.Default;

        try
        {
            // Read-only mode leaves the database unchanged, and pooling is off so disposing the
            // connection really closes the file.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using var conn = new SqliteConnection(builder.ToString());
            conn.Open();
            using var existsCommand = conn.CreateCommand();
            existsCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Settings'";
            // Checking sqlite_master first turns a database without a Settings table into Default
            // without running the query; the count must be exactly 1.
            if (Convert.ToInt32(existsCommand.ExecuteScalar()) != 1)
                return StartupPresentationPreferences.Default;

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key,Value FROM Settings WHERE Key IN ('Language','ThemeMode','AccentColor')";
            // These start values match Default, so a missing row keeps its default; if a key
            // appears twice, the last row read wins.
            string language = "en";
            string theme = "Light";
            string accent = "Blue";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string key = rd.GetString(0);
                string value = rd.GetString(1);
                if (key == "Language")
                    language = Localization.NormalizeLanguage(value);
                else if (key == "ThemeMode")
                    theme = ThemeCatalog.Normalize(value);
                else if (key == "AccentColor")
                    accent = AccentCatalog.Normalize(value);
            }
            return new StartupPresentationPreferences(language, theme, accent);
        }
        catch
        {
            // Any failure while opening or reading, such as a locked or damaged file, yields
            // Default so startup can continue.
            return StartupPresentationPreferences.Default;
        }
    }
}
