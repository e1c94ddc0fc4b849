using Microsoft.Data.Sqlite;

using System.Text.Json;

namespace AppAnimation2d.Core;

/// <summary>
/// The app's local database: a single SQLite file holding JSON documents and binary
/// blobs. Documents and blobs go in separate tables, so emptying a cache of blobs
/// never deletes documents.
/// </summary>
public sealed class LocalStore : IDisposable
{
	/// <summary>
	/// The version fits in the database's own version number, so an incompatible schema
	/// can be recognised without opening the file to read what it already knows.
	/// </summary>
	private const int SchemaVersion = 1;
	public static string DefaultPath => Path.Combine (
		Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "AppAnimation2d", "store.db");
	/// <summary>
	/// The file every part of the app uses. An override lets a test or a second install
	/// live beside the first without sharing its settings.
	/// </summary>
	public static string ActivePath =>
		Environment.GetEnvironmentVariable ("APPANIMATION2D_STORE") ?? DefaultPath;
	public string FilePath { get; }
	/// <summary>
	/// How the file was found on opening: normal, repaired, replaced or put aside. Later
	/// steps start only when the earlier ones could not produce a connection.
	/// </summary>
	public StoreRecovery Recovery { get; private set; }

	/// <summary>
	/// How long a single statement may wait for another to release the file before giving up.
	/// </summary>
	private const int BusyTimeoutMs = 5000;

	private SqliteConnection _db;

	/// <summary>
	/// Opens the file without checking or repairing it and without taking ownership of it;
	/// <see cref="OpenOrRecover"/> does both.
	/// </summary>
	public LocalStore (string path): this (path, check: false) { }

	/// <summary>Every method takes it, so the instance is safe to share across threads.</summary>
	private readonly object _gate = new ();

	private LocalStore (string path, bool check)
	{
		FilePath = path;
		_db = Connect (path, check);
	}

	private static readonly JsonSerializerOptions Json = new () { PropertyNameCaseInsensitive = true };

	/// <summary>
	/// The codes SQLite reports for a file that is not a valid database: CORRUPT and
	/// NOTADB. Only these justify moving the file aside; a locked or missing file is
	/// not damaged and must not be destroyed.
	/// </summary>
	private const int CorruptCode = 11;
	private const int NotADatabaseCode = 26;

	/// <summary>SQLite's option that keeps a closing connection from checkpointing the log.</summary>
	private const int NoCheckpointOnClose = 1006;

	/// <summary>
	/// What a damaged file is renamed to before being set aside, so it can be read by
	/// hand without being opened again by mistake — and sorts apart from <c>.bak</c>.
	/// </summary>
	private const string DamagedSuffix = ".dañado";

	private static readonly StoreRecovery[] Steps =
		[StoreRecovery.None, StoreRecovery.WithoutLog, StoreRecovery.FromBackup, StoreRecovery.Fresh];

	/// <summary>
	/// Takes the file for this process or learns it is taken, holding the answer for the life of
	/// the process. Closing would let another instance in between, and it could repair a file
	/// under a backup that was just made. Null when another instance holds it or the folder
	/// offers no way to claim it.
	/// </summary>
	private FileStream? _lock;

	/// <summary>Where the last copy is kept, beside the database.</summary>
	public string BackupPath => FilePath + ".bak";

	/// <summary>Releases the ownership without closing the connection still in use.</summary>
	private void ReleaseLock ()
	{
		_lock?.Dispose ();
		_lock = null;
	}

	/// <summary>
	/// SQLite's error code with the extended bits masked off. A database that is
	/// healthy but busy or locked reports those, not corruption.
	/// </summary>
	private static bool IsDamage (SqliteException ex)
	{
		// Extended codes keep the primary code in the low 8 bits. For example, 267 & 0xFF = 11, so
		// it counts as CORRUPT.
		int code = ex.SqliteErrorCode & 0xFF;
		return code is CorruptCode or NotADatabaseCode;
	}

