/*
 * Builds and reads order markers of the form "ELM:<tag>:<order id>", such as "ELM:WC:123", in note
 * text. NormalizePrefix coerces any prefix into "ELM:<1–12 letters or digits>:", Format appends
 * the order id to it, and EnsureAtStart removes every marker line before putting a single marker
 * on the first line. TryParse reads the first valid marker line, and NormalizeForCommit prefers
 * that marker, then a "WC-<n>" source marker, and otherwise returns the trimmed note.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MobileDeviceManager.Services;

/// <summary>
/// Маркер за поръчка в бел. към нея при синхронизация Manager → WordPress.
/// </summary>
public static class ElmWcNote
{
    public const string DefaultPrefix = "ELM:WC:";

    /// <summary>
    /// Matches at line start, ignoring case; \b rejects "ELM:WC:12abc" because no word boundary
    /// follows the digits.
    /// </summary>
    private static readonly Regex MarkerLine = new(
        @"^ELM:([A-Za-z0-9]{1,12}):(\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SourceWc = new(
        @"^WC-(\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Format(long orderId, string? prefix = null)
        => NormalizePrefix(prefix) + orderId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "wc" becomes "ELM:WC:", ":shop" becomes "ELM:SHOP:", while blank input or "bad-tag" (the
    /// hyphen fails the final check) gives DefaultPrefix.
    /// </summary>
    public static string NormalizePrefix(string? prefix)
    {
        var p = (prefix ?? "").Trim();
        if (p.Length == 0) return DefaultPrefix;
        p = p.ToUpperInvariant();
        if (!p.StartsWith("ELM:", StringComparison.Ordinal)) p = "ELM:" + p.TrimStart(':');
        if (!p.EndsWith(':')) p += ":";
        if (!Regex.IsMatch(p, @"^ELM:[A-Z0-9]{1,12}:$", RegexOptions.CultureInvariant))
            return DefaultPrefix;
        return p;
    }

    /// <summary>Маркерът е винаги на СТАРТА на съобщението; предишните маркерни редове се премахват.</summary>
    public static string EnsureAtStart(string? existingNote, long orderId, string? prefix = null)
    {
        var marker = Format(orderId, prefix);
        var rest = StripMarkerLines(existingNote ?? "");
        if (!string.IsNullOrWhiteSpace(rest))
            return marker + Environment.NewLine + rest.TrimStart();
        return marker;
    }

    public static bool TryParse(string? note, out long orderId)
        => TryParse(note, out orderId, out _);

    public static bool TryParse(string? note, out long orderId, out string prefix)
    {
        orderId = 0;
        prefix = DefaultPrefix;
        if (string.IsNullOrWhiteSpace(note)) return false;
        // Lines are trimmed and the first one with a positive id that fits in a long wins; later
        // markers are ignored.
        foreach (var line in note.Replace("\r\n", "\n").Split('\n'))
        {
            var m = MarkerLine.Match(line.Trim());
            if (!m.Success) continue;
            if (!long.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id <= 0)
                continue;
            orderId = id;
            // The tag is normalised, so a note line "elm:wc:5" yields prefix "ELM:WC:".
            prefix = NormalizePrefix("ELM:" + m.Groups[1].Value + ":");
            return true;
        }
        return false;
    }

    public static string NormalizeForCommit(string? note, string? sourceMarker, string? defaultPrefix = null)
    {
        note ??= "";
        sourceMarker = (sourceMarker ?? "").Trim();

        // A marker already in the note takes precedence over the source marker, though it is still
        // moved to the top.
        if (TryParse(note, out var id, out var prefix))
            return EnsureAtStart(note, id, prefix);

        var m = SourceWc.Match(sourceMarker);
        if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wcId) && wcId > 0)
            return EnsureAtStart(note, wcId, defaultPrefix ?? DefaultPrefix);

        return note.Trim();
    }

    /// <summary>
    /// Lines that match after leading whitespace is removed are dropped, and the rest are joined
    /// with the platform newline and trimmed.
    /// </summary>
    private static string StripMarkerLines(string note)
    {
        var lines = note.Replace("\r\n", "\n").Split('\n')
            .Where(l => !MarkerLine.IsMatch(l.TrimStart()))
            .ToList();

        return string.Join(Environment.NewLine, lines).Trim();
    }
}
