/*
 * Decides whether a price-rule formula is a live rule, which client apps it targets, and how to
 * turn it into a plain IF … THEN formula. The text before the first " THEN " is the condition, and
 * it counts as live only when it holds a #Fast…# marker and no IF word. MatchesApp builds on
 * IsLiveFormula and ParseTags, which canonicalises markers through NormalizeTag, and compares them
 * with the app key canonicalised by NormalizeAppKey. FilterAndNormalizeForApp runs MatchesApp on
 * each rule and then ToClassicIfFormula, which strips the leading markers and adds IF. The class
 * holds no mutable state.
 */
using System.Text.RegularExpressions;

namespace MobileDeviceManager.Services;

/// <summary>
/// Tag-и в колона "Условие": #Fast#, #FastSale#, #FastGett#, #FastPOS#, #FastOrders#.
/// #Fast# валидира за всички ПО. Стар префикс #FastOrder# = #FastOrders#.
/// </summary>
internal static class LivePriceRuleMarkers
{
    /// <summary>
    /// Canonical names: NormalizeTag and NormalizeAppKey map case variants and aliases onto these
    /// exact strings, so later comparisons see one spelling.
    /// </summary>
    public const string AppAll      = "Fast";
    public const string AppFastSale = "FastSale";
    public const string AppFastGett = "FastGett";
    public const string AppFastPos  = "FastPOS";
    /// <summary>
    /// Older spelling: both NormalizeTag and NormalizeAppKey turn it into AppFastOrders, so a
    /// #FastOrder# rule matches the FastOrders app key and the other way round.
    /// </summary>
    public const string AppFastOrder = "FastOrder";
    public const string AppFastOrders = "FastOrders";

