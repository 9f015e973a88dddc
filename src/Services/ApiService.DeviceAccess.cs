/*
 * Handles device access checks and per-request device metadata for the API service. Startup
 * payloads and per-request lookups narrow a device's object ids to the replication partner map.
 * Licence checks allow or refuse access by validity date, an online-mode grace window and platform
 * revocation, and write deactivation back to the database. Channel requests are registered or
 * resolved, through the licence platform in online non-demo mode, and the device is stored in the
 * HttpContext items for later handlers. Helpers choose the mobile app bundle, record client
 * version and presence, and turn offline-discard reports into a JSON log document and a short log
 * line.
 */
using System.IO;
using System.Windows;
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Json;
using System.Text.Json.Nodes;
using MobileDeviceManager.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using MobileDeviceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

public partial class ApiService
{
    /// <summary>
    /// Fills the replication fields of a startup response and narrows the device's object list to
    /// what the client may show; ObjectId and ObjectName are only overwritten when the list is
    /// non-empty and the current ObjectId is unset or, with replication on, not in the list.
    /// </summary>
    private static void EnrichStartupWithReplication(StartupConfigResponse startup, Device device, AppSettings settings)
    {
        var router = new SqlConnectionRouter(settings);
        startup.SqlReplicationEnabled = router.IsReplicationEnabled;
        startup.ReplicationMaps = router.BuildObjectPartnerGroupMaps()
            .Select(m => new ReplicationObjectMapEntry { ObjectId = m.ObjectId, PartnerGroupIds = m.GroupIds })
            .ToList();

        // An empty explicit list falls back to the device's single ObjectId, unless that id is
        // zero, negative or the all-objects marker.
        var allowedObjectIds = ChannelDeviceService.GetAllowedObjectIds(device);
        if (allowedObjectIds.Count == 0 && device.ObjectId > 0 && !ChannelDeviceService.IsAllObjects(device.ObjectId))
            allowedObjectIds = new List<int> { device.ObjectId };

        // If device is previously 'all objects' but replication is enabled,
        // limit to objects that exist in partner-object map so UI never shows unsynced objects.
        if (ChannelDeviceService.IsAllObjects(device.ObjectId) && router.IsReplicationEnabled)
            allowedObjectIds = router.MappedObjectIds();

        // Keeps only ids present in the partner map, e.g. allowed [3,5,7] with mapped {5,7,9}
        // gives [5,7]; an empty map leaves the list unfiltered rather than emptying it.
        if (router.IsReplicationEnabled && allowedObjectIds.Count > 0)
        {
            var mapped = router.MappedObjectIds().ToHashSet();
            if (mapped.Count > 0)
                allowedObjectIds = allowedObjectIds.Where(mapped.Contains).ToList();
        }

        startup.DeviceObjectIds = allowedObjectIds;
        // With replication on, a preselected object outside the filtered list is replaced by the
        // first allowed id so the client never opens an unsynced object.
        if (allowedObjectIds.Count > 0 && (startup.ObjectId <= 0
                                           || (router.IsReplicationEnabled && !allowedObjectIds.Contains(startup.ObjectId))))
        {
            startup.ObjectId = allowedObjectIds[0];
            // The name is replaced when blank, when the device covers all objects, or when it has
            // an explicit id list: one id keeps the device's own name, several give a count label
            // such as "2 обекта".
            if (string.IsNullOrWhiteSpace(startup.ObjectName)
                || ChannelDeviceService.IsAllObjects(device.ObjectId)
                || (device.ObjectIdsJson ?? "").Trim().Length > 0)
                startup.ObjectName = allowedObjectIds.Count == 1 ? (device.ObjectName ?? "") : $"{allowedObjectIds.Count} обекта";
        }
    }

