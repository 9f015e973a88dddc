/*
 * Works out which reports and objects a user may see in the hosted web reports, and stops the
 * hosted app. BuildReportAccessAsync takes the found device's object id as an allow list and reads
 * the user's configured object ids. It combines the two through IntersectObjects, drops blocked
 * reports and the page being served, then packs everything into a ReportAccess. A null object list
 * is reported as AllObjects with an empty id list. StopAsync clears the host state first, then
 * stops and disposes the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    public sealed partial class FastWebReportsHost
    {
        internal static async Task<ReportAccess> BuildReportAccessAsync(
            string connectionString, int userId)
        {
            Device device = await FastWebReportsDevice.FindAsync(new DatabaseService());
            // No device, or an ObjectId of 0 or less, leaves allow null; ObjectId 5 gives [5].
            List<int> allow = device != null && device.ObjectId > 0
                ? new List<int> { device.ObjectId }
                : null;

            List<int> configured = await ReadConfiguredObjectsAsync(connectionString, userId);
            List<int> objects = IntersectObjects(allow, configured);

            HashSet<string> blocked = await ReadBlockedReportsAsync(connectionString, userId);

            // A report is hidden when its file is blocked under its own name or with a .rpt
            // extension, so blocking "sales.rpt" also hides "sales.html".
            List<WebReport> visible = Reports.Where(delegate (WebReport report)
            {
                return !blocked.Contains(report.File)
                    && !blocked.Contains(Path.ChangeExtension(report.File, ".rpt"))
                    && !SamePage(report.File, HostedPage.Current);
            }).ToList();

            // Kinds lists the kinds of the visible reports only, matched case-insensitively.
            return new ReportAccess
            {
                AllObjects = objects == null,
                ObjectIds = objects ?? new List<int>(),
                Kinds = new HashSet<string>(
                    visible.Select(delegate (WebReport report) { return report.Kind; }),
                    StringComparer.OrdinalIgnoreCase),
                Visible = visible,
                ShowCost = await ReadShowCostAsync(connectionString, userId)
            };
        }

        // Rows stored for this user win over the shared rows (UserID -1).
        // No rows, or an object id of 0, means every object.
        private static async Task<List<int>> ReadConfiguredObjectsAsync(
            string connectionString, int userId)
        {
            await using (Microsoft.Data.SqlClient.SqlConnection conn =
                new Microsoft.Data.SqlClient.SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                await using (Microsoft.Data.SqlClient.SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT [UserID], [Value]\n" +
                        "FROM [Configuration]\n" +
                        "WHERE LOWER([Key]) = 'configkey47'\n" +
                        "  AND ([UserID] = @user OR [UserID] = -1)";
                    cmd.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = userId;
                    // The query returns only this user's rows and the shared -1 rows, so each
                    // parsed id lands in exactly one of these two lists.
                    List<int> own = new List<int>();
                    List<int> fallback = new List<int>();
                    await using (Microsoft.Data.SqlClient.SqlDataReader reader =
                        await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A NULL value becomes an empty string, which fails TryParse, so the
                            // row is skipped like any non-numeric value.
                            string value = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString();
                            int id;
                            if (!int.TryParse(value == null ? null : value.Trim(), out id))
                                continue;
                            // When userId is itself -1, every row counts as the user's own.
                            if (Convert.ToInt32(reader.GetValue(0)) == userId)
                                own.Add(id);
                            else
                                fallback.Add(id);
                        }
                    }
                    // Any own row hides all shared rows. For example, own [3,0] returns null
                    // (every object). Empty own with fallback [4,4,-2] returns [4].
                    List<int> all = own.Count > 0 ? own : fallback;
                    if (all.Count == 0 || all.Contains(0))
                        return null;
                    // If every id is negative, this returns an empty list rather than null, so the
                    // user gets no objects instead of all of them.
                    return all.Where(delegate (int id) { return id > 0; }).Distinct().ToList();
                }
            }
        }

        public async Task StopAsync()
        {
            // _app is cleared before any awaits, so a second call sees null and skips the stop.
            WebApplication app = _app;
            _app = null;
            Port = 0;

            if (app != null)
            {
                // Each teardown step swallows its own exception, so a failed stop still lets
                // dispose and cancel run.
                try { await app.StopAsync(); } catch { }
                try { await app.DisposeAsync(); } catch { }
                try { _cts?.Cancel(); } catch { }
            }

            // The token source is disposed and cleared even when no app was running.
            try { _cts?.Dispose(); } catch { }
            _cts = null;
        }
    }
}
