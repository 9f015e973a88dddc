/*
 * Backs the report host's search boxes and access checks. SearchGoodsAsync and SearchLookupAsync
 * split the typed query with SearchTokens and escape each token with LikeContains. They then build
 * parameterized LIKE filters joined with AND and rank rows that start with the first token first;
 * goods rows are shaped by ReadSearchRowsAsync into id/name/code/detail dictionaries. The
 * remaining helpers read per-user settings (cost visibility, blocked controls, company name),
 * combine object restrictions, and work out which report kinds and operation types a ReportAccess
 * permits, for AccessPayload, CanSave and the SQL builders. Each method that takes a connection
 * string opens and disposes its own connection.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

public sealed partial class FastWebReportsHost
{
    /// <summary>
    /// Returns up to 40 non-deleted goods where every token matches at least one column. For "milk
    /// 4006", multi is true, so both tokens also search the catalogs and description, and "4006"
    /// (all digits, length 4) also searches the three barcode columns.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> SearchGoodsAsync(string connectionString, string query)
    {
        var tokens = SearchTokens(query, out var multi);
        // An empty query returns before any connection is opened; this also guarantees tokens[0]
        // exists for @prefix below.
        if (tokens.Count == 0) return new();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 30;
        var clauses = new List<string>();
        for (var index = 0; index < tokens.Count; index++)
        {
            var parameter = "@g" + index;
            // Each token gets its own contains pattern, and user text reaches SQL only through
            // this parameter; only parameter names and fixed column text are concatenated.
            cmd.Parameters.Add(parameter, SqlDbType.NVarChar, 120).Value = "%" + LikeContains(tokens[index]) + "%";
            // "123" is too short to count as a barcode, while "4006" qualifies.
            var barcodeToken = tokens[index].All(char.IsDigit) && tokens[index].Length >= 4;
            var terms = new List<string>
            {
                "g.[Name] LIKE " + parameter,
                "ISNULL(g.[Name2], N'') LIKE " + parameter,
                "ISNULL(g.[Code], N'') LIKE " + parameter
            };
            // multi is set only when the trimmed query holds a space or tab, so single-word
            // searches stay on name, second name and code.
            if (multi)
            {
                terms.Add("ISNULL(g.[Catalog1], N'') LIKE " + parameter);
                terms.Add("ISNULL(g.[Catalog2], N'') LIKE " + parameter);
                terms.Add("ISNULL(g.[Catalog3], N'') LIKE " + parameter);
                terms.Add("ISNULL(g.[Description], N'') LIKE " + parameter);
            }
            if (barcodeToken)
            {
                terms.Add("ISNULL(g.[BarCode1], N'') LIKE " + parameter);
                terms.Add("ISNULL(g.[BarCode2], N'') LIKE " + parameter);
                terms.Add("ISNULL(g.[BarCode3], N'') LIKE " + parameter);
            }
            clauses.Add("(" + string.Join(" OR ", terms) + ")");
        }
        // The starts-with pattern for the first token is used only by ORDER BY, to rank prefix
        // matches above plain contains matches.
        cmd.Parameters.Add("@prefix", SqlDbType.NVarChar, 120).Value = LikeContains(tokens[0]) + "%";
        cmd.CommandText = @"SELECT TOP (40)
    g.[ID],
    g.[Name],
    ISNULL(g.[Code], N''),
    ISNULL(g.[BarCode1], N'')
FROM [Goods] g
WHERE ISNULL(g.[Deleted], 0) = 0
  AND " + string.Join(" AND ", clauses) + @"
ORDER BY CASE
    WHEN g.[Name] LIKE @prefix OR ISNULL(g.[Name2], N'') LIKE @prefix OR ISNULL(g.[Code], N'') LIKE @prefix THEN 0
    ELSE 1 END, g.[Name]";
        // partner is false, so the fourth column (BarCode1) is labelled as a barcode in the detail
        // text.
        return await ReadSearchRowsAsync(cmd, false);
    }

    /// <summary>
    /// Looks up rows from the table chosen by kind; an unknown kind yields an empty list. With
    /// listAll and an empty query it lists up to 2000 rows, otherwise it runs a token search capped
    /// at 40.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> SearchLookupAsync(string connectionString, string kind, string query, bool listAll)
    {
        // hasCode tells whether the table has a Code column; PaymentTypes is the only mapped table
        // without one.
        var (table, hasCode) = kind switch
        {
            "goodGroups" => ("GoodsGroups", true),
            "partnerGroups" => ("PartnersGroups", true),
            "objectGroups" => ("ObjectsGroups", true),
            "userGroups" => ("UsersGroups", true),
            "users" => ("Users", true),
            "payments" => ("PaymentTypes", false),
            "vat" => ("VATGroups", true),
            _ => ("", false)
        };
        if (table.Length == 0) return new();
        var tokens = SearchTokens(query, out _);
        // Without listAll, a blank query returns nothing rather than every row.
        if (!listAll && tokens.Count == 0) return new();

        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 30;
        // Tables without Code select an empty literal, so the reader can always read column 2.
        var code = hasCode ? "ISNULL([Code], N'')" : "N''";
        // The list-all branch has no parameters and caps at 2000 rows. Only Users filters out
        // deleted rows, here and in the search below; the other tables keep them.
        if (listAll && tokens.Count == 0)
        {
            var deleted = table == "Users" ? "WHERE ISNULL([Deleted], 0) = 0" : "";
            cmd.CommandText = $@"SELECT TOP (2000) [ID], [Name], {code}
FROM [{table}]
{deleted}
ORDER BY {(hasCode ? "[Code], " : "")}[Name]";
        }
        else
        {
            var clauses = new List<string>();
            for (var index = 0; index < tokens.Count; index++)
            {
                var parameter = "@u" + index;
                cmd.Parameters.Add(parameter, SqlDbType.NVarChar, 120).Value = "%" + LikeContains(tokens[index]) + "%";
                // Each token must match the name, or the name or code when the table has one; the
                // clauses are joined with AND.
                clauses.Add(hasCode ? $"([Name] LIKE {parameter} OR ISNULL([Code], N'') LIKE {parameter})" : "[Name] LIKE " + parameter);
            }
            // tokens[0] exists here because an empty token list either returned above or took the
            // list-all branch.
            cmd.Parameters.Add("@prefix", SqlDbType.NVarChar, 120).Value = LikeContains(tokens[0]) + "%";
            cmd.CommandText = $@"SELECT TOP (40) [ID], [Name], {code}
FROM [{table}]
WHERE {string.Join(" AND ", clauses)}{(table == "Users" ? " AND ISNULL([Deleted], 0) = 0" : "")}
ORDER BY CASE WHEN [Name] LIKE @prefix {(hasCode ? "OR ISNULL([Code], N'') LIKE @prefix" : "")} THEN 0 ELSE 1 END, [Name]";
        }

        var result = new List<Dictionary<string, object?>>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The code is trimmed, and detail becomes "Код X" only when a code is present.
            var codeValue = reader.IsDBNull(2) ? "" : reader.GetString(2).Trim();
            result.Add(new()
            {
                ["id"] = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                ["name"] = (reader.IsDBNull(1) ? "" : reader.GetString(1)).Trim(),
                ["code"] = codeValue,
                ["detail"] = codeValue.Length == 0 ? "" : "Код " + codeValue
            });
        }
        return result;
    }

    /// <summary>
    /// Trims the query, strips any leading run of BOM, zero-width space and quote marks, and splits
    /// on whitespace, keeping at most six tokens. For example, «red  wine gives ["red", "wine"]
    /// with multi true. Trailing quotes are not removed.
    /// </summary>
    private static List<string> SearchTokens(string query, out bool multi)
    {
        var raw = (query ?? "").Trim().TrimStart('\uFEFF', '\u200B', '"', '\'', '„', '“', '«', '»');
        multi = raw.Any(ch => ch == ' ' || ch == '\t');
        return Regex.Split(raw, @"\s+")
            .Select(token => token.Trim())
            .Where(token => token.Length > 0)
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// Brackets each LIKE wildcard so it matches literally. "[" must be escaped first, or the
    /// brackets added for % and _ would be escaped again. For example, 50%_off becomes 50[%][_]off.
    /// </summary>
    private static string LikeContains(string raw)
    {
        return raw.Replace("[", "[[]", StringComparison.Ordinal).Replace("%", "[%]", StringComparison.Ordinal).Replace("_", "[_]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Expects columns ID, Name, code and one extra text; partner picks "Булстат" or "Баркод" as
    /// the extra's label. A code A1 and extra 123 give "Код A1 · Баркод 123", and the detail is
    /// empty when both are blank.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadSearchRowsAsync(SqlCommand cmd, bool partner)
    {
        var list = new List<Dictionary<string, object?>>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var code = reader.IsDBNull(2) ? "" : reader.GetString(2).Trim();
            var extra = reader.IsDBNull(3) ? "" : reader.GetString(3).Trim();
            var details = new List<string>();
            if (code.Length > 0) details.Add("Код " + code);
            if (extra.Length > 0) details.Add((partner ? "Булстат " : "Баркод ") + extra);
            list.Add(new()
            {
                ["id"] = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                ["name"] = (reader.IsDBNull(1) ? "" : reader.GetString(1)).Trim(),
                ["code"] = code,
                ["detail"] = string.Join(" · ", details)
            });
        }
        return list;
    }

    /// <summary>
    /// Keeps only requested kinds present in access.Kinds, de-duplicated without regard to case.
    /// None left gives ("", null), and a single non-line kind is returned as is. Otherwise the
    /// operation types of the line kinds are merged under "all": ["sales"] gives ("all", [2]), and
    /// sales plus a kind with OperTypes {3, 4} gives ("all", [2, 3, 4]). Non-line kinds are dropped
    /// when more than one kind is selected.
    /// </summary>
    private static (string Kind, int[] OperTypes) ResolveKinds(ReportAccess access, List<string> requested)
    {
        var selected = requested.Where(id => access.Kinds.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (selected.Count == 0) return ("", null);
        if (selected.Count == 1 && !IsLineKind(selected[0])) return (selected[0], null);
        var types = new List<int>();
        foreach (var id in selected)
        {
            var report = Reports.FirstOrDefault(item => string.Equals(item.Kind, id, StringComparison.OrdinalIgnoreCase));
            if (report == null || !IsLineKind(report.Kind)) continue;
            // Sales contributes operation type 2 instead of its OperTypes list.
            if (report.Kind == "sales") types.Add(2);
            else types.AddRange(report.OperTypes);
        }
        var merged = types.Distinct().ToArray();
        return merged.Length == 0 ? ("", null) : ("all", merged);
    }

    /// <summary>
    /// True only for an operations-group report other than transformations that is sales or lists
    /// at least one operation type; unknown kinds are false.
    /// </summary>
    private static bool IsLineKind(string kind)
    {
        var report = Reports.FirstOrDefault(item => string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase));
        return report != null && report.Group == "operations" && report.Kind != "transformations" &&
            (report.Kind == "sales" || report.OperTypes.Length > 0);
    }

    /// <summary>
    /// Splits on commas, trims, and drops empty parts, parts over 40 characters and
    /// case-insensitive duplicates, keeping first-seen order. Null or blank input gives an empty
    /// list.
    /// </summary>
    private static List<string> SplitCsv(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? new()
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => part.Length is > 0 and <= 40).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Keeps positive invariant-culture integers in first-seen order without duplicates; "3, x, -1,
    /// 3, 7" gives [3, 7].
    /// </summary>
    private static int[] ParseIdList(string value)
    {
        var ids = new List<int>();
        foreach (var part in SplitCsv(value))
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0 && !ids.Contains(id))
                ids.Add(id);
        return ids.ToArray();
    }

    private static async Task<bool> ReadShowCostAsync(string connectionString, int userId)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // A user-specific row is preferred over the global row with UserID -1.
        cmd.CommandText = """
SELECT TOP 1 [Value]
FROM [Configuration]
WHERE LOWER([Key]) = 'configkey8'
  AND ([UserID] = @user OR [UserID] = -1)
ORDER BY CASE WHEN [UserID] = @user THEN 0 WHEN [UserID] = -1 THEN 1 ELSE 2 END
""";
        cmd.Parameters.Add("@user", SqlDbType.Int).Value = userId;
        var value = await cmd.ExecuteScalarAsync();
        // No stored value means cost is shown.
        if (value == null || value is DBNull) return true;
        var raw = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        // Any nonzero integer hides cost. "1" gives false, while "0", an empty value or
        // non-numeric text such as "abc" gives true.
        return string.IsNullOrEmpty(raw) || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var enabled) || enabled == 0;
    }

    /// <summary>
    /// Null means unrestricted. If one side is null the other list is returned unchanged (both null
    /// gives null); otherwise the result is their intersection in deviceObjects order.
    /// </summary>
    private static List<int>? IntersectObjects(List<int>? deviceObjects, List<int>? userObjects)
    {
        if (deviceObjects == null) return userObjects;
        if (userObjects == null) return deviceObjects;
        return deviceObjects.Intersect(userObjects).Distinct().ToList();
    }

    /// <summary>
    /// Collects the user's controls with State 1, ignoring names not in KnownControls; matching
    /// ignores case.
    /// </summary>
    private static async Task<HashSet<string>> ReadBlockedReportsAsync(string connectionString, int userId)
    {
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT [ControlName]
FROM [UsersSecurity]
WHERE [UserID] = @user
  AND [State] = 1
""";
        cmd.Parameters.Add("@user", SqlDbType.Int).Value = userId;
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (reader.IsDBNull(0)) continue;
            var name = reader.GetString(0).Trim();
            // Names are trimmed before the KnownControls check, so padded values still match.
            if (KnownControls.Contains(name)) blocked.Add(name);
        }
        return blocked;
    }

    /// <summary>
    /// Reads the company of the registration row flagged IsDefault = -1, taking the first row
    /// without shared locks. Any failure, including an unreachable server, yields an empty string
    /// instead of an exception.
    /// </summary>
    private static async Task<string> ReadCompanyAsync(string connectionString)
    {
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(@"
                    SELECT TOP (1) LTRIM(RTRIM(Company))
                    FROM Registration WITH (NOLOCK)
                    WHERE IsDefault = -1", conn);
            var value = await cmd.ExecuteScalarAsync();
            return value is null or DBNull ? "" : Convert.ToString(value)?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the anonymous payload of visible report groups and per-dataset field lists. Groups
    /// follow GroupOrder and are skipped when empty. Each dataset's fields are requested with cost
    /// hidden whenever access.ShowCost is false.
    /// </summary>
    private static object AccessPayload(string name, ReportAccess access, ReportSchema schema, int userId, string database, string company, bool operatorOnly)
    {
        var groups = new List<object>();
        foreach (var (id, title) in GroupOrder)
        {
            var entries = access.Visible.Where(report => report.Group == id).ToList();
            if (entries.Count == 0) continue;
            var items = entries.Select(report => new { id = report.Kind, label = report.Label }).ToList();
            // The "all" entry goes first when more than one operations report is sales or has
            // operation types; it pairs with the "all" kind handled by ResolveKinds and CanSave.
            if (id == "operations" && entries.Count(report => report.Kind == "sales" || report.OperTypes.Length > 0) > 1)
                items.Insert(0, new { id = "all", label = "Всички позволени" });
            groups.Add(new { id, title, items });
        }
        // The telbebex group is always sent with no items.
        groups.Add(new { id = "telbebex", title = "Микроинвест", items = Array.Empty<object>() });
        return new
        {
            name,
            database,
            company,
            groups,
            allObjects = access.AllObjects,
            showCost = access.ShowCost,
            operatorOnly,
            fields = new
            {
                lines = schema.Fields("lines", !access.ShowCost),
                documents = schema.Fields("documents", !access.ShowCost),
                payments = schema.Fields("payments", !access.ShowCost),
                stock = schema.Fields("stock", !access.ShowCost),
                partners = schema.Fields("partners", !access.ShowCost),
                goods = schema.Fields("goods", !access.ShowCost),
                operators = schema.Fields("operators", !access.ShowCost),
                objects = schema.Fields("objects", !access.ShowCost),
                currencies = schema.Fields("currencies", !access.ShowCost),
                transformations = schema.Fields("transformations", !access.ShowCost)
            }
        };
    }

    /// <summary>
    /// Returns the union of operation types from visible operations reports, with sales mapped to 2
    /// and transformations skipped. An empty result makes CanSave reject "all".
    /// </summary>
    private static int[] AllowedOperationTypes(ReportAccess access)
    {
        var values = new List<int>();
        foreach (var report in access.Visible.Where(report => report.Group == "operations"))
        {
            if (report.Kind == "sales") values.Add(2);
            else if (report.Kind != "transformations") values.AddRange(report.OperTypes);
        }
        return values.Distinct().ToArray();
    }

    /// <summary>
    /// Checks that a group and item pair may be saved. "all" is allowed only under operations and
    /// only when some operation type is allowed. Telbebex kinds are allowed only under the telbebex
    /// group and only when FindPath resolves them for this user. Any other item must be a visible
    /// report whose group matches, ignoring case. Blank group or item is rejected.
    /// </summary>
    private static bool CanSave(ReportAccess access, string group, string item, int userId)
    {
        if (string.IsNullOrWhiteSpace(group) || string.IsNullOrWhiteSpace(item)) return false;
        if (string.Equals(item, "all", StringComparison.OrdinalIgnoreCase))
            return string.Equals(group, "operations", StringComparison.OrdinalIgnoreCase) && AllowedOperationTypes(access).Length > 0;
        if (TelbebexReports.IsKind(item))
            return string.Equals(group, "telbebex", StringComparison.OrdinalIgnoreCase) && TelbebexReports.FindPath(item, userId) != null;
        var report = access.Visible.FirstOrDefault(entry => string.Equals(entry.Kind, item, StringComparison.OrdinalIgnoreCase));
        return report != null && string.Equals(report.Group, group, StringComparison.OrdinalIgnoreCase);
    }

    private static string OperTypeCase(string column)
    {
        // Labels are placed inside N'...' as they stand, and ids not in OperTypeNames map to an
        // empty string.
        var branches = string.Join(" ", OperTypeNames.Select(item => $"WHEN {item.Id} THEN N'{item.Label}'"));
        return $"CASE {column} {branches} ELSE N'' END";
    }

    /// <summary>
    /// When withDates is set, the same from and to values are each added under two names (…1 and
    /// …2); otherwise no parameters are added.
    /// </summary>
    private static void Bind(SqlCommand cmd, bool withDates, DateTime? from, DateTime? to)
    {
        if (!withDates) return;
        AddDate(cmd, "@from1", from);
        AddDate(cmd, "@from2", from);
        AddDate(cmd, "@to1", to);
        AddDate(cmd, "@to2", to);
    }

    /// <summary>
    /// False for the catalogue-style kinds listed; every other kind, including unknown ones, uses
    /// the object filter.
    /// </summary>
    private static bool UsesObject(string kind) => kind is not ("partners" or "goods" or "operators" or "objects" or "currencies" or "transformations");

    private static ReportField F(string key, string label, string group, string expr, bool numeric) =>
        new(key, label, group, expr, numeric);

    /// <summary>
    /// Exposes key, label, group and numeric for each field and omits Expr.
    /// </summary>
    private static object FieldPayload(ReportField[] fields) => fields.Select(field => new
    {
        key = field.Key,
        label = field.Label,
        group = field.Group,
        numeric = field.Numeric
    }).ToArray();

    /// <summary>
    /// Returns text that starts with ",\n" so it can follow an existing select column, or an empty
    /// string when there are no fields. With aggregate set, a field with key qty and expression
    /// l.Qty becomes ",\nMAX(l.Qty) AS [qty]", for grouped queries.
    /// </summary>
    private static string SelectFields(ReportField[] fields, bool aggregate)
    {
        if (fields.Length == 0) return "";
        var expressions = fields.Select(field => (aggregate ? "MAX(" + field.Expr + ")" : field.Expr) + " AS [" + field.Key + "]");
        return ",\n" + string.Join(",\n", expressions);
    }
}