    /// <summary>
    /// Same object-id narrowing as the startup path, but driven by the X-Device-Id header and fresh
    /// settings; an invalid id or unknown device yields an empty list instead of an error.
    /// </summary>
    private async Task<List<int>> ResolveDeviceObjectIdsFromRequestAsync(HttpRequest req)
    {
        var deviceId = NormalizeDeviceId(req.Headers["X-Device-Id"].ToString());
        if (!IsValidNumericDeviceId(deviceId))
            return new List<int>();
        var device = await _db.GetDeviceByIdAsync(deviceId);
        if (device == null)
            return new List<int>();

        var router = new SqlConnectionRouter(AppSettings.Load());
        var allowedObjectIds = ChannelDeviceService.GetAllowedObjectIds(device);
        if (allowedObjectIds.Count == 0 && device.ObjectId > 0 && !ChannelDeviceService.IsAllObjects(device.ObjectId))
            allowedObjectIds = new List<int> { device.ObjectId };

        // If device is previously 'all objects' but replication is enabled,
        // limit to objects that exist in partner-object map so UI never shows unsynced objects.
        if (ChannelDeviceService.IsAllObjects(device.ObjectId) && router.IsReplicationEnabled)
            allowedObjectIds = router.MappedObjectIds();

        if (router.IsReplicationEnabled && allowedObjectIds.Count > 0)
        {
            var mapped = router.MappedObjectIds().ToHashSet();
            if (mapped.Count > 0)
                allowedObjectIds = allowedObjectIds.Where(mapped.Contains).ToList();
        }

        return allowedObjectIds;
    }

    /// <summary>Валидността е „до дата“ включително: (датата +1 ден; офлайн) — след това гратис 3 дена или деактивиране.</summary>
    private async Task<(bool allowed, string message)> EnsureDeviceLicenseAccessAsync(
        Device device,
        AppSettings settings)
    {
        // Demo mode skips all date checks: the device is forced into the demo profile and written
        // back only when the profile changed something.
        if (AppSettings.IsDemoMode(settings))
        {
            if (await ApplyDemoDeviceProfileAsync(device))
                await _db.UpdateDeviceAsync(device);
            return (true, "OK");
        }

        if (!device.ValidUntil.HasValue)
            return (false, "Липсва валидност на лиценза.");

        // As DeviceLicenseRules.AllowsDeviceApiAccess: a device revoked by the licence platform
        // is refused even within the Online grace days.
        if (device.RevokedByPlatform)
            return (false, "Устройството е отнето от лицензната платформа.");

        var now = DateTime.Now;
        // ValidUntil counts as valid through that whole day, so the cut-off is midnight starting
        // the next day; a ValidUntil of the 10th allows access until the 11th at 00:00 local time.
        var validThroughInclusiveEndExclusive = device.ValidUntil.Value.Date.AddDays(1);
        if (now < validThroughInclusiveEndExclusive)
        {
            if (!device.IsActive)
                return (false, "Устройството не е активирано.");

            return (true, "OK");
        }

        // Outside online mode there is no grace period: an expired licence deactivates the device
        // at once, saving only if it was still active.
        if (!IsOnlineMode(settings))
        {
            if (device.IsActive)
            {
                device.IsActive = false;
                await _db.UpdateDeviceAsync(device);
            }

            return (false, "Лицензът е изтекъл. Устройството е деактивирано (офлайн режим).");
        }

        // ValidUntil е „до дата“ включително — влизаме в гратис след края на този ден (.Date + 1 ден).
        var expiredInclusiveEnd = validThroughInclusiveEndExclusive;
        // The grace window is three days after the exclusive end; for ValidUntil the 10th it ends
        // on the 14th at 00:00, and at the 12th 18:00 the remaining 1.25 days round up to 2.
        var graceEnd = expiredInclusiveEnd.AddDays(3);
        if (now < graceEnd)
        {
            var remaining = (int)Math.Ceiling((graceEnd - now).TotalDays);
            return (true, $"OK (гратис — остават {remaining} дн.)");
        }

        // Once grace has passed the device is deactivated, persisting only on an actual change so
        // repeated calls don't rewrite the row.
        if (device.IsActive)
        {
            device.IsActive = false;
            await _db.UpdateDeviceAsync(device);
        }

        return (false, "Лицензът е изтекъл. Изтече и 3-дневният гратис — устройството е деактивирано.");
    }

