namespace RetailManager.Desktop;

/// <summary>
/// Names whether the database at startup was fresh, already current, or
/// migrated forward.
/// </summary>
public enum DatabaseInitializationKind
{
    FreshDatabase,
    SupportedDatabase,
    LegacyDatabaseMigrated,
}

/// <summary>
/// Reasons startup can refuse the database instead of opening it.
/// </summary>
public enum DatabaseCompatibilityFailure
{
    UnsupportedNewerDatabase,
    CorruptDatabase,
    IncompleteOrUnrecognizedDatabase,
    MigrationFailed,
}
