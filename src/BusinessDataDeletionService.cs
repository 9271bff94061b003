/*
 * Enumerations naming which data a reset covers and the named points within a business data
 * deletion run.
 */
namespace RetailManager.Desktop;

public enum ResetScope
{
    Settings,
    Products,
    Sales,
    Expenses,
    Full,
}

public enum BusinessDataDeletionFaultPoint
{
    JournalWritten,
    DatabaseQuarantined,
    ImagesQuarantined,
    QuarantineDeletion,
}
