/*
 * Login, session and SQL-access helpers for the web report routes, plus the store for saved custom
 * reports. A PIN sign-in through ReportRoutes creates a session, and its report access is read
 * with the FastWebReports SQL login. Only then is the session id returned and written to cookies.
 * Later requests resolve that session to get a connection string, an object scope or filters.
 * Custom reports are mapped to and from the per-user saved-report files.
 */
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

/// <summary>
/// Частите, на които стъпват живите маршрути: вход с ПИН, сесия, SQL достъп, „Мои справки“.
/// </summary>
public sealed partial class FastWebReportsHost
{
    // The reports read the ERP database as the SQL login "FastWebReports".
    private static string ReportsConnectionString(AppSettings settings) => new SqlConnectionStringBuilder
    {
        DataSource = (settings.SqlServer ?? "").Trim(),
        InitialCatalog = (settings.SqlDatabase ?? "").Trim(),
        UserID = FastWebReportsSql.LoginName,
        Password = settings.FastWebReportsSqlPassword,
        TrustServerCertificate = true,
        ConnectTimeout = 8,
    }.ConnectionString;

    /// <summary>
    /// Writes the session id and the operator name as two cookies with the same options. HttpOnly
    /// keeps both out of reach of page scripts.
    /// </summary>
    private static void WriteSession(HttpContext context, string sessionId, string operatorName)
    {
        // MaxAge limits only the browser cookie to 12 hours. The session stays in Sessions no
        // matter what this setting says.
        var options = new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            MaxAge = TimeSpan.FromHours(12),
            IsEssential = true,
        };
        context.Response.Cookies.Append(SessionCookie, sessionId, options);
        context.Response.Cookies.Append("user", operatorName, options);
    }

    /// <summary>
    /// This succeeds only with a valid session. The connection string is then always the shared
    /// reports login, not one tied to the user, and error stays null.
    /// </summary>
    private static bool TryResolveSqlAccess(AppSettings settings, HttpContext context, out string? connectionString, out string? error)
    {
        connectionString = null;
        error = null;
        if (!TrySession(context, out _))
        {
            error = "Няма вход.";
            return false;
        }

        connectionString = ReportsConnectionString(settings);
        return true;
    }

    /// <summary>Вход с потребител и ПИН от ERP; сесията носи правата, прочетени при входа.</summary>
    private static class FastWebReportsSession
    {
        /// <summary>
        /// Sign-in and loading access are separate steps. If BuildReportAccessAsync fails, the
        /// session already in Sessions would have no access, so it is removed before the error is
        /// rethrown. A failed sign-in throws with the error text from SignInAsync.
        /// </summary>
        public static async Task<(string SessionId, string OperatorName)> LoginAsync(AppSettings settings, string user, string pinDigits)
        {
            var (sessionId, session, error, _) = await ReportRoutes.SignInAsync(settings, user, pinDigits);
            if (session is null)
                throw new InvalidOperationException(error);
            try
            {
                session.Access = await BuildReportAccessAsync(ReportsConnectionString(settings), session.UserId);
            }
            catch
            {
                Sessions.TryRemove(sessionId!, out _);
                throw;
            }

            return (sessionId!, session.Name);
        }

        /// <summary>
        /// Reads the in-memory Sessions only; the settings argument is not used. An unknown id
        /// gives null.
        /// </summary>
        public static Task<WebSession?> FetchWhoamiAsync(AppSettings settings, string sessionId) =>
            Task.FromResult(Sessions.TryGetValue(sessionId, out var session) ? session : null);

        /// <summary>
        /// The objects a query may read: those asked for, within the session's allowed objects.
        /// Null means no limit; an empty list means none.
        /// </summary>
        public static IReadOnlyList<int>? ResolveScope(AppSettings settings, HttpContext context, string? objects)
        {
            // Without a session, or with access not yet loaded, the result is an empty list, which
            // allows no object, never null, which would allow all.
            if (!TrySession(context, out var session) || session.Access is not { } access)
                return Array.Empty<int>();
            var requested = ParseIdList(objects ?? "");
            // An empty request becomes null, meaning nothing specific was asked for, and
            // AllObjects makes the allowed side null. For example, allowed ids {1,2} and the
            // request "2,3" reach IntersectObjects as those two lists.
            return IntersectObjects(access.AllObjects ? null : access.ObjectIds, requested.Length > 0 ? requested.ToList() : null);
        }

        public static bool IsRestricted(HttpContext context) =>
            TrySession(context, out var session) && OperatorLocked(session);
    }

    private static class TelbebexFilterHost
    {
        public static TelbebexReportFilters ParseFilters(
            string? objects, string? operTypes, string? currencyType, string? docStatus, string? excludeAccounting, string? fiscal)
        {
            // Missing or non-numeric values take defaults: 2 for currency type and 0 for the other
            // numbers. The result then passes through NormalizeFilters.
            static int Number(string? value, int fallback) => int.TryParse(value, out var n) ? n : fallback;
            return TelbebexReportFields.NormalizeFilters(TelbebexReportFields.NoFilters with
            {
                Objects = ParseIdList(objects ?? ""),
                OperTypes = ParseIdList(operTypes ?? ""),
                CurrencyType = Number(currencyType, 2),
                DocStatus = Number(docStatus, 0),
                ExcludeAccounting = Number(excludeAccounting, 0),
                Fiscal = Number(fiscal, 0),
            });
        }
    }

    // One row by document number, good code or barcode, partner code or Bulstat.
    private static string? LookupSqlFor(string kind, IReadOnlyList<int>? objectScope) => kind switch
    {
        "sales" => """
            SELECT o.[Acct] AS [Документ],
                   CONVERT(varchar(10), MIN(o.[Date]), 104) AS [Дата],
                   MAX(obj.[Name]) AS [Обект],
                   MAX(p.[Company]) AS [Партньор],
                   COUNT(*) AS [Редове],
                   CAST(SUM(o.[Qtty] * o.[PriceOut]) AS decimal(18, 2)) AS [Сума]
            FROM [Operations] o
            LEFT JOIN [Objects] obj ON obj.[ID] = o.[ObjectID]
            LEFT JOIN [Partners] p ON p.[ID] = o.[PartnerID]
            WHERE o.[OperType] = 2
              AND CONVERT(nvarchar(50), o.[Acct]) = @value
              /*scope*/
            GROUP BY o.[Acct]
            """,
        "goods" => """
            SELECT TOP 1 g.[Code] AS [Код], g.[Name] AS [Стока], g.[Measure1] AS [Мярка],
                   CAST(g.[PriceOut1] AS decimal(18, 2)) AS [Цена]
            FROM [Goods] g
            WHERE ISNULL(g.[Deleted], 0) = 0
              AND (g.[Code] = @value OR g.[BarCode1] = @value OR g.[BarCode2] = @value OR g.[BarCode3] = @value)
            ORDER BY g.[ID]
            """,
        "partners" => """
            SELECT TOP 1 p.[Code] AS [Код], p.[Company] AS [Партньор], p.[Bulstat] AS [Булстат], p.[City] AS [Град]
            FROM [Partners] p
            WHERE ISNULL(p.[Deleted], 0) = 0
              AND (p.[Code] = @value OR p.[Bulstat] = @value OR p.[TaxNo] = @value)
            ORDER BY p.[ID]
            """,
        _ => null,
    };

    /// <summary>
    /// A null value is sent as DBNull, so the parameter is SQL NULL rather than left unset.
    /// </summary>
    private static void AddParameter(SqlCommand cmd, string name, SqlDbType type, object? value) =>
        cmd.Parameters.Add(name, type).Value = value ?? DBNull.Value;

    /// <summary>The columns of the tables an ERP template reads, one group per table.</summary>
    private static List<object> BuildFieldGroups(IEnumerable<string> tables, ReportSchema schema, bool hideCost)
    {
        var groups = new List<object>();
        foreach (var table in tables)
        {
            // A field id is "table.column", and the cost check adds the "src." prefix, so table T
            // and column C give the id "T.C" and the key "src.T.C". With hideCost, cost fields are
            // dropped, and a table left with no fields gets no group.
            var fields = schema.ColumnsOf(table)
                .Select(column => new
                {
                    id = table + "." + column.Name,
                    label = column.Label,
                    numeric = column.Numeric,
                    isCost = ReportSchema.IsCostKey("src." + table + "." + column.Name),
                })
                .Where(field => !hideCost || !field.isCost)
                .ToList();
            if (fields.Count > 0)
                groups.Add(new { id = table, title = table, fields });
        }

        return groups;
    }

    // --- „Мои справки“ на живите маршрути: същите файлове на потребителя ---
    internal sealed class CustomReportField
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public bool IsCost { get; set; }
        public bool Enabled { get; set; }
        public bool IsSortable { get; set; }
        public bool Aggregated { get; set; }
        public bool Hidden { get; set; }
        public bool? NonAdditive { get; set; }
        public string? Role { get; set; }
        public string? TemplateId { get; set; }
        public string? Section { get; set; }
        public string? TotalBehavior { get; set; }
        public int? ColumnWidth { get; set; }
        public int? RowGroupIndex { get; set; }
        public string? Alignment { get; set; }
        public string? ValueFormat { get; set; }
        public string? CatalogKind { get; set; }
        public string? LookupKind { get; set; }
        public string? SummaryFunction { get; set; }
        public string? SortOrder { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterType { get; set; }
        public string? ParameterValue { get; set; }
        public bool IsFormula { get; set; }
        public string? Formula { get; set; }
    }

    internal sealed class CustomReport
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<CustomReportField> Fields { get; set; } = new();
        public TelbebexReportFilters Filters { get; set; } = TelbebexReportFields.NoFilters;
        public int[]? ObjectScope { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    private sealed class MyReportExpressionBody
    {
        public string? Id { get; set; }
        public string? Label { get; set; }
        public string? Formula { get; set; }
    }

    private sealed class MyReportFiltersBody
    {
        public int[]? Objects { get; set; }
        public int[]? OperTypes { get; set; }
        public int? CurrencyType { get; set; }
        public int? DocStatus { get; set; }
        public int? ExcludeAccounting { get; set; }
        public int? Fiscal { get; set; }
        public string? WithPartner { get; set; }
        public int? PartnerOther { get; set; }
        public int[]? PartnerGroups { get; set; }
        public int? PartnerId { get; set; }
        public int? GoodId { get; set; }
        public string? PartnerText { get; set; }
        public string? GoodText { get; set; }
    }

    private sealed class MyReportSaveBody
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public CustomReportField[]? Fields { get; set; }
        public MyReportExpressionBody[]? Expressions { get; set; }
        public MyReportFiltersBody? Filters { get; set; }
        public int[]? ObjectScope { get; set; }
    }

    private sealed class LoginBody
    {
        public string? User { get; set; }
        public string? Pin { get; set; }
    }

    /// <summary>
    /// The live "Мои справки" kept in the user's saved-report files: fields in Columns, filters in
    /// Filters, the object scope in Picks.
    /// </summary>
    internal static class FastWebReportsCustomStore
    {
        /// <summary>
        /// Maps each saved file's JSON parts back into a report. A part of the wrong JSON kind
        /// gives empty fields, NoFilters or no scope instead of throwing. UpdatedUtc is the file's
        /// last write time, so it follows the most recent save.
        /// </summary>
        public static List<CustomReport> LoadAll(int userId)
        {
            var dir = ReportsDir(userId, false);
            return ReadSavedReports(userId).Select(file => new CustomReport
            {
                Id = file.Id,
                Name = file.Name,
                Fields = file.Columns.ValueKind == JsonValueKind.Array
                    ? file.Columns.Deserialize<List<CustomReportField>>(ReportJson) ?? new()
                    : new(),
                Filters = file.Filters.ValueKind == JsonValueKind.Object
                    ? file.Filters.Deserialize<TelbebexReportFilters>(ReportJson) ?? TelbebexReportFields.NoFilters
                    : TelbebexReportFields.NoFilters,
                ObjectScope = file.Picks.ValueKind == JsonValueKind.Object && file.Picks.TryGetProperty("objectScope", out var scope)
                    ? scope.Deserialize<int[]?>(ReportJson)
                    : null,
                UpdatedUtc = File.GetLastWriteTimeUtc(Path.Combine(dir, file.Id + ".json")),
            }).ToList();
        }

        public static void Save(int userId, CustomReport report)
        {
            // The id is checked before it is used in a file path, so an invalid id throws and
            // nothing is written.
            if (!IsReportId(report.Id))
                throw new InvalidOperationException("Невалиден номер на справка.");
            // Fields go to Columns, filters to Filters and the scope to Picks.objectScope, the
            // same places LoadAll reads them from. Group and Item are always "custom".
            SaveReport(Path.Combine(ReportsDir(userId, true), report.Id + ".json"), new SavedReportFile
            {
                Id = report.Id,
                Name = report.Name,
                Group = "custom",
                Item = "custom",
                Columns = JsonSerializer.SerializeToElement(report.Fields, ReportJson),
                Sums = CloneElement(default, "null"),
                Picks = JsonSerializer.SerializeToElement(new { objectScope = report.ObjectScope }, ReportJson),
                Filters = JsonSerializer.SerializeToElement(report.Filters, ReportJson),
            });
        }

        public static bool Delete(int userId, string id) => DeleteSavedReport(userId, id);
    }
}
