/*
 * Reads merge replication metadata from a SQL Server database and decides whether a candidate
 * database belongs to the same merge topology as the first one. TryReadTopologyAsync connects and
 * checks which merge system tables exist. It prefers the publication table, falls back to the
 * subscription table, and reduces publisher, publisher database and publication id to a normalized
 * fingerprint. CompareAsync reads the primary and then the candidate, and succeeds only when both
 * yield fingerprints that match ignoring case. Any connection or query failure becomes null, which
 * CompareAsync treats as a refusal.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

public sealed class MergeTopologyInfo
{
    public string Publisher { get; init; } = "";
    public string PublisherDb { get; init; } = "";
    public string PubId { get; init; } = "";
    /// <summary>
    /// Lowercased "publisher|publisher_db|pubid" key that CompareAsync compares between databases.
    /// </summary>
    public string Fingerprint { get; init; } = "";
    /// <summary>
    /// Records the source: the publication name, or the subscription table name.
    /// </summary>
    public string Detail { get; init; } = "";
}

public sealed class MergeTopologyCheckResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public MergeTopologyInfo Primary { get; init; }
    public MergeTopologyInfo Candidate { get; init; }
}

public static class SqlMergeReplicationChecker
{
    /// <summary>
    /// Returns null for a blank connection string, on any exception, or when neither table yields a
    /// non-empty pubid.
    /// </summary>
    public static async Task<MergeTopologyInfo> TryReadTopologyAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        try
        {
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            // OBJECT_ID checks let a database without merge replication report 0 instead of
            // failing on the SELECTs below.
            var hasMergePub = await db.QuerySingleAsync<int>(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.sysmergepublications', N'U') IS NOT NULL THEN 1 ELSE 0 END");
            var hasMergeSub = await db.QuerySingleAsync<int>(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.sysmergesubscriptions', N'U') IS NOT NULL THEN 1 ELSE 0 END");

            if (hasMergePub == 1)
            {
                // With several publications only the first by name is used, and ORDER BY keeps
                // that choice repeatable; with no rows the default tuple has a null PubId and
                // falls through.
                var pub = await db.QueryFirstOrDefaultAsync<(string Publisher, string PublisherDb, Guid? PubId, string Name)>(@"
SELECT TOP 1
    CAST(publisher AS nvarchar(256)) AS publisher,
    CAST(publisher_db AS nvarchar(256)) AS publisher_db,
    pubid,
    CAST(name AS nvarchar(256)) AS name
FROM dbo.sysmergepublications WITH (NOLOCK)
ORDER BY name");
                if (pub.PubId.HasValue && pub.PubId.Value != Guid.Empty)
                {
                    var pubRaw = (pub.Publisher ?? "").Trim();
                    var dbRaw = (pub.PublisherDb ?? "").Trim();
                    // A blank publisher_db is replaced by the connection's current database name.
                    if (string.IsNullOrWhiteSpace(dbRaw))
                        dbRaw = db.Database;
                    var pubIdStr = pub.PubId.Value.ToString("D");
                    return new MergeTopologyInfo
                    {
                        Publisher = pubRaw,
                        PublisherDb = dbRaw,
                        PubId = pubIdStr,
                        Fingerprint = NormalizeFingerprint(pubRaw, dbRaw, pubIdStr),
                        Detail = "publication=" + (pub.Name ?? "").Trim()
                    };
                }
            }

            // Reached when there is no publication table or its first row has no usable pubid; a
            // subscriber's row names the publisher it syncs with.
            if (hasMergeSub == 1)
            {
                var sub = await db.QueryFirstOrDefaultAsync<(string Publisher, string PublisherDb, Guid? PubId)>(@"
SELECT TOP 1
    CAST(publisher AS nvarchar(256)) AS publisher,
    CAST(publisher_db AS nvarchar(256)) AS publisher_db,
    pubid
FROM dbo.sysmergesubscriptions WITH (NOLOCK)
WHERE pubid IS NOT NULL
ORDER BY publisher, publisher_db");
                if (sub.PubId.HasValue && sub.PubId.Value != Guid.Empty)
                {
                    var subRaw = (sub.Publisher ?? "").Trim();
                    var subDbRaw = (sub.PublisherDb ?? "").Trim();
                    var pubIdStr = sub.PubId.Value.ToString("D");
                    // Unlike the publication path, no current-database default is applied here, so
                    // a row with neither publisher nor database gives no fingerprint.
                    if (string.IsNullOrWhiteSpace(subRaw) && string.IsNullOrWhiteSpace(subDbRaw))
                        return null;
                    return new MergeTopologyInfo
                    {
                        Publisher = subRaw,
                        PublisherDb = subDbRaw,
                        PubId = pubIdStr,
                        Fingerprint = NormalizeFingerprint(subRaw, subDbRaw, pubIdStr),
                        Detail = "sysmergesubscriptions"
                    };
                }
            }
        }
        catch
        {
            // Connection, permission and query errors are all reported as null.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Проверява дали кандидат-базата е в същата Merge топология като първата (publisher + publisher_db + pubid).
    /// При липса на сигурни метаданни на всяка от базите — отказва.
    /// </summary>
    public static async Task<MergeTopologyCheckResult> CompareAsync(string primaryConnectionString, string candidateConnectionString)
    {
        // The candidate is read only after the primary yields a fingerprint.
        var primary = await TryReadTopologyAsync(primaryConnectionString);
        if (primary == null || string.IsNullOrWhiteSpace(primary.Fingerprint))
        {
            return new MergeTopologyCheckResult
            {
                Ok = false,
                Message = "Няма сигурно потвърждение за Merge репликация на първата база (липсват метаданни или няма права върху sysmergepublications / sysmergesubscriptions). Добавянето е отказано."
            };
        }

        var candidate = await TryReadTopologyAsync(candidateConnectionString);
        if (candidate == null || string.IsNullOrWhiteSpace(candidate.Fingerprint))
        {
            return new MergeTopologyCheckResult
            {
                Ok = false,
                Primary = primary,
                Message = "Няма сигурно потвърждение за Merge репликация на новата база. Добавянето е отказано."
            };
        }

        if (!string.Equals(primary.Fingerprint, candidate.Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new MergeTopologyCheckResult
            {
                Ok = false,
                Primary = primary,
                Candidate = candidate,
                Message = "Базата не е в същата Merge топология с първата база. Добавянето е отказано."
            };
        }

        return new MergeTopologyCheckResult
        {
            Ok = true,
            Primary = primary,
            Candidate = candidate,
            Message = "Базата е в същата Merge топология с първата база (" + primary.Fingerprint + ")."
        };
    }

    /// <summary>
    /// Each part is trimmed, lowercased invariantly and has runs of spaces collapsed, e.g. (" SRV1
    /// ", "Shop  Db", "abc") gives "srv1|shop db|abc".
    /// </summary>
    private static string NormalizeFingerprint(string publisher, string publisherDb, string pubId)
    {
        static string Norm(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            while (s.Contains("  "))
                s = s.Replace("  ", " ");
            return s;
        }

        return $"{Norm(publisher)}|{Norm(publisherDb)}|{Norm(pubId)}";
    }
}
