/*
 * Keeps a JSON file of site channels, each with a site URL, callback token, note-marker prefix and
 * a cached list of order statuses, and talks to those sites over HTTP. Every read or change takes
 * Gate and reloads the file, so no in-memory copy survives between calls. UpsertSite registers or
 * updates a channel, RefreshStatusesAsync pulls a site's order statuses into its entry, and
 * SetOrderStatusAsync posts a status change to configured sites in turn until one accepts it. HTTP
 * calls run outside the lock, and the store is reloaded afterwards before writing, while failures
 * are written to the entry's LastError through SetError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>
/// Локален кеш на WC разширенията (ELM Мост / ELM bridge): регистрация, callback, статуси за мениджърите.
/// </summary>
public static class ElmChannelCache
{
    /// <summary>
    /// One client is shared by every site and request, and the 45-second timeout applies to each
    /// request on top of any cancellation passed in ct.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Taken around every load-modify-save cycle so two calls in this process cannot interleave and
    /// lose each other's changes to the file.
    /// </summary>
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppSettings.AppDataDir, "elm-channel-cache.json");

    /// <summary>
    /// One registered site; after a successful status refresh LastError is null and
    /// StatusesSyncedAt holds the local refresh time.
    /// </summary>
    public sealed class ChannelEntry
    {
        public string DeviceId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string SiteUrl { get; set; } = "";
        public string CallbackToken { get; set; } = "";
        public string NoteMarkerPrefix { get; set; } = ElmWcNote.DefaultPrefix;
        public List<StatusItem> Statuses { get; set; } = new();
        public DateTime? StatusesSyncedAt { get; set; }
        public string? LastError { get; set; }
    }

    public sealed class StatusItem
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// The initialiser's comparer makes keys case-insensitive, so "ABC" and "abc" address the same
    /// channel.
    /// </summary>
    private sealed class Store
    {
        public Dictionary<string, ChannelEntry> Channels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Entries come from a fresh load and are sorted by DeviceName using the current culture,
    /// ignoring case; changing them does not touch the file.
    /// </summary>
    public static List<ChannelEntry> List()
    {
        lock (Gate)
            return LoadUnlocked().Channels.Values
                .OrderBy(c => c.DeviceName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
    }

    /// <summary>
    /// Tries the trimmed id as a dictionary key first, then scans DeviceId and InstanceId; for
    /// example an entry stored under "A1" with InstanceId "site-7" is found by Get("site-7") in the
    /// scan. Blank input or no match gives null.
    /// </summary>
    public static ChannelEntry? Get(string? deviceOrInstanceId)
    {
        if (string.IsNullOrWhiteSpace(deviceOrInstanceId)) return null;
        lock (Gate)
        {
            var store = LoadUnlocked();
            if (store.Channels.TryGetValue(deviceOrInstanceId.Trim(), out var e)) return Clone(e);
            return store.Channels.Values.FirstOrDefault(c =>
                string.Equals(c.DeviceId, deviceOrInstanceId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.InstanceId, deviceOrInstanceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Записва или обновява данните на ЕЛМ канала.</summary>
    public static void UpsertSite(
        string? deviceId,
        string? instanceId,
        string? deviceName,
        string? siteUrl,
        string? callbackToken,
        string? noteMarkerPrefix = null)
    {
        // With neither id there is no key to store under, so the call does nothing.
        if (string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(instanceId)) return;

        lock (Gate)
        {
            // Here a JSON parse failure still yields an empty store, so a corrupt file is replaced
            // by one holding just this channel, while other read failures propagate out of
            // UpsertSite.
            var store = LoadUnlocked(throwIfUnreadable: true);
            // The device id wins as key: deviceId " D9 " with instanceId "x" stores under "D9";
            // because the lookup is by key only, a later call with just "x" creates a separate
            // entry keyed "x".
            var key = !string.IsNullOrWhiteSpace(deviceId) ? deviceId.Trim() : instanceId!.Trim();
            if (!store.Channels.TryGetValue(key, out var entry))
            {
                entry = new ChannelEntry();
                store.Channels[key] = entry;
            }

            // Ids are always overwritten, even with empty strings, while the fields below change
            // only for non-blank arguments, so a blank argument keeps the stored value.
            entry.DeviceId = (deviceId ?? "").Trim();
            entry.InstanceId = (instanceId ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(deviceName)) entry.DeviceName = deviceName.Trim();
            // The trailing slash is dropped so the "/wp-json/..." paths appended later do not
            // contain "//".
            if (!string.IsNullOrWhiteSpace(siteUrl)) entry.SiteUrl = siteUrl.Trim().TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(callbackToken)) entry.CallbackToken = callbackToken.Trim();
            if (!string.IsNullOrWhiteSpace(noteMarkerPrefix))
                entry.NoteMarkerPrefix = ElmWcNote.NormalizePrefix(noteMarkerPrefix);

            SaveUnlocked(store);
        }
    }

    /// <summary>
    /// Returns a copy of the entry as it stands after the attempt, or null when no channel matches.
    /// </summary>
    public static async Task<(bool Ok, string Message, ChannelEntry? Entry)> RefreshStatusesAsync(
        string deviceOrInstanceId, CancellationToken ct = default)
    {
        // Get takes and releases the lock itself, so the network request below runs without
        // holding Gate.
        var entry = Get(deviceOrInstanceId);
        if (entry == null)
            return (false, "Няма кеширан ЕЛМ канал. Регистрирайте плъгина към Мениджъра.", null);
        if (string.IsNullOrWhiteSpace(entry.SiteUrl) || string.IsNullOrWhiteSpace(entry.CallbackToken))
            return (false, "Липсва site_url или callback_token. Натиснете „Регистрация“ в плъгина.", entry);

        try
        {
            var url = entry.SiteUrl.TrimEnd('/') + "/wp-json/fec/v1/order-statuses";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("X-FEC-Callback-Token", entry.CallbackToken!);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The stored error keeps at most 160 characters of the body, per Truncate.
                SetError(entry.DeviceId, entry.InstanceId, $"HTTP {(int)resp.StatusCode}: {Truncate(body)}");
                return (false, $"Сайтът върна HTTP {(int)resp.StatusCode}.", entry);
            }

            // An empty body counts as an empty object, which succeeds with zero statuses and
            // clears the cached list; a body that is not a JSON object throws and is handled by
            // the catch.
            var json = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var statuses = new List<StatusItem>();
            if (json["statuses"] is JArray arr)
            {
                // Rows without a key are skipped and a missing label falls back to the key, so
                // {"key":"processing"} becomes Key and Label "processing".
                foreach (var row in arr.OfType<JObject>())
                {
                    var key = (row.Value<string>("key") ?? "").Trim();
                    if (string.IsNullOrEmpty(key)) continue;
                    statuses.Add(new StatusItem
                    {
                        Key = key,
                        Label = (row.Value<string>("label") ?? key).Trim()
                    });
                }
            }

            // The store is reloaded after the await so changes saved by other calls during the
            // request are kept, and ResolveKey finds the entry again because it may have been
            // removed meanwhile.
            lock (Gate)
            {
                var store = LoadUnlocked();
                var key = ResolveKey(store, entry.DeviceId, entry.InstanceId);
                if (key == null) return (false, "Каналът изчезна от кеша.", entry);
                var target = store.Channels[key];
                target.Statuses = statuses;
                target.StatusesSyncedAt = DateTime.Now;
                target.LastError = null;
                SaveUnlocked(store);
                entry = Clone(target);
            }

            return (true, $"Опреснени {statuses.Count} статуса.", entry);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, cancellation through ct and JSON parse errors all end here
            // and are recorded as LastError.
            SetError(entry.DeviceId, entry.InstanceId, ex.Message);
            return (false, "Грешка при опресняване: " + ex.Message, entry);
        }
    }

    /// <summary>Форсира статус през първия подходящ ЕЛМ канал (или preferredDeviceId).</summary>
    public static async Task<(bool Ok, string Message)> SetOrderStatusAsync(
        long orderId, string? status = null, string? preferredDeviceId = null, CancellationToken ct = default)
    {
        // Ids of zero or below are rejected before any channel is contacted.
        if (orderId <= 0) return (false, "Невалиден WC order id.");
        status = (status ?? "").Trim();
        // A "wc-" prefix is removed in any case, so "wc-completed" is sent as "completed".
        if (status.StartsWith("wc-", StringComparison.OrdinalIgnoreCase))
            status = status[3..];

        // Only channels with both a URL and a token can be called; List supplies them sorted by
        // name.
        var channels = List().Where(c =>
            !string.IsNullOrWhiteSpace(c.SiteUrl) && !string.IsNullOrWhiteSpace(c.CallbackToken)).ToList();
        if (!string.IsNullOrWhiteSpace(preferredDeviceId))
        {
            // Sorting on the boolean puts the matching channel first without dropping the others,
            // and the stable sort keeps the rest in name order.
            channels = channels
                .OrderByDescending(c =>
                    string.Equals(c.DeviceId, preferredDeviceId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.InstanceId, preferredDeviceId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        if (channels.Count == 0)
            return (false, "Няма конфигуриран ЕЛМ сайт (регистрация + callback).");

        var errors = new List<string>();
        // Channels are tried in order and the loop returns on the first success; a 404 means the
        // order is not on that site, and every other failure also moves on to the next channel.
        foreach (var ch in channels)
        {
            try
            {
                var url = ch.SiteUrl.TrimEnd('/') + $"/wp-json/fec/v1/orders/{orderId}/status";
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.TryAddWithoutValidation("X-FEC-Callback-Token", ch.CallbackToken!);
                // Both anonymous objects have one string property named status, so they share a
                // type; a blank status is sent as "default".
                var payload = string.IsNullOrWhiteSpace(status)
                    ? new { status = "default" }
                    : new { status };
                req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    var label = status;
                    try
                    {
                        var json = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                        // The label prefers status_label, then status, then the value sent, and a
                        // body that fails to parse is ignored because the update already
                        // succeeded.
                        label = json.Value<string>("status_label") ?? json.Value<string>("status") ?? status;
                    }
                    catch { }
                    var l = string.IsNullOrWhiteSpace(label) ? "от плъгина" : label;
                    return (true, $"WC #{orderId} → „{l}“ ({ch.DeviceName}).");
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    errors.Add($"{ch.DeviceName}: няма такава поръчка");
                    continue;
                }
                errors.Add($"{ch.DeviceName}: HTTP {(int)resp.StatusCode} {Truncate(body)}");
            }
            catch (Exception ex)
            {
                errors.Add($"{ch.DeviceName}: {ex.Message}");
            }
        }

        // Reached only when no channel succeeded, with one error per channel tried, joined by ";
        // ".
        return (false, "Неуспешна смяна на статус: " + string.Join("; ", errors));
    }

    /// <summary>
    /// Does nothing when the channel is no longer in the file.
    /// </summary>
    private static void SetError(string deviceId, string instanceId, string error)
    {
        lock (Gate)
        {
            var store = LoadUnlocked();
            var key = ResolveKey(store, deviceId, instanceId);
            if (key == null) return;
            store.Channels[key].LastError = error;
            SaveUnlocked(store);
        }
    }

    /// <summary>
    /// Tries the device id and then the instance id as keys, case-insensitively through the
    /// comparer, then scans stored ids, and returns the key the entry is actually stored under.
    /// </summary>
    private static string? ResolveKey(Store store, string deviceId, string instanceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId) && store.Channels.ContainsKey(deviceId)) return deviceId;
        if (!string.IsNullOrWhiteSpace(instanceId) && store.Channels.ContainsKey(instanceId)) return instanceId;
        var hit = store.Channels.FirstOrDefault(kv =>
            string.Equals(kv.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(kv.Value.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        // When nothing matches, FirstOrDefault returns a default pair whose Key is null, which
        // becomes null here.
        return string.IsNullOrEmpty(hit.Key) ? null : hit.Key;
    }

    private static Store LoadUnlocked(bool throwIfUnreadable = false)
    {
        try
        {
            // A missing or unreadable file is treated as an empty cache; the next save then
            // overwrites a corrupt file. Before a save a file that cannot be read throws instead,
            // so the channels in it are not erased.
            if (!File.Exists(FilePath)) return new Store();
            return JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) ?? new Store();
        }
        catch (Exception ex) when (!throwIfUnreadable || ex is JsonException)
        {
            return new Store();
        }
    }

    /// <summary>
    /// Creates the data directory if needed and rewrites the whole file on every save.
    /// </summary>
    private static void SaveUnlocked(Store store)
    {
        Directory.CreateDirectory(AppSettings.AppDataDir);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));
    }

    /// <summary>
    /// Statuses are copied item by item so the returned entry shares no list or items with the
    /// store it came from.
    /// </summary>
    private static ChannelEntry Clone(ChannelEntry e) => new()
    {
        DeviceId = e.DeviceId,
        InstanceId = e.InstanceId,
        DeviceName = e.DeviceName,
        SiteUrl = e.SiteUrl,
        CallbackToken = e.CallbackToken,
        NoteMarkerPrefix = e.NoteMarkerPrefix,
        Statuses = e.Statuses.Select(s => new StatusItem { Key = s.Key, Label = s.Label }).ToList(),
        StatusesSyncedAt = e.StatusesSyncedAt,
        LastError = e.LastError
    };

    /// <summary>
    /// Empty or null input gives ""; a 200-character body becomes its first 160 characters followed
    /// by "…".
    /// </summary>
    private static string? Truncate(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= 160 ? s : s[..160] + "…";
}
