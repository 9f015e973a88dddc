/*
 * Serves the reports web host's login and data endpoints. LoginAsync calls SignInAsync, which
 * checks the reports device, finds a matching ERP user and verifies the password, then stores a
 * new WebSession in the shared Sessions map. The other endpoints look up that session with
 * TrySession and answer 401 without one. They then call a data helper and turn any thrown
 * exception into a 400 JSON error carrying its message. Operator-locked sessions get an empty
 * field list and cannot save reports.
 */
using System.Data;
using System.Text.Json;
using System.Linq;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services;

/// <summary>
/// Собствен уеб хост за справките. Имената и паролите се сверяват
/// с потребителите в Telbebex.
/// </summary>
public sealed partial class FastWebReportsHost
{
    private sealed partial class ReportRoutes
    {
        internal async Task<Microsoft.AspNetCore.Http.IResult> LoginAsync(PasswordLoginBody body, Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // Only the name is trimmed; the password is used exactly as typed, so spaces in it
            // count.
            string name = (body.Name ?? "").Trim();
            string password = body.Password ?? "";
            if (name.Length == 0 || password.Length == 0)
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Въведете име и парола." }, statusCode: 400);
            // A null session means sign-in failed, and error and status then carry SignInAsync's
            // 403 or 401 reply to the client unchanged.
            var (sessionId, session, error, status) = await SignInAsync(settings, name, password);
            if (session == null)
                return Microsoft.AspNetCore.Http.Results.Json(new { error }, statusCode: status);
            // The session is written to the response before the access data is built, so the
            // client is signed in even if a later await throws.
            WriteSession(ctx, sessionId!, session.Name);
            ReportAccess access = await BuildReportAccessAsync(connectionString, session.UserId);
            ReportSchema schema = await ReportSchema.GetAsync(connectionString);
            string company = await ReadCompanyAsync(connectionString);
            return Microsoft.AspNetCore.Http.Results.Json(AccessPayload(session.Name, access, schema, session.UserId, database, company, OperatorLocked(session)));
        }

