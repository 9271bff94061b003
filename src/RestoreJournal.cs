/*
 * Records of a restore in progress: its transaction, phase and source backup hash, plus hash
 * evidence for the original and candidate database and image files.
 */
namespace RetailManager.Desktop;

sealed record RestoreJournalImage(string FileName, string Sha256, long Length, IReadOnlyList<int> ProductIds);
sealed record RestoreGenerationEvidence(string DatabaseSha256, IReadOnlyList<RestoreJournalImage> Images);
sealed record RestoreJournal(
    int FormatVersion,
    Guid TransactionId,
    DateTime CreatedAtUtc,
    RestoreJournalPhase Phase,
    bool SwapsImages,
    string SourceBackupSha256,
    RestoreGenerationEvidence Original,
    RestoreGenerationEvidence Candidate);
