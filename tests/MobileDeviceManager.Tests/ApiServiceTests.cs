/*
 * Integration tests that start the real ApiService on a free loopback port, backed by
 * DatabaseService and the shared app-data settings, and call it over HTTP. Each test starts a
 * RunningApi, sends requests with the manager, ELM or device credentials, and checks the status
 * and body, then the side effects in the database, caches or files. Settings are read and written
 * through AppSettings.Load and Save, so the mode and tokens come from the same stored settings the
 * service uses. Files a test creates are removed in finally blocks, so later tests see none of
 * them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;
using MobileDeviceManager.Stubs;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Tests;

/// <summary>
/// Tests in one collection do not run in parallel, so these tests never overlap on the shared app
/// data.
/// </summary>
[Collection(AppDataCollection.Name)]
public class ApiServiceTests
{
    /// <summary>The API as MainWindow starts it, on a free loopback port, with an HttpClient to it.</summary>
    private sealed class RunningApi : IAsyncDisposable
    {
        public DatabaseService Db = null!;
        public ApiService Api = null!;
        public HttpClient Http = null!;
        public int Port;

        /// <summary>
        /// Every start saves its own mode, so a test that ran online does not leave the next one
        /// online.
        /// </summary>
        public static async Task<RunningApi> StartAsync(string mode = AppSettings.ManagerModeOffline)
        {
            var settings = AppSettings.Load();
            settings.ManagerWorkMode = mode;
            settings.Save();
            // Each instance gets its own free port, so a port held by an earlier run does not
            // collide.
            var r = new RunningApi { Db = new DatabaseService(), Port = AppDataCollection.FreePort() };
            // The database is initialized before the API is built on it.
            await r.Db.InitializeAsync();
            r.Api = new ApiService(r.Db, new TelbebexDbService());
            r.Api.SetPort(r.Port);
            await r.Api.StartAsync();
            r.Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{r.Port}") };
            return r;
        }

        /// <summary>
        /// The token goes in as a Bearer header and the JSON body is serialized through JObject;
        /// non-success statuses come back as values, and only a failed connection throws
        /// HttpRequestException.
        /// </summary>
        public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string url,
            string? token = null, object? json = null, params (string Name, string Value)[] headers)
        {
            using var req = new HttpRequestMessage(method, url);
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            foreach (var (name, value) in headers) req.Headers.Add(name, value);
            if (json != null) req.Content = new StringContent(JObject.FromObject(json).ToString(), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req);
            return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The client is disposed before the API stops; the database service is not disposed here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            await Api.StopAsync();
        }
    }

    private static string ManagerToken => AppSettings.Load().ManagerApiToken;

    private static async Task<Device> AddDeviceAsync(DatabaseService db, DateTime validUntil, bool revoked = false)
    {
        // A random 10-digit id from 1,000,000,000 up to 9,999,999,998 keeps devices from different
        // tests apart in the shared database.
        var id = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();
        return await db.AddOrUpdateDeviceAsync(new Device
        {
            DeviceId = id, DeviceName = "Тест", IsActive = !revoked, RevokedByPlatform = revoked, ValidUntil = validUntil,
        });
    }

    /// <summary>Registers an ELM channel (its own instance id) and returns its device id.</summary>
    private static async Task<string> RegisterElmAsync(RunningApi api, string siteUrl, string callbackToken)
    {
        // Each registration sends a fresh instance id, "elm-" plus 32 hex digits, so every call
        // makes a separate channel.
        var (status, body) = await api.SendAsync(HttpMethod.Post, "/api/manager/channel/register", AppSettings.Load().ElmApiToken,
            new { site_url = siteUrl, callback_token = callbackToken },
            ("X-Channel-Instance-Id", "elm-" + Guid.NewGuid().ToString("N")), ("X-Channel-Name", "Web shop"));
        Assert.Equal(HttpStatusCode.OK, status);
        // The device id is read from the "status" object in the response.
        return JObject.Parse(body)["status"]!.Value<string>("DeviceId")!;
    }

    [Fact]
    public async Task StartsAndStops_TwiceInARow()
    {
        await using var api = await RunningApi.StartAsync();
        // The API instance is stopped and restarted; after each stop the request fails at the
        // connection, not with an HTTP status.
        for (var i = 0; i < 2; i++)
        {
            // Only the second pass restarts, since StartAsync already started the first one.
            if (i > 0) await api.Api.StartAsync();
            Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Get, "/api/manager/info")).Status);
            await api.Api.StopAsync();
            await Assert.ThrowsAsync<HttpRequestException>(() => api.SendAsync(HttpMethod.Get, "/api/manager/info"));
        }
    }

    [Fact]
    public async Task ManagerInfo_AnswersWithoutToken()
    {
        await using var api = await RunningApi.StartAsync();
        // No token is sent; the info route still answers with the port, version code and the
        // offline mode set at start.
        var (status, body) = await api.SendAsync(HttpMethod.Get, "/api/manager/info");
        Assert.Equal(HttpStatusCode.OK, status);
        var info = JObject.Parse(body);
        Assert.Equal(api.Port, info.Value<int>("port"));
        Assert.Equal(ProductBranding.AppVersionCode, info.Value<int>("versionCode"));
        Assert.Equal(AppSettings.ManagerModeOffline, info.Value<string>("mode"));
    }

    [Fact]
    public async Task Apk_ServedForBundle_FastAiGetsFastBoss_MissingIs404()
    {
        var dir = AppContext.BaseDirectory;
        var manifest = Path.Combine(dir, "FastBoss.update.json");
        var apk = Path.Combine(dir, "FastBoss.apk");
        // FastBoss's manifest names its package file, while FastSale's below has no apkFileName.
        File.WriteAllText(manifest, "{\"versionCode\": 7, \"versionName\": \"1.7\", \"apkFileName\": \"FastBoss.apk\"}");
        File.WriteAllBytes(apk, [1, 2, 3, 4]);
        // A manifest without apkFileName serves the bundle's own package.
        var saleManifest = Path.Combine(dir, "FastSale.update.json");
        var saleApk = Path.Combine(dir, "FastSale.apk");
        File.WriteAllText(saleManifest, "{\"versionCode\": 3}");
        File.WriteAllBytes(saleApk, [1, 2, 3, 4]);
        try
        {
            await using var api = await RunningApi.StartAsync();
            // FastAI receives the FastBoss package, so all three requests return the same four
            // bytes.
            foreach (var app in new[] { "FastBoss", "FastAI", "FastSale" })
            {
                var resp = await api.Http.GetAsync($"/api/mobile-app/apk?app={app}");
                Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, await resp.Content.ReadAsByteArrayAsync());
            }
            // A reported version code of 6 against the manifest's 7 must report an update.
            var update = JObject.Parse((await api.SendAsync(HttpMethod.Get, "/api/manager/info?app=FastAI", null, null,
                ("X-App-Version-Code", "6"))).Body)["mobileApp"]!;
            Assert.True(update.Value<bool>("updateAvailable"));
            Assert.Equal(7, update.Value<int>("versionCode"));
            // A bundle with no manifest gives 404 and names the bundle in the body.
            var (status, body) = await api.SendAsync(HttpMethod.Get, "/api/mobile-app/apk?app=FastControl");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Contains("FastControl", body);
        }
        finally
        {
            // The files are deleted even on failure, so later tests start with no manifests in the
            // output folder.
            foreach (var f in new[] { manifest, apk, saleManifest, saleApk })
                File.Delete(f);
        }
    }

    [Fact]
    public async Task Gate_RefusesUnknownCaller_LetsManagerTokenThrough_LogsBoth()
    {
        await using var api = await RunningApi.StartAsync();
        const string path = "/api/manager/channel/capabilities";
        // A wrong token and an unknown device id are both refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.SendAsync(HttpMethod.Get, path, "wrong-token")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.SendAsync(HttpMethod.Get, path, null, null, ("X-Device-Id", "0000000001"))).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Get, path, ManagerToken)).Status);

        // Both refusals are logged, so the path's summary shows at least two errors.
        var logged = JArray.FromObject(await api.Db.GetApiRequestSummaryAsync(1));
        Assert.Contains(logged, r => r.Value<string>("path") == path && r.Value<int>("errors") >= 2);
    }

    [Fact]
    public async Task DeviceLicence_ExpiredOrRevokedRefused_LicensedLetThrough()
    {
        const string path = "/api/manager/channel/capabilities";
        await using (var api = await RunningApi.StartAsync())
        {
            var expired = await AddDeviceAsync(api.Db, DateTime.Today.AddDays(-2));
            var licensed = await AddDeviceAsync(api.Db, DateTime.Today.AddDays(30));
            // Offline, a licence that ended two days ago is refused with 403 and the device is
            // switched off.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(HttpMethod.Get, path, null, null, ("X-Device-Id", expired.DeviceId))).Status);
            Assert.False((await api.Db.GetDeviceByIdAsync(expired.DeviceId))!.IsActive);
            // The app name and version headers of a licensed device are stored, along with
            // LastSeen.
            Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Get, path, null, null,
                ("X-Device-Id", licensed.DeviceId), ("X-App-Name", "FastSale"), ("X-App-Version-Code", "42"))).Status);
            var seen = (await api.Db.GetDeviceByIdAsync(licensed.DeviceId))!;
            Assert.Equal(42, seen.LastAppVersionCode);
            Assert.True(seen.LastSeen > DateTime.Now.AddMinutes(-1));
        }

        // Online: expired yesterday is within the grace days, unless the licence platform revoked the device.
        await using (var api = await RunningApi.StartAsync(AppSettings.ManagerModeOnline))
        {
            // Expired by one day: the plain device passes online, but a platform-revoked one is
            // still 403.
            var inGrace = await AddDeviceAsync(api.Db, DateTime.Today.AddDays(-1));
            var revoked = await AddDeviceAsync(api.Db, DateTime.Today.AddDays(-1), revoked: true);
            Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Get, path, null, null, ("X-Device-Id", inGrace.DeviceId))).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(HttpMethod.Get, path, null, null, ("X-Device-Id", revoked.DeviceId))).Status);
        }
    }

    [Fact]
    public async Task DeviceWrite_AlreadyRestoredFromBackup_Refused()
    {
        await using var api = await RunningApi.StartAsync();
        var device = await AddDeviceAsync(api.Db, DateTime.Today.AddDays(30));
        // The restore lock records op-7 as already in the backup outbox for this device.
        OfflineDeviceBackupStore.WriteRestoreLock(device.DeviceId, new OfflineDeviceBackupRequest(),
            [new OfflineDeviceBackupOutboxItem { Id = 1, PayloadJson = "{\"client_op_id\":\"op-7\"}" }]);
        // Replaying op-7 gives 409 with EMERGENCY_RESTORE; a new op-8 passes the gate and reaches
        // the route.
        var (status, body) = await api.SendAsync(HttpMethod.Post, "/api/global-goods/push-sale", null,
            new { client_op_id = "op-7" }, ("X-Device-Id", device.DeviceId));
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("EMERGENCY_RESTORE", body);
        // Another write reaches the route (which refuses the empty sale itself).
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Post, "/api/global-goods/push-sale", null,
            new { client_op_id = "op-8" }, ("X-Device-Id", device.DeviceId))).Status);
    }

    [Fact]
    public async Task ElmChannel_RegisterStatusCapabilities()
    {
        await using var api = await RunningApi.StartAsync();
        var elmToken = AppSettings.Load().ElmApiToken;
        // The trailing slash of the site URL is dropped in the cached channel.
        var deviceId = await RegisterElmAsync(api, "https://shop.example/", "cb-1");
        var device = (await api.Db.GetAllDevicesAsync()).Single(d => d.DeviceId == deviceId);
        Assert.Equal("ELM", device.LastAppName);
        Assert.Equal("https://shop.example", ElmChannelCache.Get(deviceId)!.SiteUrl);

        // The status route needs the channel's instance id, which is stored as the device's
        // AndroidId.
        var (status, body) = await api.SendAsync(HttpMethod.Get, "/api/manager/channel/status", elmToken, null,
            ("X-Channel-Instance-Id", device.AndroidId));
        Assert.Equal(HttpStatusCode.OK, status);
        var json = JObject.Parse(body);
        Assert.Equal(deviceId, json["status"]!.Value<string>("DeviceId"));
        Assert.False(json["status"]!.Value<bool>("Ready"));
        Assert.Equal(ManagerAiPlaybookService.Version, json["playbook"]!.Value<int>("version"));

        // Without the instance id header the status route gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.SendAsync(HttpMethod.Get, "/api/manager/channel/status", elmToken)).Status);
        (status, body) = await api.SendAsync(HttpMethod.Get, "/api/manager/channel/capabilities", elmToken);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("elm", JObject.Parse(body).Value<string>("channel"));
        // Not ready yet: any other route is refused with the channel's status.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(HttpMethod.Get, "/api/manager/elm/statuses", elmToken, null,
            ("X-Channel-Instance-Id", device.AndroidId))).Status);
    }

    [Fact]
    public async Task OfflineDiscardLog_WrittenToItsFolder()
    {
        await using var api = await RunningApi.StartAsync();
        // The payload_json string is stored parsed, under "payload".
        var (status, body) = await api.SendAsync(HttpMethod.Post, "/api/application_log/offline-discard-log", ManagerToken,
            new { kind = "SALE", document_number = 915, user_id = 1, payload_json = "{\"client_op_id\":\"op-915\"}" });
        Assert.Equal(HttpStatusCode.OK, status);
        var json = JObject.Parse(body);
        // There is no ERP database in the test, so the application log is not written and only the
        // file is.
        Assert.False(json.Value<bool>("application_log")); // no ERP database here
        var file = Path.Combine(OfflineDiscardLogStore.DirectoryPath()!, json.Value<string>("file")!);
        var saved = JObject.Parse(File.ReadAllText(file));
        Assert.Equal(915, saved.Value<int>("document_number"));
        Assert.Equal("op-915", saved["payload"]!.Value<string>("client_op_id"));
    }

    [Fact]
    public async Task ElmStatuses_RefreshedFromSite()
    {
        // The stub site accepts callback token cb-2 and offers two statuses, which the API must
        // return in the same order.
        await using var site = await ElmWordPressStub.StartAsync(AppDataCollection.FreePort(), "cb-2", ("processing", "Обработва се"), ("completed", "Завършена"));
        await using var api = await RunningApi.StartAsync();
        var deviceId = await RegisterElmAsync(api, site.SiteUrl, "cb-2");

        var (status, body) = await api.SendAsync(HttpMethod.Get, $"/api/manager/elm/statuses?device_id={deviceId}", ManagerToken);
        Assert.Equal(HttpStatusCode.OK, status);
        var statuses = JObject.Parse(body)["statuses"]!.Select(s => s.Value<string>("label")).ToList();
        Assert.Equal(new[] { "Обработва се", "Завършена" }, statuses);
    }

    [Fact]
    public async Task AdminElmSetup_ListsTheDevice()
    {
        await using var api = await RunningApi.StartAsync();
        var deviceId = await RegisterElmAsync(api, "https://shop2.example", "cb-3");

        // The admin list has a row for the new device, with its site URL and a token check that
        // passes.
        var (status, body) = await api.SendAsync(HttpMethod.Get, "/api/admin/elm-setup", ManagerToken);
        Assert.Equal(HttpStatusCode.OK, status);
        var row = JObject.Parse(body)["rows"]!.Single(r => r.Value<string>("device_id") == deviceId);
        Assert.Equal("https://shop2.example", row.Value<string>("site_url"));
        Assert.True(row.Value<bool>("token_ok"));
    }
}
