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