	private static SqliteConnection Connect (string path, bool check)
	{
		// ":memory:" has no folder to create.
		if (path != ":memory:") Directory.CreateDirectory (Path.GetDirectoryName (Path.GetFullPath (path))!);
		// The read-only probe runs before Prepare, so damage is reported before WAL mode or the
		// schema writes anything into the file.
		if (check && File.Exists (path)) Probe (path);

		SqliteConnection db = new (new SqliteConnectionStringBuilder
		{
			DataSource = path,
			Pooling = false
		}.ToString ());
		try
		{
			db.Open ();
			Prepare (db);
			if (check) Check (db);
			return db;
		}
		catch
		{
			// The connection may be holding the file; leaving it open would
			// keep it from being repaired or set aside.
			Abandon (db);
			throw;
		}
	}

	/// <summary>
	/// Opens for inspection without creating and reports damage before the file is
	/// prepared for use.
	/// </summary>
	private static void Probe (string path)
	{
		using SqliteConnection db = new (new SqliteConnectionStringBuilder
		{
			DataSource = path,
			Pooling = false,
			Mode = SqliteOpenMode.ReadOnly
		}.ToString ());
		db.Open ();
		Check (db);
	}

	/// <summary>
	/// Closes the connection with its checkpoint left unperformed, so removing it cannot
	/// fold log pages into a database that is being recovered.
	/// </summary>
	private static void Abandon (SqliteConnection db)
	{
		SQLitePCL.sqlite3? raw = db.Handle;
		// The option must be set before Dispose, because closing is when the checkpoint would
		// happen.
		if (raw is not null) SQLitePCL.raw.sqlite3_db_config (raw, NoCheckpointOnClose, 1, out _);
		db.Dispose ();
	}

	/// <summary>Opens busier and goes to WAL, then puts the schema in place at its current version.</summary>
	private static void Prepare (SqliteConnection db)
	{
		Run (db,
			$"PRAGMA busy_timeout={BusyTimeoutMs}; " +
			 "PRAGMA journal_mode=WAL; " +
			 "PRAGMA synchronous=NORMAL; " +
			 "PRAGMA temp_store=MEMORY; " +
			 "PRAGMA cache_size=-8192;");
		// Documents and blobs live apart on purpose: blobs can be recreated,
		// documents cannot.
		Run (db,
			$"""
			CREATE TABLE IF NOT EXISTS docs(
			    collection TEXT NOT NULL,
			    key TEXT NOT NULL,
			    json TEXT NOT NULL,
			    position INTEGER NOT NULL DEFAULT 0,
			    updated INTEGER NOT NULL,
			    PRIMARY KEY(collection, key)) WITHOUT ROWID;
			CREATE TABLE IF NOT EXISTS blobs(
			    collection TEXT NOT NULL,
			    key TEXT NOT NULL,
			    data BLOB NOT NULL,
			    size INTEGER NOT NULL,
			    accessed INTEGER NOT NULL,
			    PRIMARY KEY(collection, key)) WITHOUT ROWID;
			CREATE INDEX IF NOT EXISTS blobs_by_use ON blobs(collection, accessed);
			""");
		// The file header carries the user_version counter, so an incompatible structure
		// becomes a clear error rather than a column that appears from nowhere later.
		StoreMigrations.Apply (db, SchemaVersion);
	}

	/// <summary>The check can find damage the first read missed, so it goes through the same door.</summary>
	private static void Check (SqliteConnection db)
	{
		using SqliteCommand command = db.CreateCommand ();
		command.CommandText = "PRAGMA quick_check;";
		string? result = command.ExecuteScalar () as string;
		// quick_check returns "ok" only when healthy. Anything else is raised as CORRUPT, so
		// IsDamage lets the recovery ladder go on.
		if (result is null || result != "ok")
			throw new SqliteException ($"La base local no pasa la comprobación.", CorruptCode);
	}

