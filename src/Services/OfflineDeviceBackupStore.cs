/*
 * Keeps a backup of a 10Z device's pending outbox operations as JSON files, one folder per
 * normalised device ID under the Backup root. Save writes through a temp file and moves the
 * current copy to a previous slot. The loaders fall back to that previous copy when the current
 * one is missing or unreadable. After a restore, WriteRestoreLock records the restored operations
 * in a lock file that outlives the backup files. MatchesRestoredWrite checks incoming writes
 * against that lock, so an operation already restored is not written a second time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MobileDeviceManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>
/// Резервно копие на изчакващите операции на 10Z устройство (файлове в AppDataDir\Backup\&lt;Device ID&gt;).
/// </summary>
public static class OfflineDeviceBackupStore
{
    public const string LatestFileName = "offline-backup.json";
    public const string PreviousFileName = "offline-backup.prev.json";
    public const string RestoreLockFileName = "restored.lock.json";
    public const string EmergencyRestoreError = "EMERGENCY_RESTORE: Операцията вече е възстановена от бекъп в Мениджъра и няма да се запише повторно.";
    private const string TempFileName = "offline-backup.tmp";

    public static string BackupRoot => Path.Combine(AppSettings.AppDataDir, "Backup");

    public static string DeviceFolder(string deviceId) =>
        Path.Combine(BackupRoot, SanitizeDeviceId(deviceId));

    public static string LatestPath(string deviceId) =>
        Path.Combine(DeviceFolder(deviceId), LatestFileName);

    public static string PreviousPath(string deviceId) =>
        Path.Combine(DeviceFolder(deviceId), PreviousFileName);

    public static string RestoreLockPath(string deviceId) =>
        Path.Combine(DeviceFolder(deviceId), RestoreLockFileName);

    /// <summary>
    /// Trims the input, removes every space and hyphen, then requires exactly ten digits. For
    /// example " 123-456 7890 " becomes "1234567890", while null, "" or "12345" throw
    /// InvalidOperationException. Every path helper goes through this, so an invalid ID never
    /// reaches the file system.
    /// </summary>
    public static string SanitizeDeviceId(string deviceId)
    {
        var s = (deviceId ?? string.Empty).Trim().Replace(" ", "").Replace("-", "");
        if (!Regex.IsMatch(s, "^\\d{10}$")) throw new InvalidOperationException("Device ID трябва да е 10 цифри.");
        return s;
    }

    /// <summary>
    /// Normalises DeviceId in place and stamps a blank BackupAt with the current local time in
    /// round-trip format, so the caller's object is changed. The output is indented UTF-8 JSON
    /// without a BOM.
    /// </summary>
    public static void Save(OfflineDeviceBackupRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        var deviceId = SanitizeDeviceId(request.DeviceId);
        request.DeviceId = deviceId;
        if (string.IsNullOrWhiteSpace(request.BackupAt))
            request.BackupAt = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);

        var folder = DeviceFolder(deviceId);
        Directory.CreateDirectory(folder);
        var latest = Path.Combine(folder, LatestFileName);
        var previous = Path.Combine(folder, PreviousFileName);
        var temp = Path.Combine(folder, TempFileName);

        // The new content goes to the temp file first, so a failed serialise or write leaves the
        // current and previous copies untouched.
        var json = JsonConvert.SerializeObject(request, Formatting.Indented);
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        // The current file is copied to the previous slot before it is overwritten. After saving A
        // and then B, the folder holds B as current and A as previous.
        if (File.Exists(latest))
            File.Copy(latest, previous, overwrite: true);
        File.Copy(temp, latest, overwrite: true);
        try { File.Delete(temp); } catch { /* ignore */ }
    }

    /// <summary>
    /// Returns the current copy if it reads and parses, otherwise the previous copy, and path
    /// reports which file was used. An invalid device ID, or neither file being readable, yields
    /// false with backup null and path empty.
    /// </summary>
    public static bool TryLoadLatest(string deviceId, out OfflineDeviceBackupRequest? backup, out string path)
    {
        backup = null;
        path = "";
        string d;
        try
        {
            d = SanitizeDeviceId(deviceId);
        }
        catch
        {
            return false;
        }

        var latest = LatestPath(d);
        var previous = PreviousPath(d);
        if (TryReadFile(latest, out backup))
        {
            path = latest;
            return true;
        }

        if (TryReadFile(previous, out backup))
        {
            path = previous;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a summary from whichever copy TryLoadLatest returns. Kinds are counted
    /// case-insensitively, keyed by the first spelling seen, with blank kinds under "?". For
    /// example, kinds SALE, sale, blank and DELIVERY give SALE=2, ?=1 and DELIVERY=1.
    /// </summary>
    public static bool TryGetInfo(string deviceId, out OfflineDeviceBackupInfo? info)
    {
        info = null;
        if (!TryLoadLatest(deviceId, out var backup, out var path) || backup == null) return false;
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in backup.Outbox ?? new List<OfflineDeviceBackupOutboxItem>())
        {
            var k = string.IsNullOrWhiteSpace(item.Kind) ? "?" : item.Kind.Trim();
            counts[k] = counts.TryGetValue(k, out var n) ? n + 1 : 1;
        }

        // A blank or unparsable BackupAt leaves BackupAtLocal null instead of failing the whole
        // call.
        DateTime? localTime = null;
        if (!string.IsNullOrWhiteSpace(backup.BackupAt)
            && DateTimeOffset.TryParse(backup.BackupAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto))
            localTime = dto.ToLocalTime().DateTime;

        string idNorm;
        try
        {
            idNorm = SanitizeDeviceId(deviceId);
        }
        catch
        {
            idNorm = (deviceId ?? "").Trim();
        }

        info = new OfflineDeviceBackupInfo
        {
            DeviceId = string.IsNullOrWhiteSpace(backup.DeviceId) ? idNorm : backup.DeviceId,
            BackupAtLocal = localTime,
            AppVersion = backup.AppVersion,
            ObjectId = backup.ObjectId,
            UserId = backup.UserId,
            PendingCount = backup.Outbox?.Count ?? 0,
            CountsByKind = counts,
            HasPreviousCopy = File.Exists(PreviousPath(idNorm)),
            FilePath = path
        };
        return true;
    }

    /// <summary>
    /// Trims and upper-cases the kind to pick its display label. An unknown kind is returned
    /// exactly as passed, untrimmed, and a null or blank kind gets the generic label.
    /// </summary>
    public static string KindLabelBg(string? kind) =>
        (kind ?? "").Trim().ToUpperInvariant() switch
        {
            "SALE" => "Продажби",
            "DELIVERY" => "Доставки",
            "STORNO" => "Сторно",
            "CREDIT" => "Кредитни известия",
            "RECLAMATION" => "Рекламации",
            "SETTLEMENT" => "Разплащания",
            "INVOICE" => "Фактури",
            "CREDIT_NOTE_INVOICE" => "КИ фактури",
            "DELIVERY_INVOICE" => "Доставни фактури",
            "FISCAL_ECR" => "Фискални бонове",
            "PARTNER" => "Партньори",
            "GOOD" => "Стоки",
            "FAVORITE" => "Любими",
            _ => string.IsNullOrWhiteSpace(kind) ? "Други" : kind!
        };

    /// <summary>
    /// Any I/O or JSON exception, an empty file, or JSON that deserialises to null counts as
    /// unreadable. This is what lets TryLoadLatest fall back to the previous copy.
    /// </summary>
    private static bool TryReadFile(string path, out OfflineDeviceBackupRequest? backup)
    {
        backup = null;
        try
        {
            if (!File.Exists(path)) return false;
            var json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return false;
            var loaded = JsonConvert.DeserializeObject<OfflineDeviceBackupRequest>(json);
            if (loaded == null) return false;
            backup = loaded;
            return true;
        }
        catch
        {
            backup = null;
            return false;
        }
    }

    /// <summary>Изтрива текущото и предишното копие, временния файл и restored.lock.</summary>
    public static void DeleteAll(string deviceId)
    {
        // Unlike the Try methods, an invalid device ID throws here. Each file is deleted on its
        // own and failures are ignored, so one locked file does not stop the others.
        var deviceFolder = DeviceFolder(SanitizeDeviceId(deviceId));
        if (!Directory.Exists(deviceFolder)) return;
        foreach (var name in new[] { LatestFileName, PreviousFileName, TempFileName, RestoreLockFileName })
        {
            var p = Path.Combine(deviceFolder, name);
            try
            {
                if (File.Exists(p)) File.Delete(p);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>Изтрива само offline-backup*.json (след успешно пълно възстановяване), не restored.lock.</summary>
    public static void DeleteBackupFiles(string deviceId)
    {
        // Leaving the restore lock in place keeps MatchesRestoredWrite able to reject repeated
        // sends after the backup itself is gone.
        var deviceFolder = DeviceFolder(SanitizeDeviceId(deviceId));
        if (!Directory.Exists(deviceFolder)) return;
        foreach (var name in new[] { LatestFileName, PreviousFileName, TempFileName })
        {
            var p = Path.Combine(deviceFolder, name);
            try
            {
                if (File.Exists(p)) File.Delete(p);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// A null item becomes an empty entry rather than throwing. ClientOpId is taken from the
    /// payload JSON so that later writes can be matched by it.
    /// </summary>
    public static OfflineDeviceBackupRestoredEntry ToRestoredEntry(OfflineDeviceBackupOutboxItem item)
    {
        if (item == null)
            item = new OfflineDeviceBackupOutboxItem();
        return new OfflineDeviceBackupRestoredEntry
        {
            Id = item.Id,
            Kind = (item.Kind ?? "").Trim(),
            OperationType = item.OperationType,
            ClientAcct = item.ClientAcct,
            CreatedAtEpochMs = item.CreatedAtEpochMs,
            ClientOpId = ExtractClientOpId(item.PayloadJson)
        };
    }

    /// <summary>
    /// След възстановяване записва какво е влязло, за да не се дублира
    /// при повторно изпращане от 10Z устройството.
    /// </summary>
    public static void WriteRestoreLock(string deviceId, OfflineDeviceBackupRequest backup, IEnumerable<OfflineDeviceBackupOutboxItem> restoredItems)
    {
        // Merges new entries into any existing lock instead of replacing it, so several partial
        // restores accumulate. The map is keyed by RestoreEntryKey and ignores case, so an item
        // restored twice keeps a single entry, the later one. backup must not be null, because its
        // BackupAt is read.
        var sanitizedId = SanitizeDeviceId(deviceId);
        Directory.CreateDirectory(DeviceFolder(sanitizedId));
        OfflineDeviceRestoreLock? existing;
        // TryLoadRestoreLock reports false for a lock with no entries, so such a file is rebuilt
        // from scratch.
        var lockData = TryLoadRestoreLock(sanitizedId, out existing) ? existing! : new OfflineDeviceRestoreLock();
        var map = new Dictionary<string, OfflineDeviceBackupRestoredEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in lockData.Entries ?? new List<OfflineDeviceBackupRestoredEntry>())
            map[RestoreEntryKey(e)] = e;
        foreach (var item in restoredItems ?? Array.Empty<OfflineDeviceBackupOutboxItem>())
        {
            var entry = ToRestoredEntry(item);
            map[RestoreEntryKey(entry)] = entry;
        }

        // RestoredAt is always the time of this write. BackupAt keeps the stored value when the
        // backup has none.
        var outLock = new OfflineDeviceRestoreLock
        {
            DeviceId = sanitizedId,
            RestoredAt = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
            BackupAt = backup.BackupAt ?? lockData.BackupAt,
            Entries = map.Values.ToList()
        };
        var json = JsonConvert.SerializeObject(outLock, Formatting.Indented);
        File.WriteAllText(RestoreLockPath(sanitizedId), json, new UTF8Encoding(false));
    }

    /// <summary>
    /// The lock is written before the backup files are deleted. If writing the lock throws, the
    /// deletion never runs and the backup stays available.
    /// </summary>
    public static void MarkFullyRestoredAndDeleteBackup(string deviceId, OfflineDeviceBackupRequest backup)
    {
        WriteRestoreLock(deviceId, backup, backup.Outbox ?? new List<OfflineDeviceBackupOutboxItem>());
        DeleteBackupFiles(deviceId);
    }

    /// <summary>
    /// Returns false for an invalid ID, a missing or malformed file, or a lock with no entries, so
    /// every false can be read as "nothing to match against".
    /// </summary>
    public static bool TryLoadRestoreLock(string deviceId, out OfflineDeviceRestoreLock? lockData)
    {
        lockData = null;
        string d;
        try
        {
            d = SanitizeDeviceId(deviceId);
        }
        catch
        {
            return false;
        }

        try
        {
            var path = RestoreLockPath(d);
            if (!File.Exists(path)) return false;
            var loaded = JsonConvert.DeserializeObject<OfflineDeviceRestoreLock>(
                File.ReadAllText(path, Encoding.UTF8));
            if (loaded == null || (loaded.Entries?.Count ?? 0) == 0) return false;
            lockData = loaded;
            return true;
        }
        catch
        {
            lockData = null;
            return false;
        }
    }

    /// <summary>
    /// Проверява дали записът вече е възстановен от бекъп — тогава не се записва повторно
    /// (с ново ID), за да не остане pending дубликат на 10Z.
    /// </summary>
    public static bool MatchesRestoredWrite(string deviceId, string? requestPath, string? bodyJson)
    {
        if (!TryLoadRestoreLock(deviceId, out var lockData) || lockData == null) return false;
        return MatchesRestoredWrite(lockData, requestPath, bodyJson);
    }

    public static bool MatchesRestoredWrite(OfflineDeviceRestoreLock lockData, string? requestPath, string? bodyJson)
    {
        if (lockData?.Entries == null || lockData.Entries.Count == 0) return false;
        var path = (requestPath ?? "").Trim();
        var body = bodyJson ?? "";
        // An empty body never matches, whatever the path.
        if (string.IsNullOrWhiteSpace(body)) return false;

        // First check: the body's client_op_id equals, ignoring case, one recorded in any lock
        // entry.
        var opId = ExtractClientOpId(body);
        if (!string.IsNullOrWhiteSpace(opId)
            && lockData.Entries.Any(e => !string.IsNullOrWhiteSpace(e.ClientOpId)
                                         && string.Equals(e.ClientOpId, opId, StringComparison.OrdinalIgnoreCase)))
            return true;

        // The fallback applies only to plain create-operation posts that carry no op id. Transfer,
        // revision and per-operation ("operations/") endpoints are excluded.
        if (string.IsNullOrWhiteSpace(opId)
            && path.Contains("/api/proxy/operation", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("operation-transfer", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("operation-revision", StringComparison.OrdinalIgnoreCase)
            && !path.Contains("operations/", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first line of the body, read as an array, is compared. It matches an entry
            // with the same account and operation type whose kind is an operation kind. For
            // example, an entry with ClientAcct 42 and kind SALE matches a first line with
            // RequestedAcct 42 and the same type. A missing or non-positive RequestedAcct never
            // matches. A body that is not such an array throws and counts as no match.
            try
            {
                var lines = JsonConvert.DeserializeObject<List<CreateOperationLineDto>>(body);
                var first = lines?.FirstOrDefault();
                if (first != null && first.RequestedAcct.GetValueOrDefault() > 0
                    && lockData.Entries.Any(e => e.ClientAcct == first.RequestedAcct!.Value
                                                 && e.OperationType == first.OperationType
                                                 && IsOperationKind(e.Kind)))
                    return true;
            }
            catch
            {
                // not a create-document body
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for client_op_id in the first element of an array, otherwise on the object itself,
    /// otherwise inside its "request" object. For example {"request":{"client_op_id":" abc "}}
    /// gives "abc". Only the first array element is checked, and malformed JSON yields null.
    /// </summary>
    public static string? ExtractClientOpId(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return null;
        try
        {
            var jt = JToken.Parse(payloadJson);
            if (jt is JArray arr && arr.Count > 0) return ClientOp(arr[0]);
            var single = ClientOp(jt);
            if (!string.IsNullOrEmpty(single)) return single;
            if (jt is JObject jo) return ClientOp(jo["request"]);
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Kind is trimmed and upper-cased, and the other fields are joined as they are with '|'. The
    /// dictionary using this key ignores case, so entries that differ only in letter case collide.
    /// </summary>
    internal static string RestoreEntryKey(OfflineDeviceBackupRestoredEntry e) =>
        $"{(e.Kind ?? "").Trim().ToUpperInvariant()}|{e.Id}|{e.OperationType}|{e.ClientAcct}|{e.CreatedAtEpochMs}|{e.ClientOpId ?? ""}";

    /// <summary>
    /// Only these kinds take part in the account-and-type fallback match. Other kinds can match
    /// only by client_op_id.
    /// </summary>
    private static bool IsOperationKind(string? kind)
    {
        var k = (kind ?? "").Trim().ToUpperInvariant();
        return k is "SALE" or "DELIVERY" or "STORNO" or "CREDIT" or "RECLAMATION";
    }

    /// <summary>
    /// A non-object token, a missing property or a blank value all give null. A value that is found
    /// is returned trimmed.
    /// </summary>
    internal static string? ClientOp(JToken? t)
    {
        if (t is JObject jo)
        {
            var id = jo.Value<string>("client_op_id")?.Trim();
            if (!string.IsNullOrEmpty(id))
                return id;
        }

        return null;
    }
}
