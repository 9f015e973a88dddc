/*
 * Holds the fixed report catalog and the in-memory sessions, and stores each user's saved reports
 * as JSON files on disk. TrySession reads the session id from the cookie and looks it up in
 * Sessions, which the sign-in code fills and logout empties. ListSavedReports reads the user's
 * files and adds the built-in sales report unless a marker or an own copy says otherwise.
 * WriteSavedReport builds a new record with a fresh id, may attach a gzip copy of the report pack
 * through CaptureBase, and then writes it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

/// <summary>
/// Каталог на справките, права, сесии в паметта и запазени справки на потребителя.
/// </summary>
public sealed partial class FastWebReportsHost
{
    /// <summary>
    /// File is the first entry of Files, or an empty string when Files is empty. A report with an
    /// empty File adds nothing to KnownControls.
    /// </summary>
    internal sealed record WebReport(string Kind, string Label, string Group, string[] Files, int[] OperTypes)
    {
        // The file name the ERP's UsersSecurity blocks the report by.
        public string File => Files.Length > 0 ? Files[0] : "";
    }

    /// <summary>
    /// Per-user rights: the allowed location ids, the report kinds, the visible catalog entries and
    /// whether cost columns may be shown.
    /// </summary>
    internal sealed class ReportAccess
    {
        /// <summary>
        /// When true, the location list is not filtered by ObjectIds.
        /// </summary>
        public bool AllObjects { get; init; }
        public List<int> ObjectIds { get; init; } = new();
        /// <summary>
        /// Kind lookups ignore case, so "Sales" and "sales" match the same entry.
        /// </summary>
        public HashSet<string> Kinds { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public List<WebReport> Visible { get; init; } = new();
        public bool ShowCost { get; init; }
    }

    /// <summary>
    /// The Group values in Reports use these ids; the array order sets the order of the groups.
    /// </summary>
    private static readonly (string Id, string Title)[] GroupOrder =
    [
        ("operations", "Операции"),
        ("documents", "Документи"),
        ("stock", "Наличности"),
        ("payments", "Плащания"),
        ("catalogs", "Номенклатури"),
    ];

    // The ERP control (report file) names UsersSecurity blocks these by are not known here: a
    // report with no file is never blocked. "deliveries" is operation type 1 (Доставка).
    private static readonly WebReport[] Reports =
    [
        new("sales", "Продажби", "operations", [], []),
        new("deliveries", "Доставки", "operations", [], [1]),
        new("transformations", "Трансформации", "operations", [], []),
        new("documents", "Фактури", "documents", [], []),
        new("stock", "Наличности", "stock", [], []),
        new("payments", "Плащания", "payments", [], []),
        new("partners", "Партньори", "catalogs", [], []),
        new("goods", "Стоки", "catalogs", [], []),
        new("operators", "Потребители", "catalogs", [], []),
        new("objects", "Обекти", "catalogs", [], []),
        new("currencies", "Валути", "catalogs", [], []),
    ];

    /// <summary>
    /// Each report file goes in twice, as written and with a ".rpt" extension. In the current
    /// catalog every Files array is empty, so this set is empty.
    /// </summary>
    private static readonly HashSet<string> KnownControls = new(
        Reports.Where(r => r.File.Length > 0).SelectMany(r => new[] { r.File, Path.ChangeExtension(r.File, ".rpt") }),
        StringComparer.OrdinalIgnoreCase);

    // Read from the ERP's OperationType table (ID, BG) on the first report run.
    private static (int Id, string Label)[] OperTypeNames = [];

    private static async Task LoadOperTypeNamesAsync(string connectionString)
    {
        // Once names are loaded, later calls skip the database. An empty table leaves the array
        // empty, so the next call queries again.
        if (OperTypeNames.Length > 0) return;
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT [ID], [BG] FROM [OperationType] ORDER BY [ID]", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        var names = new List<(int, string)>();
        // Rows with a null ID or BG are skipped. The ID is converted with the invariant culture
        // whatever its SQL numeric type, and each label is trimmed.
        while (await reader.ReadAsync())
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                names.Add((Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), reader.GetString(1).Trim().Replace("'", "''")));
        // The whole array is swapped in one assignment, so readers see either the old list or the
        // new one.
        OperTypeNames = names.ToArray();
    }

    private static class HostedPage
    {
        /// <summary>
        /// Only the file-name part of the layout path is kept, so "pages/report.html" gives
        /// "report.html".
        /// </summary>
        public static string Current => Path.GetFileName(FastWebReportsLayout.PagePath);
    }

    /// <summary>
    /// Extensions and case are ignored, so "Sales.rpt" and "sales.html" count as the same page.
    /// </summary>
    private static bool SamePage(string file, string page) =>
        string.Equals(Path.GetFileNameWithoutExtension(file), Path.GetFileNameWithoutExtension(page), StringComparison.OrdinalIgnoreCase);

    // --- Сесии: бисквитката "fwr" носи ключа, сесията стои в паметта ---
    private static readonly ConcurrentDictionary<string, WebSession> Sessions = new(StringComparer.Ordinal);

    private static bool TrySession(HttpContext context, out WebSession session)
    {
        // The out value must be assigned even on failure, and callers may use it only when the
        // method returns true.
        session = null!;
        // A missing cookie, a blank id or an id with no entry in Sessions all give false.
        return context.Request.Cookies.TryGetValue(SessionCookie, out var id)
            && !string.IsNullOrWhiteSpace(id)
            && Sessions.TryGetValue(id, out session!);
    }

    // Level 0 is an operator; with the restricted setting on, an operator sees only "Мои справки".
    private static bool OperatorLocked(WebSession session) =>
        session.UserLevel == 0 && AppSettings.Load().FastWebReportsOperatorRestricted;

    // A locked operator runs a kind only through one of the own saved reports; the saved report
    // brings its files and filters.
    private static bool OperatorMayRun(int userId, string kind, string[] files, JsonElement? filters) =>
        ListSavedReports(userId).Any(r => string.Equals(r.Item, kind, StringComparison.OrdinalIgnoreCase));

    // --- Запазени справки: <ReportsRoot>/<userId>/<id>.json ---
    private static readonly byte[] OriginalMark = "\0FWR-ORIGINAL\0"u8.ToArray();

    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// A default JsonElement has kind Undefined, so a missing property gets the parsed fallback;
    /// for example, missing Columns becomes {}. Clone keeps the value usable after its source
    /// document is gone.
    /// </summary>
    private static JsonElement CloneElement(JsonElement value, string fallback) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? JsonDocument.Parse(fallback).RootElement.Clone()
            : value.Clone();

    /// <summary>
    /// A report saved on an ERP report pack keeps a gzip copy of the pack it was made on, so the
    /// report still opens when the pack changes. Returns true when the copy was just taken.
    /// </summary>
    private static bool CaptureBase(int userId, SavedReportFile report)
    {
        // The copy is taken only once: a report that already has a body, or whose item is not a
        // pack kind, is left as it is.
        if (!string.IsNullOrEmpty(report.BaseBody) || !TelbebexReports.IsKind(report.Item))
            return false;
        var path = TelbebexReports.FindPath(report.Item, userId);
        if (path is null)
            return false;
        // The inner using block must close the GZipStream before ToArray runs, so the gzip trailer
        // is flushed into the buffer.
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
            gzip.Write(File.ReadAllBytes(path));
        report.BaseFile = Path.GetFileName(path);
        report.BaseBody = Convert.ToBase64String(buffer.ToArray());
        return true;
    }

    /// <summary>
    /// The user's saved reports, with the built-in "Справка Продажби" first unless the user hid it
    /// (the ".off" marker) or keeps an own copy of it.
    /// </summary>
    private static List<SavedReportFile> ListSavedReports(int userId)
    {
        var reports = ReadSavedReports(userId);
        // Only the presence of the marker file matters, not its content.
        var hidden = File.Exists(Path.Combine(ReportsDir(userId, false), SalesReportId + ".off"));
        // An own saved copy with the built-in id replaces the default entry instead of sitting
        // beside it.
        if (!hidden && !reports.Any(r => r.Id == SalesReportId))
        {
            // The default entry has no columns, no sums, no picks and an empty filter array.
            reports.Insert(0, new SavedReportFile
            {
                Id = SalesReportId,
                Name = SalesReportName,
                Group = "operations",
                Item = "sales",
                Columns = CloneElement(default, "{}"),
                Sums = CloneElement(default, "null"),
                Picks = CloneElement(default, "{}"),
                Filters = CloneElement(default, "[]"),
            });
        }

        return reports;
    }

    /// <summary>
    /// BaseFile and BaseBody are left out, so the gzip copy stays on the server. Every saved report
    /// is marked writable.
    /// </summary>
    private static object PublicSaved(SavedReportFile report) => new
    {
        value = report.Id,
        label = report.Name,
        kind = "saved",
        id = report.Id,
        group = report.Group,
        item = report.Item,
        columns = report.Columns,
        sums = report.Sums,
        picks = report.Picks,
        filters = report.Filters,
        writable = true,
    };

    private static SavedReportFile WriteSavedReport(int userId, string name, SavedReportBody body)
    {
        // Every save gets a new 32-hex-digit id, so saving the same name twice makes two reports.
        // Filters always start as an empty array, because the body carries none.
        var report = new SavedReportFile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Group = (body.Group ?? "").Trim(),
            Item = (body.Item ?? "").Trim(),
            Columns = CloneElement(body.Columns, "{}"),
            Sums = CloneElement(body.Sums, "null"),
            Picks = CloneElement(body.Picks, "{}"),
            Filters = CloneElement(default, "[]"),
        };
        // This runs before the write so the pack copy is stored in the same JSON file. Its result
        // is not needed here.
        CaptureBase(userId, report);
        SaveReport(Path.Combine(ReportsDir(userId, true), report.Id + ".json"), report);
        return report;
    }

    private static bool DeleteSavedReport(int userId, string id)
    {
        // The id is checked before it becomes part of a file path.
        if (!IsReportId(id))
            return false;
        // Only the current user's folder is searched, so an id from another user's folder is not
        // found and false is returned.
        var path = Path.Combine(ReportsDir(userId, false), id + ".json");
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    private readonly partial struct ReportField
    {
        public string Key { get; }
        public string Label { get; }
        public string Group { get; }
        public string Expr { get; }
        public bool Numeric { get; }

        public ReportField(string key, string label, string group, string expr, bool numeric)
        {
            Key = key;
            Label = label;
            Group = group;
            Expr = expr;
            Numeric = numeric;
        }

        /// <summary>
        /// Two fields are equal only when all five values match. GetHashCode combines the same
        /// five, so equal fields hash alike.
        /// </summary>
        public bool Equals(ReportField other) =>
            Key == other.Key && Label == other.Label && Group == other.Group && Expr == other.Expr && Numeric == other.Numeric;

        public override bool Equals(object? obj) => obj is ReportField other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Key, Label, Group, Expr, Numeric);

        public static bool operator ==(ReportField left, ReportField right) => left.Equals(right);

        public static bool operator !=(ReportField left, ReportField right) => !left.Equals(right);
    }

    private sealed partial class ReportRoutes
    {
        /// <summary>
        /// These values are set once when the routes object is built and are shared by the route
        /// handlers for that host.
        /// </summary>
        private readonly AppSettings settings;
        private readonly string connectionString;
        private readonly string database;

        internal ReportRoutes(AppSettings settings, string connectionString, string database)
        {
            this.settings = settings;
            this.connectionString = connectionString;
            this.database = database;
        }
    }
}