	/// <summary>
	/// Stores a document under <paramref name="collection"/> and <paramref name="key"/>,
	/// replacing any there was. <paramref name="position"/> decides the order in which
	/// <see cref="List{T}"/> returns the documents; ties go by key.
	/// </summary>
	public void Put<T> (string collection, string key, T value, int position = 0)
	{
		Execute ("INSERT INTO docs(collection,key,json,position,updated) VALUES($c,$k,$j,$p,$u) " +
			 "ON CONFLICT(collection,key) DO UPDATE SET json=$j, position=$p, updated=$u",
			("$c", collection), ("$k", key), ("$j", JsonSerializer.Serialize (value, Json)),
			("$p", position), ("$u", Now ()));
	}

	/// <summary>The document under <paramref name="key"/>, or null when there is none.</summary>
	public T? Get<T> (string collection, string key) => Guard (() =>
	{
		using SqliteCommand command = Command ("SELECT json FROM docs WHERE collection=$c AND key=$k",
			("$c", collection), ("$k", key));
		string? json = command.ExecuteScalar () as string;
		// A missing row gives default for T, which is null for reference types.
		return json is null ? default : JsonSerializer.Deserialize<T> (json, Json);
	});

	/// <summary>Whether a document is stored under <paramref name="key"/> at all.</summary>
	public bool Exists (string collection, string key) => Guard (() =>
	{
		using SqliteCommand command = Command ("SELECT 1 FROM docs WHERE collection=$c AND key=$k",
			("$c", collection), ("$k", key));
		return command.ExecuteScalar () is not null;
	});

	/// <summary>Removes a document; reports whether one was there.</summary>
	public bool Delete (string collection, string key) =>
		Execute ("DELETE FROM docs WHERE collection=$c AND key=$k", ("$c", collection), ("$k", key)) > 0;

	/// <summary>Every document of a collection in list order, with its key.</summary>
	public List<(string Key, T Value)> List<T> (string collection) => Guard (() =>
	{
		List<(string Key, T Value)> all = [];
		using SqliteCommand command = Command ("SELECT key,json FROM docs WHERE collection=$c ORDER BY position, key",
			("$c", collection));
		using SqliteDataReader reader = command.ExecuteReader ();
		while (reader.Read ())
		{
			T? value = JsonSerializer.Deserialize<T> (reader.GetString (1), Json);
			// Rows whose JSON deserializes to null are skipped, not returned.
			if (value is not null) all.Add ((reader.GetString (0), value));
		}
		return all;
	});

	/// <summary>How many documents a collection holds.</summary>
	public int Count (string collection) => Guard (() =>
	{
		using SqliteCommand command = Command ("SELECT COUNT(*) FROM docs WHERE collection=$c", ("$c", collection));
		return Convert.ToInt32 (command.ExecuteScalar ());
	});

	/// <summary>Drops every document of a collection. The <c>blobs</c> table is untouched.</summary>
	public int Clear (string collection) =>
		Execute ("DELETE FROM docs WHERE collection=$c", ("$c", collection));

	/// <summary>
	/// Stores binary data (previews, cached bytes) without copying it through a string. The
	/// blobs table is separate from the documents because a gallery or a cache may be
	/// emptied while the rest of the store must never lose anything.
	/// </summary>
	public void PutBlob (string collection, string key, ReadOnlySpan<byte> data)
	{
		Execute ("INSERT INTO blobs(collection,key,data,size,accessed) VALUES($c,$k,$d,$s,$a) " +
			 "ON CONFLICT(collection,key) DO UPDATE SET data=$d, size=$s, accessed=$a",
			("$c", collection), ("$k", key), ("$d", data.ToArray ()), ("$s", data.Length), ("$a", Now ()));
	}

	/// <summary>The data under <paramref name="key"/>, refreshing its use time when there is one.</summary>
	public byte[]? GetBlob (string collection, string key) => Guard (() =>
	{
		using SqliteCommand command = Command ("SELECT data FROM blobs WHERE collection=$c AND key=$k",
			("$c", collection), ("$k", key));
		// No row yields null, so only an existing blob gets its access time touched.
		if (command.ExecuteScalar () is not byte [] data) return null;
		// Reading a blob makes it the most recently used, which is what lets the cache
		// decide what may go first.
		using SqliteCommand touch = Command ("UPDATE blobs SET accessed=$a WHERE collection=$c AND key=$k",
			("$a", Now ()), ("$c", collection), ("$k", key));
		touch.ExecuteNonQuery ();
		return data;
	});

