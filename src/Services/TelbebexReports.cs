/*
 * Finds the ERP's XML report packs, resolves a report kind to a pack file, and asks the server
 * which tables or result columns a pack's SQL uses. Every path binds the pack's SQL through
 * TelbebexCustomReportService with an empty parameter object, so nothing here depends on user
 * input beyond the kind string. A kind is resolved in the user's personal folder first and then in
 * the shared folder, and listing gives personal packs priority in the same way. TableFieldsAsync
 * needs a working connection string and returns only column metadata, never rows, optionally
 * without the columns ReportSchema treats as cost.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>Филтрите на справка: обекти, видове операции, валута, документи, партньор, стока.</summary>
internal sealed record TelbebexReportFilters(
    int[]? Objects,
    int[]? OperTypes,
    int CurrencyType,
    int DocStatus,
    int ExcludeAccounting,
    int Fiscal,
    string WithPartner,
    int PartnerOther,
    int[]? PartnerGroups,
    int? PartnerId,
    int? GoodId,
    string? PartnerText,
    string? GoodText)
{
    /// <summary>
    /// True only for the exact lowercase "with"; NormalizeFilters trims and lowercases WithPartner
    /// first, so " With " from a caller still counts.
    /// </summary>
    public bool RequirePartner => WithPartner == "with";
}

/// <summary>An ERP report template: its default filters and the tables its SQL reads.</summary>
internal sealed record TelbebexReportTemplate(TelbebexReportFilters Filters, IReadOnlyList<string> Fields);

/// <summary>The ERP's own report templates (the XML packs in CustomReportsFolder).</summary>
internal static class TelbebexReportCatalog
{
    /// <summary>
    /// Settings are read fresh on each call, so the list follows the CustomReportsFolder currently
    /// on disk.
    /// </summary>
    public static List<CustomReportInfo> List() => TelbebexCustomReportService.ListReports(AppSettings.Load());
}

internal static class TelbebexReportFields
{
    /// <summary>
    /// Positional values: CurrencyType 2, DocStatus 0, ExcludeAccounting 0, Fiscal 0, WithPartner
    /// "all", PartnerOther 99, and every list, id and text filter null.
    /// </summary>
    public static readonly TelbebexReportFilters NoFilters = new(null, null, 2, 0, 0, 0, "all", 99, null, null, null, null, null);

    /// <summary>
    /// Captures the first identifier after FROM or JOIN, skipping an optional dbo schema and
    /// brackets; "FROM [dbo].[Sales] s JOIN Goods g" yields Sales and Goods, and \b keeps it from
    /// firing inside a longer word.
    /// </summary>
    private static readonly Regex TableName = new(
        @"\b(?:FROM|JOIN)\s+(?:\[?dbo\]?\.)?\[?([A-Za-z_][A-Za-z0-9_]*)\]?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static TelbebexReportTemplate? Load(string? id)
    {
        // Null, empty or blank ids return null without touching the disk or the settings.
        if (string.IsNullOrWhiteSpace(id))
            return null;
        // Only the success flag and the bound SQL text are used; a failed bind gives null, the
        // same as a missing id.
        var (ok, _, sql, _) = TelbebexCustomReportService.Bind(AppSettings.Load(), id, new JObject());
        if (!ok)
            return null;
        // Table names keep their first spelling and order of appearance; later repeats differing
        // only in case are dropped.
        var tables = TableName.Matches(sql).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new TelbebexReportTemplate(NoFilters, tables);
    }

    /// <summary>
    /// The with expression copies the record, so every field not listed here (currency, statuses,
    /// PartnerOther) passes through unchanged.
    /// </summary>
    public static TelbebexReportFilters NormalizeFilters(TelbebexReportFilters filters) => filters with
    {
        Objects = NormalizeObjectScope(filters.Objects),
        OperTypes = NormalizeObjectScope(filters.OperTypes),
        PartnerGroups = NormalizeObjectScope(filters.PartnerGroups),
        WithPartner = string.IsNullOrWhiteSpace(filters.WithPartner) ? "all" : filters.WithPartner.Trim().ToLowerInvariant(),
        PartnerId = filters.PartnerId > 0 ? filters.PartnerId : null,
        GoodId = filters.GoodId > 0 ? filters.GoodId : null,
        PartnerText = string.IsNullOrWhiteSpace(filters.PartnerText) ? null : filters.PartnerText.Trim(),
        GoodText = string.IsNullOrWhiteSpace(filters.GoodText) ? null : filters.GoodText.Trim(),
    };

    // Positive ids only, each once; null stays null (no limit).
    public static int[]? NormalizeObjectScope(int[]? ids) => ids?.Where(id => id > 0).Distinct().ToArray();
}

/// <summary>
/// ERP report packs placed for the web reports: shared ones in Fast-WEB-Reports/TelbebexReports,
/// a user's own in its subfolder named by the user id. A kind is "telbebex:" plus the pack's name.
/// </summary>
public static class TelbebexReports
{
    private const string Prefix = "telbebex:";

    private static string Folder => Path.Combine(FastWebReportsLayout.ReportsRoot, "TelbebexReports");

    /// <summary>
    /// The user id is formatted with the invariant culture so the folder name is plain digits.
    /// </summary>
    private static string PersonalFolder(int userId) => Path.Combine(Folder, userId.ToString(CultureInfo.InvariantCulture));

    public static void EnsureFolder() => FastWebReportsLayout.Ensure();

    /// <summary>
    /// The kind must have at least one character after the prefix, and the prefix matches in any
    /// case, so "TELBEBEX:x" is accepted and "telbebex:" alone is not.
    /// </summary>
    internal static bool IsKind(string? item) =>
        item is not null && item.Length > Prefix.Length && item.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    internal static string? FindPath(string item, int userId)
    {
        if (!IsKind(item))
            return null;
        var name = item[Prefix.Length..];
        // Names with invalid file-name characters or ".." are rejected, so the lookup cannot leave
        // the two report folders.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..", StringComparison.Ordinal))
            return null;
        // The personal folder is tried first, so a user's own pack hides a shared pack of the same
        // name; null when neither file exists.
        return new[] { PersonalFolder(userId), Folder }
            .Select(folder => Path.Combine(folder, name + ".xml"))
            .FirstOrDefault(File.Exists);
    }

    internal static IEnumerable<(string Path, string Caption)> Personal(int userId) =>
        Packs(PersonalFolder(userId)).Select(pack => (pack.Path, pack.Info.Caption));

    /// <summary>
    /// Personal packs come first, so DistinctBy keeps them over shared packs with the same Id;
    /// Requires holds the names of the pack's parameters.
    /// </summary>
    internal static IEnumerable<(string Kind, string Label, string[] Files, string[] Requires)> List(int userId) =>
        Packs(PersonalFolder(userId)).Concat(Packs(Folder))
            .DistinctBy(pack => pack.Info.Id, StringComparer.OrdinalIgnoreCase)
            .Select(pack => (Prefix + pack.Info.Id, pack.Info.Caption, new[] { pack.Info.FileName }, pack.Info.Params.Select(p => p.Name).ToArray()));

    internal static object Describe(string kind, int userId)
    {
        var path = FindPath(kind, userId);
        var info = path is null ? null : TelbebexCustomReportService.LoadInfo(path);
        // An unknown kind or a missing file gives an empty array instead of null.
        return (info?.Params ?? new List<CustomReportParamInfo>())
            .Select(p => new { name = p.Name, caption = p.Caption, type = p.Type, range = p.IsRange, choices = p.Choices })
            .ToArray();
    }

    /// <summary>The result columns of a pack's SQL, read from the server without running it.</summary>
    internal static async Task<List<object>> TableFieldsAsync(string connectionString, string kind, int userId, bool hideCost)
    {
        var path = FindPath(kind, userId);
        if (path is null)
            return new List<object>();
        // The settings are built to point at the pack's own folder, so the bind finds it by file
        // name regardless of the saved CustomReportsFolder.
        var (ok, error, sql, _) = TelbebexCustomReportService.Bind(
            new AppSettings { CustomReportsFolder = Path.GetDirectoryName(path)! },
            Path.GetFileNameWithoutExtension(path),
            new JObject());
        // A bind failure surfaces as an exception carrying the service's error text.
        if (!ok)
            throw new InvalidOperationException(error);

        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        // SchemaOnly asks the server for column metadata without returning any rows.
        await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly);
        return (await reader.GetColumnSchemaAsync())
            .Where(column => !hideCost || !ReportSchema.IsCostKey("src." + column.ColumnName))
            .Select(column => (object)new
            {
                key = column.ColumnName,
                label = column.ColumnName,
                numeric = Type.GetTypeCode(column.DataType) is TypeCode.Decimal or TypeCode.Double or TypeCode.Single,
            })
            .ToList();
    }

    /// <summary>
    /// A missing folder yields nothing rather than an error; each pack is paired with its full file
    /// path.
    /// </summary>
    private static IEnumerable<(string Path, CustomReportInfo Info)> Packs(string folder) =>
        Directory.Exists(folder)
            ? TelbebexCustomReportService.ListReports(new AppSettings { CustomReportsFolder = folder })
                .Select(info => (Path.Combine(folder, info.FileName), info))
            : Enumerable.Empty<(string, CustomReportInfo)>();
}
