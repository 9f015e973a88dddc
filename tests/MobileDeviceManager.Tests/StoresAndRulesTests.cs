/*
 * Exercises file-backed stores and pure rule helpers: offline device backups with restore locks,
 * the discard log with its retention cleanup, the manager log, licence validity rules, known-error
 * classification, replication-aware SQL routing and note tagging. The first class reads and writes
 * shared app-data folders and persisted settings, so it joins an xUnit collection. The second
 * class builds its settings in memory only.
 */
using System.Net.Sockets;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Tests;

/// <summary>
/// Membership in this xUnit collection keeps these tests from running in parallel with other tests
/// that touch the same app data and saved settings.
/// </summary>
[Collection(AppDataCollection.Name)]
public class StoresAndLogsTests
{
    /// <summary>
    /// CreatedAtEpochMs is offset by id, so items get distinct, increasing timestamps; id 3, for
    /// example, gives 1003.
    /// </summary>
    private static OfflineDeviceBackupOutboxItem Item(long id, string kind, int acct, string payload) =>
        new() { Id = id, Kind = kind, OperationType = 2, ClientAcct = acct, Status = "PENDING", CreatedAtEpochMs = 1000 + id, PayloadJson = payload };

    [Fact]
    public void OfflineBackup_SaveLoadLockAndRecogniseRestoredWrites()
    {
        // This is the digits-only form of the DeviceId "123-456 7891" used below. Loading under
        // this form succeeds, which shows the store keys backups by the digits alone.
        const string device = "1234567891";
        // Removes leftovers from earlier runs so the counts and HasPreviousCopy reflect only this
        // test.
        OfflineDeviceBackupStore.DeleteAll(device);
        var backup = new OfflineDeviceBackupRequest
        {
            DeviceId = "123-456 7891", ObjectId = 2, UserId = 1, AppVersion = "5.1",
            Outbox =
            {
                Item(1, "SALE", 77, "[{\"operation_type\":2,\"good_id\":5,\"qtty\":1,\"requested_acct\":77}]"),
                Item(2, "sale", 78, "{\"client_op_id\":\"op-78\"}"),
                Item(3, "PARTNER", 0, "{\"request\":{\"client_op_id\":\"p-1\"}}"),
            }
        };
        // The second save has to find an existing backup, and HasPreviousCopy is asserted on that
        // basis.
        OfflineDeviceBackupStore.Save(backup);
        OfflineDeviceBackupStore.Save(backup);

        Assert.True(OfflineDeviceBackupStore.TryLoadLatest(device, out var loaded, out var path));
        Assert.Equal(OfflineDeviceBackupStore.LatestPath(device), path);
        Assert.Equal(3, loaded!.Outbox.Count);
        Assert.True(OfflineDeviceBackupStore.TryGetInfo(device, out var info));
        // Kinds are counted without regard to case, so "SALE" and "sale" together give 2.
        Assert.Equal(2, info!.CountsByKind["SALE"]);
        Assert.True(info.HasPreviousCopy);

        // Only the first two items are locked. The partner item is therefore not recognised until
        // the backup is marked fully restored.
        OfflineDeviceBackupStore.WriteRestoreLock(device, loaded, loaded.Outbox.Take(2));
        var resentSale = "[{\"operation_type\":2,\"good_id\":5,\"qtty\":1,\"requested_acct\":77}]";
        // A resent sale matches on both its endpoint and its payload. The next checks show that
        // another endpoint does not match, and neither does the same body with an added
        // client_op_id.
        Assert.True(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/operation", resentSale));
        Assert.False(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/operation-transfer", resentSale));
        Assert.False(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/operation",
            "[{\"operation_type\":2,\"good_id\":5,\"qtty\":1,\"requested_acct\":77,\"client_op_id\":\"op-new\"}]"));
        // client_op_id matching ignores case, so "OP-78" matches the locked "op-78", even on a
        // different endpoint from the one used for the sale.
        Assert.True(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/invoice", "{\"client_op_id\":\"OP-78\"}"));
        Assert.False(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/partner", "{\"request\":{\"client_op_id\":\"p-1\"}}"));

        // After a full restore, the backup file is gone but every item in it, including the
        // partner one, is still recognised.
        OfflineDeviceBackupStore.MarkFullyRestoredAndDeleteBackup(device, loaded);
        Assert.False(OfflineDeviceBackupStore.TryLoadLatest(device, out _, out _));
        Assert.True(OfflineDeviceBackupStore.MatchesRestoredWrite(device, "/api/proxy/partner", "{\"request\":{\"client_op_id\":\"p-1\"}}"));
        // Save rejects a five-digit device id by throwing InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => OfflineDeviceBackupStore.Save(new OfflineDeviceBackupRequest { DeviceId = "12345" }));
    }

    [Fact]
    public void OfflineDiscardLog_SavesDocument_AndCleansOldFiles()
    {
        var dir = OfflineDiscardLogStore.DirectoryPath()!;
        var old = Path.Combine(dir, "old.json");
        File.WriteAllText(old, "{}");
        // Dates the file one day past the retention period, so the cleanup done during Save must
        // delete it.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-OfflineDiscardLogStore.RetentionDays - 1));

        var name = OfflineDiscardLogStore.Save(new JObject { ["kind"] = "SALE", ["document_label"] = "Фактура #12 / A" });

        Assert.NotNull(name);
        // The label is turned into part of the file name: "Фактура #12 / A" comes out as
        // "Фактура-12--A" between the kind and the following part.
        Assert.Contains("_SALE_Фактура-12--A_", name);
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(dir, name!)));
        // The saved document is stamped with retention_days, which is 30 here.
        Assert.Equal(30, saved.Value<int>("retention_days"));
        Assert.False(File.Exists(old));