	/// <summary>Removes a blob; reports whether one was there.</summary>
	public bool DeleteBlob (string collection, string key) =>
		Execute ("DELETE FROM blobs WHERE collection=$c AND key=$k", ("$c", collection), ("$k", key)) > 0;

	/// <summary>How much data a collection of blobs occupies.</summary>
	public long BlobBytes (string collection) => Guard (() => SumBlobs (collection));

	private long SumBlobs (string collection)
	{
		using SqliteCommand command = Command ("SELECT COALESCE(SUM(size),0) FROM blobs WHERE collection=$c", ("$c", collection));
		return Convert.ToInt64 (command.ExecuteScalar ());
	}

	/// <summary>
	/// Deletes least-used blobs until the collection fits <paramref name="maxBytes"/>.
	/// Returns how many were removed.
	/// </summary>
	public int TrimBlobs (string collection, long maxBytes) => Guard (() =>
	{
		long total = SumBlobs (collection);
		// A collection already within the limit costs no second query.
		if (total <= maxBytes) return 0;

		List<string> victims = new ();
		using (SqliteCommand pick = Command ("SELECT key,size FROM blobs WHERE collection=$c ORDER BY accessed ASC",
			("$c", collection)))
		using (SqliteDataReader reader = pick.ExecuteReader ())
			while (total > maxBytes && reader.Read ())
			{
				victims.Add (reader.GetString (0));
				total -= reader.GetInt64 (1);
			}

		using SqliteTransaction tx = _db.BeginTransaction ();
		int removed = 0;
		foreach (string key in victims)
		using (SqliteCommand delete = Command ("DELETE FROM blobs WHERE collection=$c AND key=$k",
			("$c", collection), ("$k", key)))
			removed += delete.ExecuteNonQuery ();
		tx.Commit ();
		return removed;
	});

	/// <summary>Empties a collection of blobs; reports how many went.</summary>
	public int ClearBlobs (string collection) =>
		Execute ("DELETE FROM blobs WHERE collection=$c", ("$c", collection));

	/// <summary>Rewrites the file without the pages released by deletions.</summary>
	public void Compact () => Guard (() => Run (_db, "VACUUM;"));

	private static long Now () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();

	private SqliteCommand Command (string sql, params (string Name, object? Value) [] parameters)
	{
		SqliteCommand command = _db.CreateCommand ();
		command.CommandText = sql;
		foreach ((string name, object? value) in parameters) command.Parameters.AddWithValue (name, value);
		return command;
	}

	private int Execute (string sql, params (string Name, object? Value) [] parameters) =>
		Guard (() =>
		{
			using SqliteCommand command = Command (sql, parameters);
			return command.ExecuteNonQuery ();
		});

	private static int Run (SqliteConnection db, string sql)
	{
		using SqliteCommand command = db.CreateCommand ();
		command.CommandText = sql;
		return command.ExecuteNonQuery ();
	}

	public void Dispose ()
	{
		lock (_gate)
		{
			// Folds the write-ahead log into the main file so a later open does not see
			// the pages as damage. The checkpoint can fail when a reader still holds the
			// file, and closing must end the program rather than make it crash.
			Checkpoint ();
			// Checkpoint, then close, then release the lock: another instance can take the file
			// only after this connection is gone.
			_db.Dispose ();
			ReleaseLock ();
		}
	}

	/// <summary>For a store opened by <see cref="OpenOrRecover"/>.</summary>
	private LocalStore (string path, SqliteConnection db, StoreRecovery recovery, FileStream owner)
	{
		FilePath = path;
		_db = db;
		Recovery = recovery;
		_lock = owner;
	}

