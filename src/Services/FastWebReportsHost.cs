using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

/// <summary>
/// Light local report UI for MobileManager, backed by Microsoft SQL.
/// Serves the report page and /api/* from inside this Windows process.
/// </summary>
public sealed partial class FastWebReportsHost
{
    /// <summary>
    /// Set only at the very end of StartAsync, after the server has started, so a start that throws
    /// does not change it.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// Sent back to the client as "limit" next to the "shown" count in every FetchReportAsync
    /// result.
    /// </summary>
    public const int RowLimit = 5000;
    /// <summary>
    /// Name of the cookie that holds the session id; /api/session reads it and passes its value to
    /// FetchWhoamiAsync.
    /// </summary>
    private const string SessionCookie = "fwr";

    /// <summary>
    /// Both fields are created by StartAsync; the token from _cts is the one passed to the app's
    /// StartAsync.
    /// </summary>
    private WebApplication? _app;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Shared goods joins. The VAT OUTER APPLY accepts a group whose ID equals TaxGroup read as an
    /// int, or whose Code equals TaxGroup as text. The ORDER BY puts the ID match first. For
    /// example, TaxGroup "2" takes the group with ID 2 over a group whose Code is "2". TRY_CONVERT
    /// gives NULL for non-numeric text, so such values can only match by Code.
    /// </summary>
    internal const string GoodJoins = """
        LEFT JOIN [GoodsGroups] gg ON gg.[ID] = g.[GroupID]
        OUTER APPLY (
            SELECT TOP 1 v.[Code] AS [Code], v.[VATValue] AS [VATValue]
            FROM [VATGroups] v
            WHERE v.[ID] = TRY_CONVERT(int, g.[TaxGroup])
               OR CONVERT(varchar(50), v.[Code]) = CONVERT(varchar(50), g.[TaxGroup])
            ORDER BY CASE WHEN v.[ID] = TRY_CONVERT(int, g.[TaxGroup]) THEN 0 ELSE 1 END
        ) vat
        """;

    /// <summary>
    /// Line-level joins. They expect aliases o, p, obj and g in the surrounding query and include
    /// GoodJoins. The document APPLY links a line to the document with the same Acct whose OperType
    /// matches after normalising: values of 1000 or more lose 1000, values from 100 to 999 lose
    /// 100, so 1002 and 102 both match 2. Only documents with a non-blank InvoiceNumber count, and
    /// the newest InvoiceDate wins. PaymentTypes is then joined through that document.
    /// </summary>
    private const string LineJoins = """
        LEFT JOIN [Users] op ON op.[ID] = o.[OperatorID]
        LEFT JOIN [Users] usr ON usr.[ID] = o.[UserID]
        LEFT JOIN [UsersGroups] ug ON ug.[ID] = usr.[GroupID]
        LEFT JOIN [Lots] lot ON lot.[ID] = o.[LotID]
        LEFT JOIN [Currencies] cur ON cur.[ID] = o.[CurrencyID]
        LEFT JOIN [PartnersGroups] pg ON pg.[ID] = p.[GroupID]
        LEFT JOIN [ObjectsGroups] og ON og.[ID] = obj.[GroupID]
        """ + "\n" + GoodJoins + "\n" + """
        OUTER APPLY (
            SELECT TOP 1
                d.[InvoiceNumber], d.[InvoiceDate], d.[DocumentType], d.[ExternalInvoiceNumber],
                d.[ExternalInvoiceDate], d.[PaymentType], d.[Recipient], d.[EGN], d.[Provider],
                d.[Reason], d.[TaxDate], d.[Description], d.[Place]
            FROM [documents] d
            WHERE d.[Acct] = o.[Acct]
              AND (CASE
                    WHEN d.[OperType] >= 1000 THEN d.[OperType] - 1000
                    WHEN d.[OperType] >= 100 THEN d.[OperType] - 100
                    ELSE d.[OperType]
                  END) = o.[OperType]
              AND NULLIF(LTRIM(RTRIM(ISNULL(d.[InvoiceNumber], ''))), '') IS NOT NULL
            ORDER BY d.[InvoiceDate] DESC
        ) doc
        LEFT JOIN [PaymentTypes] payt ON payt.[ID] = doc.[PaymentType]
        """;

    private const string SalesReportId = "f0010000000000000000000000000001";
    private const string SalesReportName = "Справка Продажби";
    /// <summary>
    /// Shared error text for every endpoint that refuses a user in restricted mode.
    /// </summary>
    private const string OperatorDenied = "В ограничен режим са достъпни само Мои справки.";

