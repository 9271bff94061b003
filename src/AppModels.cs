/*
 * Enumerations shared across the desktop app that select import conflict handling, report periods,
 * product list filtering and the password dialog's mode.
 */
namespace RetailManager.Desktop;

public enum CategoryImportConflictMode { SkipExisting, UpdateExisting }

public enum ProductImportConflictMode { SkipExisting, UpdateExisting }

public enum ReportPeriodKind
{
    Daily,
    Monthly,
    Custom
}

public enum ProductFilter
{
    Active,
    Archived,
    All
}

public enum PasswordDialogMode
{
    Enable,
    Change,
    Disable
}
