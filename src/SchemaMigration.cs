using System;
using Microsoft.Data.Sqlite;

namespace RetailManager.Desktop
{
    /// <summary>
    /// One schema migration.
    /// </summary>
    internal sealed record SchemaMigration(
        int FromVersion,
        int ToVersion,
        Action<SqliteConnection, SqliteTransaction> Apply);
}