    public async Task StartAsync(AppSettings settings)
    {
        // StopAsync is awaited before any validation, so it runs even when the checks below throw.
        await StopAsync();

        // Null settings become empty strings and are trimmed, so a value made only of spaces fails
        // the check that follows.
        var database = (settings.SqlDatabase ?? "").Trim();
        var server = (settings.SqlServer ?? "").Trim();
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
            throw new InvalidOperationException("Изберете сървър и база в настройките.");

        // The start is refused until the FastWebReports SQL password has been stored in settings.
        if (string.IsNullOrWhiteSpace(settings.FastWebReportsSqlPassword))
            throw new InvalidOperationException(
                "Първо натиснете „Провери връзката“, за да се създаде FastWebReports.");

        // A port outside 1–65535 falls back to 3000. For example, 0 or 70000 both give 3000.
        var port = settings.FastWebReportsLightPort > 0 && settings.FastWebReportsLightPort <= 65535
            ? settings.FastWebReportsLightPort
            : 3000;

        // The two ports are compared after the fallback, so a ManagerPort of 3000 also clashes
        // with an invalid configured port.
        if (port == settings.ManagerPort)
            throw new InvalidOperationException("Портът на справките съвпада с порта на мениджъра.");

        // Ensure runs first so that PagePath points at a page it has laid out; only then is the
        // file's presence checked.
        FastWebReportsLayout.Ensure();
        var indexPath = FastWebReportsLayout.PagePath;
        if (!File.Exists(indexPath))
            throw new InvalidOperationException("Липсва страницата на справките.");

        TelbebexReports.EnsureFolder();

        // The content root is the application base directory, and the app gets no command-line
        // arguments.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Binds to all IPv4 interfaces on the chosen port, not only to localhost.
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        _cts = new CancellationTokenSource();
        _app = builder.Build();

        // Registered before RequireSession, so no-store is set on every response before later
        // middleware or any endpoint runs.
        _app.Use(static (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return next();
        });
        _app.Use(RequireSession);

        _app.MapGet("/", () => Results.Redirect("/index.html"));
        _app.MapGet("/index.html", () =>
        {
            // The page is read from disk on every request, so changes to the file show up without
            // restarting the host.
            var html = File.ReadAllText(indexPath);
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Takes base64 PDF data in JSON and prints it on a local printer. The answer always
        // carries ok, mode "print", message and log.
        _app.MapPost("/api/export/pdf", async context =>
        {
            // Ensure is called again per request, before the body is read.
            FastWebReportsLayout.Ensure();
            var body = await context.Request.ReadFromJsonAsync<PdfExportBody>();
            // A missing body and an empty base64 string both give 400 before any decoding is
            // tried.
            if (body is null || body.PdfBase64.Length == 0)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { ok = false, error = "Няма PDF содържание." });
                return;
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(body.PdfBase64);
            }
            catch
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { ok = false, error = "Невалиден PDF формат." });
                return;
            }

            // Anything whose first five bytes are not the PDF header "%PDF-" is refused. That
            // includes data shorter than five bytes.
            if (bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { ok = false, error = "Файлът не е PDF." });
                return;
            }

            PdfExportResult result;
            try
            {
                // The print call runs on a thread-pool thread, off the request thread; an
                // exception from it becomes a 500 that carries its message.
                result = await Task.Run(() =>
                    LocalPrinterService.PrintPdfDocument(bytes, body.Printer, body.Copies));
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await context.Response.WriteAsJsonAsync(new
                {
                    ok = false,
                    mode = "print",
                    message = $"Проблем при автоматичен печат: {ex.Message}",
                    log = "",
                });
                return;
            }