        // The file is recreated and aged 40 days to show that CleanupNow deletes old files without
        // a save, while the file just written is kept.
        File.WriteAllText(old, "{}");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
        OfflineDiscardLogStore.CleanupNow();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(Path.Combine(dir, name!)));
    }

    [Fact]
    public void ManagerLog_WritesAndReadsEntries_WithMultiLineErrors()
    {
        // A unique tag picks out this test's entries from a log shared with other tests and runs.
        var tag = Guid.NewGuid().ToString("N");
        ManagerLog.Info("старт " + tag);
        ManagerLog.Error("грешка " + tag, new InvalidOperationException("вътрешна"));

        // Entries come back newest first. The error entry carries the exception type and message
        // inside its own message, so a multi-line error is read back as one entry.
        var entries = ManagerLog.ReadEntries(1, 5000).Where(e => e.message.Contains(tag)).ToList();

        Assert.Equal(2, entries.Count);
        Assert.Equal("ERROR", entries[0].level);                     // newest first
        Assert.Contains("InvalidOperationException: вътрешна", entries[0].message);
        Assert.Equal("INFO", entries[1].level);
        Assert.Equal("старт " + tag, entries[1].message);
    }

    [Fact]
    public void DeviceLicenseRules_ValidityGraceRevocationAndNames()
    {
        // ValidUntil is inclusive: a licence ending today is valid, one that ended yesterday is
        // not.
        Assert.True(DeviceLicenseRules.IsLicenseDateValid(DateTime.Today));           // the whole last day
        Assert.False(DeviceLicenseRules.IsLicenseDateValid(DateTime.Today.AddDays(-1)));
        // The online grace period covers one to three days after expiry. Four days after expiry,
        // or a licence that has not expired, falls outside it.
        Assert.True(DeviceLicenseRules.IsInOnlineGracePeriod(DateTime.Today.AddDays(-3)));
        Assert.False(DeviceLicenseRules.IsInOnlineGracePeriod(DateTime.Today.AddDays(-4)));
        Assert.False(DeviceLicenseRules.IsInOnlineGracePeriod(DateTime.Today));

        // AllowsDeviceApiAccess depends on the saved work mode, so the mode must be saved before
        // each check.
        var settings = AppSettings.Load();
        settings.ManagerWorkMode = AppSettings.ManagerModeOnline;
        settings.Save();
        // A device that expired yesterday is inside the grace period and gets API access in online
        // mode, but RevokedByPlatform overrides that.
        var inGrace = new Device { IsActive = true, ValidUntil = DateTime.Today.AddDays(-1) };
        Assert.True(DeviceLicenseRules.AllowsDeviceApiAccess(inGrace));
        inGrace.RevokedByPlatform = true;
        Assert.False(DeviceLicenseRules.AllowsDeviceApiAccess(inGrace));
        // Revocation denies a valid licence even when the date itself is still valid.
        Assert.False(DeviceLicenseRules.HasValidLicense(new Device { IsActive = true, ValidUntil = DateTime.Today, RevokedByPlatform = true }));

        settings.ManagerWorkMode = AppSettings.ManagerModeOffline;
        settings.Save();
        // In offline mode, the same expired device gets no grace.
        Assert.False(DeviceLicenseRules.AllowsDeviceApiAccess(new Device { IsActive = true, ValidUntil = DateTime.Today.AddDays(-1) }));

        // App names are trimmed and mapped to display names. Unmapped names over 64 characters are
        // cut to 64.
        Assert.Equal("AI агент", DeviceLicenseRules.NormalizeAppName(" com.warehouse.fastai "));
        Assert.Equal("FastBoss", DeviceLicenseRules.AppNameForLicensePlatform("Gala"));
        Assert.Equal("Fast-WEB-Reports", DeviceLicenseRules.NormalizeAppName("WEB-Reports"));
        Assert.Equal(64, DeviceLicenseRules.NormalizeAppName(new string('x', 80)).Length);
    }
}