	/// <summary>
	/// Opens the file and keeps it usable whatever it contains, because the store holds
	/// registered projects and settings and a crash must never take them.
	///
	/// A file that will not open is first retried without its log, then restored from
	/// the copy left beside it, then set aside and replaced by a new empty one. The
	/// damaged file is left there as <c>.dañado</c> so it can be looked at. When no step
	/// works, the store runs in memory.
	/// </summary>
	public static LocalStore OpenOrRecover (string path)
	{
		// An in-memory store takes no lock, so Backup never runs for it.
		if (path == ":memory:") return new LocalStore (path);
		Directory.CreateDirectory (Path.GetDirectoryName (Path.GetFullPath (path))!);
		// Only one instance repairs, sets aside or copies: the file may be held by another
		// process anywhere in the system, and those operations would damage it under it.
		FileStream? owner = TryLock (path);
		(SqliteConnection Db, StoreRecovery How) opened = Open (path, owner is not null);
		// owner may be null here. The store then holds no lock, and neither Backup nor a later
		// repair goes past the first step.
		LocalStore store = new (path, opened.Db, opened.How, owner!);
		// Whenever this instance owns a file that did open, the copy beside it is refreshed.
		if (opened.How != StoreRecovery.InMemory && owner is not null) store.Backup ();
		return store;
	}

	/// <summary>
	/// Opens as <see cref="OpenOrRecover"/>, returning the connection with the step used.
	/// With <paramref name="owner"/> the full ladder: repair, fall back to the copy, set
	/// the file aside. Without it only the first step, and only if it comes out healthy.
	/// Failure is an in-memory store, never an exception.
	/// </summary>
	private static (SqliteConnection Db, StoreRecovery How) Open (string path, bool owner)
	{
		foreach (StoreRecovery step in Steps)
		{
			// Without the lock, only a plain open is tried; every later step moves or replaces
			// files.
			if (step != StoreRecovery.None && !owner) break;
			try
			{
				// A step with nothing to work with, such as no log or no copy, is skipped, not
				// counted as a failure.
				if (!Arrange (path, step)) continue;
				SqliteConnection db = Connect (path, check: true);
				if (step != StoreRecovery.None)
					System.Diagnostics.Trace.TraceWarning ($"Almacén local reparado ({step}): {path}");
				return (db, step);
			}
			catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
			{
				System.Diagnostics.Trace.TraceWarning ($"Almacén local: el paso {step} no sirvió: {ex.Message}");
				// Clearing the pools drops any handle left on the file before the next step
				// renames it.
				SqliteConnection.ClearAllPools ();
				// Only damage lets the ladder go on: a busy or locked file is not broken.
				if (step == StoreRecovery.None && (ex is not SqliteException sqlite || !IsDamage (sqlite))) break;
			}
		}
		// Falling back to memory keeps the app running when every step fails.
		return (Connect (":memory:", check: false), StoreRecovery.InMemory);
	}

	/// <summary>
	/// Prepares the file for a recovery step. False when the step has nothing to work
	/// with and must be skipped.
	/// </summary>
	private static bool Arrange (string path, StoreRecovery how)
	{
		switch (how)
		{
		case StoreRecovery.WithoutLog: // what the log held is lost.
			// Without a log there is nothing to drop, and retrying would repeat the first step.
			if (!File.Exists (path + "-wal")) return false;
			SetAsideLog (path);
			return true;
		case StoreRecovery.FromBackup: // the last complete copy, at the cost of recent work.
			if (!File.Exists (path + ".bak")) return false;
			SetAside (path);
			SetAsideLog (path);
			// File.Copy does not overwrite; SetAside has just moved the damaged file out of the
			// way.
			File.Copy (path + ".bak", path);
			return true;
		case StoreRecovery.Fresh:
			SetAside (path);
			SetAsideLog (path);
			return true;
		default: return true;
		}
	}

	/// <summary>Moves a file aside under a name that sorts apart from the copies.</summary>
	private static void SetAside (string file)
	{
		// overwrite: true means only the most recent damaged file is kept.
		if (File.Exists (file)) File.Move (file, file + DamagedSuffix, overwrite: true);
	}