    /// <summary>
    /// Finds a marker anywhere in a string. Only the name is case-insensitive and the hashes are
    /// literal, so #fastpos# matches while # Fast # and #FastX# do not. Orders? accepts both
    /// FastOrder and FastOrders.
    /// </summary>
    private static readonly Regex MarkerRegex = new(
        @"#(?i:Fast(?:Sale|Gett|POS|Orders?)?)#",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Таг(ове) отпред в условието
    private static readonly Regex LeadingMarkersRegex = new(
        @"^(?:\s*#(?i:Fast(?:Sale|Gett|POS|Orders?)?)#\s*)+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsLiveFormula(string? formula)
    {
        // Null, empty or whitespace-only input is never live.
        if (string.IsNullOrWhiteSpace(formula)) return false;
        var f = NormalizeWs(formula);
        // The first " THEN " splits condition from action, so a THEN inside the action part does
        // not move the split.
        var idx = f.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return false;
        var cond = f[..idx].Trim();
        if (cond.Length == 0) return false;
        // A condition with an IF word is classic syntax and is rejected even when it also carries
        // a marker: "IF #Fast# Qty > 5 THEN …" gives false, while "#Fast# Qty > 5 THEN …" gives
        // true.
        if (Regex.IsMatch(cond, @"^(?i)IF\b") || Regex.IsMatch(cond, @"\bIF\b", RegexOptions.IgnoreCase))
            return false;
        // Any marker in the condition is enough, not just a leading one. Markers after THEN are
        // never seen because only cond is tested.
        return LeadingMarkersRegex.IsMatch(cond) || MarkerRegex.IsMatch(cond);
    }

    public static bool MatchesApp(string? formula, string? appKey)
    {
        // ParseTags is reached only for live formulas, so the null-forgiving formula! never sees
        // null here.
        if (!IsLiveFormula(formula)) return false;
        var tags = ParseTags(formula!);
        if (tags.Count == 0) return false;
        // #Fast# targets every app, so it matches even when appKey is null or blank.
        if (tags.Contains(AppAll, StringComparer.OrdinalIgnoreCase))
            return true;

        var app = NormalizeAppKey(appKey);
        // Without #Fast#, a missing or blank app key matches nothing.
        if (string.IsNullOrEmpty(app)) return false;

        foreach (var tag in tags)
        {
            if (TagMatchesApp(tag, app))
                return true;
        }
        return false;
    }

    /// <summary>Strip leading #Tags# → classic IF … THEN.</summary>
    public static string ToClassicIfFormula(string? formula)
    {
        // Expects non-null input, because NormalizeWs calls Trim and null throws
        // NullReferenceException. Text without " THEN " comes back with only its whitespace
        // normalised.
        var f = NormalizeWs(formula!);
        var idx = f.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return f;
        var head = f[..idx].Trim();
        // tail keeps its leading " THEN ", so head + tail needs no extra space.
        var tail = f[idx..];
        head = LeadingMarkersRegex.Replace(head, "").Trim();
        // Example: "#FastPOS#  Qty>1 THEN X" leaves head "Qty>1" and yields "IF Qty>1 THEN X". A
        // head that already starts with the letters IF is not prefixed again.
        if (head.StartsWith("IF", StringComparison.OrdinalIgnoreCase))
            return NormalizeWs(head + tail);
        return NormalizeWs("IF " + head + tail);
    }

    /// <summary>
    /// Keeps only the rules live for the app and rewrites each formula to classic IF form; Id, Name
    /// and Priority pass through unchanged.
    /// </summary>
    public static IReadOnlyList<(int Id, string Name, string Formula, int Priority)> FilterAndNormalizeForApp(
        IReadOnlyList<(int Id, string Name, string Formula, int Priority)> rules,
        string? appKey)
    {
        // Rules keep their input order, and the result is a new list, so the caller's list is left
        // as it was.
        return rules
            .Where(r => MatchesApp(r.Formula, appKey))
            .Select(r => (r.Id, r.Name, ToClassicIfFormula(r.Formula), r.Priority))
            .ToList();
    }

    private static HashSet<string> ParseTags(string formula)
    {
        // The set ignores case, so #FASTSALE# and #FastSale# count once.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var f = NormalizeWs(formula);
        var idx = f.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        // Without THEN the whole text is scanned, although MatchesApp calls this only after
        // IsLiveFormula has required THEN.
        var cond = idx >= 0 ? f[..idx] : f;
        foreach (Match m in MarkerRegex.Matches(cond))
        {
            // Trim('#') drops the surrounding hashes, leaving for example "fastsale" for
            // NormalizeTag.
            var raw = m.Value.Trim('#');
            set.Add(NormalizeTag(raw));
        }
        return set;
    }

    /// <summary>
    /// Every string MarkerRegex can match maps to a constant here. Both order spellings become
    /// AppFastOrders, and anything else passes through unchanged.
    /// </summary>
    private static string NormalizeTag(string raw)
    {
        if (raw.Equals(AppAll, StringComparison.OrdinalIgnoreCase))
            return AppAll;
        if (raw.Equals(AppFastSale, StringComparison.OrdinalIgnoreCase))
            return AppFastSale;
        if (raw.Equals(AppFastGett, StringComparison.OrdinalIgnoreCase))
            return AppFastGett;
        if (raw.Equals(AppFastPos, StringComparison.OrdinalIgnoreCase))
            return AppFastPos;
        if (raw.Equals(AppFastOrder, StringComparison.OrdinalIgnoreCase)
            || raw.Equals(AppFastOrders, StringComparison.OrdinalIgnoreCase))
            return AppFastOrders;
        return raw;
    }

    private static string NormalizeAppKey(string? appKey)
    {
        // Comparison is on the trimmed key and ignores case. "FastPos" and "Orders" are extra
        // aliases, and an unknown key is returned trimmed, so it can only equal a tag with the
        // same text.
        var k = (appKey ?? "").Trim();
        if (k.Equals(AppFastSale, StringComparison.OrdinalIgnoreCase)) return AppFastSale;
        if (k.Equals(AppFastGett, StringComparison.OrdinalIgnoreCase)) return AppFastGett;
        if (k.Equals(AppFastPos, StringComparison.OrdinalIgnoreCase)
            || k.Equals("FastPos", StringComparison.OrdinalIgnoreCase)) return AppFastPos;
        if (k.Equals(AppFastOrder, StringComparison.OrdinalIgnoreCase)
            || k.Equals(AppFastOrders, StringComparison.OrdinalIgnoreCase)
            || k.Equals("Orders", StringComparison.OrdinalIgnoreCase))
            return AppFastOrders;
        if (k.Equals(AppAll, StringComparison.OrdinalIgnoreCase)) return AppAll;
        return k;
    }

    private static bool TagMatchesApp(string tag, string app)
    {
        if (tag.Equals(AppAll, StringComparison.OrdinalIgnoreCase)) return true;
        if (tag.Equals(app, StringComparison.OrdinalIgnoreCase)) return true;
        // These two checks let either spelling of the orders tag match either spelling of the app
        // key, even when one side was not canonicalised.
        if (tag.Equals(AppFastOrders, StringComparison.OrdinalIgnoreCase)
            && (app.Equals(AppFastOrder, StringComparison.OrdinalIgnoreCase)
                || app.Equals(AppFastOrders, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (tag.Equals(AppFastOrder, StringComparison.OrdinalIgnoreCase)
            && app.Equals(AppFastOrders, StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Collapses every run of whitespace, tabs and line breaks included, to one space, so " THEN "
    /// is found even when THEN follows a line break.
    /// </summary>
    private static string NormalizeWs(string s) =>
        Regex.Replace(s.Trim(), @"\s+", " ");
}