public class RulesTests
{
    [Fact]
    public void ManagerKnownErrors_ClassifyAndFormat()
    {
        // Classification looks at inner exceptions: socket error 98 inside an IOException, a login
        // failure message, or a missing Accessibility assembly each map to a code. Anything else
        // gives null.
        Assert.Equal("API_PORT_BUSY", ManagerKnownErrors.TryClassify(new IOException("bind", new SocketException(98, "Address already in use"))));
        Assert.Equal("SQL_UNAVAILABLE", ManagerKnownErrors.TryClassify(new InvalidOperationException("x", new Exception("Login failed for user 'sa'."))));
        Assert.Equal("UI_ACCESSIBILITY", ManagerKnownErrors.TryClassify(new FileNotFoundException("missing", "Accessibility, Version=4.0.0.0")));
        Assert.Null(ManagerKnownErrors.TryClassify(new Exception("нещо друго")));

        // Get ignores the case of the code and returns a fallback entry for unknown codes.
        Assert.Equal("SQL_UNAVAILABLE", ManagerKnownErrors.Get("sql_unavailable").Code);
        Assert.Equal("Непознат проблем.", ManagerKnownErrors.Get("NOPE").What);
        // Format puts the code first, then the "What" line, the trimmed context and the full
        // exception text, joined with Environment.NewLine.
        var full = ManagerKnownErrors.Format("SQL_NOT_CONFIGURED", " старт ", new Exception("boom"));
        Assert.StartsWith("SQL_NOT_CONFIGURED" + Environment.NewLine + "Какво: Няма избран SQL сървър", full);
        Assert.Contains("Контекст: старт", full);
        Assert.Contains("System.Exception: boom", full);
        var g = ManagerKnownErrors.Get("SQL_NOT_CONFIGURED");
        // FormatShort joins What and Solution with a literal "\n\n", whatever the platform newline
        // is.
        Assert.Equal(g.What + "\n\n" + g.Solution, ManagerKnownErrors.FormatShort("SQL_NOT_CONFIGURED"));
    }

    /// <summary>
    /// Two nodes: A is primary and serves object 1 and group 10; B serves objects 2 and 3 and group
    /// 20. The password's spaces check that it is never trimmed.
    /// </summary>
    private static AppSettings Replicated() => new()
    {
        SqlServer = "main", SqlDatabase = "erp", SqlUser = "sa", SqlPassword = " p ",
        SqlReplicationEnabled = true,
        SqlReplicationNodes = new List<ReplicationSqlNode>
        {
            new() { Id = "A", DisplayName = "Централа", IsPrimary = true, SqlServer = "a", SqlDatabase = "erp", ObjectIds = { 1 }, PartnerGroupIds = { 10 } },
            new() { Id = "B", DisplayName = "Склад", SqlServer = "b", SqlDatabase = "erp2", ObjectIds = { 2, 3 }, PartnerGroupIds = { 20 } },
        }
    };

