/*
 * Keeps the program's settings, saved analysis sets and cached schedule data in one SQLite file.
 * Each public method opens its own connection through open, which creates the folder and any
 * missing table, so no setup call is needed and the methods can be called in any order. Statements
 * go through createCommand or execute, which bind named $ parameters and turn a C# null into SQL
 * NULL. Dates are stored as round-trip text by writeDate and parsed back by readDate. Multi-row
 * writes run in one transaction that commits only after every statement has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.FSharp.Core;

/// <summary>
/// The program's store: one SQLite file, whose path the Configuration holds. The schema is made
/// on the first open: global settings, the stored analysis sets with their files and snapshot
/// choices and the schedule cache.
/// </summary>
public static class Database
{
    private const string schema = @"
CREATE TABLE IF NOT EXISTS global_settings (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS analysis_sets (
    id INTEGER PRIMARY KEY,
    key TEXT NOT NULL UNIQUE,
    name TEXT NOT NULL,
    settings TEXT NOT NULL,
    encoding_code_page INTEGER NOT NULL,
    created TEXT NOT NULL,
    last_load TEXT);
CREATE TABLE IF NOT EXISTS analysis_set_files (
    set_id INTEGER NOT NULL REFERENCES analysis_sets(id) ON DELETE CASCADE,
    path TEXT NOT NULL,
    is_active INTEGER NOT NULL,
    PRIMARY KEY (set_id, path));
CREATE TABLE IF NOT EXISTS analysis_set_snapshots (
    set_id INTEGER NOT NULL REFERENCES analysis_sets(id) ON DELETE CASCADE,
    path TEXT NOT NULL,
    project_id TEXT NOT NULL,
    is_active INTEGER NOT NULL,
    rda_conversion_time TEXT,
    PRIMARY KEY (set_id, path, project_id));
CREATE TABLE IF NOT EXISTS schedule_cache (
    path TEXT NOT NULL,
    code_page INTEGER NOT NULL,
    size INTEGER NOT NULL,
    modified INTEGER NOT NULL,
    data BLOB NOT NULL,
    PRIMARY KEY (path, code_page));";

    /// <summary>A stored analysis set. Id is 0 for one not stored yet.</summary>
    public sealed class AnalysisSet
    {
        public AnalysisSet(int id, Guid key, string name, string settings, int encodingCodePage, DateTime created, DateTime lastLoad)
        {
            this.Id = id;
            this.Key = key;
            this.Name = name;
            this.Settings = settings;
            this.EncodingCodePage = encodingCodePage;
            this.Created = created;
            this.LastLoad = lastLoad;
        }

        public int Id { get; }
        public Guid Key { get; }
        public string Name { get; }
        public string Settings { get; }
        public int EncodingCodePage { get; }
        public DateTime Created { get; }
        /// <summary>
        /// Read back as Created when the last_load column is NULL, so readAnalysisSets never leaves
        /// it unset.
        /// </summary>
        public DateTime LastLoad { get; }
    }

    /// <summary>A file or folder of an analysis set, and whether it is included.</summary>
    public sealed class AnalysisSetFile
    {
        public AnalysisSetFile(string path, bool isActive)
        {
            this.Path = path;
            this.IsActive = isActive;
        }

        public string Path { get; }
        public bool IsActive { get; }
    }

    /// <summary>The choices made for one snapshot (a project of a file) of an analysis set.</summary>
    public sealed class AnalysisSetSnapshot
    {
        public AnalysisSetSnapshot(string path, string projectId, bool isActive, FSharpValueOption<DateTime> rdaConversionTime)
        {
            this.Path = path;
            this.ProjectId = projectId;
            this.IsActive = isActive;
            this.RdaConversionTime = rdaConversionTime;
        }

        public string Path { get; }
        public string ProjectId { get; }
        public bool IsActive { get; }
        /// <summary>
        /// ValueNone is written as NULL in rda_conversion_time, and NULL reads back as ValueNone.
        /// </summary>
        public FSharpValueOption<DateTime> RdaConversionTime { get; }
    }

    /// <summary>Opens the store, making its folder and tables when they do not exist yet.</summary>
    public static SqliteConnection open(Types.Configuration configuration)
    {
        // GetFullPath comes first so that a bare file name still yields its working folder instead
        // of an empty string, which CreateDirectory would reject; CreateDirectory does nothing for
        // a folder that already exists.
        string folder = Path.GetDirectoryName(Path.GetFullPath(configuration.DatabasePath));
        Directory.CreateDirectory(folder);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = configuration.DatabasePath }.ToString());
        connection.Open();
        // SQLite keeps foreign_keys per connection and off by default, so it is set on every open;
        // without it removeAnalysisSet would leave file and snapshot rows behind. The schema runs
        // in the same batch.
        execute(connection, "PRAGMA foreign_keys = ON;" + schema);
        return connection;
    }

    /// <summary>Stores a setting under its key; false when the store cannot be written.</summary>
    public static bool tryWriteGlobalSetting(Types.Configuration configuration, string key, string value)
    {
        // Only SQLite, IO and access errors become false; any other exception still reaches the
        // caller.
        try
        {
            using (SqliteConnection connection = open(configuration))
            {
                // Upsert: a new key inserts a row, and an existing key gets its value overwritten.
                execute(connection, "INSERT INTO global_settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                    ("$key", key), ("$value", value));
            }
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The setting stored under the key; None when there is none or the store cannot be read.</summary>
    public static FSharpOption<string> tryReadGlobalSetting(Types.Configuration configuration, string key)
    {
        try
        {
            using (SqliteConnection connection = open(configuration))
            using (SqliteCommand command = createCommand(connection, "SELECT value FROM global_settings WHERE key = $key;", ("$key", key)))
            {
                // ExecuteScalar gives null when no row matches, and the pattern turns that into
                // None.
                object value = command.ExecuteScalar();
                return value is string text ? FSharpOption<string>.Some(text) : FSharpOption<string>.None;
            }
        }
        catch (SqliteException)
        {
            return FSharpOption<string>.None;
        }
        catch (IOException)
        {
            return FSharpOption<string>.None;
        }
        catch (UnauthorizedAccessException)
        {
            return FSharpOption<string>.None;
        }
    }

    /// <summary>The stored analysis sets, most recently loaded first.</summary>
    public static AnalysisSet[] readAnalysisSets(Types.Configuration configuration)
    {
        var result = new List<AnalysisSet>();
        // COALESCE makes a set that was never loaded sort by its creation time; equal times fall
        // back to the larger id first.
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection, "SELECT id, key, name, settings, encoding_code_page, created, COALESCE(last_load, created) FROM analysis_sets ORDER BY COALESCE(last_load, created) DESC, id DESC;"))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Guid.Parse and readDate throw on malformed stored text, which ends the whole
                // read.
                result.Add(new AnalysisSet(
                    reader.GetInt32(0),
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt32(4),
                    readDate(reader.GetString(5)),
                    readDate(reader.GetString(6))));
            }
        }
        return result.ToArray();
    }

    /// <summary>Stores an analysis set under its key (replacing what was stored under it) and gives its id.</summary>
    public static int saveAnalysisSet(Types.Configuration configuration, AnalysisSet analysisSet)
    {
        // The row is matched by Key, not by Id: the Id of analysisSet is never written. An
        // existing key keeps its row id while name, settings, code page and both dates are
        // replaced, and because this is an UPDATE rather than a delete, the set's file and
        // snapshot rows stay attached to it.
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection,
            "INSERT INTO analysis_sets (key, name, settings, encoding_code_page, created, last_load) VALUES ($key, $name, $settings, $codePage, $created, $lastLoad) " +
            "ON CONFLICT (key) DO UPDATE SET name = excluded.name, settings = excluded.settings, encoding_code_page = excluded.encoding_code_page, created = excluded.created, last_load = excluded.last_load " +
            "RETURNING id;",
            ("$key", analysisSet.Key.ToString()),
            ("$name", analysisSet.Name),
            ("$settings", analysisSet.Settings),
            ("$codePage", analysisSet.EncodingCodePage),
            ("$created", writeDate(analysisSet.Created)),
            ("$lastLoad", writeDate(analysisSet.LastLoad))))
        {
            // Microsoft.Data.Sqlite returns INTEGER values as long, hence the conversion to the
            // int id that the other methods take.
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Removes an analysis set with its files and snapshot choices.</summary>
    public static void removeAnalysisSet(Types.Configuration configuration, int id)
    {
        using (SqliteConnection connection = open(configuration))
        {
            // The files and snapshot choices go with it through the cascade; an unknown id deletes
            // nothing and raises no error.
            execute(connection, "DELETE FROM analysis_sets WHERE id = $id;", ("$id", id));
        }
    }

    public static AnalysisSetFile[] readAnalysisSetFiles(Types.Configuration configuration, int setId)
    {
        var result = new List<AnalysisSetFile>();
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection, "SELECT path, is_active FROM analysis_set_files WHERE set_id = $id ORDER BY path;", ("$id", setId)))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Any non-zero is_active reads as true; the result is empty for a set without
                // files or for an unknown id.
                result.Add(new AnalysisSetFile(reader.GetString(0), reader.GetInt32(1) != 0));
            }
        }
        return result.ToArray();
    }

    public static AnalysisSetSnapshot[] readAnalysisSetSnapshots(Types.Configuration configuration, int setId)
    {
        var result = new List<AnalysisSetSnapshot>();
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection, "SELECT path, project_id, is_active, rda_conversion_time FROM analysis_set_snapshots WHERE set_id = $id ORDER BY path, project_id;", ("$id", setId)))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                result.Add(new AnalysisSetSnapshot(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt32(2) != 0,
                    reader.IsDBNull(3) ? FSharpValueOption<DateTime>.ValueNone : FSharpValueOption<DateTime>.NewValueSome(readDate(reader.GetString(3)))));
            }
        }
        return result.ToArray();
    }

    /// <summary>Replaces the files and the snapshot choices of an analysis set.</summary>
    public static void saveAnalysisSetContents(Types.Configuration configuration, int setId, AnalysisSetFile[] files, AnalysisSetSnapshot[] snapshots)
    {
        // The old rows are deleted and the given ones inserted in one transaction. If any insert
        // fails, for example when two files share a path and break the primary key, the exception
        // skips Commit and disposing the transaction rolls it back, leaving the previous contents
        // in place.
        using (SqliteConnection connection = open(configuration))
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            execute(connection, "DELETE FROM analysis_set_files WHERE set_id = $id;", ("$id", setId));
            foreach (AnalysisSetFile file in files)
            {
                execute(connection, "INSERT INTO analysis_set_files (set_id, path, is_active) VALUES ($id, $path, $active);",
                    ("$id", setId), ("$path", file.Path), ("$active", file.IsActive ? 1 : 0));
            }
            execute(connection, "DELETE FROM analysis_set_snapshots WHERE set_id = $id;", ("$id", setId));
            // A ValueNone conversion time is passed as null, which createCommand binds as NULL.
            foreach (AnalysisSetSnapshot snapshot in snapshots)
            {
                execute(connection, "INSERT INTO analysis_set_snapshots (set_id, path, project_id, is_active, rda_conversion_time) VALUES ($id, $path, $project, $active, $converted);",
                    ("$id", setId), ("$path", snapshot.Path), ("$project", snapshot.ProjectId), ("$active", snapshot.IsActive ? 1 : 0),
                    ("$converted", snapshot.RdaConversionTime.IsSome ? writeDate(snapshot.RdaConversionTime.Value) : null));
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// The cached data of a file read in a code page, or null when none is stored for that size
    /// and modification time.
    /// </summary>
    public static byte[] tryReadScheduleCache(Types.Configuration configuration, string path, int codePage, long size, long modified)
    {
        // A hit needs the same path, code page, size and modification time, so a file that changed
        // since it was cached misses even though its old row is still there.
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection, "SELECT data FROM schedule_cache WHERE path = $path AND code_page = $codePage AND size = $size AND modified = $modified;",
            ("$path", path), ("$codePage", codePage), ("$size", size), ("$modified", modified)))
        {
            // as byte[] turns the null of a missing row into the null result.
            return command.ExecuteScalar() as byte[];
        }
    }

    /// <summary>Stores cached file data, each entry replacing what was stored for its path and code page.</summary>
    public static void writeScheduleCache(Types.Configuration configuration, IEnumerable<Tuple<string, int, long, long, byte[]>> entries)
    {
        // Each tuple is (path, code page, size, modification time, data). Since the conflict
        // target is path and code page, a newer size and time overwrite the stale row rather than
        // adding a second one. All entries commit together.
        using (SqliteConnection connection = open(configuration))
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            foreach (Tuple<string, int, long, long, byte[]> entry in entries)
            {
                execute(connection,
                    "INSERT INTO schedule_cache (path, code_page, size, modified, data) VALUES ($path, $codePage, $size, $modified, $data) " +
                    "ON CONFLICT (path, code_page) DO UPDATE SET size = excluded.size, modified = excluded.modified, data = excluded.data;",
                    ("$path", entry.Item1), ("$codePage", entry.Item2), ("$size", entry.Item3), ("$modified", entry.Item4), ("$data", entry.Item5));
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// The caller owns the returned command and must dispose it; each parameter is bound by name
    /// with the CLR type of its value.
    /// </summary>
    private static SqliteCommand createCommand(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            // A null value is bound as DBNull.Value, so it reaches the database as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private static void execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        using (SqliteCommand command = createCommand(connection, sql, parameters))
        {
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The round-trip format keeps the full ticks and the Kind. For values of the same Kind the
    /// text sorts in time order, which the ORDER BY in readAnalysisSets depends on.
    /// </summary>
    private static string writeDate(DateTime date)
    {
        return date.ToString("o", CultureInfo.InvariantCulture);
    }

    private static DateTime readDate(string text)
    {
        // RoundtripKind restores the Kind that writeDate wrote, so a UTC value reads back as UTC.
        return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
