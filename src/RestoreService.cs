namespace RetailManager.Desktop;

/// <summary>Conflict policy for restoring a packaged image asset.</summary>
public enum ImportConflictPolicy
{
    /// <summary>
    /// Skip keeps the existing asset; Replace overwrites it with the packaged one.
    /// </summary>
    Skip,
    Replace
}

/// <summary>Durable restore phases.</summary>
public enum RestoreJournalPhase
{
    Prepared,
    MovingOriginalDatabase,
    OriginalDatabasePreserved,
    MovingOriginalImages,
    OriginalImagesPreserved,
    InstallingCandidateDatabase,
    CandidateDatabaseInstalled,
    InstallingCandidateImages,
    CandidateImagesInstalled,
    ValidatingCandidate,
    Committed,
    RecoveringOriginal,
    RolledBack
}

/// <summary>Fault points during a restore.</summary>
public enum RestoreFaultPoint
{
    JournalPrepared,
    OriginalDatabasePreserved,
    OriginalImagesPreserved,
    CandidateDatabaseInstalled,
    CandidateImagesInstalled,
    CandidateValidated,
    Committed,
    Cleanup
}

/// <summary>
/// IsLegacyDatabaseOnly is true when a bare database file was restored without images.
/// </summary>
public sealed record RestoreResult(bool IsLegacyDatabaseOnly);

/// <summary>
/// A full restore failed; RollbackFailed tells whether the data could not be put back as it was.
/// </summary>
public sealed class FullRestoreException(bool rollbackFailed, Exception inner)
    : Exception("The full backup could not be restored.", inner)
{
    public bool RollbackFailed { get; } = rollbackFailed;
}

/// <summary>
/// Caught at startup: an interrupted restore left files that cannot be resolved automatically.
/// </summary>
public sealed class RestoreRecoveryRequiredException : Exception
{
    public RestoreRecoveryRequiredException() : base("An interrupted restore requires recovery.") { }
    public RestoreRecoveryRequiredException(Exception inner) : base("An interrupted restore requires recovery.", inner) { }
}

public sealed class RestoreInterruptionException : Exception;

/// <summary>
/// A legacy database refers to product images that are not in the current data.
/// </summary>
public sealed class LegacyBackupImagesMissingException : Exception
{
    public LegacyBackupImagesMissingException() : base("The legacy backup refers to missing product images.") { }
}

/// <summary>
/// A full backup could not include a product image the database refers to.
/// </summary>
public sealed class BackupRequiredImageException : Exception
{
    public BackupRequiredImageException(string fileName) : base($"A required product image is missing: {fileName}") { }
}