	/// <summary>The log cannot come along: its pages belong to a file that no longer exists.</summary>
	private static void SetAsideLog (string path)
	{
		SetAside (path + "-wal");
		// The -shm file is only SQLite's index into the log and is rebuilt on open, so it is
		// deleted, not kept.
		if (File.Exists (path + "-shm")) File.Delete (path + "-shm");
	}

	/// <summary>
	/// One instance per store, decided by holding the file open for the life of the
	/// process rather than by a lock table: the OS ends the ownership on any exit, even a
	/// crash. <c>FileShare.None</c> is the whole mechanism, and the answer has to survive
	/// as long as the connection, hence the field.
	/// </summary>
	private static FileStream? TryLock (string path)
	{
		try
		{
			// OpenOrCreate, not CreateNew: a crash leaves the lock file behind, and that must not
			// be taken for a live owner. The OS lock goes with the process, the file does not.
			return new FileStream (path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Someone else holds it now; the opener will learn the same from the file.
			return null;
		}
	}

	/// <summary>
	/// Copies the database beside it, so a later restore has something to come back to.
	/// Done with SQLite rather than a plain file copy, which would miss the write-ahead log.
	/// When the copy cannot be made, whatever copy there was stays.
	/// </summary>
	public void Backup ()
	{
		lock (_gate)
		{
			// Only the owner of an on-disk store copies it; otherwise two instances could race on
			// the same .bak.
			if (FilePath == ":memory:" || _lock is null || Recovery == StoreRecovery.InMemory) return;
			string tmp = BackupPath + ".tmp"; // VACUUM INTO refuses an existing file.
			try
			{
				// File.Delete does not throw when the file is absent. This clears what an
				// interrupted copy left behind.
				File.Delete (tmp);
				using SqliteCommand command = _db.CreateCommand ();
				command.CommandText = "VACUUM INTO $p;";
				command.Parameters.AddWithValue ("$p", tmp);
				command.ExecuteNonQuery ();
				// The copy replaces the old one only once it is complete, so a failed VACUUM INTO
				// leaves the previous backup intact.
				File.Move (tmp, BackupPath, overwrite: true);
			}
			catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
			{
				// Losing a copy is a warning, not an error: the open file is still good.
				System.Diagnostics.Trace.TraceWarning ($"No se pudo copiar el almacén local: {ex.Message}");
			}
		}
	}

	/// <summary>Folds the write-ahead log into the file while the writer still serves.</summary>
	private void Checkpoint ()
	{
		try
		{
			Run (_db, "PRAGMA wal_checkpoint(TRUNCATE);");
		}
		catch (SqliteException)
		{
			// A reader still holds the file, so the pages stayed in the log. Closing is
			// not the place to take the program down.
		}
	}

	/// <summary>
	/// Runs a database operation, recovering once if the file turns out to be damaged.
	/// Open-time checks cannot see damage that arrives while the app runs, and without
	/// this a single bad block on disk would end the session.
	/// </summary>
	private T Guard<T> (Func<T> operation)
	{
		// Every method takes this, so calls from several threads do not interleave commands on
		// one connection - which corrupts SQLite - and a recovery does not swap the
		// connection while another thread is still using it.
		lock (_gate)
		{
			try
			{
				return operation ();
			}
			catch (SqliteException ex) when (IsDamage (ex))
			{
				System.Diagnostics.Trace.TraceWarning ($"Almacén local dañado en uso: {ex.Message}");
				// The damaged connection is closed without a checkpoint, so its log pages are not
				// folded into the file under recovery.
				Abandon (_db);
				SqliteConnection.ClearAllPools ();
				if (FilePath == ":memory:")
				{
					SqliteConnection fresh = Connect (":memory:", check: false);
					_db = fresh;
					Recovery = StoreRecovery.InMemory;
				}
				else
				{
					(SqliteConnection Db, StoreRecovery How) opened = Open (FilePath, _lock is not null);
					_db = opened.Db;
					Recovery = opened.How;
				}
				// The operation is retried once. A second failure, even on the recovered
				// connection, reaches the caller.
				return operation ();
			}
		}
	}
}