        /// <summary>
        /// Checks the reports device and the user's name (or code) and password against the ERP,
        /// and opens an in-memory session. Both logins, by password and by PIN, go through here.
        /// </summary>
        internal static async Task<(string? SessionId, WebSession? Session, string Error, int Status)> SignInAsync(AppSettings settings, string name, string password)
        {
            // The device is read again on every sign-in, so switching it off blocks new logins
            // from then on.
            MobileDeviceManager.Models.Device device = await FastWebReportsDevice.FindAsync(new DatabaseService());
            if (device == null || !device.IsActive)
                return (null, null, "Справките не са активирани.", 403);
            // Sign-in is refused here only when the device is not set for all users, has no
            // selected ids and has no positive UserId. For example, UserId 5 with an empty
            // selection passes, and AllowsUser then decides for each user.
            if (device.UserId != FastWebReportsDevice.AllUsersId && FastWebReportsDevice.SelectedUserIds(device).Count == 0 && device.UserId <= 0)
                return (null, null, "Няма избрани потребители за справките.", 403);
            TelbebexDbService sql = new TelbebexDbService();
            // A fresh connection is built from the settings on each call; missing server,
            // database, user or password values become empty strings.
            sql.SetConnectionString(settings.SqlServer ?? "", settings.SqlDatabase ?? "", settings.SqlUser ?? "", settings.SqlPassword ?? "", settings.SqlWindowsAuth);
            IEnumerable<dynamic> users = await sql.GetUsersAsync();
            // matchedId stays null unless a user both matches the name and passes the password
            // check, and that null is what yields the 401 below.
            int? matchedId = default;
            string matchedName = "";
            int matchedLevel = 0;
            foreach (dynamic user in users)
            {
                // Rows whose deleted value is null or false are kept; only rows marked true are
                // skipped.
                if (user.deleted != true)
                {
                    string userName = (((string)user.name) ?? "").Trim();
                    string code = (((string)user.code) ?? "").Trim();
                    // A user may sign in with either the accounting-system name or the code,
                    // compared without regard to case. The caller trims the typed name, so
                    // surrounding spaces in either value never block a match.
                    if ((userName.Equals(name, StringComparison.OrdinalIgnoreCase) || code.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The dynamic id is cast straight to int, so a non-integer id throws out
                        // of SignInAsync.
                        int id = (int)user.id;
                        // Достъпът се ограничава от настройката на уреда.
                        if (FastWebReportsDevice.AllowsUser(device, id))
                        {
                            // Сверка на паролата с тази от Telbebex.
                            if (await sql.VerifyUserCredentialAsync(id, password))
                            {
                                matchedId = id;
                                // When the ERP name is empty the code becomes the session name, so
                                // a user with no name and code "K7" is shown as "K7".
                                matchedName = (userName.Length > 0 ? userName : code);
                                // A missing or non-numeric level becomes 0. Level 0 together with
                                // the operator-restricted setting locks the session (OperatorLocked).
                                try { matchedLevel = Convert.ToInt32(user.user_level); } catch { matchedLevel = 0; }
                                // The first user in list order that matches, is allowed and has
                                // the right password wins. A matching user whose password fails
                                // does not stop the loop, so another user with the same name or
                                // code is still tried.
                                break;
                            }
                        }
                    }
                }
            }
            if (matchedId == null)
                return (null, null, "Грешно име или парола, или потребителят няма достъп.", 401);
            // The "N" format gives 32 hex digits with no hyphens, and this value becomes the
            // session key.
            string sessionId = Guid.NewGuid().ToString("N");
            WebSession session = new WebSession
            {
                UserId = matchedId.Value,
                Name = matchedName,
                UserLevel = matchedLevel
            };
            // Later requests find the session through this shared map, which TrySession reads.
            Sessions[sessionId] = session;
            return (sessionId, session, "", 200);
        }

        /// <summary>
        /// No session is needed here; the reply lists just the one configured database.
        /// </summary>
        internal Microsoft.AspNetCore.Http.IResult ApiMeta()
        {
            return Microsoft.AspNetCore.Http.Results.Json(new
            {
                databases = new[] { database }
            });
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiObjectsAsync(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            try
            {
                ReportAccess access = await BuildReportAccessAsync(connectionString, session.UserId);
                List<Dictionary<string, object>> rows = await ListObjectsAsync(connectionString);
                // Without access to all objects, only rows whose id is in the user's ObjectIds are
                // kept. The HashSet keeps each check constant-time. A row lacking an "id" key
                // throws and ends in the 400 branch.
                if (!access.AllObjects)
                {
                    HashSet<int> allowed = new HashSet<int>(access.ObjectIds);
                    rows = rows.Where(row => allowed.Contains(ReadId(row["id"]))).ToList();
                }
                // allowAll tells the client whether the list was filtered by access.
                return Microsoft.AspNetCore.Http.Results.Json(new { rows, allowAll = access.AllObjects });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiPartnersAsync(Microsoft.AspNetCore.Http.HttpContext ctx, string q)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            try
            {
                // Any signed-in user may search partners; no access filter is applied and q is
                // passed on as given.
                List<Dictionary<string, object>> rows = await SearchPartnersAsync(connectionString, q);
                return Microsoft.AspNetCore.Http.Results.Json(new { rows });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiLookupsAsync(Microsoft.AspNetCore.Http.HttpContext ctx, string kind, string q, string list)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            try
            {
                // Only the exact string "1" turns list mode on; null, "true" or any other value
                // gives false.
                List<Dictionary<string, object>> rows = await SearchLookupAsync(connectionString, kind, q, list == "1");
                return Microsoft.AspNetCore.Http.Results.Json(new { rows });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiGoodsAsync(Microsoft.AspNetCore.Http.HttpContext ctx, string q)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            try
            {
                List<Dictionary<string, object>> rows = await SearchGoodsAsync(connectionString, q);
                return Microsoft.AspNetCore.Http.Results.Json(new { rows });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        }

        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiTableFieldsAsync(Microsoft.AspNetCore.Http.HttpContext ctx, string kind)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            // An unknown kind or a locked operator gets an empty field list with status 200, not
            // an error.
            if (!TelbebexReports.IsKind(kind) || OperatorLocked(session))
                return Microsoft.AspNetCore.Http.Results.Json(new { fields = Array.Empty<object>() });
            try
            {
                ReadSavedReports(session.UserId);
                ReportAccess costAccess = await BuildReportAccessAsync(connectionString, session.UserId);
                // Cost fields are hidden by passing the inverse of ShowCost, so users without cost
                // rights do not see them.
                return Microsoft.AspNetCore.Http.Results.Json(new { fields = await TelbebexReports.TableFieldsAsync(connectionString, kind, session.UserId, !costAccess.ShowCost) });
            }
            catch (Exception ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        }

        /// <summary>
        /// The checks run in this order: session (401), operator lock (403), body parse (400), name
        /// present (400), name length (400), save rights (403). Only then is the report written.
        /// </summary>
        internal async Task<Microsoft.AspNetCore.Http.IResult> ApiSavedPutAsync(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            if (!TrySession(ctx, out WebSession session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Няма вход." }, statusCode: 401);
            if (OperatorLocked(session))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "В ограничен режим операторът не може да променя колоните." }, statusCode: 403);
            SavedReportBody body;
            // Malformed JSON lands in the catch; a body of JSON null parses to null and is
            // rejected by the next check.
            try { body = await Microsoft.AspNetCore.Http.HttpRequestJsonExtensions.ReadFromJsonAsync<SavedReportBody>(ctx.Request); }
            catch { return Microsoft.AspNetCore.Http.Results.Json(new { error = "Невалидна справка." }, statusCode: 400); }
            if (body == null || string.IsNullOrWhiteSpace(body.Name))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Въведете име на справката." }, statusCode: 400);
            string name = body.Name.Trim();
            // The 80-character limit applies after trimming, so surrounding spaces do not count
            // toward it.
            if (name.Length > 80)
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Името е твърде дълго." }, statusCode: 400);
            ReportAccess access = await BuildReportAccessAsync(connectionString, session.UserId);
            // CanSave judges the group and item against this user's fresh access, so rights are
            // not taken from the request.
            if (!CanSave(access, body.Group, body.Item, session.UserId))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Нямате право за тази справка." }, statusCode: 403);
            SavedReportFile saved = WriteSavedReport(session.UserId, name, body);
            // The reply is the saved file shaped by PublicSaved, not the request body echoed back.
            return Microsoft.AspNetCore.Http.Results.Json(PublicSaved(saved));
        }
    }
}
