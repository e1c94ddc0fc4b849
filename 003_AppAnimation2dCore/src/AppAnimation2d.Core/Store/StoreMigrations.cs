using Microsoft.Data.Sqlite;

namespace AppAnimation2d.Core;

/// <summary>
/// Brings the store's schema up to the version this build knows, one step at a time, reading
/// and writing the version the file header carries (<c>PRAGMA user_version</c>).
/// </summary>
internal static class StoreMigrations
{
	/// <summary>
	/// The step that takes a file from version <c>i + 1</c> to <c>i + 2</c>, by position. Version 1
	/// is what <c>LocalStore.Prepare</c> creates, so there is nothing to run to reach it.
	/// </summary>
	private static readonly string[] Steps = [];

	/// <summary>
	/// Puts the file at <paramref name="schemaVersion"/>. A file at zero has just been created
	/// (or predates versioning) and takes the current number; an older one runs the steps it is
	/// missing, all in one transaction. A file written by a newer build is refused with a clear
	/// error instead of being read with columns that mean something else.
	/// </summary>
	public static void Apply (SqliteConnection db, int schemaVersion)
	{
		int current = Read (db);
		// Already current, so nothing is written, not even the version.
		if (current == schemaVersion) return;
		if (current > schemaVersion)
			throw new SqliteException (
				$"La base local es de una versión más nueva ({current}) que la que esta versión conoce ({schemaVersion}).", 1);

		using SqliteTransaction transaction = db.BeginTransaction ();
		// A file at zero already has the version 1 schema from Prepare. From 0 to 3 this runs
		// Steps[0] and then Steps[1].
		for (int version = Math.Max (current, 1); version < schemaVersion; version++)
		{
			using SqliteCommand command = db.CreateCommand ();
			command.Transaction = transaction;
			command.CommandText = Steps[version - 1];
			command.ExecuteNonQuery ();
		}
		using (SqliteCommand stamp = db.CreateCommand ())
		{
			stamp.Transaction = transaction;
			// PRAGMA takes no parameters; the number is ours, not the file's.
			stamp.CommandText = $"PRAGMA user_version={schemaVersion};";
			stamp.ExecuteNonQuery ();
		}
		transaction.Commit ();
	}

	/// <summary>The version the file header carries; zero for a file that never had one.</summary>
	private static int Read (SqliteConnection db)
	{
		using SqliteCommand command = db.CreateCommand ();
		command.CommandText = "PRAGMA user_version;";
		return Convert.ToInt32 (command.ExecuteScalar ());
	}
}
