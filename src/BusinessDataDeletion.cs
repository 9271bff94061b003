/*
 * Result and exception types for business-data deletion. App turns BusinessDataDeletionException
 * at startup into a deletion-recovery-required message and then exits.
 */
namespace RetailManager.Desktop;

public sealed record BusinessDataDeletionResult(bool DeletedDatabase, bool DeletedImages);

public sealed class BusinessDataDeletionException : Exception
{
    public BusinessDataDeletionException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class BusinessDataDeletionInterruptionException : Exception
{
    public BusinessDataDeletionInterruptionException() : base("Simulated interrupted business-data deletion.") { }
}
