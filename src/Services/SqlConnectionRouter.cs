/*
 * Picks the SQL Server connection string for a record from the replication settings. When
 * replication is off or has no nodes, every resolve returns the legacy single-server string built
 * from the settings. Otherwise the object or partner group is looked up in the node map, and the
 * matching node's connection string is returned. Resolve methods never throw for a missing route;
 * they return a SqlRouteResult with an error text. ResolveForObjectAndGroup runs both lookups and
 * refuses the pair when they land on different nodes, and the map helpers read the same node list
 * without opening any connection.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services;

/// <summary>
/// Outcome of a routing call; on failure only Error is set, so ConnectionString and Node stay null.
/// </summary>
public sealed class SqlRouteResult
{
    public bool Ok { get; init; }
    public string ConnectionString { get; init; }

    public string Error { get; init; } = "";
    /// <summary>
    /// In the replication-off path this is the first node flagged IsPrimary, or null, while the
    /// connection string still comes from the legacy settings.
    /// </summary>
    public ReplicationSqlNode Node { get; init; }
}

public sealed class SqlConnectionRouter
{
    private readonly AppSettings _settings;

    public SqlConnectionRouter(AppSettings settings)
    {
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Replication counts as on only when the flag is set and at least one node exists; with the
    /// flag set but a null or empty node list, every resolve falls back to the legacy string.
    /// </summary>
    public bool IsReplicationEnabled =>
        _settings.SqlReplicationEnabled && (_settings.SqlReplicationNodes?.Count ?? 0) > 0;

    public string DefaultConnectionString => BuildLegacyConnectionString(_settings);

    /// <summary>Първа група на партньора от картата за репликация, обвързана с този обект.</summary>
    public int? DefaultPartnerGroupIdForObject(int objectId)
    {
        if (objectId <= 0 || !IsReplicationEnabled)
            return null;
        // The first node listing the object wins, then its first positive group id; a missing
        // node, null group list or no positive id all collapse to 0 through ?? and become null
        // below, e.g. node {objects [5], groups [0, 12]} gives 12 for object 5.
        var gid = _settings.SqlReplicationNodes?
            .FirstOrDefault(n => (n.ObjectIds ?? new List<int>()).Contains(objectId))
            ?.PartnerGroupIds?
            .FirstOrDefault(id => id > 0) ?? 0;
        return gid > 0 ? gid : null;
    }

    /// <summary>Първи обект, обвързан с групата на партньора в картата за репликация (за автоназначаване при нов обект).</summary>
    public int? ObjectIdForPartnerGroup(int partnerGroupId, IReadOnlyDictionary<int, string> groupCodesById = null)
    {
        if (partnerGroupId <= 0 || !IsReplicationEnabled)
            return null;
        // The group is resolved with the same code-prefix fallback used for writes, so a child
        // group routed through its parent's node yields that node's object.
        var r = ResolveForPartnerGroup(partnerGroupId, groupCodesById);
        if (!r.Ok || r.Node == null)
            return null;
        // ids[0] is the first positive id in the node's list order, not the smallest.
        var ids = (r.Node.ObjectIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
        return ids.Count >= 1 ? ids[0] : null;
    }

    /// <summary>
    /// Възлови карти, където базата съдържа един обект и поне една група на партньора (readonly, без Merge проверка).
    /// </summary>
    public List<(int ObjectId, List<int> GroupIds)> BuildObjectPartnerGroupMaps()
    {
        var list = new List<(int ObjectId, List<int> GroupIds)>();
        if (!IsReplicationEnabled)
            return list;

        foreach (var node in _settings.SqlReplicationNodes ?? Enumerable.Empty<ReplicationSqlNode>())
        {
            var objs = (node.ObjectIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();
            // Only nodes with exactly one distinct positive object id produce a map, so the
            // object-to-groups pairing is unambiguous; nodes with no positive group id are
            // skipped, and group ids come out distinct and ascending.
            if (objs.Count != 1)
                continue;
            var grps = (node.PartnerGroupIds ?? new List<int>()).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
            if (grps.Count == 0)
                continue;
            list.Add((objs[0], grps));
        }

        return list;
    }

    /// <summary>Обекти с поне една карта обект+група (readonly SELECT-и).</summary>
    public List<int> MappedObjectIds() =>
        BuildObjectPartnerGroupMaps().Select(m => m.ObjectId).Distinct().OrderBy(id => id).ToList();

    /// <summary>
    /// The first node whose ObjectIds contains the id wins, so an object listed under two nodes
    /// goes to the earlier one in settings order; objectName only shapes the error text.
    /// </summary>
    public SqlRouteResult ResolveForObject(int objectId, string objectName = null)
    {
        if (!IsReplicationEnabled)
            return new SqlRouteResult { Ok = true, ConnectionString = DefaultConnectionString, Node = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary) };

        if (objectId <= 0)
            return new SqlRouteResult { Ok = false, Error = "Липсва обект за маршрутизация към база в репликация." };

        var node = _settings.SqlReplicationNodes?.FirstOrDefault(n => (n.ObjectIds ?? new List<int>()).Contains(objectId));
        if (node == null)
        {
            return new SqlRouteResult
            {
                Ok = false,
                Error = $"Обектът {QuotedNameOrFallback(objectName, objectId)} не е разпределен към база в картата за репликация."
            };
        }

        return new SqlRouteResult { Ok = true, ConnectionString = node.BuildConnectionString(), Node = node };
    }

    /// <summary>
    /// Passes no code dictionary, so only an exact group id match can succeed.
    /// </summary>
    public SqlRouteResult ResolveForPartnerGroup(int partnerGroupId)
    {
        return ResolveForPartnerGroup(partnerGroupId, null, null);
    }

    public SqlRouteResult ResolveForPartnerGroup(int partnerGroupId, IReadOnlyDictionary<int, string> groupCodesById, string partnerGroupName = null)
    {
        if (!IsReplicationEnabled)
            return new SqlRouteResult { Ok = true, ConnectionString = DefaultConnectionString, Node = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary) };

        if (partnerGroupId <= 0)
        {
            return new SqlRouteResult
            {
                Ok = false,
                Error = "Групата на партньора не е зададена или партньорът не е намерен в базата на обекта."
            };
        }

        // An exact group id match is tried first and takes precedence over any code-based match.
        var node = _settings.SqlReplicationNodes?.FirstOrDefault(n => (n.PartnerGroupIds ?? new List<int>()).Contains(partnerGroupId));
        if (node != null)
            return new SqlRouteResult { Ok = true, ConnectionString = node.BuildConnectionString(), Node = node };

        // Fallback by group code: a node qualifies when one of its groups has a code equal to the
        // target code, or a strictly shorter code that is a case-insensitive prefix of it, and the
        // longest such code wins; e.g. target "010203" with node A holding "01" and node B holding
        // "0102" picks B.
        if (groupCodesById != null &&
            groupCodesById.TryGetValue(partnerGroupId, out var code) &&
            !string.IsNullOrWhiteSpace(code))
        {
            ReplicationSqlNode best = null;
            var bestLen = -1;
            foreach (var n in _settings.SqlReplicationNodes ?? Enumerable.Empty<ReplicationSqlNode>())
            {
                foreach (var gid in n.PartnerGroupIds ?? new List<int>())
                {
                    if (!groupCodesById.TryGetValue(gid, out var c) || string.IsNullOrWhiteSpace(c))
                        continue;
                    if (!code.Equals(c, System.StringComparison.OrdinalIgnoreCase) &&
                        !(code.Length > c.Length && code.StartsWith(c, System.StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // Strict comparison keeps the earlier node when two candidate codes have equal
                    // length.
                    if (c.Length <= bestLen)
                        continue;
                    bestLen = c.Length;
                    best = n;
                }
            }

            if (best != null)
                return new SqlRouteResult { Ok = true, ConnectionString = best.BuildConnectionString(), Node = best };
        }

        return new SqlRouteResult
        {
            Ok = false,
            Error = $"Групата на партньора {QuotedNameOrFallback(partnerGroupName, partnerGroupId)} не е разпределена към база в картата за репликация (отметнете групата или родителската ѝ група при съответната база)."
        };
    }

    /// <summary>
    /// Passes no code dictionary, so the group side resolves only by exact id.
    /// </summary>
    public SqlRouteResult ResolveForObjectAndGroup(int objectId, int partnerGroupId)
    {
        return ResolveForObjectAndGroup(objectId, partnerGroupId, null, null, null);
    }

    public SqlRouteResult ResolveForObjectAndGroup(
        int objectId,
        int partnerGroupId,
        IReadOnlyDictionary<int, string> groupCodesById,
        string objectName = null,
        string partnerGroupName = null)
    {
        if (!IsReplicationEnabled)
        {
            return new SqlRouteResult
            {
                Ok = true,
                ConnectionString = DefaultConnectionString,
                Node = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary)
            };
        }

        // The object is checked first, so when both lookups fail the caller sees the object error.
        var objRoute = ResolveForObject(objectId, objectName);
        if (!objRoute.Ok)
            return objRoute;

        var grpRoute = ResolveForPartnerGroup(partnerGroupId, groupCodesById, partnerGroupName);
        if (!grpRoute.Ok)
            return grpRoute;

        // Nodes are compared by Id, ignoring case.
        if (!string.Equals(objRoute.Node?.Id, grpRoute.Node?.Id, System.StringComparison.OrdinalIgnoreCase))
        {
            var objBase = NodeLabel(objRoute.Node);
            var grpBase = NodeLabel(grpRoute.Node);
            return new SqlRouteResult
            {
                Ok = false,
                Error = $"Обектът {QuotedNameOrFallback(objectName, objectId)} е за база „{objBase}“, " +
                        $"а групата на партньора {QuotedNameOrFallback(partnerGroupName, partnerGroupId)} — за „{grpBase}“. " +
                        $"Записът е отказан. Обектът на устройството и групата на партньора трябва да са отметнати при една и съща база."
            };
        }

        // On success the object's route is returned, and it points to the same node as the group's
        // route.
        return objRoute;
    }

    /// <summary>
    /// A null or whitespace-only name falls back to the id, e.g. (null, 7) gives "№7" and ("  Shop
    /// 1 ", 7) gives "„Shop 1“".
    /// </summary>
    public static string QuotedNameOrFallback(string name, int id)
    {
        var n = (name ?? "").Trim();
        return n.Length > 0 ? $"„{n}“" : $"№{id}";
    }

    private static string NodeLabel(ReplicationSqlNode node)
    {
        if (node == null)
            return "?";
        // Uses the trimmed display name when present, otherwise the node Id.
        return !string.IsNullOrWhiteSpace(node.DisplayName) ? node.DisplayName.Trim() : node.Id;
    }

    /// <summary>
    /// ConnectTimeout is 5 seconds and TrustServerCertificate skips certificate validation; with
    /// Windows auth the user and password settings are not used.
    /// </summary>
    public static string BuildLegacyConnectionString(AppSettings settings)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = (settings.SqlServer ?? "").Trim(),
            InitialCatalog = (settings.SqlDatabase ?? "").Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = 5
        };
        if (settings.SqlWindowsAuth)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = (settings.SqlUser ?? "").Trim();
            b.Password = settings.SqlPassword ?? "";
        }
        return b.ConnectionString;
    }
}
