/*
 * Keeps printer label templates as files under the app data folder and turns them into a sorted
 * list of entries. EnsureDefaults creates the folders and, on the first run only, writes built-in
 * TSPL, EPL and HTML variants of four labels plus two HTML pallet cards. It then writes a marker
 * file so that later runs skip seeding. LoadAll calls EnsureDefaults first, reads each file whose
 * name matches the Label-N or PalletCard-N pattern, builds a display name from an HTML title or a
 * built-in size table, and hashes each text. All state lives on disk; the class holds only
 * constants and a compiled title regex.
 */
namespace MobileDeviceManager.Services;

public static class LabelTemplateStore
{
    /// <summary>
    /// The four label names double as the file-name stems of their TSPL, EPL and HTML files, e.g.
    /// Label-3 maps to Label-3.tspl, Label-3.epl and Label-3.html.
    /// </summary>
    public const string Template1Name = "Label-1";
    public const string Template2Name = "Label-2";
    public const string Template3Name = "Label-3";
    public const string Template4Name = "Label-4";
    /// <summary>
    /// Pallet cards exist only as HTML files, named PalletCard-N.html.
    /// </summary>
    public const string PalletCard1Name = "PalletCard-1";
    public const string PalletCard2Name = "PalletCard-2";
    /// <summary>
    /// Name of a subfolder under RootDirectory; EnsureDefaults creates it, and LoadAll does not
    /// look inside it because EnumerateFiles scans only the top level.
    /// </summary>
    public const string LibraryFolderName = "Library";

    /// <summary>
    /// Templates are built with a bare line feed on every platform, unlike the seed marker, which
    /// uses Environment.NewLine.
    /// </summary>
    private const string NewLine = "\n";

    /// <summary>
    /// One loaded template file. Name is the logical label shared by Label-1.tspl, .epl and .html,
    /// FileName is the unique key, and Sha256 is ComputeSha256 of Content.
    /// </summary>
    public sealed class TemplateEntry
    {
        public string Name { get; init; } = "";
        public string FileName { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Language { get; init; } = "";
        public string Content { get; init; } = "";
        public string Sha256 { get; init; } = "";
    }

    /// <summary>
    /// A built-in template as DefaultDefinitions yields it; EnsureDefaults writes only its FileName
    /// and Content to disk.
    /// </summary>
    private sealed class DefaultDef
    {
        public string Name { get; init; } = "";
        public string FileName { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Language { get; init; } = "";
        public string Content { get; init; } = "";
    }

    /// <summary>
    /// Holds only the four labels; DefaultDefinitions walks this array and adds the two pallet
    /// cards on its own.
    /// </summary>
    public static readonly string[] TemplateNames = { Template1Name, Template2Name, Template3Name, Template4Name };

    /// <summary>
    /// Recomputed from AppSettings.AppDataDir on every access, not cached.
    /// </summary>
    public static string RootDirectory => Path.Combine(AppSettings.AppDataDir, "LabelTemplates");
    public static string LibraryDirectory => Path.Combine(RootDirectory, LibraryFolderName);
    /// <summary>
    /// The leading dot makes LoadAll skip this file, and the name also fails the template-name
    /// pattern.
    /// </summary>
    private static string SeedMarkerPath => Path.Combine(RootDirectory, ".seeded");

    /// <summary>
    /// Seeds defaults at most once per RootDirectory: once the marker exists, deleted templates are
    /// not recreated by this method.
    /// </summary>
    public static void EnsureDefaults()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LibraryDirectory);
        // The directories are created before this early return, so they exist even when seeding is
        // already done.
        if (File.Exists(SeedMarkerPath))
            return;

        // Counts only names that parse as templates, so stray files in the folder do not block
        // seeding.
        var existing = Directory.EnumerateFiles(RootDirectory)
            .Select(Path.GetFileName)
            .Where(fn => !string.IsNullOrEmpty(fn) &&
                         TryParseTemplateFileName(fn!, out _, out _, out _))
            .ToList();

        // Seeding is all-or-nothing for the folder: if even one template file is already there
        // (say Label-2.tspl was copied in), no defaults are written, yet the marker below is still
        // written, so this folder is not seeded later either.
        if (existing.Count == 0)
        {
            foreach (var def in DefaultDefinitions())
            {
                var path = Path.Combine(RootDirectory, def.FileName);
                // Existing files are not overwritten here.
                if (!File.Exists(path))
                    File.WriteAllText(path, def.Content, System.Text.Encoding.UTF8);
            }
        }

