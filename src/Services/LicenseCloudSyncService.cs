/*
 * Pushes the local device list to a remote license platform over HTTP and applies the licenses and
 * revocations it sends back to the local database. SyncAsync loads company registration data, gets
 * manager credentials from ResolveManagerAsync and posts the device payload through PostSyncAsync.
 * ResolveManagerAsync reuses the id and key stored in AppSettings, or asks manager_resolve.php for
 * them and saves the reply into settings. On a 401 or 403 the credentials are resolved again with
 * forceRefresh and the post is retried once. A second entry point uses the same credentials to
 * resolve one PC device id through device_resolve.php.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using static System.Environment;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>
/// Holds no state of its own besides the database service; credentials live in the AppSettings
/// passed to each call, which ResolveManagerAsync and SyncAsync write back to.
/// </summary>
public sealed class LicenseCloudSyncService
{
    /// <summary>
    /// Static, so every instance and call shares one client; the 45-second timeout makes a stalled
    /// platform end as a caught exception and an error message instead of a hang.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    private readonly DatabaseService _db;

    /// <summary>
    /// JsonConvert serializes record properties by name, so these snake_case names are the JSON
    /// keys the platform receives; the date fields are already formatted strings and are null when
    /// the local value is missing.
    /// </summary>
    private sealed record DeviceSyncPayload(
        int id,
        string device_id,
        string android_id,
        string app_name,
        string app_version,
        string master_id,
        string device_name,
        string nickname,
        string user_name,
        string object_name,
        string sql_database,
        string last_seen,
        string last_validity,
        string valid_until,
        bool is_active);

    /// <summary>
    /// Credentials travel inside the JSON body next to the company data and the device list, not in
    /// request headers.
    /// </summary>
    private sealed record SyncRequestPayload(
        string manager_id,
        string api_key,
        string sql_database,
        string company_name,
        string bulstat,
        string distributor,
        bool email_notify_enabled,
        string email_notify_recipients,
        List<DeviceSyncPayload> devices);

    public LicenseCloudSyncService(DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// The disabled case also returns ok true, so ok alone does not tell a skipped sync from a
    /// finished one; ignoreEnabled lets a caller run the sync even while the setting is off.
    /// </summary>
    public async Task<(bool ok, string message)> SyncAsync(AppSettings settings, bool ignoreEnabled = false)
    {
        if (!ignoreEnabled && !settings.LicensePlatformSyncEnabled)
            return (true, "Синхронизацията с платформата е изключена.");
        var baseUrl = settings.LicensePlatformBaseUrl?.Trim();
        if (string.IsNullOrEmpty(baseUrl))
            return (false, "Липсва URL на лицензната платформа.");

        // Empty when unset; the same value goes to the resolver and into every device entry.
        var sqlDb = settings.SqlDatabase?.Trim() ?? "";

        // A failed or empty registration lookup gives null, and company and bulstat then fall back
        // to empty strings, so sync continues without them.
        var reg = await TryLoadRegistrationAsync(settings);
        var company = reg?["company"]?.Value<string>()?.Trim() ?? "";
        var bulstat = reg?["bulstat"]?.Value<string>()?.Trim() ?? "";
        var distributor = settings.DistributorName?.Trim() ?? "";
        var notifyEnabled = settings.EmailNotifyEnabled;
        var notifyRecipients = settings.EmailNotifyRecipients?.Trim() ?? "";

        // With forceRefresh false, stored id and key are reused without a network call, and
        // managerNo then comes back empty.
        var (managerId, apiKey, managerNo, resolveError) = await ResolveManagerAsync(settings, sqlDb, company, bulstat, distributor, false);
        if (string.IsNullOrEmpty(managerId) || string.IsNullOrEmpty(apiKey))
            return (false, string.IsNullOrWhiteSpace(resolveError) ? "Автоматичната регистрация към платформата е неуспешна." : resolveError);

        var devices = await _db.GetAllDevicesAsync();
        // Devices the platform has already revoked are left out of the upload.
        var local = devices.Where(d => !d.RevokedByPlatform).ToList();
        var payload = new SyncRequestPayload(
            managerId,
            apiKey,
            sqlDb,
            company,
            bulstat,
            distributor,
            notifyEnabled,
            notifyRecipients,
            local.Select(d =>
            {
                var id = d.Id;
                var dev = d.DeviceId;
                // android_id and master_id get the same value: AndroidId, or InstallId when
                // AndroidId is blank; e.g. AndroidId " " and InstallId "abc" sends "abc" in both
                // fields.
                var androidId = string.IsNullOrWhiteSpace(d.AndroidId) ? d.InstallId : d.AndroidId;
                var platformApp = DeviceLicenseRules.AppNameForLicensePlatform(d.LastAppName);
                var platformVersion = BuildAppVersionForPlatform(d);
                var masterId = string.IsNullOrWhiteSpace(d.AndroidId) ? d.InstallId : d.AndroidId;
                var devName = d.DeviceName;
                var nickname = d.Nickname;
                var userName = d.UserName;
                var objectName = d.ObjectName;
                var sqlDbtmp = sqlDb;
                // last_seen keeps the time to the second, while the two license dates carry the
                // date only.
                var lastSeenText = d.LastSeen?.ToString("yyyy-MM-dd HH:mm:ss");
                var lastValidity = d.LastValidity?.ToString("yyyy-MM-dd");
                var validUntil = d.ValidUntil?.ToString("yyyy-MM-dd");
                return new DeviceSyncPayload(
                    id,
                    dev,
                    androidId,
                    platformApp,
                    platformVersion,
                    masterId,
                    devName,
                    nickname,
                    userName,
                    objectName,
                    sqlDbtmp,
                    lastSeenText,
                    lastValidity,
                    validUntil,
                    d.IsActive);
            }).ToList());

        // Only a transport failure sets err and returns at once; an HTTP error status comes back
        // in resp and is judged further down.
        var first = await PostSyncAsync(baseUrl!, payload).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(first.err))
            return (false, first.err!);

        // Only an authentication rejection triggers a fresh resolve; every other status goes
        // straight to the checks below.
        if (first.resp != null &&
            (first.resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
             first.resp.StatusCode == System.Net.HttpStatusCode.Forbidden))
        {
            // forceRefresh sends the stored manager id to manager_resolve.php and saves whatever
            // id and key come back into settings.
            var resolved = await ResolveManagerAsync(settings, sqlDb, company, bulstat, distributor, true);
            // If the forced resolve gives no usable credentials, the first 401 or 403 response
            // stays in place and is reported below as an HTTP error.
            if (!string.IsNullOrWhiteSpace(resolved.managerId) && !string.IsNullOrWhiteSpace(resolved.apiKey))
            {
                payload = new SyncRequestPayload(
                    resolved.managerId,
                    resolved.apiKey,
                    sqlDb,
                    company,
                    bulstat,
                    distributor,
                    notifyEnabled,
                    notifyRecipients,
                    local.Select(d =>
                    {
                        var id = d.Id;
                        var dev = d.DeviceId;
                        var androidId = string.IsNullOrWhiteSpace(d.AndroidId) ? d.InstallId : d.AndroidId;
                        var platformApp = DeviceLicenseRules.AppNameForLicensePlatform(d.LastAppName);
                        var platformVersion = BuildAppVersionForPlatform(d);
                        var masterId = string.IsNullOrWhiteSpace(d.AndroidId) ? d.InstallId : d.AndroidId;
                        var devName = d.DeviceName;
                        var nickname = d.Nickname;
                        var userName = d.UserName;
                        var objectName = d.ObjectName;
                        var sqlDbtmp = sqlDb;
                        var lastSeenText = d.LastSeen?.ToString("yyyy-MM-dd HH:mm:ss");
                        var lastValidity = d.LastValidity?.ToString("yyyy-MM-dd");
                        var validUntil = d.ValidUntil?.ToString("yyyy-MM-dd");
                        return new DeviceSyncPayload(
                            id,
                            dev,
                            androidId,
                            platformApp,
                            platformVersion,
                            masterId,
                            devName,
                            nickname,
                            userName,
                            objectName,
                            sqlDbtmp,
                            lastSeenText,
                            lastValidity,
                            validUntil,
                            d.IsActive);
                    }).ToList());
                // managerNo is only replaced by a non-empty value, so an earlier one survives a
                // reply that carries none.
                managerId = resolved.managerId;
                apiKey = resolved.apiKey;
                if (!string.IsNullOrWhiteSpace(resolved.managerNo))
                    managerNo = resolved.managerNo;
                var retryResult = await PostSyncAsync(baseUrl!, payload).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(retryResult.err))
                    return (false, retryResult.err!);
                // The retry response replaces the first, so the checks below see whichever call
                // came last; there is at most one retry.
                first = retryResult;
            }
        }

        if (first.resp == null)
            return (false, "Неочакван празен отговор от лицензната платформа.");
        if (!first.resp.IsSuccessStatusCode)
        {
            // Error bodies are cut to 220 characters plus an ellipsis, the same limit used by
            // every method here.
            var preview = first.body.Length > 220 ? first.body[..220] + "…" : first.body;
            return (false, $"HTTP {(int)first.resp.StatusCode}: {preview}");
        }

        if (!TryParseJsonObject(first.body, out var obj, out var parseErr))
            return (false, $"Невалиден отговор от sync.php: {parseErr}");
        // ok must be the boolean true; missing or false falls back to the reply's error text, or
        // to the raw body.
        if (obj["ok"]?.Value<bool>() != true)
            return (false, obj["error"]?.Value<string>() ?? first.body);

        // A successful reply without a devices array returns here, so any revoked_devices in it
        // are not applied.
        if (obj["devices"] is not JArray devs)
            return (true, "OK (няма данни за обратно прилагане).");

        foreach (var x in devs)
        {
            var deviceId = x["device_id"]?.Value<string>()?.Trim();
            // Entries without a device_id cannot be matched and are skipped.
            if (string.IsNullOrEmpty(deviceId)) continue;
            // A missing local_id becomes 0 and is passed on as is.
            var localId = x["local_id"]?.Value<int?>() ?? 0;
            var validUntil = ParseYmd(x["valid_until"]?.Value<string>());
            var lastValidity = ParseYmd(x["last_validity"]?.Value<string>());
            // A missing is_active counts as active; see ParseBoolLike.
            var isActive = ParseBoolLike(x["is_active"]);
            var packageId = x["package_id"]?.Value<long?>() ?? 0L;
            var packageStatus = x["package_status"]?.Value<string>()?.Trim() ?? "";
            // The package id is kept only when package_status is "active" in any case; e.g. status
            // "expired" with package_id 12 stores 0.
            if (!string.Equals(packageStatus, "active", StringComparison.OrdinalIgnoreCase))
                packageId = 0L;
            var packageCode = x["package_code"]?.Value<string>()?.Trim() ?? "";
            var licenseSource = x["license_source"]?.Value<string>()?.Trim() ?? "";
            await _db.ApplyCloudLicenseForDeviceAsync(
                deviceId,
                validUntil,
                lastValidity,
                isActive,
                localId,
                packageId,
                packageCode,
                licenseSource).ConfigureAwait(false);
        }

        if (obj["revoked_devices"] is JArray revokedDevices)
        {
            foreach (var rev in revokedDevices)
            {
                var localId = rev["local_id"]?.Value<int?>() ?? 0;
                var deviceId = rev["device_id"]?.Value<string>()?.Trim() ?? "";
                // The numeric local id is preferred; device_id is used only when local_id is
                // missing or not positive, and entries with neither are ignored.
                if (localId > 0)
                    await _db.RevokeDeviceByPlatformAsync(localId).ConfigureAwait(false);
                else if (!string.IsNullOrEmpty(deviceId))
                    await _db.RevokeDeviceByPlatformAsync(deviceId).ConfigureAwait(false);
            }
        }

        // Updates the settings object in memory only; this method does not call Save.
        if (!string.IsNullOrWhiteSpace(managerNo))
            settings.LicensePlatformManagerNo = managerNo;
        return (true, "Синхронизацията с платформата приключи успешно.");
    }

    /// <summary>Ensures the Fast-WEB-Reports PC row exists on the platform.</summary>
    public async Task<(bool Ok, string DeviceId, string ManagerId, string Message)> ResolveFastWebReportsDeviceAsync(
        AppSettings settings,
        string? knownDeviceId)
    {
        // Repeats SyncAsync's registration and credential steps but has no enabled check; a
        // missing URL is reported by ResolveManagerAsync.
        var sqlDb = settings.SqlDatabase?.Trim() ?? "";
        var reg = await TryLoadRegistrationAsync(settings);
        var company = reg?["company"]?.Value<string>()?.Trim() ?? "";
        var bulstat = reg?["bulstat"]?.Value<string>()?.Trim() ?? "";
        var distributor = settings.DistributorName?.Trim() ?? "";

        var (managerId, apiKey, _, resolveErr) = await ResolveManagerAsync(settings, sqlDb, company, bulstat, distributor, false);
        if (string.IsNullOrEmpty(managerId) || string.IsNullOrEmpty(apiKey))
        {
            return (false, "", "", string.IsNullOrWhiteSpace(resolveErr)
                ? "Лицензната платформа не върна мениджър."
                : resolveErr);
        }

        // The trailing slash is trimmed so that joining the path gives a single slash.
        var baseTrim = settings.LicensePlatformBaseUrl?.Trim().TrimEnd('/');
        var payload = new Dictionary<string, object?>
        {
            ["manager_id"] = managerId,
            ["api_key"] = apiKey,
            ["android_id"] = FastWebReportsDevice.AndroidIdFor(managerId),
            ["app_name"] = "Fast-WEB-Reports",
            ["device_name"] = "Fast-WEB-Reports",
        };
        // A known device id is sent only when it passes the platform id check; otherwise the
        // platform is asked without one.
        if (FastWebReportsDevice.IsPlatformDeviceId(knownDeviceId))
            payload["device_id"] = knownDeviceId!.Trim();

        var url = baseTrim + "/api/device_resolve.php";
        var json = JsonConvert.SerializeObject(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        try
        {
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var preview = body.Length > 220 ? body[..220] + "…" : body;
                // Once credentials are resolved, the manager id is returned even on failure, so
                // the caller still learns which manager was used.
                return (false, "", managerId, $"device_resolve HTTP {(int)resp.StatusCode}: {preview}");
            }

            if (!TryParseJsonObject(body, out var obj, out var parseErr))
                return (false, "", managerId, $"Невалиден отговор от device_resolve: {parseErr}");
            if (obj["ok"]?.Value<bool>() != true)
                return (false, "", managerId, obj["error"]?.Value<string>() ?? "device_resolve неуспешен.");

            var deviceId = obj["device_id"]?.Value<string>()?.Trim() ?? "";
            // The returned id must pass the same check as the input, so a reply with ok true but a
            // bad id still fails.
            if (!FastWebReportsDevice.IsPlatformDeviceId(deviceId))
                return (false, "", managerId, "Платформата не върна валиден DeviceID.");
            return (true, deviceId, managerId, "");
        }
        catch (Exception ex)
        {
            return (false, "", managerId, $"Мрежова грешка при device_resolve: {ex.Message}");
        }
    }

    /// <summary>
    /// On success the error slot holds "OK", and callers test managerId and apiKey rather than the
    /// error text; on every failure all three credential values are empty.
    /// </summary>
    private async Task<(string managerId, string apiKey, string managerNo, string error)> ResolveManagerAsync(
        AppSettings settings,
        string sqlDatabase,
        string companyName,
        string bulstat,
        string distributor,
        bool forceRefresh = false)
    {
        var baseUrl = settings.LicensePlatformBaseUrl?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            return ("", "", "", "Липсва URL на лицензната платформа.");

        var currentManagerId = settings.LicensePlatformManagerId?.Trim() ?? "";
        var currentApiKey = settings.LicensePlatformApiKey?.Trim() ?? "";
        if (!forceRefresh && !string.IsNullOrEmpty(currentManagerId) && !string.IsNullOrEmpty(currentApiKey))
            return (currentManagerId, currentApiKey, "", "OK");

        // install_id is a hash of machine identity and port, so the same PC sends the same value
        // every time.
        var installId = BuildManagerInstallId(settings);
        var platformPayload = new
        {
            install_id = installId,
            manager_port = settings.ManagerPort,
            manager_id = forceRefresh && !string.IsNullOrEmpty(currentManagerId) ? currentManagerId : null,
            sql_database = sqlDatabase,
            company_name = companyName,
            bulstat,
            distributor,
        };

        var url = baseUrl + "/api/manager_resolve.php";
        var json = JsonConvert.SerializeObject(platformPayload);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return ("", "", "", "Грешка при manager resolve: " + ex.Message);
        }

        // The response is assigned inside the try block, so it is disposed here, at the end of the
        // method.
        using var _ = resp;
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var preview = body.Length > 220 ? body[..220] + "…" : body;
            return ("", "", "", $"Resolve HTTP {(int)resp.StatusCode}: {preview}");
        }

        if (!TryParseJsonObject(body, out var obj, out var parseErr))
            return ("", "", "", "Невалиден отговор от manager_resolve.php: " + parseErr);
        if (obj["ok"]?.Value<bool>() != true)
            return ("", "", "", obj["error"]?.Value<string>() ?? "Resolve failed.");

        var managerId = obj["manager_id"]?.Value<string>()?.Trim() ?? "";
        var apiKey = obj["api_key"]?.Value<string>()?.Trim() ?? "";
        var managerNo = obj["manager_no"]?.Value<string>()?.Trim() ?? "";
        if (string.IsNullOrEmpty(managerId))
            return ("", "", "", "Resolve не върна manager_id.");
        // A reply without api_key keeps the stored key; e.g. a forced refresh with stored key "k1"
        // and no api_key in the reply continues with "k1", and fails only when no key exists at
        // all.
        if (!string.IsNullOrEmpty(apiKey))
            currentApiKey = apiKey;
        if (string.IsNullOrEmpty(currentApiKey))
            return ("", "", "", "Resolve не върна API ключ.");

        // Saving persists the credentials, so later calls take the fast path above without a
        // network request.
        settings.LicensePlatformManagerId = managerId;
        settings.LicensePlatformApiKey = currentApiKey;
        if (!string.IsNullOrWhiteSpace(managerNo))
            settings.LicensePlatformManagerNo = managerNo;
        settings.Save();
        return (managerId, currentApiKey, managerNo, "OK");
    }

    private static async Task<(HttpResponseMessage? resp, string body, string? err)> PostSyncAsync(
        string baseUrl,
        object payload)
    {
        // Trimmed here as well because SyncAsync passes the base URL without trimming the slash.
        var url = baseUrl.TrimEnd('/') + "/api/sync.php";
        var json = JsonConvert.SerializeObject(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        try
        {
            // The response is disposed on return; callers read only its status code, and the body
            // is returned as text.
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (resp, body, null);
        }
        catch (Exception ex)
        {
            // Any exception during send or read, including the client timeout, becomes err with a
            // null response.
            return (null, "", "Мрежова грешка: " + ex.Message);
        }
    }

    private static string BuildManagerInstallId(AppSettings settings)
    {
        // An out-of-range port is replaced by a fixed default so the hash input stays well
        // defined.
        var port = settings.ManagerPort;
        if (port < 1 || port > 65535)
            port = 18701;
        // Machine name, user name, OS version and port are joined with '|' and hashed with
        // SHA-256, giving 64 lowercase hex characters; changing any part, such as the port, gives
        // a different id.
        var raw = $"{MachineName}|{UserName}|{OSVersion}|{port}";
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task<JObject?> TryLoadRegistrationAsync(AppSettings settings)
    {
        try
        {
            // A fresh service is created on each call and pointed at the SQL Server configured in
            // settings.
            var svc = new TelbebexDbService();
            svc.SetConnectionString(settings.SqlServer, settings.SqlDatabase,
                settings.SqlUser, settings.SqlPassword, settings.SqlWindowsAuth);
            var reg = await svc.GetRegistrationAsync();
            if (reg == null) return null;
            // Returned as a JObject so callers read it with the same token access they use on
            // platform replies.
            return new JObject
            {
                ["company"] = reg.Company ?? "",
                ["bulstat"] = reg.Bulstat ?? "",
            };
        }
        catch
        {
            // Any failure, such as an unreachable server, is treated the same as having no
            // registration.
            return null;
        }
    }

    /// <summary>
    /// Tries exact yyyy-MM-dd first, then a general invariant-culture parse; either way only the
    /// date part is kept, so a value with a time of day is cut to midnight, and unparseable or
    /// blank text gives null.
    /// </summary>
    private static DateTime? ParseYmd(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
            return d.Date;
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
            return dt.Date;
        return null;
    }

    /// <summary>
    /// Picks the version label in this order: a display name that is not a bare number, then the
    /// catalog name whose code matches the device's numeric code, then the catalog name for a bare
    /// number found in the display field; otherwise empty.
    /// </summary>
    private static string BuildAppVersionForPlatform(Device d)
    {
        var appDisplayVersion = (d.LastAppVersionName ?? "").Trim();
        // Null, zero or negative codes are treated as no code at all.
        int? appNumericVersion = d.LastAppVersionCode is > 0 ? d.LastAppVersionCode : null;
        var bundle = ResolveAppBundleForVersion(d.LastAppName);

        // Prefer the display version (e.g. "2.1240.2.0").
        if (appDisplayVersion.Length > 0 && !LooksLikeBareVersionCode(appDisplayVersion))
            return TruncateVersionLabel(appDisplayVersion);

        if (appNumericVersion is { } code)
        {
            // The catalog name is used only when its version code equals the device's code
            // exactly.
            var dist = new MobileAppDistribution().LoadInfo(bundle);
            if (dist != null && dist.VersionCode == code && !string.IsNullOrWhiteSpace(dist.VersionName))
                return TruncateVersionLabel(dist.VersionName);
        }

        // Covers devices that put the numeric code in the name field; e.g. "1240" is parsed to
        // 1240 and looked up, so a bare number is never sent as the label.
        if (appDisplayVersion.Length > 0 && LooksLikeBareVersionCode(appDisplayVersion)
            && int.TryParse(appDisplayVersion, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var codeFromName))
        {
            var dist = new MobileAppDistribution().LoadInfo(bundle);
            if (dist != null && dist.VersionCode == codeFromName && !string.IsNullOrWhiteSpace(dist.VersionName))
                return TruncateVersionLabel(dist.VersionName);
        }

        // Nothing matched, so the platform receives an empty app_version.
        return "";
    }

    /// <summary>
    /// Compares the trimmed name without regard to case; any name not listed, including null or
    /// empty, maps to the last bundle.
    /// </summary>
    private static string ResolveAppBundleForVersion(string? lastAppName)
    {
        var n = (lastAppName ?? "").Trim();
        if (n.Equals("FastSale", StringComparison.OrdinalIgnoreCase)) return "FastSale";
        if (n.Equals("FastPOS", StringComparison.OrdinalIgnoreCase)) return "FastPOS";
        if (n.Equals("FastGett", StringComparison.OrdinalIgnoreCase)) return "FastGett";
        if (n.Equals("FastControl", StringComparison.OrdinalIgnoreCase)) return "FastControl";
        if (n.Equals("FastBoss", StringComparison.OrdinalIgnoreCase)
            || n.Equals("AI агент", StringComparison.OrdinalIgnoreCase)
            || n.Equals("AIAgent", StringComparison.OrdinalIgnoreCase)
            || n.Equals("FastAI", StringComparison.OrdinalIgnoreCase)
            || n.Equals("AI", StringComparison.OrdinalIgnoreCase)
            || n.Equals("com.warehouse.fastai", StringComparison.OrdinalIgnoreCase))
            return "FastBoss";
        return "FastOrder";
    }

    /// <summary>
    /// True only for up to five digits after trimming; e.g. "12345" is true, while "123456" and
    /// "2.1" are false.
    /// </summary>
    private static bool LooksLikeBareVersionCode(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 5
                             && value.Trim().All(char.IsDigit);

    /// <summary>
    /// Labels are trimmed and cut to at most 32 characters.
    /// </summary>
    private static string TruncateVersionLabel(string value)
    {
        var v = value.Trim();
        return v.Length <= 32 ? v : v[..32];
    }

    /// <summary>
    /// Defaults to true: a missing token, a JSON null, an empty string or unrecognised text all
    /// count as active; e.g. 0, "0" and "false" give false, while 1, "yes" and "" give true.
    /// </summary>
    private static bool ParseBoolLike(JToken? token)
    {
        if (token == null) return true;
        if (token.Type == JTokenType.Boolean) return token.Value<bool>();
        if (token.Type == JTokenType.Integer) return token.Value<int>() != 0;
        var raw = token.Value<string>()?.Trim();
        if (string.IsNullOrEmpty(raw)) return true;
        if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return false;
        return !int.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var numeric) || numeric != 0;
    }

    /// <summary>
    /// Never throws: on failure obj stays an empty JObject and error holds the parser message with
    /// a 220-character preview; a top-level JSON array also fails because JObject.Parse requires an
    /// object.
    /// </summary>
    private static bool TryParseJsonObject(string body, out JObject obj, out string error)
    {
        obj = new JObject();
        error = string.Empty;
        try
        {
            obj = JObject.Parse(body);
            return true;
        }
        catch (Exception ex)
        {
            var preview = (body ?? string.Empty).Trim();
            if (preview.Length > 220)
                preview = preview[..220] + "…";
            error = ex.Message + ". Отговор: " + preview;
            return false;
        }
    }
}
