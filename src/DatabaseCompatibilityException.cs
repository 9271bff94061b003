using System;

namespace RetailManager.Desktop;

public enum DatabaseCompatibilityFailure
{
	UnsupportedNewerDatabase,
	IncompleteOrUnrecognizedDatabase,
	CorruptDatabase,
	UpgradeFailed
}

public sealed class DatabaseCompatibilityException : Exception
{
	public DatabaseCompatibilityFailure Failure { get; }

	/// <summary>
	/// Any failure without its own key, including UpgradeFailed, maps to the generic upgrade-failed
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
