/*
 * Stores devices, request and sync logs, and idempotency keys in one SQLite file. Device entities
 * go through Entity Framework Core, while schema upgrades, logging and reports go through Dapper
 * and raw ADO.NET commands. InitializeAsync must run before the other methods: it creates the
 * schema, adds any Devices columns an older file lacks, renames legacy app names, creates the log
 * and idempotency tables and purges old rows. Each method opens its own short-lived context or
 * connection, so calls share nothing but the database file and the settings loaded through
 * AppSettings. Device registration goes through SanitizePreferredDeviceIdAsync and
 * ResolveOrCreateByAndroidIdAsync, keyed by AndroidId plus LastAppName. License state arrives
 * through ApplyCloudLicenseForDeviceAsync, ReplaceDeviceRegistrationAsync and the revoke methods.
 */
using Microsoft.EntityFrameworkCore;
using Dapper;
using MobileDeviceManager.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MobileDeviceManager.Data;

/// <summary>
/// Keeps no per-instance state; the only field is the static connection string, so any number of
/// instances work against the same database file.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Points the Dapper and raw SQLite connections at devices.db inside AppSettings.AppDataDir. As
    /// a static readonly value it is fixed the first time the class is used, so a later change to
    /// that directory does not move it.
    /// </summary>
    private static readonly string DbConnectionString = "Data Source=" + Path.Combine(AppSettings.AppDataDir, "devices.db");

    public async Task InitializeAsync()
    {
        await using var db = new AppDbContext();
        // EnsureCreatedAsync builds tables from the EF model only when it creates the database
        // here; an existing file keeps its old layout, which is why the column checks follow it.
        await db.Database.EnsureCreatedAsync();
        await EnsureApiTokenColumnAsync(db);
        await EnsureLastAppVersionColumnAsync(db);
        await EnsureLastAppVersionNameColumnAsync(db);
        await EnsureLastAppNameColumnAsync(db);
        // Must come after EnsureLastAppNameColumnAsync because its UPDATE filters on and writes
        // LastAppName; on a file without that column the statement would fail.
        await MigrateLegacyAiAliasesAsync();
        await EnsureNicknameColumnAsync(db);
        await EnsureAndroidIdColumnAsync(db);
        await EnsureInstallIdColumnAsync(db);
        await EnsureLastValidityColumnAsync(db);
        await EnsureRevokedByPlatformColumnAsync(db);
        await EnsureDevicePresenceColumnsAsync(db);
        await EnsureObjectIdsJsonColumnAsync(db);
        await EnsureUserIdsJsonColumnAsync(db);
        await EnsurePackageColumnsAsync(db);
        // The log and idempotency tables are created before the purge below, whose DELETE
        // statements name ApiRequestLogs, SyncEventLogs and OperationIdempotency and would fail on
        // a missing table.
        await EnsureLogTablesAsync();
        await EnsureOperationIdempotencyTableAsync();
        // Startup retention: API request rows older than 14 days, sync events older than 180 days
        // and idempotency keys older than 30 days are deleted.
        await PurgeOldLogsAsync(14, 180, 30);
    }

    /// <summary>
    /// Maps each OpKey to the Acct value saved when that operation ran. OpKey is the primary key,
    /// so a key has at most one row, and the CreatedUtc index serves the purge by age.
    /// </summary>
    private static async Task EnsureOperationIdempotencyTableAsync()
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS OperationIdempotency (
                    OpKey TEXT PRIMARY KEY,
                    Acct INTEGER NOT NULL,
                    OperType INTEGER NULL,
                    CreatedUtc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS IX_OperationIdempotency_CreatedUtc
                    ON OperationIdempotency(CreatedUtc);");
    }

    /// <summary>
    /// Looks up a saved result for opKey. Dapper returns the default tuple (0, null) when no row
    /// exists, so a missing row and any non-positive Acct both yield null.
    /// </summary>
    public async Task<int?> GetIdempotentOperationAcctAsync(string opKey, int? expectedOperType = null)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var row = await conn.QueryFirstOrDefaultAsync<(int Acct, int? OperType)>(
            "SELECT Acct, OperType FROM OperationIdempotency WHERE OpKey = @opKey;",
            new { opKey });
        if (row.Acct <= 0)
            return null;
        // A stored OperType of null or 0 matches any expected type; otherwise it must equal the
        // expected one. Example: stored 3 with expected 5 returns null, stored 0 with expected 5
        // returns the Acct, and no expected type skips the check.
        if (expectedOperType.HasValue)
        {
            var wanted = expectedOperType.Value;
            if (row.OperType is not null && row.OperType != 0 && row.OperType != wanted)
                return null;
        }
        return row.Acct;
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites a row with the same OpKey. Saving a key again therefore
    /// replaces its Acct and OperType and gives it a fresh CreatedUtc, restarting its age for
    /// PurgeOldLogsAsync.
    /// </summary>
    public async Task SaveIdempotentOperationAsync(string opKey, int operType, int acct)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        // The timestamp uses the same UTC 'yyyy-MM-dd HH:mm:ss' layout that SQLite's datetime()
        // returns, so the purge can compare the two as plain text.
        await conn.ExecuteAsync(@"
                INSERT OR REPLACE INTO OperationIdempotency (OpKey, Acct, OperType, CreatedUtc)
                VALUES (@opKey, @acct, @operType, @ts);",
            new
            {
                opKey,
                acct,
                operType,
                ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            });
    }

    /// <summary>
    /// Adds Devices.ApiToken when an older database lacks it. SQLite requires a non-null default
    /// when adding a NOT NULL column, so existing rows receive an empty token, which
    /// ResolveOrCreateByAndroidIdAsync replaces with a generated one.
    /// </summary>
    private static async Task EnsureApiTokenColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "ApiToken", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN ApiToken TEXT NOT NULL DEFAULT '';";
            // Runs only when the scan found no match; ALTER TABLE ADD COLUMN appends the column
            // and fills every existing row with the default.
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Same check-then-add pattern for LastAppVersionCode. The column is nullable, so existing rows
    /// get NULL, which UpdateDeviceClientPresenceAsync keeps until a positive version code is
    /// reported.
    /// </summary>
    private static async Task EnsureLastAppVersionColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "LastAppVersionCode", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastAppVersionCode INTEGER NULL;";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// LastAppVersionName is added as NOT NULL with an empty default, and the presence update
    /// overwrites it only with a non-empty name.
    /// </summary>
    private static async Task EnsureLastAppVersionNameColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "LastAppVersionName", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastAppVersionName TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Adds Nickname with an empty default. Nickname is a sort key in GetActiveLicensedDevicesAsync
    /// and is copied between devices by ReplaceDeviceRegistrationAsync.
    /// </summary>
    private static async Task EnsureNicknameColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "Nickname", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN Nickname TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// LastAppName is half of the AndroidId plus app-name key used to find devices. Existing rows
    /// get an empty string, which the presence update treats as unset and fills on its next call.
    /// </summary>
    private static async Task EnsureLastAppNameColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "LastAppName", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastAppName TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>Преименува AI каналните LastAppName → единствено "AI агент".</summary>
    private static async Task MigrateLegacyAiAliasesAsync()
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        // Collapses several older spellings of the AI channel name into the single value 'AI
        // агент'. That value is not in the IN list, so rerunning the statement on every start
        // changes no row that was already migrated.
        await conn.ExecuteAsync(@"
                UPDATE Devices
                SET LastAppName = 'AI агент'
                WHERE LastAppName IN (
                    'AI', 'ai', 'FastAI', 'fastai', 'Gala', 'gala',
                    'AIAgent', 'AI agent', 'AI Agent');
            ");
        // The settings flag is written after the UPDATE on every run. A failure to load or save
        // settings is swallowed so it cannot abort InitializeAsync, while a failing UPDATE above
        // still propagates.
        try
        {
            var st = AppSettings.Load();
            st.MigratedAiChannelAppNameFromVelvaRa = true;
            st.Save();
        }
        catch { /* settings save optional */ }
    }

    /// <summary>
    /// InstallId mirrors AndroidId: ResolveOrCreateByAndroidIdAsync writes the same cleaned value
    /// to both. ReplaceDeviceRegistrationAsync falls back to InstallId when AndroidId is blank and
    /// matches peers on either column.
    /// </summary>
    private static async Task EnsureInstallIdColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "InstallId", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN InstallId TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// AndroidId is the lookup key for resolving devices. Rows that predate the column get an empty
    /// string, which the lookup methods never match because they return early on a blank id.
    /// </summary>
    private static async Task EnsureAndroidIdColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "AndroidId", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN AndroidId TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// LastValidity is nullable text with no default; ApplyCloudLicenseForDeviceAsync writes it
    /// from the value the cloud sends.
    /// </summary>
    private static async Task EnsureLastValidityColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "LastValidity", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (!hasColumn)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastValidity TEXT NULL;";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// RevokedByPlatform is stored as INTEGER, and the default 0 leaves every existing device
    /// unrevoked. The revoke methods set it, and ResolveOrCreateByAndroidIdAsync clears it when the
    /// device registers again.
    /// </summary>
    private static async Task EnsureRevokedByPlatformColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasColumn = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "RevokedByPlatform", StringComparison.OrdinalIgnoreCase))
                {
                    hasColumn = true;
                    break;
                }
            }
        }

        if (hasColumn)
            return;

        await using var cmdAlter = conn.CreateCommand();
        cmdAlter.CommandText = "ALTER TABLE Devices ADD COLUMN RevokedByPlatform INTEGER NOT NULL DEFAULT 0;";
        await cmdAlter.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the two log tables with AUTOINCREMENT ids. The report presets list newest first by
    /// ordering on Id and filter by TimestampUtc, with indexes on that column and on Path,
    /// StatusCode, Result and DeviceId.
    /// </summary>
    private static async Task EnsureLogTablesAsync()
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS ApiRequestLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TimestampUtc TEXT NOT NULL,
                    Method TEXT NOT NULL,
                    Path TEXT NOT NULL,
                    StatusCode INTEGER NOT NULL,
                    DurationMs INTEGER NOT NULL,
                    DeviceId TEXT NULL,
                    UserId INTEGER NULL,
                    ObjectId INTEGER NULL,
                    RemoteIp TEXT NULL,
                    UserAgent TEXT NULL,
                    CorrelationId TEXT NULL,
                    ErrorText TEXT NULL
                );

                CREATE INDEX IF NOT EXISTS IX_ApiRequestLogs_TimestampUtc ON ApiRequestLogs(TimestampUtc);
                CREATE INDEX IF NOT EXISTS IX_ApiRequestLogs_Path ON ApiRequestLogs(Path);
                CREATE INDEX IF NOT EXISTS IX_ApiRequestLogs_StatusCode ON ApiRequestLogs(StatusCode);
                CREATE INDEX IF NOT EXISTS IX_ApiRequestLogs_DeviceId ON ApiRequestLogs(DeviceId);

                CREATE TABLE IF NOT EXISTS SyncEventLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TimestampUtc TEXT NOT NULL,
                    EventType TEXT NOT NULL,
                    DeviceId TEXT NULL,
                    UserId INTEGER NULL,
                    ObjectId INTEGER NULL,
                    RowsCount INTEGER NOT NULL,
                    DocumentNumber INTEGER NULL,
                    Result TEXT NOT NULL,
                    DurationMs INTEGER NULL,
                    ErrorText TEXT NULL
                );

                CREATE INDEX IF NOT EXISTS IX_SyncEventLogs_TimestampUtc ON SyncEventLogs(TimestampUtc);
                CREATE INDEX IF NOT EXISTS IX_SyncEventLogs_Result ON SyncEventLogs(Result);
                CREATE INDEX IF NOT EXISTS IX_SyncEventLogs_DeviceId ON SyncEventLogs(DeviceId);
            ");
    }

    /// <summary>
    /// Writes one API request row stamped with the current UTC time. A null method or path becomes
    /// an empty string because those columns are NOT NULL, a blank deviceId is stored as NULL, and
    /// the other optional values pass through unchanged.
    /// </summary>
    public async Task AddApiRequestLogAsync(
        string method,
        string path,
        int statusCode,
        long durationMs,
        string? deviceId,
        int? userId,
        int? objectId,
        string? remoteIp,
        string? userAgent,
        string? correlationId,
        string? errorText)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        // errorText is trimmed and cut to its first 350 characters, and blank text becomes NULL. A
        // 500-character message is stored as the first 350 characters of its trimmed form.
        await conn.ExecuteAsync(@"
                INSERT INTO ApiRequestLogs
                    (TimestampUtc, Method, Path, StatusCode, DurationMs, DeviceId, UserId, ObjectId, RemoteIp, UserAgent, CorrelationId, ErrorText)
                VALUES
                    (@ts, @method, @path, @statusCode, @durationMs, @deviceId, @userId, @objectId, @remoteIp, @userAgent, @correlationId, @errorText)",
            new
            {
                ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                method = method ?? "",
                path = path ?? "",
                statusCode,
                durationMs,
                deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim(),
                userId,
                objectId,
                remoteIp,
                userAgent,
                correlationId,
                errorText = string.IsNullOrWhiteSpace(errorText) ? null : errorText.Trim()[..Math.Min(350, errorText.Trim().Length)]
            });
    }

    /// <summary>
    /// Records one sync attempt. A null eventType becomes 'sync' but a blank one is kept as given.
    /// A negative rowsCount is clamped to 0 so SUM(RowsCount) in the reports never drops, and a
    /// blank result becomes 'unknown', which the failure presets count as not 'success'.
    /// </summary>
    public async Task AddSyncEventLogAsync(
        string eventType,
        string? deviceId,
        int? userId,
        int? objectId,
        int rowsCount,
        int? documentNumber,
        string result,
        long? durationMs,
        string? errorText)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
                INSERT INTO SyncEventLogs
                    (TimestampUtc, EventType, DeviceId, UserId, ObjectId, RowsCount, DocumentNumber, Result, DurationMs, ErrorText)
                VALUES
                    (@ts, @eventType, @deviceId, @userId, @objectId, @rowsCount, @documentNumber, @result, @durationMs, @errorText)",
            new
            {
                ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                eventType = eventType ?? "sync",
                deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim(),
                userId,
                objectId,
                rowsCount = rowsCount < 0 ? 0 : rowsCount,
                documentNumber,
                result = string.IsNullOrWhiteSpace(result) ? "unknown" : result.Trim(),
                durationMs,
                errorText = string.IsNullOrWhiteSpace(errorText) ? null : errorText.Trim()[..Math.Min(350, errorText.Trim().Length)]
            });
    }

    /// <summary>
    /// Deletes old rows from the three tables in one batch. Each day count is raised to at least 1,
    /// so 0 or a negative value becomes '-1 day' rather than removing everything. datetime('now',
    /// '-14 day') yields a UTC 'yyyy-MM-dd HH:mm:ss' string, and because stored timestamps share
    /// that layout, the text comparison orders them by time.
    /// </summary>
    public async Task PurgeOldLogsAsync(int requestDays = 14, int syncDays = 180, int idempotencyDays = 30)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
                DELETE FROM ApiRequestLogs
                WHERE TimestampUtc < datetime('now', @reqCutoff);

                DELETE FROM SyncEventLogs
                WHERE TimestampUtc < datetime('now', @syncCutoff);

                DELETE FROM OperationIdempotency
                WHERE CreatedUtc < datetime('now', @idemCutoff);",
            new
            {
                reqCutoff = $"-{Math.Max(1, requestDays)} day",
                syncCutoff = $"-{Math.Max(1, syncDays)} day",
                idemCutoff = $"-{Math.Max(1, idempotencyDays)} day"
            });
    }

    /// <summary>
    /// Totals per path for the past days days, with at least one day. It returns the request count,
    /// the count of status 400 or above, the average duration rounded to one decimal and the
    /// maximum duration. Rows come back as Dapper dynamic objects whose property names are the SQL
    /// aliases, busiest path first, with ties ordered by path name.
    /// </summary>
    public async Task<IEnumerable<object>> GetApiRequestSummaryAsync(int days = 7)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        const string sql = @"
                SELECT
                    Path as path,
                    COUNT(*) as requests,
                    SUM(CASE WHEN StatusCode >= 400 THEN 1 ELSE 0 END) as errors,
                    ROUND(AVG(DurationMs), 1) as avg_ms,
                    MAX(DurationMs) as max_ms
                FROM ApiRequestLogs
                WHERE TimestampUtc >= datetime('now', @cutoff)
                GROUP BY Path
                ORDER BY requests DESC, path ASC";
        return await conn.QueryAsync(sql, new { cutoff = $"-{Math.Max(1, days)} day" });
    }

    /// <summary>
    /// Groups sync events by Result over the window. A missing duration counts as 0 in the average,
    /// so events without a duration pull avg_ms down instead of being skipped.
    /// </summary>
    public async Task<IEnumerable<object>> GetSyncSummaryAsync(int days = 30)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        const string sql = @"
                SELECT
                    Result as result,
                    COUNT(*) as events,
                    SUM(RowsCount) as rows_total,
                    ROUND(AVG(COALESCE(DurationMs, 0)), 1) as avg_ms
                FROM SyncEventLogs
                WHERE TimestampUtc >= datetime('now', @cutoff)
                GROUP BY Result
                ORDER BY events DESC";
        return await conn.QueryAsync(sql, new { cutoff = $"-{Math.Max(1, days)} day" });
    }

    /// <summary>
    /// Runs one of a fixed set of named report queries; an unrecognized key returns an empty
    /// sequence instead of throwing. The key only selects SQL text, while the day window and row
    /// limit reach the database as parameters.
    /// </summary>
    public async Task<IEnumerable<object>> RunLogPresetAsync(string presetKey, int days = 7, int top = 200)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();

        // Clamps the inputs: days below 1 become 1, and top is held to 1..2000, so top 0 gives one
        // row and top 5000 gives 2000. The cutoff string has the '-N day' form that SQLite's
        // datetime modifier expects.
        var safeDays = Math.Max(1, days);
        var safeTop = Math.Max(1, Math.Min(2000, top));
        var dayExpr = $"-{safeDays} day";

        // Presets differ in which inputs they use. price_rules_activity applies the day window but
        // no limit, recent_api_raw and recent_sync_raw apply the limit but no window, and the rest
        // use both. api_slowest_endpoints also drops paths with fewer than five requests, and
        // COALESCE placeholders such as '-', -1 and 0 replace NULLs for display.
        return presetKey switch
        {
            "api_errors_recent" => await conn.QueryAsync(@"
                    SELECT
                        TimestampUtc as ts_utc,
                        Method as method,
                        Path as path,
                        StatusCode as status,
                        DurationMs as duration_ms,
                        COALESCE(DeviceId, '-') as device_id,
                        COALESCE(ErrorText, '-') as error
                    FROM ApiRequestLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                      AND StatusCode >= 400
                    ORDER BY Id DESC
                    LIMIT @take;", new { cutoff = dayExpr, take = safeTop }),

            "api_slowest_endpoints" => await conn.QueryAsync(@"
                    SELECT
                        Path as path,
                        COUNT(*) as requests,
                        SUM(CASE WHEN StatusCode >= 400 THEN 1 ELSE 0 END) as errors,
                        ROUND(AVG(DurationMs), 1) as avg_ms,
                        MAX(DurationMs) as max_ms
                    FROM ApiRequestLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                    GROUP BY Path
                    HAVING COUNT(*) >= 5
                    ORDER BY avg_ms DESC, requests DESC
                    LIMIT @take;", new { cutoff = dayExpr, take = safeTop }),

            "sync_failures_recent" => await conn.QueryAsync(@"
                    SELECT
                        TimestampUtc as ts_utc,
                        COALESCE(DeviceId, '-') as device_id,
                        COALESCE(UserId, -1) as user_id,
                        COALESCE(ObjectId, -1) as object_id,
                        Result as result,
                        RowsCount as rows_count,
                        COALESCE(DocumentNumber, 0) as doc_no,
                        COALESCE(DurationMs, 0) as duration_ms,
                        COALESCE(ErrorText, '-') as error
                    FROM SyncEventLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                      AND Result <> 'success'
                    ORDER BY Id DESC
                    LIMIT @take;", new { cutoff = dayExpr, take = safeTop }),

            "sync_by_device" => await conn.QueryAsync(@"
                    SELECT
                        COALESCE(DeviceId, '(unknown)') as device_id,
                        COUNT(*) as events,
                        SUM(CASE WHEN Result = 'success' THEN 1 ELSE 0 END) as success_count,
                        SUM(CASE WHEN Result <> 'success' THEN 1 ELSE 0 END) as fail_count,
                        SUM(RowsCount) as rows_total,
                        ROUND(AVG(COALESCE(DurationMs, 0)), 1) as avg_ms
                    FROM SyncEventLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                    GROUP BY COALESCE(DeviceId, '(unknown)')
                    ORDER BY fail_count DESC, events DESC
                    LIMIT @take;", new { cutoff = dayExpr, take = safeTop }),

            "price_rules_activity" => await conn.QueryAsync(@"
                    SELECT
                        Path as path,
                        COUNT(*) as requests,
                        SUM(CASE WHEN StatusCode >= 400 THEN 1 ELSE 0 END) as errors,
                        ROUND(AVG(DurationMs), 1) as avg_ms,
                        MAX(DurationMs) as max_ms
                    FROM ApiRequestLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                      AND Path IN ('/api/price-rules/preview', '/api/price-rules/preview-batch', '/api/price-rules/active')
                    GROUP BY Path
                    ORDER BY requests DESC;", new { cutoff = dayExpr }),

            "hourly_load" => await conn.QueryAsync(@"
                    SELECT
                        strftime('%Y-%m-%d %H:00', TimestampUtc) as hour_utc,
                        COUNT(*) as requests,
                        SUM(CASE WHEN StatusCode >= 400 THEN 1 ELSE 0 END) as errors,
                        ROUND(AVG(DurationMs), 1) as avg_ms
                    FROM ApiRequestLogs
                    WHERE TimestampUtc >= datetime('now', @cutoff)
                    GROUP BY strftime('%Y-%m-%d %H:00', TimestampUtc)
                    ORDER BY hour_utc DESC
                    LIMIT @take;", new { cutoff = dayExpr, take = safeTop }),

            "recent_api_raw" => await conn.QueryAsync(@"
                    SELECT
                        TimestampUtc as ts_utc,
                        Method as method,
                        Path as path,
                        StatusCode as status,
                        DurationMs as duration_ms,
                        COALESCE(DeviceId, '-') as device_id,
                        COALESCE(RemoteIp, '-') as remote_ip,
                        COALESCE(ErrorText, '-') as error
                    FROM ApiRequestLogs
                    ORDER BY Id DESC
                    LIMIT @take;", new { take = safeTop }),

            "recent_sync_raw" => await conn.QueryAsync(@"
                    SELECT
                        TimestampUtc as ts_utc,
                        EventType as event_type,
                        COALESCE(DeviceId, '-') as device_id,
                        COALESCE(UserId, -1) as user_id,
                        COALESCE(ObjectId, -1) as object_id,
                        RowsCount as rows_count,
                        COALESCE(DocumentNumber, 0) as doc_no,
                        Result as result,
                        COALESCE(DurationMs, 0) as duration_ms,
                        COALESCE(ErrorText, '-') as error
                    FROM SyncEventLogs
                    ORDER BY Id DESC
                    LIMIT @take;", new { take = safeTop }),

            _ => Array.Empty<object>()
        };
    }

    /// <summary>
    /// Each read uses its own short-lived context, so the returned devices are detached once it is
    /// disposed. Changes to them reach the database only through a method that attaches them again,
    /// such as UpdateDeviceAsync.
    /// </summary>
    public async Task<List<Device>> GetAllDevicesAsync()
    {
        await using var db = new AppDbContext();
        return await db.Devices.ToListAsync();
    }

    /// <summary>
    /// Matches DeviceId exactly with no trimming, unlike the revoke and cloud-license methods,
    /// which trim the id first.
    /// </summary>
    public async Task<Device?> GetDeviceByIdAsync(string deviceId)
    {
        await using var db = new AppDbContext();
        return await db.Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId);
    }

    /// <summary>
    /// Inserts the device when its DeviceId is new. Otherwise it updates only LastSeen, plus
    /// DeviceName when the incoming name is non-empty, and ignores every other field of the
    /// argument. It returns the tracked existing row or the inserted device, whose Id is filled in
    /// by SaveChangesAsync.
    /// </summary>
    public async Task<Device> AddOrUpdateDeviceAsync(Device device)
    {
        await using var db = new AppDbContext();
        var existing = await db.Devices.FirstOrDefaultAsync(d => d.DeviceId == device.DeviceId);
        if (existing == null)
            db.Devices.Add(device);
        else
        {
            existing.LastSeen   = device.LastSeen;
            existing.DeviceName = device.DeviceName.Length > 0 ? device.DeviceName : existing.DeviceName;
        }
        await db.SaveChangesAsync();
        return existing ?? device;
    }

    /// <summary>
    /// Both inputs are trimmed, and a blank app name becomes 'unknown', the same value
    /// ResolveOrCreateByAndroidIdAsync stores, so lookups and inserts agree on the key. A blank
    /// AndroidId answers false without querying.
    /// </summary>
    public async Task<bool> DeviceExistsByAndroidIdAsync(string androidId, string appName)
    {
        var cleanAndroidId = (androidId ?? string.Empty).Trim();
        var cleanAppName = (appName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAppName)) cleanAppName = "unknown";

        if (string.IsNullOrWhiteSpace(cleanAndroidId))
            return false;

        await using var db = new AppDbContext();
        return await db.Devices.AnyAsync(d => d.AndroidId == cleanAndroidId && d.LastAppName == cleanAppName);
    }

    /// <summary>
    /// When several rows share the key, the one with the latest LastSeen wins, and among equal
    /// LastSeen values the one with the higher Id.
    /// </summary>
    public async Task<Device?> GetDeviceByAndroidIdAsync(string androidId, string appName)
    {
        var cleanAndroidId = (androidId ?? string.Empty).Trim();
        var cleanAppName = (appName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAppName)) cleanAppName = "unknown";

        if (string.IsNullOrWhiteSpace(cleanAndroidId))
            return null;

        await using var db = new AppDbContext();
        return await db.Devices
            .Where(d => d.AndroidId == cleanAndroidId && d.LastAppName == cleanAppName)
            .OrderByDescending(d => d.LastSeen)
            .ThenByDescending(d => d.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>Предпочитаният DeviceId, само ако е свободен или принадлежи на същия AndroidID+AppName.</summary>
    public async Task<string?> SanitizePreferredDeviceIdAsync(string androidId, string appName, string? preferredDeviceId)
    {
        // Returns the preferred DeviceId only when it is non-blank and either unused or already
        // held by a row with the caller's AndroidId and app name; a blank AndroidId also yields
        // null.
        var pref = (preferredDeviceId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pref))
            return null;

        var cleanAndroidId = (androidId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAndroidId))
            return null;

        var cleanAppName = (appName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAppName)) cleanAppName = "unknown";

        await using var db = new AppDbContext();
        var prefRow = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.DeviceId == pref);
        if (prefRow == null)
            return pref; // няма конфликт — свободен

        // The key comparison runs in memory and ignores case. Example: '123' held by a row for
        // android 'abc' and app 'X' is returned for caller 'abc'/'x' and refused with null for
        // caller 'def'/'X'.
        var sameKey = string.Equals(prefRow.AndroidId, cleanAndroidId, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(prefRow.LastAppName, cleanAppName, StringComparison.OrdinalIgnoreCase);
        return sameKey ? pref : null;
    }

    /// <summary>
    /// Finds or creates the device for an AndroidId plus app name and returns it saved. A blank
    /// AndroidId throws, and a blank app name is stored as 'unknown'. The preferred id is screened
    /// first by SanitizePreferredDeviceIdAsync, and an empty result means no preferred id.
    /// </summary>
    public async Task<Device> ResolveOrCreateByAndroidIdAsync(
        string androidId,
        string appName,
        string deviceName,
        string? preferredDeviceId = null,
        bool issueLocalDeviceIdWhenMissing = true)
    {
        var cleanAndroidId = (androidId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAndroidId))
            throw new InvalidOperationException("android_id е задължителен.");

        var cleanAppName = (appName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanAppName)) cleanAppName = "unknown";

        // DeviceId идва от платформата; преди търсене намаляваме колизии поради грешки на клиента
        var preferredId = await SanitizePreferredDeviceIdAsync(cleanAndroidId, cleanAppName, preferredDeviceId) ?? string.Empty;

        await using var db = new AppDbContext();
        // Loads every row for the key newest first, so index 0 is the row that survives when
        // duplicates are merged.
        var matches = await db.Devices
            .Where(d => d.AndroidId == cleanAndroidId && d.LastAppName == cleanAppName)
            .OrderByDescending(d => d.LastSeen)
            .ThenByDescending(d => d.Id)
            .ToListAsync();

        Device? existing;
        if (matches.Count > 0)
        {
            existing = matches[0];
            // Обединяване на дубликати (AndroidId+AppName): запазваме един DeviceId, преместваме лиценза.
            if (matches.Count > 1)
            {
                // Extras fill only gaps in the survivor and are visited from most to least recent,
                // so the most recent extra with a value wins. ValidUntil is taken only when the
                // survivor has none, IsActive becomes true if any extra is active, and UserName,
                // ObjectName, ApiToken and DeviceName are taken only when blank. The extras are
                // then removed, and their DeviceIds go with them.
                foreach (var extra in matches.Skip(1))
                {
                    if (!existing.ValidUntil.HasValue && extra.ValidUntil.HasValue)
                        existing.ValidUntil = extra.ValidUntil;
                    if (!existing.IsActive && extra.IsActive)
                        existing.IsActive = true;
                    if (string.IsNullOrWhiteSpace(existing.UserName) && !string.IsNullOrWhiteSpace(extra.UserName))
                        existing.UserName = extra.UserName;
                    if (string.IsNullOrWhiteSpace(existing.ObjectName) && !string.IsNullOrWhiteSpace(extra.ObjectName))
                        existing.ObjectName = extra.ObjectName;
                    if (string.IsNullOrWhiteSpace(existing.ApiToken) && !string.IsNullOrWhiteSpace(extra.ApiToken))
                        existing.ApiToken = extra.ApiToken;
                    if (string.IsNullOrWhiteSpace(existing.DeviceName) && !string.IsNullOrWhiteSpace(extra.DeviceName))
                        existing.DeviceName = extra.DeviceName;
                    db.Devices.Remove(extra);
                }
            }
        }
        else
        {
            existing = await db.Devices.FirstOrDefaultAsync(d => d.AndroidId == cleanAndroidId && d.LastAppName == cleanAppName);
        }

        // Refreshes an existing row: LastSeen takes local time, InstallId is reset to the
        // AndroidId and a platform revocation is cleared. A non-blank device name replaces the old
        // one, and a missing API token is generated.
        if (existing != null)
        {
            existing.LastSeen = DateTime.Now;
            existing.InstallId = cleanAndroidId;
            existing.LastAppName = cleanAppName;
            existing.RevokedByPlatform = false;
            var dn = (deviceName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(dn))
                existing.DeviceName = dn;

            if (string.IsNullOrWhiteSpace(existing.ApiToken))
                existing.ApiToken = GenerateApiToken();

            // The DeviceId switches to the preferred id only if no other row holds it in the
            // database. The duplicates removed above stay in the database until the save below, so
            // a preferred id still held by one of them leaves the survivor with its current id.
            if (!string.IsNullOrWhiteSpace(preferredId) && !string.Equals(existing.DeviceId, preferredId, StringComparison.Ordinal)
                && !await db.Devices.AsNoTracking().AnyAsync(d => d.DeviceId == preferredId && d.Id != existing.Id))
            {
                existing.DeviceId = preferredId;
            }

            await db.SaveChangesAsync();
            return existing;
        }

        // With no usable preferred id and issueLocalDeviceIdWhenMissing false, nothing is saved.
        if (string.IsNullOrWhiteSpace(preferredId) && !issueLocalDeviceIdWhenMissing)
            throw new InvalidOperationException("Липсва DeviceID от платформата.");

        // Create new device with temp id, then replace with {id}{check}
        var isDemo = AppSettings.IsDemoMode(AppSettings.Load());
        // In demo mode the new device starts active, with a fixed far-future ValidUntil and fixed
        // user and object values. Otherwise it starts inactive, with no validity and zero ids,
        // until a license is applied.
        var dev = new Device
        {
            AndroidId = cleanAndroidId,
            InstallId = cleanAndroidId,
            DeviceId = string.IsNullOrWhiteSpace(preferredId) ? $"TMP-{Guid.NewGuid():N}" : preferredId,
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "Ново устройство" : deviceName.Trim(),
            ApiToken = GenerateApiToken(),
            LastAppName = cleanAppName,
            FirstSeen = DateTime.Now,
            LastSeen = DateTime.Now,
            IsActive = isDemo,
            ValidUntil = isDemo ? new DateTime(2099, 12, 31) : null,
            UserId = isDemo ? 1 : 0,
            ObjectId = isDemo ? 2 : 0,
            UserName = isDemo ? "Users.ID=1" : string.Empty,
            ObjectName = isDemo ? "Objects.ID=2" : string.Empty
        };
        // The first save inserts the row so the database assigns Id, which the generated DeviceId
        // is built from. The second save writes that id; when the preferred id was used, it has
        // nothing new to write.
        db.Devices.Add(dev);
        await db.SaveChangesAsync();

        if (string.IsNullOrWhiteSpace(preferredId))
            dev.DeviceId = GenerateManagerIssuedDeviceId(dev.Id);
        await db.SaveChangesAsync();

        return dev;
    }

    /// <summary>
    /// Attaches the detached device and marks every property modified, so all its columns are
    /// overwritten with the object's values, including ones changed elsewhere since it was read.
    /// </summary>
    public async Task UpdateDeviceAsync(Device device)
    {
        await using var db = new AppDbContext();
        db.Devices.Update(device);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Looks up by primary key rather than by DeviceId; returns null when no row has that id.
    /// </summary>
    public async Task<Device?> GetDeviceByPkAsync(int id)
    {
        await using var db = new AppDbContext();
        return await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
    }

    /// <summary>
    /// A device counts as licensed when IsActive is set and ValidUntil is present and later than
    /// the current local time. The optional primary key leaves one device out. Results are sorted
    /// by UserName, then Nickname, then DeviceName.
    /// </summary>
    public async Task<List<Device>> GetActiveLicensedDevicesAsync(int? excludeDevicePk = null)
    {
        await using var db = new AppDbContext();
        var now = DateTime.Now;
        var q = db.Devices.Where(d => d.IsActive && d.ValidUntil.HasValue && d.ValidUntil > now);
        if (excludeDevicePk.HasValue)
            q = q.Where(d => d.Id != excludeDevicePk.Value);
        return await q.OrderBy(d => d.UserName).ThenBy(d => d.Nickname).ThenBy(d => d.DeviceName).ToListAsync();
    }

    /// <summary>
    /// Администратор препраща лиценз от друго активно устройство към новоактивираното (еднократно).
    /// Старото устройство се деактивира; данните за достъп и смяна на android_id (ако има от клиента) се прехвърлят.
    /// </summary>
    public async Task<(bool Ok, string Error)> ReplaceDeviceRegistrationAsync(int targetNewDeviceId, int sourceActiveDeviceId)
    {
        // Package columns are ensured before any device is read, because the method reads and
        // writes PackageId, PackageCode and LicenseSource. Each failed check returns a message
        // before anything is changed or saved.
        await using var db = new AppDbContext();
        await EnsurePackageColumnsAsync(db);
        var target = await db.Devices.FirstOrDefaultAsync(d => d.Id == targetNewDeviceId);
        var source = await db.Devices.FirstOrDefaultAsync(d => d.Id == sourceActiveDeviceId);
        if (target is null || source is null)
            return (false, "Устройството за замяна не е намерено.");
        if (target.Id == source.Id)
            return (false, "Избрано е същото устройство.");
        var now = DateTime.Now;
        // Validity uses local time, as in GetActiveLicensedDevicesAsync, so a source whose
        // ValidUntil equals the current moment is already refused.
        if (!source.IsActive || !source.ValidUntil.HasValue || source.ValidUntil.Value <= now)
            return (false, "Избраното устройство за замяна не е активно.");

        // sourceAndroid narrows the peer search, and targetAndroid is where peers are moved to;
        // the target falls back to InstallId when its AndroidId is blank.
        var sourceAndroid = (source.AndroidId ?? "").Trim();
        var targetAndroid = (target.AndroidId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(targetAndroid))
            targetAndroid = (target.InstallId ?? "").Trim();

        // The target takes the source's assignment and validity wholesale. Package fields are
        // copied only when the source has a package, so a target's own package survives a source
        // without one.
        target.UserId = source.UserId;
        target.UserName = source.UserName;
        target.ObjectId = source.ObjectId;
        target.ObjectName = source.ObjectName;
        target.ObjectIdsJson = source.ObjectIdsJson ?? "";
        target.Nickname = source.Nickname;
        target.ValidUntil = source.ValidUntil;
        target.IsActive = true;
        if (source.PackageId > 0)
        {
            target.PackageId = source.PackageId;
            target.PackageCode = source.PackageCode ?? "";
            target.LicenseSource = string.IsNullOrWhiteSpace(source.LicenseSource) ? "package" : source.LicenseSource;
        }

        // The source is deactivated and loses its validity and package, but its LicenseSource is
        // left as it was. A timestamped note naming the target's DeviceId is appended to its Notes
        // on a new line.
        source.IsActive = false;
        source.ValidUntil = null;
        source.PackageId = 0;
        source.PackageCode = "";

        source.Notes = (source.Notes ?? string.Empty).Trim();
        var addNote = $"[REPLACED {DateTime.Now:yyyy-MM-dd HH:mm}] -> DeviceID {target.DeviceId}";
        source.Notes = string.IsNullOrEmpty(source.Notes) ? addNote : source.Notes + Environment.NewLine + addNote;

        // When the target holds a package, every other device bound to the same package id follows
        // the target's android, handled one peer at a time.
        if (target.PackageId > 0)
        {
            var packageId = target.PackageId;
            var peers = await db.Devices
                .Where(d => d.Id != source.Id && d.Id != target.Id && d.PackageId == packageId)
                .ToListAsync();
            if (peers.Count == 0 && !string.IsNullOrWhiteSpace(sourceAndroid) && !string.IsNullOrWhiteSpace(target.PackageCode))
            {
                peers = await db.Devices
                    .Where(d => d.Id != source.Id && d.Id != target.Id && d.PackageId == packageId
                                && (d.AndroidId == sourceAndroid || d.InstallId == sourceAndroid))
                    .ToListAsync();
            }

            foreach (var peer in peers)
            {
                var peerApp = (peer.LastAppName ?? "").Trim();
                Device? replacement = null;
                // A replacement is another row already registered on the target's android, by
                // AndroidId or InstallId, for the peer's app name. It is looked for only when both
                // of those values are non-blank.
                if (!string.IsNullOrWhiteSpace(targetAndroid) && !string.IsNullOrWhiteSpace(peerApp))
                {
                    replacement = await db.Devices.FirstOrDefaultAsync(d => d.Id != peer.Id && d.Id != target.Id
                        && (d.AndroidId == targetAndroid || d.InstallId == targetAndroid)
                        && d.LastAppName == peerApp);
                }

                // When a replacement is found, it inherits the target's assignment and package and
                // keeps the peer's ValidUntil when set, otherwise the target's. The peer is then
                // deactivated and stripped of its package, with a note naming the replacement.
                if (replacement != null)
                {
                    replacement.UserId = target.UserId;
                    replacement.UserName = target.UserName;
                    replacement.ObjectId = target.ObjectId;
                    replacement.ObjectName = target.ObjectName;
                    replacement.ObjectIdsJson = target.ObjectIdsJson ?? "";
                    replacement.Nickname = target.Nickname;
                    replacement.ValidUntil = peer.ValidUntil ?? target.ValidUntil;
                    replacement.IsActive = true;
                    replacement.PackageId = packageId;
                    replacement.PackageCode = target.PackageCode;
                    replacement.LicenseSource = "package";

                    peer.IsActive = false;
                    peer.ValidUntil = null;
                    peer.PackageId = 0;
                    peer.PackageCode = "";
                    var replacedNote = $"[PACKAGE-REPLACED {DateTime.Now:yyyy-MM-dd HH:mm}] -> DeviceID {replacement.DeviceId}";
                    peer.Notes = string.IsNullOrEmpty(peer.Notes?.Trim()) ? replacedNote : peer.Notes.Trim() + Environment.NewLine + replacedNote;
                }
                else
                {
                    // When there is no replacement, the peer itself is rebound to the target's
                    // android when that value is known. It takes the target's assignment and
                    // package but keeps its own ValidUntil and IsActive.
                    if (!string.IsNullOrWhiteSpace(targetAndroid))
                    {
                        peer.AndroidId = targetAndroid;
                        peer.InstallId = targetAndroid;
                    }
                    peer.UserId = target.UserId;
                    peer.UserName = target.UserName;
                    peer.ObjectId = target.ObjectId;
                    peer.ObjectName = target.ObjectName;
                    peer.ObjectIdsJson = target.ObjectIdsJson ?? "";
                    peer.Nickname = target.Nickname;
                    peer.PackageId = packageId;
                    peer.PackageCode = target.PackageCode;
                    peer.LicenseSource = "package";
                    var movedNote = $"[PACKAGE-MOVED {DateTime.Now:yyyy-MM-dd HH:mm}] android -> {targetAndroid}";
                    peer.Notes = string.IsNullOrEmpty(peer.Notes?.Trim()) ? movedNote : peer.Notes.Trim() + Environment.NewLine + movedNote;
                }
            }
        }

        // One SaveChangesAsync writes target, source, peers and replacements together. EF Core
        // runs it in a transaction, so a failure leaves none of them changed.
        await db.SaveChangesAsync();
        return (true, string.Empty);
    }

    /// <summary>
    /// Reads all column names once into a case-insensitive set and adds each missing package
    /// column. Because the layout is read again on every call, the repeated calls from
    /// ReplaceDeviceRegistrationAsync and ApplyCloudLicenseForDeviceAsync add nothing after the
    /// first.
    /// </summary>
    private static async Task EnsurePackageColumnsAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                cols.Add(reader.GetString(1));
        }
        if (!cols.Contains("PackageId"))
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN PackageId INTEGER NOT NULL DEFAULT 0;";
            await cmd.ExecuteNonQueryAsync();
        }
        if (!cols.Contains("PackageCode"))
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN PackageCode TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
        if (!cols.Contains("LicenseSource"))
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LicenseSource TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Checks two presence columns in one scan. LastClientConnectionMode defaults to an empty
    /// string, meaning no mode reported, and LastOfflineSyncAt stays NULL until a sync time
    /// arrives.
    /// </summary>
    private static async Task EnsureDevicePresenceColumnsAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var hasConnectionMode = false;
        var hasOfflineSyncAt = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(1);
                if (string.Equals(name, "LastClientConnectionMode", StringComparison.OrdinalIgnoreCase))
                    hasConnectionMode = true;
                if (string.Equals(name, "LastOfflineSyncAt", StringComparison.OrdinalIgnoreCase))
                    hasOfflineSyncAt = true;
            }
        }

        if (!hasConnectionMode)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastClientConnectionMode TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }

        if (!hasOfflineSyncAt)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN LastOfflineSyncAt TEXT NULL;";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// ObjectIdsJson is text with an empty default; ReplaceDeviceRegistrationAsync copies it
    /// between devices and writes an empty string in place of null.
    /// </summary>
    private static async Task EnsureObjectIdsJsonColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var has = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (string.Equals(reader.GetString(1), "ObjectIdsJson", StringComparison.OrdinalIgnoreCase))
                    has = true;
            }
        }

        if (!has)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN ObjectIdsJson TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// UserIdsJson is added the same way, NOT NULL with an empty default, so existing rows read as
    /// an empty string.
    /// </summary>
    private static async Task EnsureUserIdsJsonColumnAsync(AppDbContext db)
    {
        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        var has = false;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(Devices);";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (string.Equals(reader.GetString(1), "UserIdsJson", StringComparison.OrdinalIgnoreCase))
                    has = true;
            }
        }

        if (!has)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Devices ADD COLUMN UserIdsJson TEXT NOT NULL DEFAULT '';";
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Passes a null connection mode and sync time, which the presence update treats as no change,
    /// so only the version and app name columns can move.
    /// </summary>
    public async Task UpdateDeviceAppMetadataAsync(string deviceId, int? appVersionCode, string appName, string appVersionName = null)
    {
        await UpdateDeviceClientPresenceAsync(deviceId, appVersionCode, appName, appVersionName, null, null);
    }

    /// <summary>
    /// Updates the row with a single UPDATE statement instead of loading the entity; when no row
    /// has the trimmed DeviceId, nothing changes.
    /// </summary>
    public async Task UpdateDeviceClientPresenceAsync(
        string deviceId,
        int? appVersionCode,
        string appName,
        string appVersionName,
        string connectionMode,
        DateTime? offlineLastSyncAt)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return;

        var id = deviceId.Trim();
        var cleanName = (appName ?? string.Empty).Trim();
        var cleanVerName = (appVersionName ?? string.Empty).Trim();
        // Version names are capped at 64 characters. After trimming and lowercasing, any mode
        // other than 'offline' or 'online' becomes empty, meaning keep the stored mode; 'Online '
        // is stored as 'online'.
        if (cleanVerName.Length > 64)
            cleanVerName = cleanVerName.Substring(0, 64);
        var cleanMode = (connectionMode ?? string.Empty).Trim().ToLowerInvariant();
        if (cleanMode != "offline" && cleanMode != "online")
            cleanMode = string.Empty;

        await using var conn = new Microsoft.Data.Sqlite.SqliteConnection(DbConnectionString);
        await conn.OpenAsync();
        // Each column changes only on a meaningful input. The version code changes only when
        // positive, the version name only when non-empty, and the sync time only when it is later
        // than the stored one or none is stored. LastAppName is set only while it is empty or
        // already equal, so a device stored under 'X' keeps 'X' when 'Y' is reported. The
        // sync-time comparison is textual and relies on both values sharing the 'yyyy-MM-dd
        // HH:mm:ss' layout.
        await conn.ExecuteAsync(@"UPDATE Devices
                  SET LastAppVersionCode = COALESCE(@v, LastAppVersionCode),
                      LastAppName = CASE
                          WHEN @n = '' THEN LastAppName
                          WHEN LastAppName = '' OR LastAppName = @n THEN @n
                          ELSE LastAppName END,
                      LastAppVersionName = CASE WHEN @vn IS NOT NULL AND @vn <> '' THEN @vn ELSE LastAppVersionName END,
                      LastClientConnectionMode = CASE WHEN @mode <> '' THEN @mode ELSE LastClientConnectionMode END,
                      LastOfflineSyncAt = CASE
                          WHEN @syncAt IS NOT NULL AND (@syncAt > LastOfflineSyncAt OR LastOfflineSyncAt IS NULL)
                          THEN @syncAt ELSE LastOfflineSyncAt END
                  WHERE DeviceId = @id;",
            new
            {
                v = appVersionCode.HasValue && appVersionCode.Value > 0 ? appVersionCode : null,
                n = cleanName,
                vn = cleanVerName,
                mode = cleanMode,
                syncAt = offlineLastSyncAt?.ToString("yyyy-MM-dd HH:mm:ss"),
                id
            });
    }

    /// <summary>
    /// Marks the device with this primary key as revoked and inactive while leaving ValidUntil
    /// untouched; a non-positive or unknown id is ignored.
    /// </summary>
    public async Task RevokeDeviceByPlatformAsync(int localId)
    {
        if (localId <= 0)
            return;

        await using var db = new AppDbContext();
        var d = await db.Devices.FirstOrDefaultAsync(x => x.Id == localId);
        if (d == null)
            return;
        d.RevokedByPlatform = true;
        d.IsActive = false;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Works like the primary-key overload but looks the device up by its trimmed DeviceId; a blank
    /// or unknown id is ignored.
    /// </summary>
    public async Task RevokeDeviceByPlatformAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return;

        await using var db = new AppDbContext();
        var d = await db.Devices.FirstOrDefaultAsync(x => x.DeviceId == deviceId.Trim());
        if (d == null)
            return;
        d.RevokedByPlatform = true;
        d.IsActive = false;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Прилага лиценза, получен от облака, към локалния запис на устройството.
    /// </summary>
    public async Task ApplyCloudLicenseForDeviceAsync(
        string deviceId,
        DateTime? validUntil,
        DateTime? lastValidity,
        bool isActive,
        int localId = 0,
        long packageId = 0,
        string? packageCode = null,
        string? licenseSource = null)
    {
        // The row is found by localId when that is positive and present, otherwise by the trimmed
        // DeviceId; an unknown device is ignored without error.
        if (string.IsNullOrWhiteSpace(deviceId))
            return;
        var cleanDeviceId = deviceId.Trim();

        await using var db = new AppDbContext();
        await EnsurePackageColumnsAsync(db);

        Device? d = null;
        if (localId > 0)
            d = await db.Devices.FirstOrDefaultAsync(x => x.Id == localId);
        if (d == null)
            d = await db.Devices.FirstOrDefaultAsync(x => x.DeviceId == cleanDeviceId);
        if (d == null)
            return;

        // Запазваме идентификатора от платформата (цифри/водещи нули), ако не е заето от друг запис.
        if (!string.Equals(d.DeviceId, cleanDeviceId, StringComparison.Ordinal)
            && !await db.Devices.AnyAsync(x => x.DeviceId == cleanDeviceId && x.Id != d.Id))
        {
            // The local row adopts the cloud's DeviceId exactly as given unless another row
            // already uses it. In that case it keeps its current id and still receives the license
            // below.
            d.DeviceId = cleanDeviceId;
        }

        // Validity, last validity and activity are overwritten unconditionally, so a null
        // validUntil clears the expiry. A non-positive packageId resets the package to 0 and an
        // empty code even when a code was passed. A null licenseSource keeps the stored source,
        // while an empty one clears it.
        d.ValidUntil   = validUntil;
        d.LastValidity = lastValidity;
        d.IsActive     = isActive;
        d.PackageId    = packageId;
        d.PackageCode  = packageCode?.Trim() ?? "";
        if (packageId <= 0)
        {
            d.PackageId = 0;
            d.PackageCode = "";
        }
        if (licenseSource != null)
            d.LicenseSource = licenseSource.Trim();
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// FindAsync looks up by primary key, and an id with no row is a no-op.
    /// </summary>
    public async Task DeleteDeviceAsync(int id)
    {
        await using var db = new AppDbContext();
        var d = await db.Devices.FindAsync(id);
        if (d != null) { db.Devices.Remove(d); await db.SaveChangesAsync(); }
    }

    /// <summary>
    /// Encodes 32 bytes from the system cryptographic random generator as Base64, which always
    /// gives a 44-character string ending in a single '='.
    /// </summary>
    private static string GenerateApiToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Builds a 10-digit id from the zero-padded last nine digits of the absolute remainder plus a
    /// Luhn check digit. Example: Id 42 gives base '000000042', check digit 2 and DeviceId
    /// '0000000422'; Id 1,000,000,042 gives the same base as 42.
    /// </summary>
    private static string GenerateManagerIssuedDeviceId(int id)
    {
        var base9 = (Math.Abs(id % 1_000_000_000)).ToString().PadLeft(9, '0');
        var check = LuhnCheckDigit(base9);
        return $"{base9}{check}";
    }

    /// <summary>
    /// Computes the digit that makes base9 followed by it pass the Luhn test. Doubling starts at
    /// the rightmost base digit because the check digit will sit to its right, and doubled values
    /// above 9 lose 9. For '000000042': 2 doubles to 4 and 4 stays 4, the sum is 8 and the result
    /// is (10 - 8) % 10 = 2; a sum ending in 0 yields 0.
    /// </summary>
    private static int LuhnCheckDigit(string base9)
    {
        int sum = 0;
        bool doubleIt = true;
        for (int i = base9.Length - 1; i >= 0; i--)
        {
            int digit = base9[i] - '0';
            if (doubleIt)
            {
                digit *= 2;
                if (digit > 9) digit -= 9;
            }
            sum += digit;
            doubleIt = !doubleIt;
        }
        return (10 - (sum % 10)) % 10;
    }
}
