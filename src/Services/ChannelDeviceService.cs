/*
 * Maps partner channels to application names, keeps each Device's object permissions consistent,
 * and decides when a channel device may use the API. A device's object scope lives in two fields:
 * ObjectId, where -1 means all objects, 0 none and a positive value the first chosen object, and
 * ObjectIdsJson, a sorted list of distinct positive ids written by ApplyObjectSelection and read
 * back through GetAllowedObjectIds. IsAdminConfigured together with DeviceLicenseRules gives
 * readiness, which BuildStatusPayload reports. ApiChannelAmbient carries the current channel along
 * an async call flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace MobileDeviceManager.Services
{
    public static class ChannelDeviceService
    {
        /// <summary>
        /// Sentinel for every object; when ObjectId holds it, ObjectIdsJson is cleared and an empty
        /// allowed list means unrestricted.
        /// </summary>
        public const int AllObjectsId = -1;
        public const string AllObjectsName = "Всички";

        /// <summary>Определя приложение по канал (платформа) и X-App-Name.</summary>
        public static string? AppNameFromChannel(string channel, string? clientAppHint = null)
        {
            // Channel matching ignores case; any channel other than elm or gala yields null, which
            // EnsureRegisteredAsync reports as an error.
            if (string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase))
                return "ELM";
            if (string.Equals(channel, "gala", StringComparison.OrdinalIgnoreCase))
            {
                // The gala channel serves two applications, so the header hint chooses between
                // them, and a missing or unrecognised hint falls to the other one.
                if (DeviceLicenseRules.IsFastBossClientHint(clientAppHint))
                    return "FastBoss";
                return "AI агент";
            }
            return null;
        }

        /// <summary>Обратно от lastappname към партньорски канал (gala обхваща и FastBoss, и AI агент).</summary>
        public static string? ChannelFromAppName(string? appName)
        {
            // Names are normalized first, and both gala applications map back to gala, so going
            // from name to channel and back loses which of them it was.
            var n = DeviceLicenseRules.NormalizeAppName(appName);
            if (string.Equals(n, "ELM", StringComparison.OrdinalIgnoreCase))
                return "elm";
            if (string.Equals(n, "AI агент", StringComparison.OrdinalIgnoreCase))
                return "gala";
            if (string.Equals(n, "FastBoss", StringComparison.OrdinalIgnoreCase))
                return "gala";
            return null;
        }

        /// <summary>Подсказка за приложението от хедърите X-App-Name или X-App-Id.</summary>
        public static string? ReadClientAppHint(HttpRequest? request)
        {
            if (request == null) return null;
            // X-App-Name takes precedence over X-App-Id; a header that is absent or only
            // whitespace counts as missing.
            var a = (request.Headers["X-App-Name"].ToString() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(a)) return a;
            var b = (request.Headers["X-App-Id"].ToString() ?? "").Trim();
            return string.IsNullOrWhiteSpace(b) ? null : b;
        }

        public static bool IsChannelApp(string? appName) => ChannelFromAppName(appName) != null;

        public static bool IsAllObjects(int objectId) => objectId == AllObjectsId;

        /// <summary>
        /// Zero and negative ids other than -1 mean no object has been chosen.
        /// </summary>
        public static bool IsObjectSelected(int objectId) => objectId > 0 || objectId == AllObjectsId;

        /// <summary>Списък с обекти: празен = всички (само при ObjectId=-1), иначе JSON в ObjectIdsJson или ObjectId.</summary>
        public static List<int> GetAllowedObjectIds(Device d)
        {
            if (d == null) return new List<int>();
            // Checked first because the empty list returned here means all objects while the empty
            // list at the end means none; callers needing the difference also test IsAllObjects,
            // as AllowsObjectId does.
            if (IsAllObjects(d.ObjectId)) return new List<int>(); // празен = всички обекти
            var list = ParseObjectIdsJson(d.ObjectIdsJson);
            // The JSON list wins over ObjectId: with ObjectId 5 and ObjectIdsJson "[3,7]" the
            // result is [3,7].
            if (list.Count > 0) return list;
            if (d.ObjectId > 0) return new List<int> { d.ObjectId };
            return new List<int>();
        }

        public static List<int> ParseObjectIdsJson(string? json)
        {
            var s = (json ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(s)) return new List<int>();
            try
            {
                // Non-positive ids and duplicates are dropped and the rest sorted, so "[7,3,3,-1]"
                // gives [3,7]; a JSON null gives an empty list and malformed text is caught to the
                // same result.
                var parsed = JsonConvert.DeserializeObject<List<int>>(s) ?? new List<int>();
                return parsed
                    .Where(id => id > 0)
                    .Distinct()
                    .OrderBy(id => id)
                    .ToList();
            }
            catch
            {
                return new List<int>();
            }
        }

        public static string ToObjectIdsJson(IEnumerable<int>? ids)
        {
            var list = (ids ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            // No valid ids gives an empty string rather than "[]", which ParseObjectIdsJson reads
            // back as an empty list.
            return list.Count == 0 ? "" : JsonConvert.SerializeObject(list);
        }

        public static void ApplyObjectSelection(Device d, IEnumerable<int>? selectedPositiveIds, bool allObjects,
            IReadOnlyDictionary<int, string>? names = null)
        {
            if (d == null) return;
            if (allObjects)
            {
                d.ObjectId = AllObjectsId;
                d.ObjectName = AllObjectsName;
                d.ObjectIdsJson = "";
                return;
            }

            var sel = (selectedPositiveIds ?? Enumerable.Empty<int>())
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            d.ObjectIdsJson = ToObjectIdsJson(sel);

            if (sel.Count == 0)
            {
                // Празно = нито един обект
                d.ObjectId = 0;
                d.ObjectName = "";
                return;
            }

            // ObjectId gets the smallest chosen id; for example {9,4,9} stores "[4,9]", ObjectId 4
            // and a two-object count label as ObjectName.
            d.ObjectId = sel[0];
            if (sel.Count == 1)
            {
                // Without a non-blank name for the id in names, the previous ObjectName is kept as
                // it was.
                d.ObjectName = names != null && names.TryGetValue(sel[0], out var single) && !string.IsNullOrWhiteSpace(single)
                    ? single
                    : d.ObjectName;
            }
            else
            {
                d.ObjectName = $"{sel.Count} обекта";
            }
        }

        public static bool AllowsObjectId(Device d, int objectId)
        {
            // A non-positive objectId is refused even for a device scoped to all objects.
            if (d == null || objectId <= 0) return false;
            if (IsAllObjects(d.ObjectId)) return true;
            var allowed = GetAllowedObjectIds(d);
            return allowed.Contains(objectId);
        }

        /// <summary>Администраторът задал потребител, име (на устройството) и псевдоним; за FastBoss и AI агент — всички обекти или поне един разрешен обект.</summary>
        public static bool IsAdminConfigured(Device d)
        {
            if (d == null) return false;
            if (d.UserId <= 0) return false;
            if (string.IsNullOrWhiteSpace(d.DeviceName)) return false;
            if (string.IsNullOrWhiteSpace(d.Nickname)) return false;
            // For devices DeviceLicenseRules classifies by IsFastBoss or IsAi, ids in
            // ObjectIdsJson or a positive ObjectId both count, through GetAllowedObjectIds.
            if (DeviceLicenseRules.IsFastBoss(d) || DeviceLicenseRules.IsAi(d))
            {
                if (IsAllObjects(d.ObjectId)) return true;
                return GetAllowedObjectIds(d).Count > 0;
            }
            if (DeviceLicenseRules.IsFastOrder(d))
            {
                // For IsFastOrder devices a stored list suffices even when ObjectId is 0, while
                // the final check for other devices looks at ObjectId alone.
                if (ParseObjectIdsJson(d.ObjectIdsJson).Count > 0) return true;
                return IsObjectSelected(d.ObjectId);
            }
            return IsObjectSelected(d.ObjectId);
        }

        public static bool IsReadyForApi(Device d) => IsAdminConfigured(d) && DeviceLicenseRules.AllowsDeviceApiAccess(d);

        /// <summary>
        /// Tests the same two conditions as IsReadyForApi in the same order, so the configuration
        /// message takes priority over the license message and "OK" only comes when both pass.
        /// </summary>
        public static string ReadinessMessage(Device d)
        {
            if (!IsAdminConfigured(d))
                return "Каналът е регистриран. Изчакайте администраторът да попълни всички полета и да натисне Запис в Мениджъра.";
            if (!DeviceLicenseRules.AllowsDeviceApiAccess(d))
                return "Конфигурацията е записана, но липсва валиден лиценз. Изчакайте синхронизация с платформата или активация.";
            return "OK";
        }

        public static string? ReadInstanceId(HttpRequest request)
        {
            var v = request.Headers["X-Channel-Instance-Id"].ToString()?.Trim();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        public static string? ReadDeviceNameHint(HttpRequest request, string? bodyDeviceName = null)
        {
            // A device name from the request body takes precedence over the X-Channel-Name header.
            var b = (string.IsNullOrWhiteSpace(bodyDeviceName) ? string.Empty : bodyDeviceName.Trim());
            if (!string.IsNullOrEmpty(b))
                return b;
            var v = request.Headers["X-Channel-Name"].ToString()?.Trim();
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        /// <summary>
        /// Validation failures come back as an error message without touching the database; only
        /// InvalidOperationException from ResolveOrCreateByAndroidIdAsync becomes an error, and any
        /// other exception propagates to the caller.
        /// </summary>
        public static async Task<(Device? Device, string? Error)> EnsureRegisteredAsync(
            DatabaseService db,
            string channel,
            string? instanceId,
            string? deviceNameHint,
            string? preferredDeviceId = null,
            bool issueLocalDeviceIdWhenMissing = true,
            string? clientAppHint = null)
        {
            var appName = AppNameFromChannel(channel, clientAppHint);
            if (appName == null)
                return (null, "Каналът не е ЕЛМ/AI.");

            var androidId = (instanceId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(androidId))
                return (null, "Липсва X-Channel-Instance-Id.");
            // Ids longer than 128 characters are cut to their first 128, so two such ids sharing
            // that prefix resolve to the same device.
            if (androidId.Length > 128)
                androidId = androidId.Substring(0, 128);

            try
            {
                var device = await db.ResolveOrCreateByAndroidIdAsync(
                    androidId, appName, deviceNameHint, preferredDeviceId, issueLocalDeviceIdWhenMissing);
                return (device, null);
            }
            catch (InvalidOperationException ex)
            {
                return (null, ex.Message);
            }
        }

        public static object BuildStatusPayload(Device device)
        {
            var admin = IsAdminConfigured(device);
            var active = DeviceLicenseRules.AllowsDeviceApiAccess(device);
            var allowed = GetAllowedObjectIds(device);
            // The mode follows GetAllowedObjectIds: ObjectId 0 with ObjectIdsJson "[2,5]" gives
            // multi, and ObjectId 0 with no list gives none.
            var mode = IsAllObjects(device.ObjectId)
                ? "all"
                : allowed.Count > 1 ? "multi"
                : allowed.Count == 1 ? "single" : "none";

            var lastAppName = DeviceLicenseRules.NormalizeAppName(device.LastAppName);

            // Ready is true only when both AdminConfigured and Active are; ValidUntil is a
            // yyyy-MM-dd string, or null when no date is set.
            return new
            {
                LastAppName = lastAppName,
                DeviceId = device.DeviceId,
                AndroidId = device.AndroidId,
                DeviceName = device.DeviceName ?? "",
                Nickname = device.Nickname ?? "",
                UserId = device.UserId,
                UserName = device.UserName ?? "",
                ObjectId = device.ObjectId,
                ObjectIds = allowed,
                ObjectName = device.ObjectName ?? "",
                ObjectMode = mode,
                AdminConfigured = admin,
                Active = active,
                Ready = admin && active,
                IsActive = device.IsActive,
                ValidUntil = device.ValidUntil?.ToString("yyyy-MM-dd"),
                Message = admin && active ? "OK" : ReadinessMessage(device)
            };
        }
    }

    /// <summary>Текущият партньорски канал (gala/elm) за извикването.</summary>
    public static class ApiChannelAmbient
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value, which flows into awaited continuations
        /// and started tasks, but a value set inside a called async method does not flow back to
        /// its caller.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string?> Current = new();

        public static string? Channel
        {
            get => Current.Value;
            set => Current.Value = value;
        }

        /// <summary>
        /// Null, or any channel other than elm or gala compared without case, counts as
        /// unrestricted.
        /// </summary>
        public static bool IsRestricted =>
            string.Equals(Channel, "elm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Channel, "gala", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a scope that restores the previous channel on Dispose; nested scopes restore
        /// correctly when disposed in reverse order, as using statements ensure.
        /// </summary>
        public static IDisposable Enter(string channel)
        {
            var prev = Current.Value;
            Current.Value = channel;
            return new Pop(prev);
        }

        private sealed class Pop : IDisposable
        {
            private readonly string? _prev;
            /// <summary>
            /// Makes a second Dispose a no-op, so it cannot overwrite a channel set after the scope
            /// ended.
            /// </summary>
            private bool _done;
            public Pop(string? prev) => _prev = prev;
            public void Dispose()
            {
                if (_done) return;
                _done = true;
                Current.Value = _prev;
            }
        }
    }

    public sealed class ChannelPermissionDeniedException : Exception
    {
        public ChannelPermissionDeniedException(string message) : base(message)
        {
        }
    }
}
