/*
 * Turns XML report definitions in a folder into report descriptions and into single-line SQL text.
 * ResolveFolder picks the folder, ListReports loads each top-level .xml through LoadInfo, and Bind
 * finds one file by its name without extension. Bind rewrites ^str...^ macros, then walks the
 * Component elements in document order and replaces each $Name token with an expression built from
 * the JSON parameters. Values go through EscapeSqlLiteral (and NormalizeDate for ranges) before
 * taking the place of @ in a component's Expression1 or Expression2. Leftover $tokens and --
 * comments are then removed and whitespace is collapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

public static class TelbebexCustomReportService
{
    /// <summary>
    /// The saved setting wins only if it names an existing folder; otherwise the candidates are
    /// tried in order. If none exists, the trimmed saved value, possibly empty, is returned, so
    /// callers must check Directory.Exists themselves, as ListReports and Bind do.
    /// </summary>
    public static string ResolveFolder(AppSettings settings)
    {
        var saved = (settings.CustomReportsFolder ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(saved) && Directory.Exists(saved))
            return saved;

        foreach (var c in new[]
                 {
                     @"E:\Software\Micro\Spravki\Custom",
                     Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Micro", "Spravki", "Custom")
                 })
        {
            if (Directory.Exists(c))
                return c;
        }

        return saved;
    }

    public static List<CustomReportInfo> ListReports(AppSettings settings)
    {
        var folder = ResolveFolder(settings);
        var list = new List<CustomReportInfo>();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return list;

        // Sorting by file name, ignoring case, keeps the list order stable whatever order the file
        // system enumerates in.
        foreach (var xml in Directory.EnumerateFiles(folder, "*.xml", SearchOption.TopDirectoryOnly)
                                     .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var info = LoadInfo(xml);
                // LoadInfo returns null for files whose root is not Report; those are left out
                // silently, like files that throw.
                if (info != null) list.Add(info);
            }
            catch
            {
                // Skip malformed packs instead of failing the whole list.
            }
        }

        return list;
    }

    /// <summary>
    /// Reads metadata only. The Id is the file name without extension, and the caption falls back
    /// from Caption to ReportCaption to the Id. Each Component with a non-blank Name becomes a
    /// parameter in document order, and a missing or non-integer Type becomes 0. Exceptions from
    /// XDocument.Load reach the caller.
    /// </summary>
    public static CustomReportInfo? LoadInfo(string xmlPath)
    {
        var doc = XDocument.Load(xmlPath);
        var root = doc.Root;
        if (root == null || !string.Equals(root.Name.LocalName, "Report", StringComparison.OrdinalIgnoreCase))
            return null;

        var id = Path.GetFileNameWithoutExtension(xmlPath);
        var caption = El(root, "Caption") ?? El(root, "ReportCaption") ?? id;
        var description = El(root, "Description") ?? "";
        caption = CleanCaption(caption);
        description = CleanCaption(description);

        var ps = new List<CustomReportParamInfo>();
        foreach (var comp in root.Elements().Where(e => e.Name.LocalName.Equals("Component", StringComparison.OrdinalIgnoreCase)))
        {
            var name = El(comp, "Name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            var typeText = El(comp, "Type");
            var type = int.TryParse(typeText, out var t) ? t : 0;
            var p = new CustomReportParamInfo
            {
                Name = name.Trim(),
                Caption = CleanCaption(El(comp, "Caption") ?? name),
                Type = type
            };

            // TComboBox uses nested <Item><Text><![CDATA[...]]></Text><Expression>...</Expression></Item>.
            var items = comp.Elements().Where(e => e.Name.LocalName.Equals("Item", StringComparison.OrdinalIgnoreCase)).ToList();
            // Choices stays unset when there are no Item children. Items whose text cleans to
            // blank are dropped, so a Choices position need not equal the one-based item index
            // that ResolveChoiceExpression accepts.
            if (items.Count > 0)
            {
                p.Choices = items
                    .Select(i => CleanCaption(El(i, "Text") ?? El(i, "Expression") ?? ""))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
            }

            ps.Add(p);
        }

        return new CustomReportInfo
        {
            Id = id,
            Caption = caption,
            Description = description,
            FileName = Path.GetFileName(xmlPath),
            Params = ps
        };
    }

    /// <summary>
    /// Returns (ok, error, sql, report).
    /// </summary>
    public static (bool Ok, string? Error, string Sql, CustomReportInfo? Report) Bind(AppSettings settings, string reportId, JObject rawParams)
    {
        // Failures come back as Ok=false with a message and empty SQL. The report id is trimmed
        // and compared with file names without extension, ignoring case.
        var folder = ResolveFolder(settings);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return (false, "Няма папка с custom справки. Задай CustomReportsFolder в настройките на Мениджъра.", "", null);

        var xmlPath = Directory.EnumerateFiles(folder, "*.xml", SearchOption.TopDirectoryOnly)
                               .FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(reportId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (xmlPath == null)
            return (false, $"Справка „{reportId}“ не е намерена в {folder}.", "", null);

        // The file is parsed twice: LoadInfo builds the returned description, and this second
        // parse supplies the SQL and the component expressions.
        var info = LoadInfo(xmlPath);
        var doc = XDocument.Load(xmlPath);
        var root = doc.Root!;
        var sql = El(root, "SQL") ?? "";

        sql = sql.Trim();
        // Removes a leading DIRECT marker, so "DIRECT SELECT ..." becomes "SELECT ...".
        if (sql.StartsWith("DIRECT", StringComparison.OrdinalIgnoreCase))
            sql = sql.Substring("DIRECT".Length).TrimStart();

        // These replacements must run before the generic StrToken pass below, or ^strOpertype^
        // would become the quoted literal N'Opertype'.
        sql = sql.Replace("operationtype.^strOpertype^", "operationtype.bg", StringComparison.OrdinalIgnoreCase);
        sql = sql.Replace("OperationType.^strOpertype^", "OperationType.bg", StringComparison.OrdinalIgnoreCase);
        sql = sql.Replace("^strOpertype^", "bg", StringComparison.OrdinalIgnoreCase);
        sql = sql.Replace("^strAdvancePayment^", "N'Авансово плащане'", StringComparison.OrdinalIgnoreCase);
        // Generic local macro form: ^strWhere^ => N'Where'; only the leading "str" is dropped.
        sql = StrToken.Replace(sql, m => "N'" + m.Value.Trim('^').Substring(3) + "'");

        // With no parameters, ranges and plain parameters become empty, and combo parameters fall
        // back to their first item's Expression.
        var pmap = rawParams ?? new JObject();
        foreach (var comp in root.Elements().Where(e => e.Name.LocalName.Equals("Component", StringComparison.OrdinalIgnoreCase)))
        {
            var pname = (El(comp, "Name") ?? "").Trim();
            if (string.IsNullOrEmpty(pname)) continue;
            var typeText = El(comp, "Type");
            var type = int.TryParse(typeText, out var t) ? t : 0;
            // &amp; is decoded last, so &amp;lt; becomes &lt; rather than <.
            var expr1 = DecodeXml(El(comp, "Expression1") ?? "");
            var expr2 = DecodeXml(El(comp, "Expression2") ?? "");
            var token = "$" + pname;
            string repl;

            // Date ranges use Expression1 for the From boundary and Expression2 for the To boundary.
            // We accept the _from/_to and From/To suffixes, a pipe or ".." string, and
            // object {"from":"...","to":"..."}.
            if (type == 4 || type == 5 || type == 21)
            {
                var (from, to) = ReadRange(pmap, pname);
                var sb = new System.Text.StringBuilder();
                // Each bound is added only when both its value and its expression are non-blank.
                // Example: Expression1 "AND d >= '@'" with from "05.03.2024" gives " AND d >=
                // '2024-03-05'".
                if (!string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(expr1))
                    sb.Append(' ').Append(expr1.Replace("@", EscapeSqlLiteral(from), StringComparison.Ordinal));
                if (!string.IsNullOrWhiteSpace(to) && !string.IsNullOrWhiteSpace(expr2))
                    sb.Append(' ').Append(expr2.Replace("@", EscapeSqlLiteral(to), StringComparison.Ordinal));
                repl = sb.ToString();
            }
            else if (type == 1)
            {
                // Micro combobox items: Expression is what replaces the token. The chosen value may
                // match the displayed text, the expression itself, or a one-based item index.
                var chosen = ReadSingle(pmap, pname);
                // The chosen expression is inserted as is, with no leading space and no escaping,
                // unlike the other branches.
                repl = ResolveChoiceExpression(comp, chosen);
            }
            else
            {
                // Example: Expression1 "AND c = '@'" with value "a'b" gives " AND c = 'a''b'"; a
                // blank value or a missing Expression1 removes the token.
                var v = ReadSingle(pmap, pname);
                if (string.IsNullOrWhiteSpace(v))
                    repl = "";
                else if (string.IsNullOrWhiteSpace(expr1))
                    repl = "";
                else
                    repl = " " + expr1.Replace("@", EscapeSqlLiteral(v), StringComparison.Ordinal);
            }

            // Tokens are replaced one component at a time in document order. If an inserted
            // expression contains a later component's $token, that token is filled in as well.
            sql = ReplaceToken(sql, token, repl);
        }

        // Removes any $identifier with no matching component.
        sql = LeftoverParam.Replace(sql, "");
        // Strips SQL line comments after all tokens are replaced; a quoted literal is matched as
        // one piece and kept, so a filled-in value containing "--" stays inside its string.
        sql = Regex.Replace(sql, "('(?:[^']|'')*')|--.*?$", m => m.Groups[1].Success ? m.Value : "", RegexOptions.Multiline);
        // Turns the result into one line; this must run after the comment strip, which depends on
        // line ends.
        sql = Regex.Replace(sql, "\\s+", " ").Trim();
        return (true, null, sql, info);
    }

    /// <summary>
    /// Order of resolution: with no items, a blank choice gives "1" and any other choice goes to
    /// ChoiceLiteral; with items, a blank choice takes the first item's Expression. Otherwise the
    /// first case-insensitive match on cleaned Text or Expression wins, then a one-based index,
    /// then a literal. Example: items A/x and B/y with chosen "2" return "y".
    /// </summary>
    private static string? ResolveChoiceExpression(XElement component, string? chosen)
    {
        var items = component.Elements()
                             .Where(e => e.Name.LocalName.Equals("Item", StringComparison.OrdinalIgnoreCase))
                             .ToList();
        if (items.Count == 0)
            return string.IsNullOrWhiteSpace(chosen) ? "1" : ChoiceLiteral(chosen);

        if (string.IsNullOrWhiteSpace(chosen))
            return (El(items[0], "Expression") ?? "1").Trim();

        foreach (var item in items)
        {
            var text = CleanCaption(El(item, "Text") ?? "");
            var expr = (El(item, "Expression") ?? "").Trim();
            if (text.Equals(chosen.Trim(), StringComparison.OrdinalIgnoreCase) ||
                expr.Equals(chosen.Trim(), StringComparison.OrdinalIgnoreCase))
                return expr;
        }

        // One-based selected index from legacy/plain clients still works.
        if (int.TryParse(chosen, out var oneBased) && oneBased >= 1 && oneBased <= items.Count)
        {
            var item = items[oneBased - 1];
            return (El(item, "Expression") ?? oneBased.ToString(CultureInfo.InvariantCulture)).Trim();
        }

        return ChoiceLiteral(chosen);
    }

    private static string ChoiceLiteral(string value)
    {
        var v = value.Trim();
        // Only a signed number with an optional point counts, so "1,5" or "1e3" becomes a quoted
        // literal; "-3.50" stays "-3.50", because decimal keeps trailing zeros.
        if (decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n))
            return n.ToString(CultureInfo.InvariantCulture);
        return "N'" + EscapeSqlLiteral(v) + "'";
    }

    /// <summary>
    /// Explicit keys take precedence: name_from then nameFrom, and likewise for the To side. The
    /// single-value forms are tried only when neither side was found. An object value skips the
    /// string read and goes to the from/to branch.
    /// </summary>
    private static (string? From, string? To) ReadRange(JObject pmap, string name)
    {
        var fromKey = name + "_from";
        var toKey = name + "_to";
        var from = pmap.Value<string>(fromKey) ?? pmap.Value<string>(name + "From");
        var to = pmap.Value<string>(toKey) ?? pmap.Value<string>(name + "To");

        if (from == null && to == null)
        {
            var single = pmap[name] is JObject ? null : pmap.Value<string>(name);
            if (!string.IsNullOrWhiteSpace(single) && single.Contains('|'))
            {
                // The pipe is checked before "..". Example: "2024-01-01|" gives an empty To, which
                // NormalizeDate turns into null, so that bound is skipped.
                var parts = single.Split('|', StringSplitOptions.None);
                from = parts.ElementAtOrDefault(0)?.Trim();
                to = parts.ElementAtOrDefault(1)?.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(single) && single.Contains(".."))
            {
                var parts = single.Split(new[] { ".." }, StringSplitOptions.None);
                from = parts.ElementAtOrDefault(0)?.Trim();
                to = parts.ElementAtOrDefault(1)?.Trim();
            }
            else if (pmap[name] is JObject jo)
            {
                from = jo.Value<string>("from") ?? jo.Value<string>("From");
                to = jo.Value<string>("to") ?? jo.Value<string>("To");
            }
        }

        return (NormalizeDate(from), NormalizeDate(to));
    }

    /// <summary>
    /// A missing key or a blank value gives null; any other value is trimmed.
    /// </summary>
    private static string? ReadSingle(JObject pmap, string name)
    {
        var s = pmap.Value<string>(name);
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static string? NormalizeDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim().Replace('T', ' ');
        // Only the first ten characters are tried as ISO yyyy-MM-dd, dropping any time part;
        // "05.03.2024" then tries Bulgarian culture, giving "2024-03-05".
        if (v.Length >= 10 && DateTime.TryParseExact(v.AsSpan(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (DateTime.TryParse(v, CultureInfo.GetCultureInfo("bg-BG"), DateTimeStyles.None, out d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A value that neither parse accepts is returned trimmed and is still inserted after
        // escaping.
        return v;
    }

    /// <summary>
    /// Only single quotes are doubled. ChoiceLiteral adds its own N'...' around the result, while
    /// any quotes around @ in Expression1 or Expression2 come from the report file.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
        => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Because the replacement is returned from a match evaluator, any $ in it is inserted
    /// literally instead of being read as a group reference.
    /// </summary>
    private static string ReplaceToken(string sql, string token, string replacement)
    {
        // Avoid replacing $DTDOCHR inside a longer identifier. SQL identifiers here are ASCII.
        return Regex.Replace(sql, Regex.Escape(token) + "(?![A-Za-z0-9_])", _ => replacement, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Gives the trimmed text of the first direct child with that local name, in any case or
    /// namespace, or null when there is none. Value joins all nested text, CDATA included.
    /// </summary>
    private static string? El(XElement parent, string localName)
        => parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value?.Trim();

    private static string DecodeXml(string s)
    {
        // Only these three entities are decoded; numeric references stay as they are.
        return s.Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
                .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
                .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serves captions, descriptions and choice texts. ResolveChoiceExpression compares against the
    /// cleaned text, so a client may send the text as shown.
    /// </summary>
    private static string CleanCaption(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = StrToken.Replace(s, m =>
        {
            var t = m.Value.Trim('^');
            // Only a leading "str" is dropped, as in the SQL macro pass, so ^strWhere^ shows as
            // "Where" in captions.
            if (t.StartsWith("str", StringComparison.OrdinalIgnoreCase)) t = t.Substring(3);
            return t;
        });
        return s.Trim();
    }

    /// <summary>
    /// Runs only after every component token has been replaced.
    /// </summary>
    private static readonly Regex LeftoverParam = new Regex(@"\$[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);
    /// <summary>
    /// Also matches ^str^ with nothing after the prefix, which the SQL pass turns into N''.
    /// </summary>
    private static readonly Regex StrToken = new Regex(@"\^str[A-Za-z0-9_]*\^", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
