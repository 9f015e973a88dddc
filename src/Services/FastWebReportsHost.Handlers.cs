/*
 * HTTP handlers for the reports web host. RequireSession runs ahead of the routes: it marks every
 * response no-store and turns away any /api/ request without a session with a 401, except the
 * login, logout and session paths. Each handler still checks the session itself through TrySession
 * and answers 401 JSON when there is none. Sessions for which OperatorLocked is true get 403 on
 * the catalog, and on report criteria the operator may not run. Saved reports live per user in a
 * directory from ReportsDir, and the built-in sales report is hidden by a marker file rather than
 * deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace MobileDeviceManager.Services;

public sealed partial class FastWebReportsHost
{
    private readonly partial struct ReportField : IEquatable<ReportField>
    {
        /// <summary>
        /// Lets a field be unpacked positionally, e.g. var (key, label, _, expr, numeric) = field.
        /// </summary>
        public void Deconstruct(out string Key, out string Label, out string Group, out string Expr, out bool Numeric)
        {
            Key = this.Key;
            Label = this.Label;
            Group = this.Group;
            Expr = this.Expr;
            Numeric = this.Numeric;
        }
    }

    /// <summary>
    /// Request body for a saved report; Columns, Sums and Picks stay raw JsonElement values, which
    /// are Undefined when the client omits them.
    /// </summary>
    private sealed class SavedReportBody
    {
        public string? Name { get; set; }
        public string? Group { get; set; }
        public string? Item { get; set; }
        public JsonElement Columns { get; set; }
        public JsonElement Sums { get; set; }
        public JsonElement Picks { get; set; }
    }

    /// <summary>
    /// Stored form of a saved report; the string properties start as empty strings so they are not
    /// null before assignment.
    /// </summary>
    private sealed class SavedReportFile
    {
        public JsonElement Columns { get; set; }
        public JsonElement Sums { get; set; }
        public JsonElement Picks { get; set; }
        public JsonElement Filters { get; set; }
        public string? BaseFile { get; set; }
        /// <summary>
        /// BaseBody is left out of the written JSON entirely when it is null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BaseBody { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Group { get; set; } = "";
        public string Item { get; set; } = "";
    }

    private sealed class WebSession
    {
        public int UserId { get; set; }
        public int UserLevel { get; set; }
        public string Name { get; set; } = "";
        // The rights read at the PIN login; the live routes take them from here.
        public ReportAccess? Access { get; set; }
    }

    private sealed class PasswordLoginBody
    {
        public string? Name { get; set; }
        public string? Password { get; set; }
    }

    // --- Всяко /api/ извън входа иска сесия; отговорите не се кешират ---
    static async Task RequireSession(HttpContext context, Func<Task> next)
    {
        // OnStarting sets the header just before headers are sent, so it also covers the 401 below
        // and whatever later handlers write.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return Task.CompletedTask;
        });
        string path = context.Request.Path.Value ?? "";
        bool api = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);
        // These exact paths stay open so a client can log in, log out or ask for its state without
        // a session; matching ignores case, but a trailing slash makes the path not match.
        bool open = path.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/logout", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/api/session", StringComparison.OrdinalIgnoreCase);
        // Paths outside /api/, such as pages and files, pass without any session check.
        if (api && !open && !TrySession(context, out _))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { error = "Влезте с потребител и парола от Telbebex." });
            return;
        }
        await next();
    }

    // --- Начална страница ---
    static IResult ServeIndex(string indexPath)
    {
        return Results.File(indexPath, "text/html; charset=utf-8");
    }

    static IResult RedirectHome()
    {
        // A temporary (302-style) redirect that does not keep the request method.
        return Results.Redirect("/", false, false);
    }

    // --- Права и схема на текущия потребител ---
    static async Task<IResult> GetAccess(HttpContext context, string connectionString, string database)
    {
        if (!TrySession(context, out var user))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);
        // Rights are rebuilt from the database for this user on each call, alongside the schema
        // and company name.
        var access = await BuildReportAccessAsync(connectionString, user.UserId);
        var schema = await ReportSchema.GetAsync(connectionString);
        string company = await ReadCompanyAsync(connectionString);
        return Results.Json(AccessPayload(user.Name, access, schema, user.UserId, database, company, OperatorLocked(user)));
    }

    // --- Логаут: маха сесията от паметта ---
    static IResult HandleLogout(HttpContext context)
    {
        // The server-side session is dropped first; the cookie is deleted and ok returned even
        // when no cookie was sent.
        if (context.Request.Cookies.TryGetValue(SessionCookie, out var id) && !string.IsNullOrWhiteSpace(id))
        {
            Sessions.TryRemove(id, out _);
        }
        context.Response.Cookies.Delete(SessionCookie);
        return Results.Json(new { ok = true });
    }

    // --- Позволени справки ---
    static IResult GetCatalog(HttpContext context)
    {
        if (!TrySession(context, out var session))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);
        if (OperatorLocked(session))
            return Results.Json(new { error = OperatorDenied }, statusCode: 403);

        // Tuple parts are renamed to key, label, files and requires for the client.
        return Results.Json(new
        {
            items = TelbebexReports.List(session.UserId)
                .Select(item => new { key = item.Item1, label = item.Item2, files = item.Item3, requires = item.Item4 })
        });
    }

    // --- PDF от справката ---
    static async Task<IResult> HandleExportPdf(HttpContext context)
    {
        if (!TrySession(context, out _))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);
        try
        {
            // ReadFromJsonAsync throws InvalidOperationException for a non-JSON content type,
            // which the catch turns into a 400 with its message.
            var request = await context.Request.ReadFromJsonAsync<ReportPdf.Request>();
            return Results.File(ReportPdf.Build(request), "application/pdf", ReportPdf.FileName(request?.Title));
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: 400);
        }
    }

    // --- Критерии за вход ---
    static IResult GetReportMeta(HttpContext context, string kind)
    {
        if (!TrySession(context, out var session))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);

        // An unknown kind is not an error: it gets an empty field list with status 200.
        if (!TelbebexReports.IsKind(kind))
            return Results.Json(new { fields = Array.Empty<object>() });
        // Locked operators are checked for the kind alone, with no files and a null last argument.
        if (OperatorLocked(session) && !OperatorMayRun(session.UserId, kind, Array.Empty<string>(), null))
            return Results.Json(new { error = OperatorDenied }, statusCode: 403);
        // The return value is discarded; the call only runs before Describe for the same user.
        ReadSavedReports(session.UserId);
        return Results.Json(new { fields = TelbebexReports.Describe(kind, session.UserId) });
    }

    // --- Списък със запазени ---
    static IResult GetSavedReports(HttpContext context)
    {
        if (!TrySession(context, out var session))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);
        try
        {
            return Results.Json(new { reports = ListMine(session.UserId) });
        }
        catch (Exception ex)
        {
            // Any failure while listing is reported as 400 with the exception message.
            return Results.Json(new { error = ex.Message }, statusCode: 400);
        }
    }

    // --- Изтриване ---
    static IResult DeleteReport(HttpContext context, string id)
    {
        if (!TrySession(context, out var session))
            return Results.Json(new { error = "Няма вход." }, statusCode: 401);

        // Вградената справка не се трие, а се скрива с маркер.
        if (string.Equals(id, SalesReportId, StringComparison.OrdinalIgnoreCase))
        {
            // The true argument and the null-forgiving operator assume the directory is always
            // returned here.
            string dir = ReportsDir(session.UserId, true)!;
            // WriteAllText overwrites an existing marker, so deleting the built-in report twice
            // still succeeds; the user's own .json copy of it is removed as well.
            System.IO.File.WriteAllText(Path.Combine(dir, SalesReportId + ".off"), "");
            string own = Path.Combine(dir, SalesReportId + ".json");
            if (System.IO.File.Exists(own)) System.IO.File.Delete(own);
            return Results.Json(new { ok = true });
        }

        // False from DeleteSavedReport is reported as 404.
        if (!DeleteSavedReport(session.UserId, id))
            return Results.Json(new { error = "Справката не е намерена." }, statusCode: 404);

        return Results.Json(new { ok = true });
    }
}