    [Fact]
    public void SqlRouting_ByObjectGroupAndPrefix()
    {
        var router = new SqlConnectionRouter(Replicated());
        // Group codes form a prefix hierarchy. Group 30's code "010205" starts with both "01"
        // (group 10) and "0102" (group 20); the longer prefix wins, so it routes to B.
        var codes = new Dictionary<int, string> { [10] = "01", [20] = "0102", [30] = "010205" };

        Assert.Equal("B", router.ResolveForObject(3).Node.Id);
        var unknown = router.ResolveForObject(9, " ");
        Assert.False(unknown.Ok);
        Assert.Contains("№9", unknown.Error);
        Assert.Equal("B", router.ResolveForPartnerGroup(30, codes).Node.Id);       // longest mapped prefix
        // Without the code table, the unmapped group 30 cannot be resolved.
        Assert.False(router.ResolveForPartnerGroup(30).Ok);
        Assert.True(router.ResolveForObjectAndGroup(2, 20).Ok);
        // Object 1 belongs to A but group 20 belongs to B, so the pair fails. The error names the
        // label "Офис" and node A's display name.
        var split = router.ResolveForObjectAndGroup(1, 20, codes, "Офис");
        Assert.False(split.Ok);
        Assert.Contains("„Офис“ е за база „Централа“", split.Error);
        // The maps contain only object 1 with group 10. Node B's objects do not appear.
        Assert.Equal(new[] { (1, 10) }, router.BuildObjectPartnerGroupMaps().Select(m => (m.ObjectId, m.GroupIds.Single())));
    }

    [Fact]
    public void SqlRouting_DisabledUsesLegacyConnection()
    {
        var settings = Replicated();
        settings.SqlReplicationEnabled = false;
        // With replication disabled, any object id, even -5, resolves to the primary node using
        // the top-level connection settings.
        var route = new SqlConnectionRouter(settings).ResolveForObject(-5);

        Assert.True(route.Ok);
        Assert.Equal("A", route.Node.Id);
        var cs = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(route.ConnectionString);
        Assert.Equal(("main", "erp", "sa", " p ", false), (cs.DataSource, cs.InitialCatalog, cs.UserID, cs.Password, cs.IntegratedSecurity));
        settings.SqlWindowsAuth = true;
        // Switching SqlWindowsAuth on makes the legacy connection string use integrated security.
        Assert.True(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(SqlConnectionRouter.BuildLegacyConnectionString(settings)).IntegratedSecurity);
        Assert.Empty(new SqlConnectionRouter(settings).BuildObjectPartnerGroupMaps());
    }

    [Fact]
    public void ElmWcNote_FormatParseAndNormalize()
    {
        // The prefix is upper-cased, and an invalid prefix falls back to WC.
        Assert.Equal("ELM:SHOP2:15", ElmWcNote.Format(15, "shop2"));
        Assert.Equal("ELM:WC:15", ElmWcNote.Format(15, "bad prefix!"));

        // An existing tag on the first line is replaced, and the CRLF becomes Environment.NewLine.
        var note = ElmWcNote.EnsureAtStart("ELM:WC:9\r\nДо 18ч.", 42, "B2B");
        Assert.Equal("ELM:B2B:42" + Environment.NewLine + "До 18ч.", note);
        Assert.True(ElmWcNote.TryParse(note, out var id, out var prefix));
        Assert.Equal((42L, "ELM:B2B:"), (id, prefix));
        // A zero id and an id followed by other characters are both rejected.
        Assert.False(ElmWcNote.TryParse("ELM:WC:0\nELM:WC:12abc", out _));

        // A "WC-7" reference adds the tag ELM:WC:7 before the trimmed text, and a tag found on a
        // later line is moved to the start. A "POS-1" reference adds no tag and only trims the
        // text.
        Assert.Equal("ELM:WC:7" + Environment.NewLine + "бележка", ElmWcNote.NormalizeForCommit(" бележка ", "WC-7"));
        Assert.Equal("ELM:X:3" + Environment.NewLine + "a", ElmWcNote.NormalizeForCommit("a\nELM:X:3", "WC-7"));
        Assert.Equal("само текст", ElmWcNote.NormalizeForCommit(" само текст ", "POS-1"));
    }
}
