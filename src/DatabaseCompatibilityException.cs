using System;

namespace RetailManager.Desktop;

public sealed class DatabaseCompatibilityException : Exception
{
	public DatabaseCompatibilityFailure Failure { get; }

	public DatabaseCompatibilityException(DatabaseCompatibilityFailure failure, Exception? inner = null)
		: base($"The database cannot be used: {failure}.", inner) => Failure = failure;

	/// <summary>
	/// Any failure without its own key, including MigrationFailed, maps to the generic upgrade-failed
	/// message.
	/// </summary>
	public string LocalizationKey => Failure switch
	{
		DatabaseCompatibilityFailure.UnsupportedNewerDatabase => "DatabaseNewerVersion",
		DatabaseCompatibilityFailure.CorruptDatabase => "DatabaseDamaged",
		DatabaseCompatibilityFailure.IncompleteOrUnrecognizedDatabase => "DatabaseUnrecognized",
		_ => "DatabaseUpgradeFailed"
	};
}
