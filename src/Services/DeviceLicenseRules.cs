/*
 * Holds the licence and app-name rules for devices. NormalizeAppName maps package ids and older
 * labels to one canonical name, and every Is predicate compares against its result. The date
 * checks use local DateTime.Now and compare calendar days. AllowsDeviceApiAccess combines the
 * revocation flag, the licence date and IsActive, and when the manager settings say "Online" it
 * adds a grace window of OnlineExpiredGraceDays after expiry. IsManagerOnlineMode calls
 * AppSettings.Load on every call.
 */
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services;

/// <summary>Лицензни & 3-дневен грейс при работа на Мениджъра в Online.</summary>
public static class DeviceLicenseRules
{
    /// <summary>
    /// Number of days after the expiry date during which Online mode still grants API access.
    /// </summary>
    public const int OnlineExpiredGraceDays = 3;
    public const string FastBossAppName = "FastBoss";
    public const string AiAgentAppName = "AI агент";
    public const string FastWebReportsAppName = "Fast-WEB-Reports";

    /// <summary>Стабилни имена от hello; минали етикети често остават в устройствата.</summary>
    public static string NormalizeAppName(string? raw)
    {
        // Matching is case-insensitive on the trimmed value and the first matching branch wins, so
        // pairs such as "FastPOS"/"fastpos" and "ELM"/"elm" catch the same inputs.
        var t = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(t))
            return string.Empty;
        if (t.Equals("com.warehouse.orders", StringComparison.OrdinalIgnoreCase))
            return "FastOrder";
        if (t.Equals("com.warehouse.fastsale", StringComparison.OrdinalIgnoreCase))
            return "FastSale";
        if (t.Equals("com.warehouse.fastpos", StringComparison.OrdinalIgnoreCase))
            return "FastPOS";
        if (t.Equals("com.warehouse.fastgett", StringComparison.OrdinalIgnoreCase))
            return "FastGett";
        if (t.Equals("com.warehouse.fastcontrol", StringComparison.OrdinalIgnoreCase))
            return "FastControl";
        if (t.Equals("FastOrder", StringComparison.OrdinalIgnoreCase))
            return "FastOrder";
        if (t.Equals("FastSale", StringComparison.OrdinalIgnoreCase))
            return "FastSale";
        if (t.Equals("FastPOS", StringComparison.OrdinalIgnoreCase))
            return "FastPOS";
        if (t.Equals("fastpos", StringComparison.OrdinalIgnoreCase))
            return "FastPOS";
        if (t.Equals("FastGett", StringComparison.OrdinalIgnoreCase))
            return "FastGett";
        if (t.Equals("FastControl", StringComparison.OrdinalIgnoreCase))
            return "FastControl";
        if (t.Equals(FastBossAppName, StringComparison.OrdinalIgnoreCase))
            return FastBossAppName;
        // Package-style, short and "Gala" labels all collapse into AiAgentAppName.
        if (t.Equals(AiAgentAppName, StringComparison.OrdinalIgnoreCase) ||
            t.Equals("AIAgent", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("AI agent", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("AI Agent", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("FastAI", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("com.warehouse.fastai", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("AI", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Gala", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("gala", StringComparison.OrdinalIgnoreCase))
            return AiAgentAppName;
        if (t.Equals("ELM", StringComparison.OrdinalIgnoreCase))
            return "ELM";
        if (t.Equals("elm", StringComparison.OrdinalIgnoreCase))
            return "ELM";
        if (t.Equals(FastWebReportsAppName, StringComparison.OrdinalIgnoreCase) ||
            t.Equals("FastWebReports", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("WEB-Reports", StringComparison.OrdinalIgnoreCase))
            return FastWebReportsAppName;
        // Unknown names pass through trimmed and cut to 64 characters; null or blank input has
        // already returned empty.
        return t.Length <= 64 ? t : t[..64];
    }

    /// <summary>Каквато е нормализираната стойност; без нов код = AI се отчита като FastBoss.</summary>
    public static string AppNameForLicensePlatform(string? appName)
    {
        // AI names are reported under FastBossAppName, and any other name is passed on normalized.
        var n = NormalizeAppName(appName);
        return IsAi(n) ? FastBossAppName : n;
    }

    public static bool IsAi(string? appName)
        => string.Equals(NormalizeAppName(appName), AiAgentAppName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null device or a null LastAppName normalizes to empty, so the result is false.
    /// </summary>
    public static bool IsAi(Device? d)
        => IsAi(d?.LastAppName);

    /// <summary>
    /// Example: "com.warehouse.fastai" normalizes to AiAgentAppName and gives true; "elm" becomes
    /// "ELM" and also gives true.
    /// </summary>
    public static bool IsElmOrAi(string? appName)
    {
        var n = NormalizeAppName(appName);
        return n.Equals("ELM", StringComparison.OrdinalIgnoreCase) ||
               n.Equals(AiAgentAppName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsElmOrAi(Device? d)
        => IsElmOrAi(d?.LastAppName);

    public static bool IsFastBoss(string? appName)
        => string.Equals(NormalizeAppName(appName), FastBossAppName, StringComparison.OrdinalIgnoreCase);

    public static bool IsFastBoss(Device? d)
        => IsFastBoss(d?.LastAppName);

    /// <summary>Напр. от оферта: без .apk този hint в device_hello = в MDM като FastBoss (AI = FastBoss).</summary>
    public static bool IsFastBossClientHint(string? hint)
    {
        // "com.warehouse.fastai" normalizes to AiAgentAppName rather than FastBoss, so only the
        // explicit comparison below admits it.
        var t = (hint ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(t))
            return false;
        if (IsFastBoss(t))
            return true;
        return t.Equals("com.warehouse.fastai", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFastOrder(string? appName) =>
        string.Equals(NormalizeAppName(appName), "FastOrder", StringComparison.OrdinalIgnoreCase);

    public static bool IsFastOrder(Device? d) => IsFastOrder(d?.LastAppName);

    /// <summary>Без SQL репликационни възли всички обекти важат; иначе само при включена репликация.</summary>
    public static bool AllowsFastBossAllObjects(AppSettings settings)
    {
        // Null settings or an empty node list allow all objects; when nodes exist,
        // SqlReplicationEnabled decides.
        if (settings == null)
            return true;
        var nodes = settings.SqlReplicationNodes;
        if (nodes == null || nodes.Count == 0)
            return true;
        return settings.SqlReplicationEnabled;
    }

    /// <summary>
    /// A licence stays valid through its whole last day; a null date is never valid.
    /// </summary>
    public static bool IsLicenseDateValid(DateTime? validUntil)
    {
        if (!validUntil.HasValue)
            return false;
        return validUntil.Value.Date >= DateTime.Now.Date;
    }

    /// <summary>Валидна до е вчера по календара, до изтичане на 23:59:59 на ден 3 след изтичането.</summary>
    public static bool IsInOnlineGracePeriod(DateTime? validUntil)
    {
        // Example: with validUntil on the 10th, firstDayBad is the 11th at 00:00 and graceEnd the
        // 14th at 00:00, so the result is true on the 11th, 12th and 13th. Before the 11th the
        // licence is still valid and this returns false.
        if (!validUntil.HasValue)
            return false;
        var now = DateTime.Now;
        var firstDayBad = validUntil.Value.Date.AddDays(1);
        if (now < firstDayBad)
            return false;
        var graceEnd = firstDayBad.AddDays(OnlineExpiredGraceDays);
        return now < graceEnd;
    }

    public static bool IsManagerOnlineMode()
    {
        var s = AppSettings.Load();
        return string.Equals(s.ManagerWorkMode, "Online", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>API за данни: валиден по дата или в грейс период при Online.</summary>
    public static bool AllowsDeviceApiAccess(Device d)
    {
        // Revoked or undated devices never get access. While the date is valid, IsActive decides;
        // after expiry only Online mode plus the grace window grants access, and that path does
        // not read IsActive.
        if (d.RevokedByPlatform || !d.ValidUntil.HasValue)
            return false;
        if (IsLicenseDateValid(d.ValidUntil))
            return d.IsActive;
        return IsManagerOnlineMode() && IsInOnlineGracePeriod(d.ValidUntil);
    }

    /// <summary>
    /// Has no grace period, unlike AllowsDeviceApiAccess: a revoked, inactive or date-expired
    /// device fails.
    /// </summary>
    public static bool HasValidLicense(Device d)
    {
        if (d.RevokedByPlatform || !d.IsActive)
            return false;
        return IsLicenseDateValid(d.ValidUntil);
    }

    public static bool IsFastGett(Device d)
        => NormalizeAppName(d.LastAppName).Equals("FastGett", StringComparison.OrdinalIgnoreCase);

    /// <summary>Валиден лиценз и наименовид apl „FastGett“ — за API co, co_relation, partida.</summary>
    public static bool IsFastGettWithValidLicense(Device d)
        => HasValidLicense(d) && IsFastGett(d);
}
