using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.FSharp.Core;

/// <summary>
/// The program's store: one SQLite file, whose path the Configuration holds. The schema is made
/// on the first open: global settings, the stored analysis sets with their files and snapshot
/// choices, customizations and the schedule cache.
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
CREATE TABLE IF NOT EXISTS customizations (
    set_id INTEGER NOT NULL REFERENCES analysis_sets(id) ON DELETE CASCADE,
    key TEXT NOT NULL,
    value TEXT NOT NULL,
    PRIMARY KEY (set_id, key));
CREATE TABLE IF NOT EXISTS schedule_cache (
    path TEXT NOT NULL,
    code_page INTEGER NOT NULL,
    size INTEGER NOT NULL,
    modified INTEGER NOT NULL,
    data BLOB NOT NULL,
    PRIMARY KEY (path, code_page));";

    /// <summary>Opens the store, making its folder and tables when they do not exist yet.</summary>
    public static SqliteConnection open(Types.Configuration configuration)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(configuration.DatabasePath));
        Directory.CreateDirectory(folder);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = configuration.DatabasePath }.ToString());
        connection.Open();
        execute(connection, "PRAGMA foreign_keys = ON;" + schema);
        return connection;
    }

    /// <summary>Stores a setting under its key; false when the store cannot be written.</summary>
    public static bool tryWriteGlobalSetting(Types.Configuration configuration, string key, string value)
    {
        try
        {
            using (SqliteConnection connection = open(configuration))
            {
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

    /// <summary>
    /// The cached data of a file read in a code page, or null when none is stored for that size
    /// and modification time.
    /// </summary>
    public static byte[] tryReadScheduleCache(Types.Configuration configuration, string path, int codePage, long size, long modified)
    {
        using (SqliteConnection connection = open(configuration))
        using (SqliteCommand command = createCommand(connection, "SELECT data FROM schedule_cache WHERE path = $path AND code_page = $codePage AND size = $size AND modified = $modified;",
            ("$path", path), ("$codePage", codePage), ("$size", size), ("$modified", modified)))
        {
            return command.ExecuteScalar() as byte[];
        }
    }

    /// <summary>Stores cached file data, each entry replacing what was stored for its path and code page.</summary>
    public static void writeScheduleCache(Types.Configuration configuration, IEnumerable<Tuple<string, int, long, long, byte[]>> entries)
    {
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

    private static SqliteCommand createCommand(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private static void execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        using (SqliteCommand c = createCommand(connection, sql, parameters))
        {
            c.ExecuteNonQuery();
        }
    }
}