            // A print that finishes but reports failure still answers with status 200; the outcome
            // is in ok and message.
            await context.Response.WriteAsJsonAsync(new
            {
                ok = result.Success,
                mode = "print",
                message = result.Message,
                log = result.Log,
            });
        });

        _app.MapPost("/api/report/pdf", (Delegate)HandleExportPdf);

        _app.MapGet("/auth", () => Results.Redirect("/auth/"));
        // Any path under /auth/ is sent back to the report page.
        _app.MapGet("/auth/{*rest}", () => Results.Redirect("/index.html"));

        _app.MapGet("/api/session", async (HttpContext context) =>
        {
            // A request without a session gets 400. A session whose id is blank or for which
            // FetchWhoamiAsync returns null gets 401.
            if (!TrySession(context, out _))
                return Results.BadRequest(new { error = "Няма SQL сесия." });

            var sessionId = context.Request.Cookies[SessionCookie];
            if (string.IsNullOrWhiteSpace(sessionId) || await FastWebReportsSession.FetchWhoamiAsync(settings, sessionId) is null)
                return Results.Json(new { ok = false }, statusCode: StatusCodes.Status401Unauthorized);

            // The user name comes from the separate "user" cookie, not from the whoami lookup.
            return Results.Json(new
            {
                ok = true,
                user = context.Request.Cookies["user"],
            });
        });

        _app.MapPost("/api/login", async (LoginBody body, HttpContext context) =>
        {
            var username = (body.User ?? "").Trim();
            var pin = (body.Pin ?? "").Trim();
            if (username.Length == 0 || pin.Length == 0)
                return Results.BadRequest(new { error = "Няма потребител или парола." });

            // Only the digits of the PIN are kept and sent. For example, "12-34" becomes "1234"
            // and passes, while "12ab" becomes "12" and is refused.
            var pinDigits = new string(pin.Where(char.IsDigit).ToArray());
            if (pinDigits.Length < 4)
                return Results.BadRequest(new { error = "Паролата трябва да са поне 4 цифри." });

            try
            {
                // LoginAsync signals failure by throwing. Its message goes back with status 401,
                // and no session is written.
                var (sessionId, operatorName) =
                    await FastWebReportsSession.LoginAsync(settings, username, pinDigits);

                WriteSession(context, sessionId, operatorName);
                return Results.Json(new { ok = true, operatorName, user = username });
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status401Unauthorized);
            }
        });

        _app.MapPost("/api/logout", (HttpContext context) =>
        {
            // The "user" cookie is removed here, before HandleLogout builds the response.
            context.Response.Cookies.Delete("user");
            return HandleLogout(context);
        });

        _app.MapGet("/api/databases", () => Results.Ok(new
        {
            server = LocalSqlDiscovery.DefaultSqlServerName,
            databases = TelbebexSqlIntegration.ReadTelbebexDatabaseNames(),
        }));

        _app.MapGet("/api/objects", async (HttpContext context) =>
        {
            // Every data endpoint starts with this check; without a connection string it answers
            // 401 with the error text that was given.
            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            try
            {
                var rows = await ListObjectsAsync(connectionString!);
                // A null scope means no object restriction, so all objects are returned. Otherwise
                // only rows whose id is in the scope are kept. ReadId copes with whatever type the
                // database returned for ID.
                var scope = FastWebReportsSession.ResolveScope(settings, context, null);
                return Results.Ok(scope is null ? rows : rows.Where(row => scope.Contains(ReadId(row["id"]))).ToList());
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/partners", async (HttpContext context, string? q) =>
        {
            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            try
            {
                // A null q is treated as empty; SearchPartnersAsync returns an empty list for
                // input without tokens.
                var rows = await SearchPartnersAsync(connectionString!, q ?? "");
                return Results.Ok(rows);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/lookup", async (
            HttpContext context,
            string? kind,
            string? value,
            string? objects) =>
        {
            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            try
            {
                // The kind defaults to "sales" and is lower-cased before LookupSqlFor is asked for
                // its SQL. A null result means the kind is unknown and gives 400.
                var kindName = (kind ?? "sales").Trim().ToLowerInvariant();
                var objectScope = FastWebReportsSession.ResolveScope(settings, context, objects);
                var lookupValue = (value ?? "").Trim();
                var sql = LookupSqlFor(kindName, objectScope);
                if (sql is null)
                    return Results.BadRequest(new { error = "Unknown lookup kind" });

                await using var lookupConn = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
                await lookupConn.OpenAsync();
                await using var lookupCmd = lookupConn.CreateCommand();
                AddParameter(lookupCmd, "@value", SqlDbType.NVarChar, lookupValue);
                // The scope parameters are added to lookupCmd itself, next to @value, because the
                // text and its parameters must travel on the same command.
                lookupCmd.CommandText = ApplyObjectScope(sql, "o.[ObjectID]", objectScope, lookupCmd);

                await using var lookupReader = await lookupCmd.ExecuteReaderAsync();
                // Only the first row is used. Column names and values are sent as two lists in
                // matching order.
                if (!await lookupReader.ReadAsync())
                    return Results.Json(new { error = "Няма намерен ред." }, statusCode: StatusCodes.Status404NotFound);

                var names = new List<string>();
                for (var i = 0; i < lookupReader.FieldCount; i++)
                    names.Add(lookupReader.GetName(i));

                var values = new List<object?>();
                for (var i = 0; i < lookupReader.FieldCount; i++)
                    values.Add(FormatValue(lookupReader.GetValue(i)));

                return Results.Ok(new { columns = names, values });
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/goods", async (HttpContext context, string? q) =>
        {
            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            try
            {
                var rows = await SearchGoodsAsync(connectionString!, q ?? "");
                return Results.Ok(rows);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/report", async (
            HttpContext context,
            string? kind,
            string? from,
            string? to,
            string? objects,
            string? operTypes,
            string? currencyType,
            string? docStatus,
            string? excludeAccounting,
            string? fiscal,
            string? partnerId,
            string? goodId,
            string? partnerText,
            string? goodText,
            string? hideCost) =>
        {
            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            // Unparsable or missing dates become null. Parsed dates lose their time part, so
            // "2024-03-05 17:30" gives midnight of that day.
            DateTime? fromDate = DateTime.TryParse(from, out var f) ? f.Date : null;
            DateTime? toDate = DateTime.TryParse(to, out var tt) ? tt.Date : null;
            var filters = TelbebexFilterHost.ParseFilters(
                objects, operTypes, currencyType, docStatus, excludeAccounting, fiscal);
            // Cost columns are hidden only when hideCost is exactly "1"; further down the
            // session's rights can hide them anyway.
            var hideCostOutput = hideCost == "1";
            var kindName = (kind ?? "sales").Trim();
            var partnerPick = ReadId(partnerId);
            var goodPick = ReadId(goodId);

            // The user's rights come from the session: blocked reports, allowed operation types,
            // cost columns and (in ResolveScope) objects.
            if (!TrySession(context, out var session) || session.Access is not { } access)
                return Results.Json(new { error = "Няма вход." }, statusCode: StatusCodes.Status401Unauthorized);
            // In locked mode only kinds that OperatorMayRun allows may run. The "all" kind skips
            // the Kinds check, but every other kind must be in access.Kinds.
            if (OperatorLocked(session) && !OperatorMayRun(session.UserId, kindName, [], null))
                return Results.Json(new { error = OperatorDenied }, statusCode: StatusCodes.Status403Forbidden);
            if (!kindName.Equals("all", StringComparison.OrdinalIgnoreCase) && !access.Kinds.Contains(kindName))
                return Results.Json(new { error = "Нямате право за тази справка." }, statusCode: StatusCodes.Status403Forbidden);
            var allowedTypes = AllowedOperationTypes(access);
            // Picked operation types are cut down to the allowed ones; no pick means every allowed
            // type. For example, picked [1, 2, 9] with allowed [1, 2, 3] gives [1, 2], and picked
            // [9] gives an empty array.
            var operTypeList = filters.OperTypes is { Length: > 0 } picked ? picked.Intersect(allowedTypes).ToArray() : allowedTypes;
            // OR-ing with the right means a request can hide cost columns but can never show them
            // to a user without ShowCost.
            hideCostOutput |= !access.ShowCost;

            try
            {
                // Scope is resolved inside the try block, so an exception it throws becomes a 500
                // with its message.
                var objectScope = FastWebReportsSession.ResolveScope(settings, context, objects);
                var rows = await FetchReportAsync(
                    connectionString!,
                    kindName,
                    fromDate,
                    toDate,
                    filters.Objects,
                    objectScope,
                    operTypeList,
                    filters.RequirePartner,
                    partnerPick > 0 ? partnerPick : null,
                    goodPick > 0 ? goodPick : null,
                    partnerText,
                    goodText,
                    hideCostOutput);

                return Results.Ok(rows);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/mi-reports", (HttpContext context) =>
        {
            // Catalog reports, their filters and their columns are all refused in restricted mode
            // with OperatorDenied.
            if (FastWebReportsSession.IsRestricted(context))
                return Results.Json(new { error = OperatorDenied }, statusCode: StatusCodes.Status403Forbidden);

            return Results.Ok(TelbebexReportCatalog.List());
        });

        _app.MapGet("/api/mi-filters", (HttpContext context, string? id) =>
        {
            if (FastWebReportsSession.IsRestricted(context))
                return Results.Json(new { error = OperatorDenied }, statusCode: StatusCodes.Status403Forbidden);

            var report = TelbebexReportFields.Load(id);
            // An unknown or missing id gives NoFilters instead of null.
            return Results.Ok(report?.Filters ?? TelbebexReportFields.NoFilters);
        });

        _app.MapGet("/api/mi-columns", async (HttpContext context, string? id) =>
        {
            if (FastWebReportsSession.IsRestricted(context))
                return Results.Json(new { error = OperatorDenied }, statusCode: StatusCodes.Status403Forbidden);

            if (!TryResolveSqlAccess(settings, context, out var connectionString, out var error))
                return Results.Json(new { error }, statusCode: StatusCodes.Status401Unauthorized);

            // Cost columns are hidden unless a session exists and its access grants ShowCost; a
            // missing session or missing access both hide them.
            var hideCost = !TrySession(context, out var session) || session.Access?.ShowCost != true;
            try
            {
                var report = TelbebexReportFields.Load(id);
                if (report is not null)
                {
                    var schema = await ReportSchema.GetAsync(connectionString!);
                    return Results.Ok(new
                    {
                        groups = BuildFieldGroups(report.Fields, schema, hideCost),
                        hideCost,
                    });
                }

                // An unknown report id answers with an empty groups list, not an error.
                return Results.Ok(new { groups = Array.Empty<object>(), hideCost });
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        _app.MapGet("/api/my-reports", (HttpContext context) =>
        {
            if (!TrySession(context, out var session))
                return Results.Json(new { error = "Няма вход." }, statusCode: StatusCodes.Status401Unauthorized);
            return Results.Ok(new
            {
                reports = FastWebReportsCustomStore.LoadAll(session.UserId).Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    objectScope = r.ObjectScope,
                    fieldCount = r.Fields.Count,
                    updatedUtc = r.UpdatedUtc,
                }),
            });
        });

        _app.MapPost("/api/my-reports", async (HttpContext context) =>
        {
            if (!TrySession(context, out var session))
                return Results.Json(new { error = "Няма вход." }, statusCode: StatusCodes.Status401Unauthorized);
            var body = await context.Request.ReadFromJsonAsync<MyReportSaveBody>();
            var name = (body?.Name ?? "").Trim();
            if (name.Length == 0)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return Results.Json(new { error = "Въведете име на справката." });
            }

            // A report needs a name and at least one field. Both checks happen before anything is
            // loaded or saved.
            if (body?.Fields is not { Length: > 0 })
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return Results.Json(new { error = "Изберете поне една колона." });
            }

            try
            {
                // The saved report is loaded only when an Id was sent, so its fields can supply
                // values the request leaves out. A missing Id gets a new GUID in "N" form, 32 hex
                // digits with no hyphens.
                var existing = string.IsNullOrWhiteSpace(body.Id)
                    ? null
                    : FastWebReportsCustomStore.LoadAll(session.UserId).FirstOrDefault(r => r.Id == body.Id.Trim());
                var id = string.IsNullOrWhiteSpace(body.Id)
                    ? Guid.NewGuid().ToString("N")
                    : body.Id.Trim();
                // Blank field ids are left out. The set is used to skip expressions whose column
                // is already in Fields.
                var columnIds = body.Fields.Select(f => f.Id).Where(s => !string.IsNullOrWhiteSpace(s)).ToHashSet(StringComparer.Ordinal);
                var existingById = existing?.Fields.ToDictionary(f => f.Id, StringComparer.Ordinal)
                    ?? new Dictionary<string, CustomReportField>(StringComparer.Ordinal);
                var expressionOnly = new List<CustomReportField>();
                // Expressions without a formula or id are skipped, and so are those whose id is
                // already a column. Any other expression must name a field of the saved report, or
                // the save fails with 400. Its flags are copied from the saved field, and only the
                // label and formula come from the request.
                foreach (var expr in body.Expressions ?? [])
                {
                    if (string.IsNullOrWhiteSpace(expr.Formula) || string.IsNullOrWhiteSpace(expr.Id))
                        continue;
                    if (columnIds.Contains(expr.Id))
                        continue;
                    if (!existingById.TryGetValue(expr.Id, out var kept))
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                        return Results.Json(new { error = "Формула се задава в колона Изразяване." });
                    }

                    expressionOnly.Add(new CustomReportField
                    {
                        Id = kept.Id,
                        Label = !string.IsNullOrWhiteSpace(expr.Label) ? expr.Label.Trim() : kept.Label,
                        IsCost = kept.IsCost,
                        Aggregated = kept.Aggregated,
                        Hidden = kept.Hidden,
                        NonAdditive = kept.NonAdditive,
                        IsFormula = true,
                        Formula = expr.Formula.Trim(),
                    });
                }

                // Fields from the request come first and expression-only fields after them, in the
                // saved order.
                var allFields = body.Fields.Concat(expressionOnly).ToArray();
                FastWebReportsCustomStore.Save(session.UserId, new CustomReport
                {
                    Id = id,
                    Name = name,
                    Fields = allFields.Select(f => new CustomReportField
                    {
                        Id = f.Id,
                        Label = f.Label.Trim(),
                        IsCost = f.IsCost,
                        Aggregated = f.Enabled || f.Aggregated || f.IsSortable || !string.IsNullOrWhiteSpace(f.Role),
                        Hidden = f.Hidden || !(f.Enabled || f.Aggregated || f.IsSortable || !string.IsNullOrWhiteSpace(f.Role)),
                        NonAdditive = f.NonAdditive ?? existingById.GetValueOrDefault(f.Id)?.NonAdditive,
                        Role = f.Role,
                        TemplateId = f.TemplateId,
                        Section = f.Section,
                        TotalBehavior = f.TotalBehavior,
                        ColumnWidth = f.ColumnWidth,
                        RowGroupIndex = f.RowGroupIndex,
                        Alignment = f.Alignment,
                        ValueFormat = f.ValueFormat ?? ((f.LookupKind ?? "").Trim().Equals("goodCode", StringComparison.OrdinalIgnoreCase) ? "txtCode" : null),
                        CatalogKind = f.CatalogKind,
                        LookupKind = f.LookupKind,
                        SummaryFunction = f.SummaryFunction,
                        SortOrder = f.SortOrder ?? ((f.Role ?? "").Trim().Equals("columns", StringComparison.OrdinalIgnoreCase) ? "ascending" : null),
                        ParameterName = f.ParameterName,
                        ParameterType = f.ParameterType,
                        ParameterValue = f.ParameterValue,
                        IsFormula = f.IsFormula,
                        Formula = string.IsNullOrWhiteSpace(f.Formula)
                            ? existingById.GetValueOrDefault(f.Id)?.Formula
                            : f.Formula.Trim(),
                    }).ToList(),
                    Filters = body.Filters is null
                        ? TelbebexReportFields.NoFilters
                        : TelbebexReportFields.NormalizeFilters(new TelbebexReportFilters(
                            body.Filters.Objects,
                            body.Filters.OperTypes,
                            body.Filters.CurrencyType ?? 2,
                            body.Filters.DocStatus ?? 0,
                            body.Filters.ExcludeAccounting ?? 0,
                            body.Filters.Fiscal ?? 0,
                            string.IsNullOrWhiteSpace(body.Filters.WithPartner) ? "all" : body.Filters.WithPartner,
                            body.Filters.PartnerOther ?? 99,
                            body.Filters.PartnerGroups,
                            body.Filters.PartnerId,
                            body.Filters.GoodId,
                            body.Filters.PartnerText,
                            body.Filters.GoodText)),
                    ObjectScope = TelbebexReportFields.NormalizeObjectScope(body.ObjectScope),
                });

                return Results.Ok(new { ok = true, id });
            }
            catch (Exception ex)
            {
                // Any failure in loading, building or saving is sent back as 400 with the
                // exception message.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return Results.Json(new { error = ex.Message });
            }
        });

        _app.MapDelete("/api/my-reports/{id}", (HttpContext context, string id) =>
        {
            if (!TrySession(context, out var session))
                return Results.Json(new { error = "Няма вход." }, statusCode: StatusCodes.Status401Unauthorized);
            try
            {
                // A null id becomes empty before Delete is called; ok carries whatever Delete
                // returns.
                var ok = FastWebReportsCustomStore.Delete(session.UserId, id ?? "");
                return Results.Ok(new { ok });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return Results.Json(new { error = ex.Message });
            }
        });

        // The server starts with the token from _cts, and the port is recorded only after that
        // succeeds.
        await _app.StartAsync(_cts.Token);
        Port = port;
    }

    /// <summary>
    /// A boxed int is returned as is. Anything else is parsed from its text, and 0 is returned when
    /// that fails. For example, 42L gives 42, "17" gives 17, and null or "abc" give 0.
    /// </summary>
    private static int ReadId(object? value) =>
        value is int i ? i : int.TryParse(value?.ToString(), out i) ? i : 0;

    /// <summary>
    /// Lists objects not marked Deleted = -1, sorted by name. A NULL Deleted counts as 0, and a
    /// NULL name becomes an empty string.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ListObjectsAsync(string connectionString)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Objects whose Deleted is 0 or any value other than -1 are still listed.
        cmd.CommandText = """
            SELECT [ID], [Name]
            FROM [Objects]
            WHERE ISNULL([Deleted], 0) <> -1
            ORDER BY [Name]
            """;
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            rows.Add(new Dictionary<string, object?>
            {
                ["id"] = reader.GetValue(0),
                ["name"] = (reader.IsDBNull(1) ? "" : reader.GetString(1)).Trim(),
            });
        }

        return rows;
    }

    /// <summary>
    /// Runs two queries built from the same templates: a summary that returns a count and a total,
    /// then the row list. The result is a dictionary with count, shown, limit, total and rows.
    /// </summary>
    private static async Task<Dictionary<string, object?>> FetchReportAsync(
        string connectionString,
        string kind,
        DateTime? from,
        DateTime? to,
        int[]? picks,
        IReadOnlyList<int>? objectScope,
        int[] allTypes,
        bool requirePartner,
        int? partnerId,
        int? goodId,
        string? partnerText,
        string? goodText,
        bool hideCost)
    {
        var schema = await ReportSchema.GetAsync(connectionString);
        await LoadOperTypeNamesAsync(connectionString);
        // LoadOperTypeNamesAsync is awaited before SqlFor builds the SQL text.
        var (summarySql, listSql, withDates) = SqlFor(kind, allTypes, schema, hideCost);
        // The object column depends on the kind's main table alias: s for stock, p for payments, o
        // for everything else.
        var column = kind switch
        {
            "stock" => "s.[ObjectID]",
            "payments" => "p.[ObjectID]",
            _ => "o.[ObjectID]",
        };
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        await using var summary = conn.CreateCommand();
        summary.CommandTimeout = 120;
        // Each command gets its own full chain of Apply calls, because the chain adds parameters
        // to the command it is given. Reusing text built on another command would leave its
        // parameters unbound.
        summary.CommandText = ApplyCatalogFilters(
            ApplyPartner(ApplyPick(ApplyObjectScope(summarySql, column, objectScope, summary), column, picks, summary), requirePartner),
            kind,
            partnerId,
            goodId,
            partnerText,
            goodText,
            summary);
        Bind(summary, withDates, from, to);
        await using var summaryReader = await summary.ExecuteReaderAsync();
        // The summary must return a row: column 0 is the count, with NULL read as 0, and column 1
        // is the total, with NULL passed on as null.
        if (!await summaryReader.ReadAsync())
            throw new InvalidOperationException("Няма отговор от базата.");

        var count = summaryReader.IsDBNull(0) ? 0 : Convert.ToInt32(summaryReader.GetValue(0));
        var total = summaryReader.IsDBNull(1)
            ? null
            : FormatValue(summaryReader.GetValue(1));
        // The summary reader is closed before the list command runs, because a SqlConnection
        // without MARS cannot run a second command while a reader is open.
        await summaryReader.CloseAsync();

        await using var list = conn.CreateCommand();
        list.CommandTimeout = 120;
        list.CommandText = ApplyCatalogFilters(
            ApplyPartner(ApplyPick(ApplyObjectScope(listSql, column, objectScope, list), column, picks, list), requirePartner),
            kind,
            partnerId,
            goodId,
            partnerText,
            goodText,
            list);
        Bind(list, withDates, from, to);
        await using var listReader = await list.ExecuteReaderAsync();
        var rows = ReadRows(listReader);

        return new Dictionary<string, object?>
        {
            ["count"] = count,
            ["shown"] = rows.Count,
            ["limit"] = RowLimit,
            ["total"] = total,
            ["rows"] = rows,
        };
    }

    private static string ApplyObjectScope(string sql, string column, IReadOnlyList<int>? scope, SqlCommand cmd)
    {
        if (!sql.Contains("/*scope*/", StringComparison.Ordinal))
            return sql;

        if (scope is null)
            return sql.Replace("/*scope*/", "");

        if (scope.Count == 0)
            return sql.Replace("/*scope*/", "AND 1 = 0");

        var names = new List<string>();
        for (var i = 0; i < scope.Count; i++)
        {
            var name = "@scope" + i;
            names.Add(name);
            cmd.Parameters.Add(name, SqlDbType.Int).Value = scope[i];
        }

        var inList = string.Join(", ", names);
        return sql.Replace("/*scope*/", $"AND {column} IN ({inList})");
    }

    private static string ApplyPick(string sql, string column, int[]? picks, SqlCommand cmd)
    {
        if (!sql.Contains("/*pick*/", StringComparison.Ordinal))
            return sql;

        if (picks is null || picks.Length == 0)
            return sql.Replace("/*pick*/", "");

        var names = new List<string>();
        for (var i = 0; i < picks.Length; i++)
        {
            var name = "@pick" + i;
            names.Add(name);
            cmd.Parameters.Add(name, SqlDbType.Int).Value = picks[i];
        }

        var inList = string.Join(", ", names);
        return sql.Replace("/*pick*/", $"AND {column} IN ({inList})");
    }

    private static string ApplyPartner(string sql, bool requirePartner)
    {
        if (!sql.Contains("/*partner*/", StringComparison.Ordinal))
            return sql;

        // When a partner is required, lines whose PartnerID is NULL or 0 are dropped; otherwise
        // the marker just disappears.
        return sql.Replace("/*partner*/", requirePartner ? "AND ISNULL(o.[PartnerID], 0) <> 0" : "");
    }

    private static string ApplyCatalogFilters(
        string sql,
        string kind,
        int? partnerId,
        int? goodId,
        string? partnerText,
        string? goodText,
        SqlCommand cmd)
    {
        // Payments filter on p.[PartnerID] and stock filters goods on g.[ID]; every other kind
        // uses the o.[PartnerID] and o.[GoodID] line columns.
        var partnerClause = string.Equals(kind, "payments", StringComparison.OrdinalIgnoreCase)
            ? "AND p.[PartnerID] = @partnerId"
            : "AND o.[PartnerID] = @partnerId";
        var goodClause = string.Equals(kind, "stock", StringComparison.OrdinalIgnoreCase)
            ? "AND g.[ID] = @goodId"
            : "AND o.[GoodID] = @goodId";
        var partnerColumn = string.Equals(kind, "payments", StringComparison.OrdinalIgnoreCase) ? "p.[PartnerID]" : "o.[PartnerID]";
        var goodColumn = string.Equals(kind, "stock", StringComparison.OrdinalIgnoreCase) ? "g.[ID]" : "o.[GoodID]";

        sql = ApplyOptionalId(sql, "/*partnerPick*/", partnerClause, partnerId, cmd, "@partnerId");
        sql = ApplyOptionalId(sql, "/*goodPick*/", goodClause, goodId, cmd, "@goodId");
        sql = ApplyTextSlot(sql, "/*partnerText*/", partnerText, cmd, "@pq", partnerColumn, true);
        sql = ApplyTextSlot(sql, "/*goodText*/", goodText, cmd, "@gq", goodColumn, false);
        return sql;
    }

    private static string ApplyTextSlot(
        string sql,
        string token,
        string? query,
        SqlCommand cmd,
        string prefix,
        string idColumn,
        bool partner)
    {
        if (!sql.Contains(token, StringComparison.Ordinal))
            return sql;

        var tokens = SearchTokens(query, out var multi);
        if (tokens.Count == 0)
            return sql.Replace(token, "");

        var parts = new List<string>();
        var alias = partner ? "pf" : "gf";
        for (var i = 0; i < tokens.Count; i++)
        {
            var name = prefix + i;
            cmd.Parameters.Add(name, SqlDbType.NVarChar, 120).Value = "%" + LikeContains(tokens[i]) + "%";
            var pattern = partner
                ? PartnerLikeFields(alias, name, tokens[i], multi)
                : GoodLikeFields(alias, name, tokens[i], multi);
            parts.Add($"({pattern})");
        }

        var table = partner ? "[Partners]" : "[Goods]";
        return sql.Replace(
            token,
            $"AND {idColumn} IN (SELECT {alias}.[ID] FROM {table} {alias} WHERE ISNULL({alias}.[Deleted], 0) = 0 AND {string.Join(" AND ", parts)})");
    }

    /// <summary>
    /// A single non-numeric token is matched only against Company. A single all-digit token also
    /// checks Code, TaxNo and Bulstat. Several tokens add Company2 as well. ISNULL makes NULL
    /// columns compare as empty text.
    /// </summary>
    private static string PartnerLikeFields(string alias, string name, string token, bool multi)
    {
        var digits = token.All(char.IsDigit);
        if (!multi && !digits)
            return $"{alias}.[Company] LIKE {name}";

        if (!multi)
            return $"{alias}.[Company] LIKE {name} OR ISNULL({alias}.[Code], N'') LIKE {name} OR ISNULL({alias}.[TaxNo], N'') LIKE {name} OR ISNULL({alias}.[Bulstat], N'') LIKE {name}";

        return $"{alias}.[Company] LIKE {name} OR ISNULL({alias}.[Company2], N'') LIKE {name} OR ISNULL({alias}.[Code], N'') LIKE {name} OR ISNULL({alias}.[TaxNo], N'') LIKE {name} OR ISNULL({alias}.[Bulstat], N'') LIKE {name}";
    }

    /// <summary>
    /// Name, Name2 and Code are always searched, and several tokens add Catalog1–3 and Description.
    /// Barcodes are searched only for all-digit tokens of at least four characters, so "5901"
    /// checks them and "590" does not.
    /// </summary>
    private static string GoodLikeFields(string alias, string name, string token, bool multi)
    {
        var fields = new List<string>
        {
            $"{alias}.[Name] LIKE {name}",
            $"ISNULL({alias}.[Name2], N'') LIKE {name}",
            $"ISNULL({alias}.[Code], N'') LIKE {name}",
        };
        if (multi)
        {
            fields.Add($"ISNULL({alias}.[Catalog1], N'') LIKE {name}");
            fields.Add($"ISNULL({alias}.[Catalog2], N'') LIKE {name}");
            fields.Add($"ISNULL({alias}.[Catalog3], N'') LIKE {name}");
            fields.Add($"ISNULL({alias}.[Description], N'') LIKE {name}");
        }

        if (token.All(char.IsDigit) && token.Length >= 4)
        {
            fields.Add($"ISNULL({alias}.[BarCode1], N'') LIKE {name}");
            fields.Add($"ISNULL({alias}.[BarCode2], N'') LIKE {name}");
            fields.Add($"ISNULL({alias}.[BarCode3], N'') LIKE {name}");
        }

        return string.Join(" OR ", fields);
    }

    /// <summary>
    /// Trims the text, gives null for empty input and cuts anything longer to its first 80
    /// characters.
    /// </summary>
    private static string? CleanQuery(string? value)
    {
        var q = (value ?? "").Trim();
        if (q.Length == 0)
            return null;

        return q.Length > 80 ? q[..80] : q;
    }

    /// <summary>
    /// A null id removes the marker. Otherwise the parameter is added and the marker is replaced by
    /// the clause that refers to it.
    /// </summary>
    private static string ApplyOptionalId(string sql, string token, string clause, int? id, SqlCommand cmd, string parameterName)
    {
        if (!sql.Contains(token, StringComparison.Ordinal))
            return sql;

        if (id is null)
            return sql.Replace(token, "");

        AddInt(cmd, parameterName, id);
        return sql.Replace(token, clause);
    }

    private static async Task<List<Dictionary<string, object?>>> SearchPartnersAsync(string connectionString, string? query)
    {
        // Input with no tokens returns an empty list before any connection is opened.
        var tokens = SearchTokens(query, out var multi);
        if (tokens.Count == 0)
            return [];

        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 30;

        var parts = new List<string>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var name = "@t" + i;
            cmd.Parameters.Add(name, SqlDbType.NVarChar, 120).Value = "%" + LikeContains(tokens[i]) + "%";
            // The field choice for each token follows the same rules as PartnerLikeFields, using
            // the p alias.
            var digits = tokens[i].All(char.IsDigit);
            string pattern;
            if (!multi && !digits)
                pattern = $"p.[Company] LIKE {name}";
            else if (!multi)
                pattern = $"p.[Company] LIKE {name} OR ISNULL(p.[Code], N'') LIKE {name} OR ISNULL(p.[TaxNo], N'') LIKE {name} OR ISNULL(p.[Bulstat], N'') LIKE {name}";
            else
                pattern = $"p.[Company] LIKE {name} OR ISNULL(p.[Company2], N'') LIKE {name} OR ISNULL(p.[Code], N'') LIKE {name} OR ISNULL(p.[TaxNo], N'') LIKE {name} OR ISNULL(p.[Bulstat], N'') LIKE {name}";
            parts.Add($"({pattern})");
        }

        // Only the first token sets the ranking. Partners whose Company or Code starts with it
        // come first, then the rest by Company, up to 40 rows.
        cmd.Parameters.Add("@prefix", SqlDbType.NVarChar, 120).Value = LikeContains(tokens[0]) + "%";
        cmd.CommandText = $"""
            SELECT TOP (40)
                p.[ID],
                p.[Company],
                ISNULL(p.[Code], N''),
                ISNULL(p.[Bulstat], N'')
            FROM [Partners] p
            WHERE ISNULL(p.[Deleted], 0) = 0
              AND {string.Join(" AND ", parts)}
            ORDER BY CASE
                WHEN p.[Company] LIKE @prefix OR ISNULL(p.[Code], N'') LIKE @prefix THEN 0
                ELSE 1 END, p.[Company]
            """;

        return await ReadSearchRowsAsync(cmd, partner: true);
    }
}