        // The timestamp is informational; only the marker's existence is tested.
        File.WriteAllText(SeedMarkerPath, $"seeded={DateTime.UtcNow:O}{Environment.NewLine}", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Returns every template file in RootDirectory in display order; each call runs the seeding
    /// check, then rereads and rehashes all files from disk.
    /// </summary>
    public static IReadOnlyList<TemplateEntry> LoadAll()
    {
        EnsureDefaults();
        // Keyed by file name ignoring case, so on a case-sensitive file system Label-1.tspl and
        // LABEL-1.TSPL collapse into one entry and whichever is enumerated last wins.
        var byFile = new Dictionary<string, TemplateEntry>(StringComparer.OrdinalIgnoreCase);

        if (Directory.Exists(RootDirectory))
        {
            foreach (var path in Directory.EnumerateFiles(RootDirectory))
            {
                var fileName = Path.GetFileName(path);
                // Skips dot-prefixed names such as the seed marker.
                if (fileName.StartsWith(".", StringComparison.Ordinal))
                    continue;
                if (!TryParseTemplateFileName(fileName, out var kind, out var number, out var language))
                    continue;

                // A file that cannot be read makes LoadAll throw; nothing here catches the
                // exception.
                var content = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // The name is rebuilt from the parsed number, so Label-01.tspl becomes Label-1 and
                // the leading zero is lost.
                var name = kind == "PalletCard" ? $"PalletCard-{number}" : $"Label-{number}";

                // TSPL and EPL text carries no title, so for those labels the title comes from the
                // HTML file with the same number; e.g. Label-01.epl looks for Label-1.html, not
                // Label-01.html.
                var contentForTitle = content;
                if (kind == "Label" && !language.Equals("HTML", StringComparison.OrdinalIgnoreCase))
                {
                    var htmlPath = Path.Combine(RootDirectory, $"Label-{number}.html");
                    if (File.Exists(htmlPath))
                        contentForTitle = File.ReadAllText(htmlPath, System.Text.Encoding.UTF8);
                }

                var displayName = ResolveDisplayName(kind, number, language, name, contentForTitle);

                // Assigning by index rather than calling Add means a duplicate key replaces the
                // earlier entry instead of throwing.
                byFile[fileName] = new TemplateEntry
                {
                    Name = name,
                    FileName = fileName,
                    DisplayName = displayName,
                    Language = language,
                    Content = content,
                    Sha256 = ComputeSha256(content)
                };
            }
        }

        // Printer-language files come first and HTML files after them; each group is sorted by
        // template number, then by language name. With labels 1 and 2 and one pallet card this
        // gives Label-1.epl, Label-1.tspl, Label-2.epl, Label-2.tspl, then Label-1.html and
        // PalletCard-1.html (a tie), then Label-2.html. LINQ ordering is stable, so tied entries
        // keep their dictionary order.
        return byFile.Values
            .OrderBy(t => t.Language.Equals("HTML", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(t => TemplateNumberFromFileName(t.FileName))
            .ThenBy(t => t.Language, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Captures the text of the first title element, leaving out whitespace at both ends; a title
    /// containing a '&lt;' does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HtmlTitleRegex =
        new(@"<title>\s*([^<]+?)\s*</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the trimmed text of the first title element, or null when the input is blank or has
    /// no title. For example, '&lt;title&gt;  Палетна карта 50×70 &lt;/title&gt;' yields 'Палетна
    /// карта 50×70'. Entities such as &amp;amp; come back undecoded.
    /// </summary>
    private static string? TryHtmlTitle(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;
        var m = HtmlTitleRegex.Match(html);
        if (!m.Success)
            return null;
        var t = m.Groups[1].Value.Trim();
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// Builds the text shown for a template. Pallet cards get an HTML suffix; labels get '(HTML
    /// bitmap)' or their printer language. A title that already starts with the template name is
    /// used as is; otherwise the name is put in front with a dash.
    /// </summary>
    private static string ResolveDisplayName(
        string kind, int num, string language, string name, string? content = null)
    {
        var titleFromHtml = TryHtmlTitle(content);
        // E.g. card 2 titled 'Палетна карта 50×70' yields 'PalletCard-2 — Палетна карта 50×70
        // (HTML)', while a title 'PalletCard-2 big' yields 'PalletCard-2 big (HTML)'.
        if (kind == "PalletCard")
        {
            if (!string.IsNullOrEmpty(titleFromHtml))
                return titleFromHtml.StartsWith($"PalletCard-{num}", StringComparison.OrdinalIgnoreCase)
                    ? titleFromHtml + " (HTML)"
                    : $"PalletCard-{num} — {titleFromHtml} (HTML)";

            // Used when the card file has no usable title; numbers other than 1 and 2 get a
            // generic text.
            return num switch
            {
                1 => "PalletCard-1 — Палетна карта 100×80 (HTML)",
                2 => "PalletCard-2 — Палетна карта 50×70 (HTML)",
                _ => $"PalletCard-{num} — допълнителна палетна карта (HTML)"
            };
        }

        // An HTML label's own title gets the '(HTML bitmap)' suffix, while a TSPL or EPL label
        // that borrows its sibling's title keeps its own language, e.g. Label-3.tspl with a
        // sibling titled 'Партида' shows 'Label-3 — Партида (TSPL)'.
        if (!string.IsNullOrEmpty(titleFromHtml) && language.Equals("HTML", StringComparison.OrdinalIgnoreCase))
            return titleFromHtml.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                ? titleFromHtml + " (HTML bitmap)"
                : $"{name} — {titleFromHtml} (HTML bitmap)";

        if (!string.IsNullOrEmpty(titleFromHtml))
            return titleFromHtml.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                ? titleFromHtml + $" ({language})"
                : $"{name} — {titleFromHtml} ({language})";

        // With no title, the size text is picked by label number from the same table that
        // DefaultDefinitions uses. The inline HTML fallbacks carry no title, so a Label-2.html
        // written from its fallback shows 'Label-2 — Самозалепващ — 56 × 25 мм (HTML bitmap)'.
        var sizeLabel = num switch
        {
            1 => "Картонен за стелаж — 50 × 38 мм",
            2 => "Самозалепващ — 56 × 25 мм",
            3 => "Партиден / преетикетиране — 56 × 43 мм",
            4 => "Производствен / тегловен — 50 × 70 мм",
            _ => "допълнителен"
        };
        return language.Equals("HTML", StringComparison.OrdinalIgnoreCase)
            ? $"{name} — {sizeLabel} (HTML bitmap)"
            : $"{name} — {sizeLabel} ({language})";
    }

    /// <summary>
    /// Recognises Label-N.tspl, Label-N.epl, Label-N.html and PalletCard-N.html in any letter case,
    /// where N is one or more digits. Anything else, including a pallet card with a printer
    /// extension, returns false with the outputs left empty and zero.
    /// </summary>
    private static bool TryParseTemplateFileName(string fileName, out string kind, out int number, out string language)
    {
        kind = "";
        number = 0;
        language = "";

        // The anchors require the whole name to match, so Label-1.tspl.bak is rejected.
        var label = System.Text.RegularExpressions.Regex.Match(fileName, @"^Label-(\d+)\.(tspl|epl|html)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (label.Success)
        {
            kind = "Label";
            // A digit run too large for int makes int.Parse throw an OverflowException instead of
            // returning false.
            number = int.Parse(label.Groups[1].Value);
            var ext = label.Groups[2].Value;
            // The language is normalised to upper case from the extension, so label-1.TsPl still
            // reports TSPL.
            language = ext.Equals("tspl", StringComparison.OrdinalIgnoreCase) ? "TSPL"
                : ext.Equals("epl", StringComparison.OrdinalIgnoreCase) ? "EPL"
                : "HTML";
            return true;
        }

        var pallet = System.Text.RegularExpressions.Regex.Match(fileName, @"^PalletCard-(\d+)\.html$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (pallet.Success)
        {
            kind = "PalletCard";
            number = int.Parse(pallet.Groups[1].Value);
            language = "HTML";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sort key for LoadAll; a name that does not parse is ranked last by int.MaxValue.
    /// </summary>
    private static int TemplateNumberFromFileName(string fileName)
    {
        return !TryParseTemplateFileName(fileName, out _, out var number, out _) ? int.MaxValue : number;
    }

    /// <summary>
    /// Hashes the decoded text, not the raw file bytes. ReadAllText drops the byte-order mark that
    /// Encoding.UTF8 writes, so this value differs from a hash of the file itself. The result is 64
    /// lowercase hex characters.
    /// </summary>
    internal static string ComputeSha256(string text)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Lazily yields three variants (TSPL, EPL, HTML) for each of the four labels in TemplateNames,
    /// then the two pallet cards, for 14 definitions in all.
    /// </summary>
    private static IEnumerable<DefaultDef> DefaultDefinitions()
    {
        foreach (var name in TemplateNames)
        {
            string file;
            // Maps the name to its number string; any name other than labels 1 to 3 falls to 4,
            // which for this array means Label-4.
            switch (name)
            {
                case Template1Name:
                    file = "1";
                    break;
                case Template2Name:
                    file = "2";
                    break;
                case Template3Name:
                    file = "3";
                    break;
                default:
                    file = "4";
                    break;
            }

            // Same size texts as the table in ResolveDisplayName, with 4 as the catch-all.
            var sizeLabel = file switch
            {
                "1" => "Картонен за стелаж — 50 × 38 мм",
                "2" => "Самозалепващ — 56 × 25 мм",
                "3" => "Партиден / преетикетиране — 56 × 43 мм",
                _ => "Производствен / тегловен — 50 × 70 мм"
            };

            // The number string is parsed back to int to pick the TSPL, EPL or HTML body.
            yield return new DefaultDef
            {
                Name = name,
                FileName = $"Label-{file}.tspl",
                DisplayName = $"{name} — {sizeLabel} (TSPL)",
                Language = "TSPL",
                Content = TsplContent(int.Parse(file))
            };
            yield return new DefaultDef
            {
                Name = name,
                FileName = $"Label-{file}.epl",
                DisplayName = $"{name} — {sizeLabel} (EPL)",
                Language = "EPL",
                Content = EplContent(int.Parse(file))
            };
            yield return new DefaultDef
            {
                Name = name,
                FileName = $"Label-{file}.html",
                DisplayName = $"{name} — {sizeLabel} (HTML bitmap)",
                Language = "HTML",
                Content = DefaultLabelHtml(int.Parse(file))
            };
        }

        // Pallet cards have only an HTML variant.
        yield return new DefaultDef
        {
            Name = PalletCard1Name,
            FileName = "PalletCard-1.html",
            DisplayName = "PalletCard-1 — Палетна карта 100×80 (HTML)",
            Language = "HTML",
            Content = DefaultPalletCardHtml()
        };

        yield return new DefaultDef
        {
            Name = PalletCard2Name,
            FileName = "PalletCard-2.html",
            DisplayName = "PalletCard-2 — Палетна карта 50×70 (HTML)",
            Language = "HTML",
            Content = DefaultPalletCard2Html()
        };
    }

    /// <summary>
    /// Returns the text of the first candidate file that exists: the copy under RootDirectory, then
    /// the one under LabelTemplates beside the application binaries. The inline fallback is
    /// returned only when neither file exists, though the caller builds that string either way.
    /// </summary>
    private static string ReadBundledOrFallback(string fileName, string fallback)
    {
        var candidates = new[]
        {
            Path.Combine(RootDirectory, fileName),
            Path.Combine(AppContext.BaseDirectory, "LabelTemplates", fileName)
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
                return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }

        return fallback;
    }

    private static string DefaultLabelHtml(int num)
        => ReadBundledOrFallback($"Label-{num}.html", MinimalLabelHtmlFallback(num));

    /// <summary>
    /// Inline pallet card used when no file copy is found. Braced tokens such as {page_w},
    /// {document} and {items_html} stay as literal text, since nothing in this class fills them.
    /// The page box takes its size from {page_w} and {page_h}, and ResolveDisplayName reads the
    /// title element.
    /// </summary>
    private static string DefaultPalletCardHtml()
        => ReadBundledOrFallback("PalletCard-1.html", "<!DOCTYPE html>" + NewLine +
                                                      "<html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
                                                      "<title>Палетна карта 100×80</title>" + NewLine +
                                                      "<style>" + NewLine +
                                                      "*{box-sizing:border-box;margin:0;padding:0}" + NewLine +
                                                      "html,body,.page{width:{page_w}px;height:{page_h}px;overflow:hidden;" +
                                                      "font-family:Arial,sans-serif;color:#000;background:#fff}" + NewLine +
                                                      ".page{padding:12px 36px;display:flex;flex-direction:column}" + NewLine +
                                                      ".header{border-bottom:2px solid #000;padding-bottom:5px;margin-bottom:7px}" + NewLine +
                                                      ".title-row{display:flex;justify-content:space-between;font-size:24px;font-weight:700}" + NewLine +
                                                      ".company{font-size:18px;font-weight:700;text-align:center}" + NewLine +
                                                      ".meta{margin-top:3px;font-size:16px;text-align:center}" + NewLine +
                                                      ".content{flex:1 1 auto;overflow:hidden}" + NewLine +
                                                      ".card{border:2px solid #000;border-radius:6px;padding:7px 10px;margin-bottom:7px}" + NewLine +
                                                      ".row1{display:flex;justify-content:space-between;font-size:20px;font-weight:700}" + NewLine +
                                                      ".name{margin-top:2px;font-size:20px;font-weight:700;text-align:center}" + NewLine +
                                                      ".desc,.lot{margin-top:2px;font-size:15px;text-align:center}" + NewLine +
                                                      "</style></head><body>" + NewLine +
                                                      "<div class=\"page\"><div class=\"header\">" + NewLine +
                                                      "<div class=\"title-row\"><span>Палетна карта No: {document}</span>" +
                                                      "<span>{page}/{pages}</span></div>" + NewLine +
                                                      "<div class=\"company\">{company}</div>" + NewLine +
                                                      "<div class=\"meta\">ЕИК: {eik} · Обект: {object}<br/>" +
                                                      "Приемане: {datetime} · Потребител: {user}</div>" + NewLine +
                                                      "</div><div class=\"content\">{items_html}</div></div></body></html>");

    /// <summary>
    /// Same layout and tokens as the first card, but with smaller padding, borders and fonts. Its
    /// title differs, so the two cards get distinct display names.
    /// </summary>
    private static string DefaultPalletCard2Html()
        => ReadBundledOrFallback("PalletCard-2.html", "<!DOCTYPE html>" + NewLine +
                                                      "<html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
                                                      "<title>Палетна карта 50×70</title>" + NewLine +
                                                      "<style>" + NewLine +
                                                      "*{box-sizing:border-box;margin:0;padding:0}" + NewLine +
                                                      "html,body,.page{width:{page_w}px;height:{page_h}px;overflow:hidden;" +
                                                      "font-family:Arial,sans-serif;color:#000;background:#fff}" + NewLine +
                                                      ".page{padding:4px 6px;display:flex;flex-direction:column}" + NewLine +
                                                      ".header{border-bottom:1.5px solid #000;padding-bottom:3px;margin-bottom:4px}" + NewLine +
                                                      ".title-row{display:flex;justify-content:space-between;font-size:13px;font-weight:700}" + NewLine +
                                                      ".company{font-size:11px;font-weight:700;text-align:center}" + NewLine +
                                                      ".meta{margin-top:1px;font-size:8px;text-align:center}" + NewLine +
                                                      ".content{flex:1 1 auto;overflow:hidden}" + NewLine +
                                                      ".card{border-bottom:1px solid #000;padding:3px 2px 4px;margin-bottom:3px}" + NewLine +
                                                      ".row1{display:flex;justify-content:space-between;font-size:11px;font-weight:700}" + NewLine +
                                                      ".name{margin-top:1px;font-size:11px;font-weight:700;text-align:center}" + NewLine +
                                                      ".desc,.lot{margin-top:1px;font-size:8px;text-align:center}" + NewLine +
                                                      "</style></head><body>" + NewLine +
                                                      "<div class=\"page\"><div class=\"header\">" + NewLine +
                                                      "<div class=\"title-row\"><span>Палетна карта No: {document}</span>" +
                                                      "<span>{page}/{pages}</span></div>" + NewLine +
                                                      "<div class=\"company\">{company}</div>" + NewLine +
                                                      "<div class=\"meta\">ЕИК: {eik} · Обект: {object}<br/>" +
                                                      "Приемане: {datetime} · Потребител: {user}</div>" + NewLine +
                                                      "</div><div class=\"content\">{items_html}</div></div></body></html>");

    /// <summary>
    /// HTML fallbacks for labels 1 to 4, none with a title element, so their display names come
    /// from the size table. Any number above 3 gets the label 4 layout, which uses its own
    /// short-date, comma-quantity and barcode_human tokens instead of the printer ones.
    /// </summary>
    private static string MinimalLabelHtmlFallback(int num) => num switch
    {
        1 => "<!DOCTYPE html><html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
             "<style>html,body,.page{width:{page_w}px;height:{page_h}px;margin:0;overflow:hidden;" +
             "font-family:Arial,sans-serif}" + NewLine +
             ".company{text-align:center;font-weight:700;font-size:22px}.name{font-weight:700;font-size:22px}" + NewLine +
             ".price{font-weight:700;font-size:36px}.qr img{width:96px;height:96px}</style></head><body>" + NewLine +
             "<div class=\"page\"><div class=\"company\">{company}</div><div class=\"name\">{name1}</div>" + NewLine +
             "<div class=\"name\">{name_l2}</div><img class=\"qr\" alt=\"\" src=\"{qr_img}\"/>" + NewLine +
             "<div class=\"price\">{price}</div><div>{currency}/{measure}</div>" +
             "<div>Арт.№ {code}</div></div></body></html>",
        2 => "<!DOCTYPE html><html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
             "<style>html,body,.page{width:{page_w}px;height:{page_h}px;margin:0;overflow:hidden;" +
             "font-family:Arial,sans-serif}" + NewLine +
             ".name{font-weight:700;font-size:20px}.qr img{width:88px;height:88px}</style></head><body>" + NewLine +
             "<div class=\"page\"><div class=\"name\">{name1}</div><div class=\"name\">{name_l2}</div>" + NewLine +
             "<img alt=\"\" src=\"{qr_img}\"/><div>Нето: {quantity} {measure}</div>" + NewLine +
             "<div>{price} {currency}/{measure}</div><div>{total} {currency}</div></div></body></html>",
        3 => "<!DOCTYPE html><html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
             "<style>html,body,.page{width:{page_w}px;height:{page_h}px;margin:0;overflow:hidden;" +
             "font-family:Arial,sans-serif}" + NewLine +
             ".name{font-weight:700;font-size:22px}.qr img{width:128px;height:128px}</style></head><body>" + NewLine +
             "<div class=\"page\"><div class=\"name\">{name1}</div><div class=\"name\">{name_l2}</div>" + NewLine +
             "<img alt=\"\" src=\"{qr_img}\"/><div>Нето: {quantity} {measure}</div>" + NewLine +
             "<div>Партида: {lot}</div><div>Годно до: {enddate}</div>" + NewLine +
             "<div>Произведено на: {productiondate}</div><div>Сериен №: {serialno}</div>" + NewLine +
             "<div>Локация: {location}</div></div></body></html>",
        _ => "<!DOCTYPE html><html lang=\"bg\"><head><meta charset=\"utf-8\"/>" + NewLine +
             "<style>html,body,.page{width:{page_w}px;height:{page_h}px;margin:0;overflow:hidden;" +
             "font-family:Arial,sans-serif}" + NewLine +
             ".company{text-align:center;font-weight:800;font-size:26px}.name{text-align:center;font-weight:800;font-size:28px}" + NewLine +
             ".wt{font-weight:900;font-size:42px}</style></head><body>" + NewLine +
             "<div class=\"page\"><div class=\"company\">{company}</div><div class=\"name\">{name}</div>" + NewLine +
             "<div>L: {lot}</div><div>ЗАМРАЗЕНО НА {productiondate_short}</div>" + NewLine +
             "<div>НАЙ-ДОБЪР ДО {enddate_short}</div>" + NewLine +
             "<div class=\"wt\">{quantity_comma}{measure}</div>" + NewLine +
             "<div>{barcode_human}</div></div></body></html>",
    };

    /// <summary>
    /// TSPL bodies: each sets label size and gap in millimetres, clears the buffer and selects code
    /// page 1251 for the Cyrillic text. It then places text, bars and a QR code or Code 128
    /// barcode. Labels 1 and 2 print {copies} copies; labels 3 and 4 print one.
    /// </summary>
    private static string TsplContent(int num) => num switch
    {
        1 => "SIZE 50 mm,38 mm" + NewLine +
             "GAP 0 mm,0 mm" + NewLine +
             "DIRECTION 1" + NewLine +
             "CLS" + NewLine +
             "CODEPAGE 1251" + NewLine +
             "TEXT 100,15,\"0\",0,4,4,\"{company}\"" + NewLine +
             "BAR 8,40,396,2" + NewLine +
             "TEXT 2,60,\"0\",0,4,4,\"{name1}\"" + NewLine +
             "TEXT 2,95,\"0\",0,4,4,\"{name_l2}\"" + NewLine +
             "QRCODE 15,135,H,3,A,0,\"{qrcode}\"" + NewLine +
             "TEXT 8,215,\"0\",0,3,3,\"Арт.№ {code}\"" + NewLine +
             "TEXT 170,135,\"0\",0,5,5,\"{price}\"" + NewLine +
             "TEXT 210,210,\"0\",0,4,4,\"{currency}/{measure}\"" + NewLine +
             "PRINT 1,{copies}" + NewLine,
        2 => "SIZE 56 mm,25 mm" + NewLine +
             "GAP 3 mm,0 mm" + NewLine +
             "DIRECTION 1" + NewLine +
             "CLS" + NewLine +
             "CODEPAGE 1251" + NewLine +
             "TEXT 15,20,\"0\",0,4,4,\"{name1}\"" + NewLine +
             "TEXT 15,50,\"0\",0,4,4,\"{name_l2}\"" + NewLine +
             "BAR 12,73,424,2" + NewLine +
             "BAR 265,112,424,2" + NewLine +
             "BAR 265,148,424,2" + NewLine +
             "QRCODE 50,100,H,3,A,0,\"{qrcode}\"" + NewLine +
             "TEXT 270,79,\"0\",0,2,4,\"Нето: {quantity} {measure}\"" + NewLine +
             "TEXT 275,117,\"0\",0,2,4,\"{price} {currency}/{measure}\"" + NewLine +
             "TEXT 275,155,\"0\",0,4,8,\"{total} {currency}\"" + NewLine +
             "PRINT 1,{copies}" + NewLine,
        3 => "SIZE 56 mm,43 mm" + NewLine +
             "GAP 3 mm,0 mm" + NewLine +
             "DIRECTION 1" + NewLine +
             "CLS" + NewLine +
             "CODEPAGE 1251" + NewLine +
             "TEXT 20,10,\"0\",0,3,6,\"{name1}\"" + NewLine +
             "TEXT 20,50,\"0\",0,3,6,\"{name_l2}\"" + NewLine +
             "QRCODE 20,110,H,5,A,0,\"{qrcode}\"" + NewLine +
             "TEXT 280,90,\"0\",0,3,6,\"Нето:\"" + NewLine +
             "TEXT 250,135,\"0\",0,4,8,\"{quantity} {measure}\"" + NewLine +
             "TEXT 180,185,\"0\",0,2,4,\"Партида: {lot}\"" + NewLine +
             "TEXT 180,225,\"0\",0,2,4,\"Годно до: {enddate}\"" + NewLine +
             "TEXT 39,265,\"0\",0,3,3,\"Произведено на: {productiondate}\"" + NewLine +
             "TEXT 123,290,\"0\",0,3,3,\"Сериен №: {serialno}\"" + NewLine +
             "TEXT 137,315,\"0\",0,3,3,\"Локация: {location}\"" + NewLine +
             "PRINT 1,1" + NewLine,
        _ => "SIZE 50 mm,70 mm" + NewLine +
             "GAP 2 mm,0 mm" + NewLine +
             "DIRECTION 1" + NewLine +
             "CLS" + NewLine +
             "CODEPAGE 1251" + NewLine +
             "TEXT 20,10,\"0\",0,2,2,\"{company}\"" + NewLine +
             "TEXT 20,40,\"0\",0,2,2,\"{name}\"" + NewLine +
             "TEXT 20,80,\"0\",0,1,1,\"L: {lot}\"" + NewLine +
             "TEXT 20,110,\"0\",0,1,1,\"{productiondate} / {enddate}\"" + NewLine +
             "TEXT 200,110,\"0\",0,3,3,\"{quantity} {measure}\"" + NewLine +
             "BARCODE 20,200,\"128\",48,1,0,2,3,\"{barcode_digits}\"" + NewLine +
             "PRINT 1,1" + NewLine,
    };

    /// <summary>
    /// EPL bodies use the same coordinates as the TSPL ones. N clears the image buffer, q sets the
    /// width and Q the form length and gap in dots, A draws text, LO a line, b a QR code and B a
    /// barcode, and P prints. Labels 1 and 2 print {copies} copies; labels 3 and 4 print one.
    /// </summary>
    private static string EplContent(int num) => num switch
    {
        1 => "CODEPAGE 1251" + NewLine +
             "N" + NewLine +
             "q400" + NewLine +
             "Q304,0" + NewLine +
             "A100,15,0,4,1,1,N,\"{company}\"" + NewLine +
             "LO8,40,396,2" + NewLine +
             "A2,60,0,4,1,1,N,\"{name1}\"" + NewLine +
             "A2,95,0,4,1,1,N,\"{name_l2}\"" + NewLine +
             "b15,135,Q,s3,\"{qrcode}\"" + NewLine +
             "A8,215,0,3,1,1,N,\"Арт.№ {code}\"" + NewLine +
             "#A5,10,2,2,1,1,N,\"{barcode}\"" + NewLine +
             "A170,135,0,5,1,1,N,\"{price}\"" + NewLine +
             "A210,210,0,4,1,1,N,\"{currency}/{measure}\"" + NewLine +
             "P{copies}" + NewLine,
        2 => "CODEPAGE 1251" + NewLine +
             "N" + NewLine +
             "q448" + NewLine +
             "Q200,24" + NewLine +
             "A15,20,0,4,1,1,N,\"{name1}\"" + NewLine +
             "A15,50,0,4,1,1,N,\"{name_l2}\"" + NewLine +
             "LO12,73,424,2" + NewLine +
             "LO265,112,424,2" + NewLine +
             "LO265,148,424,2" + NewLine +
             "b50,100,Q,s3,\"{qrcode}\"" + NewLine +
             "A270,79,0,2,1,2,N,\"Нето: {quantity} {measure}\"" + NewLine +
             "A275,117,0,2,1,2,N,\"{price} {currency}/{measure}\"" + NewLine +
             "A275,155,0,4,1,2,N,\"{total} {currency}\"" + NewLine +
             "P{copies}" + NewLine,
        3 => "CODEPAGE 1251" + NewLine +
             "N" + NewLine +
             "q448" + NewLine +
             "Q344,24" + NewLine +
             "A20,10,0,3,1,2,N,\"{name1}\"" + NewLine +
             "A20,50,0,3,1,2,N,\"{name_l2}\"" + NewLine +
             "b20,110,Q,s5,\"{qrcode}\"" + NewLine +
             "A280,90,0,3,1,2,N,\"Нето:\"" + NewLine +
             "A250,135,0,4,1,2,N,\"{quantity} {measure}\"" + NewLine +
             "A180,185,0,2,1,2,N,\"Партида: {lot}\"" + NewLine +
             "A180,225,0,2,1,2,N,\"Годно до: {enddate}\"" + NewLine +
             "A39,265,0,3,1,1,N,\"Произведено на: {productiondate}\"" + NewLine +
             "A123,290,0,3,1,1,N,\"Сериен №: {serialno}\"" + NewLine +
             "A137,315,0,3,1,1,N,\"Локация: {location}\"" + NewLine +
             "P1" + NewLine,
        _ => "CODEPAGE 1251" + NewLine +
             "N" + NewLine +
             "q400" + NewLine +
             "Q560,16" + NewLine +
             "A20,10,0,2,1,1,N,\"{company}\"" + NewLine +
             "A20,40,0,2,1,1,N,\"{name}\"" + NewLine +
             "A20,80,0,1,1,1,N,\"L: {lot}\"" + NewLine +
             "A20,110,0,1,1,1,N,\"{productiondate} / {enddate}\"" + NewLine +
             "A200,110,0,3,1,1,N,\"{quantity} {measure}\"" + NewLine +
             "B20,200,0,1,2,3,48,B,\"{barcode_digits}\"" + NewLine +
             "P1" + NewLine,
    };
}
