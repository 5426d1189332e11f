using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;

namespace Seldazo.Core.Data;

/// <summary>
/// Database location + initialization. Single SQLite file in the user's
/// %LOCALAPPDATA%\Seldazo\Data folder — no server, no setup, no internet.
/// </summary>
public static class Db
{
    public const int SchemaVersion = 14;

    /// <summary>Root data folder.</summary>
    private static string? _dataFolder;
    /// <summary>
    /// Cached on first read, so UseDataFolder has no effect on paths already handed out or
    /// connections already built from them.
    /// </summary>
    public static string DataFolder =>
        _dataFolder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seldazo");

    public static string DatabasePath => Path.Combine(DataFolder, "Data", "seldazo.db");
    public static string LogsFolder => Path.Combine(DataFolder, "Logs");

    /// <summary>Overrides the data folder. Must be called before Initialize / any Create().</summary>
    public static void UseDataFolder(string folder) => _dataFolder = folder;

    public static string ConnectionString
    {
        get
        {
            // Rebuilt on every read so a later UseDataFolder is picked up; ForeignKeys turns on
            // SQLite's per-connection enforcement.
            var b = new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                ForeignKeys = true
            };
            return b.ToString();
        }
    }

    public static AppDbContext Create() => new(ConnectionString);

    /// <summary>
    /// Creates the data folder + database, applies any schema upgrade, enables WAL.
    /// Safe to call on every launch — idempotent.
    /// </summary>
    public static void Initialize()
    {
        // Folders must exist before the first connection opens, since SQLite can create the
        // database file but not a missing parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        Directory.CreateDirectory(LogsFolder);

        using var db = Create();
        db.Database.EnsureCreated();
        // Runs after EnsureCreated so upgrades only ever see an existing schema; a fresh database
        // already has the current tables.
        Migrator.Apply(db);
        try
        {
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }
        catch (SqliteException)
        {
            // Enabling WAL is best-effort; the database stays fully usable without it.
        }
    }

    /// <summary>
    /// True when the database has no users yet = the first-run setup wizard
    /// should be shown instead of the PIN screen.
    /// </summary>
    public static bool IsFirstRun()
    {
        using var db = Create();
        // An empty Users table, not a missing file, marks first run, so call this after
        // Initialize.
        return !db.Users.Any();
    }
}
