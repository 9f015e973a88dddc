/*
 * Manages the single device record that stands for the Fast-WEB-Reports channel, found by its
 * normalised app name. EnsureAsync asks the license platform for a DeviceID, then creates the
 * record or updates its ids, with AndroidIdFor building the stable Android id from the platform's
 * manager id. Access rules allow all users when UserId is AllUsersId, otherwise the JSON id list,
 * or the single UserId when that list is empty. SetActiveAsync switches the record on or off, and
 * IsExpired combines its expiry date with online mode and grace period checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services;

/// <summary>
/// Виртуален канал за Fast-WEB-Reports. Не е Android таблет; Android_ID е само устойчив идентификатор в Мениджъра.
/// DeviceID се издава от лицензната платформа.
/// </summary>
public static class FastWebReportsDevice
{
    public const string InstancePrefix = "fast-web-reports:";
    public const int AllUsersId = -1;
    public const string AllUsersName = "Всички";
    public const string InactiveLicenseMessage =
        "Лицензът на Fast-WEB-Reports е неактивен. Спрени са Fast-WEB-Reports и Metabase.";

    /// <summary>
    /// " ABC " gives "fast-web-reports:abc", and a null id gives just the prefix.
    /// </summary>
    public static string AndroidIdFor(string managerId)
        => InstancePrefix + (managerId ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// True only for exactly ten characters that char.IsDigit accepts, such as "0123456789";
    /// "12345" is false.
    /// </summary>
    public static bool IsPlatformDeviceId(string? deviceId)
    {
        var id = (deviceId ?? "").Trim();
        return id.Length == 10 && id.All(char.IsDigit);
    }
    public static List<int> SelectedUserIds(Device? device)
    {
        if (device == null || device.UserId == AllUsersId)
            return new List<int>();
        return ChannelDeviceService.ParseObjectIdsJson(device.UserIdsJson);
    }

    /// <summary>
    /// With UserId 5 and an empty id list, AllowsUser(d, 5) is true and AllowsUser(d, 6) is false;
    /// a user id of zero or less is always refused.
    /// </summary>
    public static bool AllowsUser(Device device, int userId)
    {
        if (device == null || userId <= 0) return false;
        if (device.UserId == AllUsersId) return true;
        var selected = SelectedUserIds(device);
        if (selected.Count == 0)
            return device.UserId > 0 && device.UserId == userId;
        return selected.Contains(userId);
    }

    /// <summary>
    /// Loads every device and returns the first whose normalised LastAppName equals
    /// "Fast-WEB-Reports", or null.
    /// </summary>
    public static async System.Threading.Tasks.Task<Device?> FindAsync(DatabaseService db)
    {
        var all = await db.GetAllDevicesAsync();
        return all.FirstOrDefault(d =>
            string.Equals(DeviceLicenseRules.NormalizeAppName(d.LastAppName), "Fast-WEB-Reports", StringComparison.Ordinal));
    }

    public static async System.Threading.Tasks.Task<Device> EnsureAsync(DatabaseService db, AppSettings settings)
    {
        var existing = await FindAsync(db);
        // Only an id in the ten-digit platform format is offered to the platform as the current
        // one; any other id is passed as null.
        var currentDeviceId = existing != null && IsPlatformDeviceId(existing.DeviceId)
            ? existing.DeviceId
            : null;
        var issued = await new LicenseCloudSyncService(db)
            .ResolveFastWebReportsDeviceAsync(settings, currentDeviceId);
        // On platform failure an existing record with a platform id is kept as is; without one
        // there is no usable id, so the call throws with the platform's message or a default one.
        if (!issued.Ok)
        {
            if (existing != null && IsPlatformDeviceId(existing.DeviceId))
                return existing;
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(issued.Message) ? "Лицензната платформа не издаде DeviceID." : issued.Message);
        }
        var androidId = AndroidIdFor(issued.ManagerId);
        if (existing == null)
        {
            // The new record is then filled in and saved, defaulting to all users and all objects.
            var created = await db.ResolveOrCreateByAndroidIdAsync(
                androidId,
                "Fast-WEB-Reports",
                "Fast-WEB-Reports",
                preferredDeviceId: issued.DeviceId,
            issueLocalDeviceIdWhenMissing: true);
            created.DeviceId = issued.DeviceId;
            created.AndroidId = androidId;
            created.InstallId = androidId;
            created.DeviceName = "Fast-WEB-Reports";
            created.Nickname = "Fast-WEB-Reports";
            created.UserId = AllUsersId;
            created.UserName = AllUsersName;
            created.UserIdsJson = "";
            created.ObjectId = ChannelDeviceService.AllObjectsId;
            created.ObjectName = ChannelDeviceService.AllObjectsName;
            created.ObjectIdsJson = "";
            await db.UpdateDeviceAsync(created);
            return created;
        }

        var changed = false;
        if (!string.Equals(existing.DeviceId, issued.DeviceId, StringComparison.Ordinal))
        {
            existing.DeviceId = issued.DeviceId;
            changed = true;
        }
        if (!string.Equals(existing.AndroidId, androidId, StringComparison.OrdinalIgnoreCase))
        {
            existing.AndroidId = androidId;
            existing.InstallId = androidId;
            changed = true;
        }
        // A record with UserId 0, no id list and a blank or "Всички" user name is switched to all
        // users; any other user name is left alone.
        if (existing.UserId == 0 && string.IsNullOrWhiteSpace(existing.UserIdsJson))
        {
            if (string.IsNullOrWhiteSpace(existing.UserName)
                || string.Equals(existing.UserName, AllUsersName, StringComparison.Ordinal))
            {
                existing.UserId = AllUsersId;
                existing.UserName = AllUsersName;
                changed = true;
            }
        }
        // Saves only when an id or the user setting changed.
        if (changed) await db.UpdateDeviceAsync(existing);
        return existing;
    }

    public static async System.Threading.Tasks.Task SetActiveAsync(DatabaseService db, bool active)
    {
        var device = await FindAsync(db);
        // With no record, or one already in the requested state, nothing is saved and LastSeen
        // stays unchanged.
        if (device == null || device.IsActive == active) return;
        device.IsActive = active;
        device.LastSeen = DateTime.Now;
        await db.UpdateDeviceAsync(device);
    }

    /// <summary>True, когато локалният лиценз е изтекъл и няма платформен отказ/грейс.</summary>
    public static bool IsExpired(Device device)
    {
        // A revoked record, one without a date or one whose date is still valid is not counted as
        // expired; otherwise it is expired unless online mode and the online grace period both
        // apply.
        if (device.RevokedByPlatform) return false;
        if (!device.ValidUntil.HasValue) return false;
        if (DeviceLicenseRules.IsLicenseDateValid(device.ValidUntil)) return false;
        return !DeviceLicenseRules.IsManagerOnlineMode()
            || !DeviceLicenseRules.IsInOnlineGracePeriod(device.ValidUntil);
    }
}
