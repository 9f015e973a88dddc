/*
 * Enforces per-channel column and operation-type permissions for the restricted channels "elm" and
 * "gala", and maps API bearer tokens to a channel name. EnsureLoaded reads the policy JSON once,
 * lazily, from an embedded resource or from a file beside the executable. It splits the policy
 * into two case-insensitive "Table.Column" rights maps and two allowed-OperType sets, which every
 * query method then reads. Can, CanAnyColumn and CanCreateOperType return yes or no, the Assert
 * methods wrap them and throw ChannelPermissionDeniedException, and the AssertCurrent variants
 * take the channel from ApiChannelAmbient. Any other channel is allowed everything without loading
 * the policy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace MobileDeviceManager.Services;

/// <summary>
/// Политика per-channel върху embedded ChannelPermissions.json (при компилация; дистрибуцията е и 2-те exe).
/// </summary>
public static class ChannelPermissionService
{
    /// <summary>
    /// Lock object for the one-time load; only EnsureLoaded takes it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Non-null only after both maps and both sets are filled, so it also serves as the "loaded"
    /// flag.
    /// </summary>
    private static PolicyDoc? _policy;
    /// <summary>
    /// Maps "Table.Column" to the rights of channel "elm" with case-insensitive keys; stays null
    /// until EnsureLoaded runs.
    /// </summary>
    private static Dictionary<string, ColRights>? _elm;
    private static Dictionary<string, ColRights>? _gala;
    /// <summary>
    /// OperType values that channel "elm" may create; empty when the policy has no "elm" entry.
    /// </summary>
    private static HashSet<int>? _elmOperTypes;
    private static HashSet<int>? _galaOperTypes;

    /// <summary>
    /// Double-checked lazy load: the unlocked check avoids the lock after the first success, and
    /// the locked re-check stops two threads from both parsing. If reading or parsing throws,
    /// _policy stays null and the next call retries.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_policy != null) return;
        lock (Gate)
        {
            if (_policy != null) return;
            var json = ReadPolicyJson();
            // A JSON literal null deserializes to null and becomes an InvalidOperationException
            // here; malformed JSON throws from the deserializer itself.
            var doc = JsonConvert.DeserializeObject<PolicyDoc>(json)
                      ?? throw new InvalidOperationException("ChannelPermissions.json е празен.");

            _elm = new Dictionary<string, ColRights>(StringComparer.OrdinalIgnoreCase);
            _gala = new Dictionary<string, ColRights>(StringComparer.OrdinalIgnoreCase);
            // A missing "columns" array leaves both maps empty, so Can then denies every column
            // for both channels.
            foreach (var c in doc.Columns ?? [])
            {
                // Key trims both parts, so table " Orders " with column "Qty" becomes
                // "Orders.Qty"; a later entry with the same key overwrites an earlier one.
                var key = Key(c.Table, c.Column);
                // A column without an "elm" object gets no entry, which Can treats as a denial of
                // every op.
                if (c.Elm != null)
                    _elm[key] = new ColRights { R = c.Elm.R, C = c.Elm.C, U = c.Elm.U, D = c.Elm.D };
                if (c.Gala != null)
                    _gala[key] = new ColRights { R = c.Gala.R, C = c.Gala.C, U = c.Gala.U, D = c.Gala.D };
            }

            // The lookup uses the default, case-sensitive comparer of the deserialized dictionary,
            // so the JSON keys must be exactly "elm" and "gala"; duplicate numbers collapse in the
            // set.
            _elmOperTypes = new HashSet<int>(doc.OperTypeAllow != null && doc.OperTypeAllow.TryGetValue("elm", out var eo)
                ? eo
                : Array.Empty<int>());
            _galaOperTypes = new HashSet<int>(doc.OperTypeAllow != null && doc.OperTypeAllow.TryGetValue("gala", out var go)
                ? go
                : Array.Empty<int>());

            // Assigned last so the fast-path check sees a non-null _policy only after the maps and
            // sets exist.
            _policy = doc;
        }
    }

    /// <summary>
    /// Lookup order: the first embedded resource whose name ends with the file name, then the file
    /// in the base directory, then in its "Services" subfolder, else FileNotFoundException.
    /// </summary>
    private static string ReadPolicyJson()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Resource names carry a namespace prefix, hence the case-insensitive suffix match; if
        // several match, the first listed wins.
        var resName = asm.GetManifestResourceNames().FirstOrDefault(n =>
            n.EndsWith("ChannelPermissions.json", StringComparison.OrdinalIgnoreCase));
        if (resName != null)
        {
            using var stream = asm.GetManifestResourceStream(resName);
            // A null stream falls through to the file lookup instead of failing.
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        var path = Path.Combine(AppContext.BaseDirectory, "ChannelPermissions.json");
        if (File.Exists(path)) return File.ReadAllText(path);
        var alt = Path.Combine(AppContext.BaseDirectory, "Services", "ChannelPermissions.json");
        if (File.Exists(alt)) return File.ReadAllText(alt);
        throw new FileNotFoundException("Липсва ChannelPermissions.json (embedded или до .exe).");
    }

    private static string Key(string table, string column) => $"{table.Trim()}.{column.Trim()}";

    /// <summary>
    /// Exact case-insensitive match: "ELM" is restricted, while " elm" with a leading space is not.
    /// </summary>
    public static bool IsRestrictedChannel(string channel) =>
        string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(channel, "gala", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An unlisted table/column pair denies, and any op char other than R/C/U/D in either case
    /// denies. Example: channel "Gala" with "Orders.Qty" set to r=true, u=false gives 'r' true and
    /// 'U' false.
    /// </summary>
    public static bool Can(string channel, string table, string column, char op)
    {
        if (!IsRestrictedChannel(channel)) return true;
        EnsureLoaded();
        // IsRestrictedChannel has already passed, so any channel that is not "elm" is "gala".
        var dict = string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ? _elm! : _gala!;
        if (!dict.TryGetValue(Key(table, column), out var r)) return false;
        return op switch
        {
            'R' or 'r' => r.R,
            'C' or 'c' => r.C,
            'U' or 'u' => r.U,
            'D' or 'd' => r.D,
            _ => false,
        };
    }

    /// <summary>
    /// True as soon as one column of the table grants op; it scans the whole map by prefix, so the
    /// cost grows with the size of the policy.
    /// </summary>
    public static bool CanAnyColumn(string channel, string table, char op)
    {
        if (!IsRestrictedChannel(channel)) return true;
        EnsureLoaded();
        var dict = string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ? _elm! : _gala!;
        // The trailing dot stops table "Order" from matching keys such as "Orders.Qty".
        var prefix = table.Trim() + ".";
        foreach (var kv in dict)
        {
            if (!kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var r = kv.Value;
            if (op switch { 'R' or 'r' => r.R, 'C' or 'c' => r.C, 'U' or 'u' => r.U, 'D' or 'd' => r.D, _ => false })
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only membership in the channel's set counts, so an empty or missing list denies every
    /// OperType.
    /// </summary>
    public static bool CanCreateOperType(string channel, int operType)
    {
        if (!IsRestrictedChannel(channel)) return true;
        EnsureLoaded();
        var set = string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ? _elmOperTypes! : _galaOperTypes!;
        return set.Contains(operType);
    }

    public static void AssertCan(string channel, string table, string column, char op)
    {
        if (Can(channel, table, column, op)) return;
        throw new ChannelPermissionDeniedException(
            $"Каналът няма право {char.ToUpperInvariant(op)} върху {table}.{column}.");
    }

    public static void AssertCanTable(string channel, string table, char op)
    {
        if (CanAnyColumn(channel, table, op)) return;
        throw new ChannelPermissionDeniedException(
            $"Каналът няма право {char.ToUpperInvariant(op)} върху таблица {table}.");
    }

    public static void AssertCreateOperType(string channel, int operType)
    {
        if (CanCreateOperType(channel, operType)) return;
        throw new ChannelPermissionDeniedException(
            $"Каналът няма право да създава Operations с OperType={operType}.");
    }

    /// <summary>Read guards: channel from Authorization-derived ambient.</summary>
    public static void AssertCurrentCanTable(string table, char op) =>
        AssertCanTable(ApiChannelAmbient.Channel, table, op);

    /// <summary>
    /// Reads ApiChannelAmbient.Channel at call time; a non-restricted channel passes.
    /// </summary>
    public static void AssertCurrentCreateOperType(int operType) =>
        AssertCreateOperType(ApiChannelAmbient.Channel, operType);

    /// <summary>
    /// Non-restricted channels get an empty array, although CanCreateOperType allows them
    /// everything; restricted channels get their set sorted ascending.
    /// </summary>
    public static int[] GetAllowedOperTypes(string channel)
    {
        if (!IsRestrictedChannel(channel)) return Array.Empty<int>();
        EnsureLoaded();
        var set = string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ? _elmOperTypes! : _galaOperTypes!;
        return set.OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// Таблица → колони с разрешено R (четене) за канала — за lookup sync без хардко-нати списъци в ManagerApi.cs.
    /// </summary>
    public static Dictionary<string, List<string>> GetReadableColumnsByTable(string channel)
    {
        // Non-restricted channels get an empty map here, although Can allows them every column.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (!IsRestrictedChannel(channel)) return result;
        EnsureLoaded();
        var dict = string.Equals(channel, "elm", StringComparison.OrdinalIgnoreCase) ? _elm! : _gala!;
        foreach (var kv in dict)
        {
            if (!kv.Value.R) continue;
            // Splits at the first dot, so any later dots stay in the column name; a key with an
            // empty table part is skipped.
            var dot = kv.Key.IndexOf('.');
            if (dot <= 0) continue;
            var table = kv.Key[..dot];
            var column = kv.Key[(dot + 1)..];
            if (!result.TryGetValue(table, out var cols))
            {
                cols = [];
                result[table] = cols;
            }

            cols.Add(column);
        }

        // The keys are copied with ToList because the loop replaces values while it iterates.
        foreach (var t in result.Keys.ToList())
            result[t] = result[t].OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        return result;
    }

    /// <summary>
    /// Resolve channel username from a bearer token using configured manager/elm/gala API tokens.
    /// Returns <c>null</c> when token does not match any channel.
    /// </summary>
    public static string? ResolveChannelFromToken(AppSettings settings, string? suppliedToken)
    {
        // A null token is treated as empty, and surrounding whitespace on both the supplied and
        // the configured token is ignored.
        var t = (suppliedToken ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t)) return null;
        // Tokens are checked in the order manager, elm, gala, so the first configured match wins;
        // unset tokens are skipped.
        if (!string.IsNullOrWhiteSpace(settings.ManagerApiToken) &&
            FixedTimeEquals(t, settings.ManagerApiToken.Trim()))
            return "draftmanager";
        if (!string.IsNullOrWhiteSpace(settings.ElmApiToken) &&
            FixedTimeEquals(t, settings.ElmApiToken.Trim()))
            return "elm";
        if (!string.IsNullOrWhiteSpace(settings.GalaApiToken) &&
            FixedTimeEquals(t, settings.GalaApiToken.Trim()))
            return "gala";
        return null;
    }

    /// <summary>
    /// Equal-length strings are compared over every character by XOR/OR, without stopping at the
    /// first difference; a length mismatch returns false at once.
    /// </summary>
    public static bool FixedTimeEquals(string a, string b)
    {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    /// <summary>
    /// The JSON shape: "operTypeAllow" maps a channel name to an int list, and "columns" lists
    /// per-column flags for each channel.
    /// </summary>
    private sealed class PolicyDoc
    {
        [JsonProperty("operTypeAllow")]
        public Dictionary<string, List<int>>? OperTypeAllow { get; set; }

        [JsonProperty("columns")]
        public List<PolicyColumn>? Columns { get; set; }
    }

    private sealed class PolicyColumn
    {
        [JsonProperty("table")]
        public string Table { get; set; } = "";

        [JsonProperty("column")]
        public string Column { get; set; } = "";

        [JsonProperty("elm")]
        public RightsFlags? Elm { get; set; }

        [JsonProperty("gala")]
        public RightsFlags? Gala { get; set; }
    }

    /// <summary>
    /// A flag absent from the JSON deserializes as false.
    /// </summary>
    private sealed class RightsFlags
    {
        [JsonProperty("r")]
        public bool R { get; set; }

        [JsonProperty("c")]
        public bool C { get; set; }

        [JsonProperty("u")]
        public bool U { get; set; }

        [JsonProperty("d")]
        public bool D { get; set; }
    }

    /// <summary>
    /// Per-channel copy of the flags, stored as the value in the rights maps.
    /// </summary>
    private sealed class ColRights
    {
        public bool R;
        public bool C;
        public bool U;
        public bool D;
    }
}