    /// <summary>
    /// Forces the fixed demo identity onto the device and reports whether any field changed;
    /// ValidUntil is only raised to the demo date, never lowered, and stored names are compared
    /// after trimming so surrounding whitespace alone counts as no change.
    /// </summary>
    private async Task<bool> ApplyDemoDeviceProfileAsync(Device device)
    {
        var changed = false;
        if (!device.IsActive)
        {
            device.IsActive = true;
            changed = true;
        }

        if (!device.ValidUntil.HasValue || device.ValidUntil.Value.Date < DemoLifetimeValidUntil.Date)
        {
            device.ValidUntil = DemoLifetimeValidUntil;
            changed = true;
        }

        if (device.UserId != 1)
        {
            device.UserId = 1;
            changed = true;
        }

        if (device.ObjectId != 2)
        {
            device.ObjectId = 2;
            changed = true;
        }

        // The demo user and object names are looked up on every call, even when every other field
        // already matches.
        var (resolvedUserName, resolvedObjectName) = await ResolveDemoIdentityNamesAsync();
        if (!string.Equals(device.UserName?.Trim(), resolvedUserName, StringComparison.Ordinal))
        {
            device.UserName = resolvedUserName;
            changed = true;
        }

        if (!string.Equals(device.ObjectName?.Trim(), resolvedObjectName, StringComparison.Ordinal))
        {
            device.ObjectName = resolvedObjectName;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Serializes the discard request with Newtonsoft and replaces each embedded payload string
    /// with parsed JSON under "payload", so the log holds structured data instead of an escaped
    /// string.
    /// </summary>
    private static JObject BuildOfflineDiscardLogDocument(OfflineDiscardLogRequest request)
    {
        var doc = JObject.FromObject(request);
        if (!string.IsNullOrWhiteSpace(request.PayloadJson))
        {
            try
            {
                // The raw payload_json property is removed only after a successful parse;
                // malformed JSON throws before "payload" is set, leaving the original string in
                // place.
                doc["payload"] = JToken.Parse(request.PayloadJson);
                doc.Remove("payload_json");
            }
            catch
            {
                // Keep raw field if payload is malformed.
            }
        }

        var cascaded = request.CascadedSettlements;
        // A null or empty cascaded list keeps whatever the serializer produced for that property;
        // otherwise it is replaced by the rebuilt array with each row's payload parsed the same
        // way.
        if (cascaded is { Count: > 0 })
        {
            var cascadedArr = new JArray();
            foreach (var c in cascaded)
            {
                var row = JObject.FromObject(c);
                if (!string.IsNullOrWhiteSpace(c.PayloadJson))
                {
                    try
                    {
                        row["payload"] = JToken.Parse(c.PayloadJson);
                        row.Remove("payload_json");
                    }
                    catch
                    {
                        // keep raw
                    }
                }

                cascadedArr.Add(row);
            }

            doc["cascaded_settlements"] = cascadedArr;
        }
        return doc;
    }

    /// <summary>
    /// Builds a one-line summary joined by " | ", each part falling back from label to number to
    /// nothing, e.g. a kind label, "№ 15" and "обект 3" when only ids are present.
    /// </summary>
    private static string BuildOfflineDiscardApplicationLogMessage(OfflineDiscardLogRequest request, string fileName)
    {
        var kindText = !string.IsNullOrWhiteSpace(request.KindLabel)
            ? request.KindLabel.Trim()
            : (request.Kind ?? "запис");
        var docText = !string.IsNullOrWhiteSpace(request.DocumentLabel)
            ? request.DocumentLabel.Trim()
            : request.DocumentNumber > 0
                ? $"№ {request.DocumentNumber}"
                : "";
        var siteText = !string.IsNullOrWhiteSpace(request.ObjectName)
            ? request.ObjectName.Trim()
            : request.ObjectId > 0
                ? $"обект {request.ObjectId}"
                : "";
        var userText = !string.IsNullOrWhiteSpace(request.UserName)
            ? request.UserName.Trim()
            : request.UserId > 0
                ? $"user {request.UserId}"
                : "";
        // ErrorSummary wins over LastError even when it is empty but not null; text longer than 80
        // characters is cut to 80 plus an ellipsis.
        var errText = (request.ErrorSummary ?? request.LastError ?? "").Trim();
        if (errText.Length > 80)
            errText = errText[..80] + "…";

        var parts = new List<string>
        {
            "Офлайн премахнат",
            kindText
        };
        if (!string.IsNullOrWhiteSpace(docText)) parts.Add(docText);
        if (!string.IsNullOrWhiteSpace(siteText)) parts.Add(siteText);
        if (!string.IsNullOrWhiteSpace(userText)) parts.Add(userText);
        if (!string.IsNullOrWhiteSpace(errText)) parts.Add($"грешка: {errText}");
        if (!string.IsNullOrWhiteSpace(fileName)) parts.Add($"файл: {fileName}");

        // The blank filter also drops the kind part when Kind is whitespace; the whole message is
        // capped at 250 characters plus an ellipsis.
        var msg = string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (msg.Length > 250)
            msg = msg[..250] + "…";
        return msg;
    }

    private static string NormalizeClientAppName(string? raw) => DeviceLicenseRules.NormalizeAppName(raw);

    /// <summary>
    /// Picks the bundle key from the "app" query value, then the X-App-Name header, then X-App-Id,
    /// each normalized first; matching ignores case, several AI aliases share one bundle key, and
    /// an unknown or missing app falls through to the default key.
    /// </summary>
    private static string ResolveMobileAppBundleKey(HttpRequest request)
    {
        var appQuery = NormalizeClientAppName(request.Query["app"].ToString());
        if (string.IsNullOrWhiteSpace(appQuery))
            appQuery = NormalizeClientAppName(request.Headers["X-App-Name"].ToString());
        if (string.IsNullOrWhiteSpace(appQuery))
            appQuery = NormalizeClientAppName(request.Headers["X-App-Id"].ToString());
        if (string.Equals(appQuery, "FastSale", StringComparison.OrdinalIgnoreCase))
            return "FastSale";
        if (string.Equals(appQuery, "FastPOS", StringComparison.OrdinalIgnoreCase))
            return "FastPOS";
        if (string.Equals(appQuery, "FastGett", StringComparison.OrdinalIgnoreCase))
            return "FastGett";
        if (string.Equals(appQuery, "FastControl", StringComparison.OrdinalIgnoreCase))
            return "FastControl";
        // NormalizeClientAppName turns FastAI, AI and com.warehouse.fastai into "AI агент".
        if (string.Equals(appQuery, "FastBoss", StringComparison.OrdinalIgnoreCase)
            || string.Equals(appQuery, DeviceLicenseRules.AiAgentAppName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(appQuery, "FastAI", StringComparison.OrdinalIgnoreCase)
            || string.Equals(appQuery, "AI", StringComparison.OrdinalIgnoreCase)
            || string.Equals(appQuery, "com.warehouse.fastai", StringComparison.OrdinalIgnoreCase))
            return "FastBoss";
        return "FastOrder";
    }

    /// <summary>
    /// Records client version, app, connection mode and last offline sync for the device, but skips
    /// the database call when none of these headers carry a usable value.
    /// </summary>
    private async Task TouchClientAppVersionAsync(string deviceId, HttpContext context)
    {
        var codeRaw = context.Request.Headers["X-App-Version-Code"].ToString();
        int? code = null;
        // Non-numeric or non-positive version codes are treated as absent rather than stored as
        // zero.
        if (int.TryParse(codeRaw, out var parsed) && parsed > 0)
            code = parsed;

        var detectedClientApp = NormalizeClientAppName(context.Request.Headers["X-App-Name"].ToString());
        if (string.IsNullOrWhiteSpace(detectedClientApp))
            detectedClientApp = NormalizeClientAppName(context.Request.Headers["X-App-Id"].ToString());

        var nameRaw = context.Request.Headers["X-App-Version-Name"].ToString().Trim();
        // Version names are trimmed and cut to 64 characters before storage.
        if (nameRaw.Length > 64)
            nameRaw = nameRaw[..64];

        var connectionMode = context.Request.Headers["X-Client-Connection-Mode"].ToString().Trim();
        DateTime? offlineSyncCursor = null;
        var offlineSyncRaw = context.Request.Headers["X-Offline-Last-Sync-At"].ToString().Trim();
        if (long.TryParse(offlineSyncRaw, out var offlineSyncMs) && offlineSyncMs > 0)
        {
            // The offline sync header is milliseconds since the Unix epoch, converted to local
            // time to match the other local timestamps in this class.
            offlineSyncCursor = DateTimeOffset.FromUnixTimeMilliseconds(offlineSyncMs).LocalDateTime;
        }

        if (code.HasValue || !string.IsNullOrWhiteSpace(detectedClientApp) || nameRaw.Length > 0 || connectionMode.Length > 0 || offlineSyncCursor.HasValue)
        {
            // Blank strings are passed as null so the database call can tell absent values from
            // empty ones.
            await _db.UpdateDeviceClientPresenceAsync(
                deviceId,
                code,
                detectedClientApp,
                nameRaw.Length > 0 ? nameRaw : null,
                connectionMode.Length > 0 ? connectionMode : null,
                offlineSyncCursor);
        }
    }

    /// <summary>
    /// Returns null when no valid bundle exists for the resolved app, so callers can omit the
    /// update block.
    /// </summary>
    private object? BuildMobileAppPayload(HttpRequest request)
    {
        var bundleKey = ResolveMobileAppBundleKey(request);
        var info = _mobileApp.LoadInfo(bundleKey);
        if (info == null || !info.IsValid)
            return null;
        // A missing or unparsable client code becomes 0, which reports an update; any mismatch,
        // including a client code above the server's, does too, e.g. server 42 with client 43
        // gives true.
        int.TryParse(request.Headers["X-App-Version-Code"].ToString(), out var clientCode);
        return new
        {
            versionCode = info.VersionCode,
            versionName = info.VersionName,
            updateAvailable = clientCode <= 0 || info.VersionCode != clientCode,
        };
    }

    private static bool IsChannelBootstrapPath(string path) =>
        path.Equals("/api/manager/channel/register", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/api/manager/channel/status", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("/api/manager/channel/capabilities", StringComparison.OrdinalIgnoreCase);

    private static bool IsChannelCapabilitiesPath(string path) =>
        path.Equals("/api/manager/channel/capabilities", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides whether a channel request may proceed, returning a status code and body for
    /// refusals; on success the registered device is left in context.Items["ChannelDevice"].
    /// </summary>
    private async Task<(bool Allowed, int StatusCode, object? Payload)> EnsureChannelDeviceAccessAsync(
        HttpContext context, string channel, bool requireReady)
    {
        if (!ChannelPermissionService.IsRestrictedChannel(channel))
            return (true, StatusCodes.Status200OK, null);

        // The capabilities endpoint must answer before a client has an instance id, so it is let
        // through when readiness isn't required.
        if (IsChannelCapabilitiesPath(context.Request.Path.Value ?? "") && !requireReady)
            return (true, StatusCodes.Status200OK, null);

        var instanceId = ChannelDeviceService.ReadInstanceId(context.Request);
        if (string.IsNullOrWhiteSpace(instanceId))
            return (false, StatusCodes.Status401Unauthorized,
                new { message = "Липсва X-Channel-Instance-Id. Вижте docs/elm-ai-api-requirements.md / GET /api/manager/channel/capabilities." });

        var nameHint = ChannelDeviceService.ReadDeviceNameHint(context.Request);
        var clientAppHint = ChannelDeviceService.ReadClientAppHint(context.Request);
        var settings = AppSettings.Load();
        var appName = ChannelDeviceService.AppNameFromChannel(channel, clientAppHint);

        string? platformConflict = null;
        var issueLocalId = true;
        // In online non-demo mode the device id must come from the licence platform: no local id
        // is issued, and a platform failure returns 503 instead of falling back to a
        // server-generated id.
        if (IsOnlineMode(settings) && !AppSettings.IsDemoMode(settings))
        {
            issueLocalId = false;
            var existingLocalId = await _db.GetDeviceByAndroidIdAsync(instanceId, appName);
            string? preferredLocalId = existingLocalId?.DeviceId;
            // An existing local record for this instance and app supplies a preferred id and name;
            // without either, a fixed default device name is sent.
            var resolved = await TryResolveDeviceViaPlatformAsync(
                settings, instanceId, appName, deviceName: nameHint ?? existingLocalId?.DeviceName ?? "ELM", knownDeviceId: preferredLocalId);
            if (!resolved.Ok || string.IsNullOrWhiteSpace(resolved.DeviceId))
            {
                // По-строго: сървърен локален device_id НЕ е валиден override при провал на платформата в ONLINE.
                return (false, StatusCodes.Status503ServiceUnavailable,
                    new
                    {
                        message = string.IsNullOrWhiteSpace(resolved.ErrorMessage)
                            ? "Лицензната платформа не издаде DeviceID за канала. Опитайте по-късно."
                            : resolved.ErrorMessage
                    });
            }
            // The platform id is checked against local records for other apps; a blank result
            // means it is already taken, which returns 409.
            platformConflict = await _db.SanitizePreferredDeviceIdAsync(instanceId, appName, resolved.DeviceId);
            if (string.IsNullOrWhiteSpace(platformConflict))
                return (false, StatusCodes.Status409Conflict,
                    new { message = "Платформата върна DeviceID, който вече се ползва локално от друго приложение." });
        }

        // In offline or demo mode the preferred id is null and a local id may be issued; a null
        // device means registration failed and returns 400 with the service's message.
        var (device, message) = await ChannelDeviceService.EnsureRegisteredAsync(
            _db, channel, instanceId, nameHint, preferredDeviceId: platformConflict, issueLocalDeviceIdWhenMissing: issueLocalId, clientAppHint);
        if (device == null)
            return (false, StatusCodes.Status400BadRequest, new { message = message ?? "Регистрацията на канала е неуспешна." });

        // A brand-new device with the placeholder name, no nickname, no user and no selected
        // object has its name cleared and saved, when the request gave no name hint.
        if (string.IsNullOrWhiteSpace(nameHint)
            && string.Equals(device.DeviceName, "Ново устройство", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(device.Nickname)
            && device.UserId <= 0
            && !ChannelDeviceService.IsObjectSelected(device.ObjectId))
        {
            device.DeviceName = "";
            await _db.UpdateDeviceAsync(device);
        }

        context.Items["ChannelDevice"] = device;
        if (!requireReady)
            return (true, StatusCodes.Status200OK, null);

        // Demo mode loads settings again here and skips the readiness gate entirely.
        if (AppSettings.IsDemoMode(AppSettings.Load()))
            return (true, StatusCodes.Status200OK, null);

        // A registered but unready device is refused with 403, carrying the readiness message and
        // status payload so the client can show what is missing.
        if (!ChannelDeviceService.IsReadyForApi(device))
        {
            return (false, StatusCodes.Status403Forbidden,
                new
                {
                    message = ChannelDeviceService.ReadinessMessage(device),
                    channelStatus = ChannelDeviceService.BuildStatusPayload(device)
                });
        }

        return (true, StatusCodes.Status200OK, null);
    }
}
