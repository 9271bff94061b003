/*
 * Carries the kind of initialization performed and the database schema version.
 */
namespace RetailManager.Desktop;

public sealed record DatabaseInitializationResult(DatabaseInitializationKind Kind, int SchemaVersion);
