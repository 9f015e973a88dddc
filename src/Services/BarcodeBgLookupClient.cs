/*
 * Looks up a barcode on an external barcode web page and turns its HTML into a suggested item name
 * and measure unit. SuggestAsync checks the code, fetches the page through one shared HttpClient
 * and requires a known marker in it. It then reads the first row of the random-barcodes table with
 * FirstResultRow or, failing that, takes the name from the page title via TitleName. DecodeHtml
 * cleans each captured value and NormalizeMeasure folds piece-count spellings into one form, and
 * every failure path returns null instead of throwing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Резервен онлайн вид: https://barcode.bg/barcode/BG/... (Информация за баркод).
    /// Полета: Баркод, Име (артикул), Мерна единица в таблицата с случайни баркодове.
    /// </summary>
    public sealed class BarcodeBgLookupClient
    {
        /// <summary>
        /// Created once and shared by all calls, so the headers and the 10-second timeout set in
        /// CreateHttp apply to every request.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        /// <summary>
        /// Appended to the site root in SuggestAsync; it ends with the barcode= query key, so the
        /// escaped code follows it directly.
        /// </summary>
        private const string SearchPath =
            "/barcode/BG/%D0%98%D0%BD%D1%84%D0%BE%D1%80%D0%BC%D0%B0%D1%86%D0%B8%D1%8F-%D0%B7%D0%B0-%D0%B1%D0%B0%D1%80%D0%BA%D0%BE%D0%B4.htm?barcode=";

        /// <summary>
        /// Първи ред „Най-често търсени“ (случайни баркодове), не общ разбивка „Нашите потребители“.
        /// </summary>
        private static readonly Regex FirstResultRow = new(
            @"class\s*=\s*""randomBarcodes""[\s\S]*?<tr[^>]*class\s*=\s*""[^""]*(?:even|odd)[^""]*""[\s\S]*?<td[^>]*>\s*\d+\s*</td>\s*<td[^>]*>\s*(?<bc>[^<]+?)\s*</td>\s*<td[^>]*>\s*(?<name>[^<]+?)\s*</td>\s*<td[^>]*>\s*(?<measure>[^<]+?)\s*</td>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Used only when no table row matches: the lazy name group stops at the first dash
        /// followed by the label, a colon and digits, so such a title yields just the name.
        /// </summary>
        private static readonly Regex TitleName = new(
            @"<title>\s*(?<name>.+?)\s*-\s*Баркод\s*:\s*\d+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static HttpClient CreateHttp()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
                "Mozilla/5.0 (compatible; MobileDeviceManager/1.0; +https://barcode.bg)");
            c.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml");
            c.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "bg,en;q=0.8");
            return c;
        }

        /// <summary>
        /// Връща предложение за име и мерна единица от barcode.bg, или null при грешка / без резултат.
        /// </summary>
        public async Task<object?> SuggestAsync(string barcode, CancellationToken ct = default)
        {
            var bc = (barcode ?? "").Trim();
            // Codes shorter than four characters after trimming never trigger a request; for
            // example " 12 " returns null at once.
            if (bc.Length < 4)
                return null;

            string html;
            try
            {
                // EscapeDataString keeps characters such as spaces or & inside the barcode= value
                // instead of splitting the query.
                var url = "https://barcode.bg" + SearchPath + Uri.EscapeDataString(bc);
                using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return null;
                html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Any exception, including the 10-second timeout and cancellation through ct, ends
                // here as null, so callers see a failed fetch the same way as a missing result.
                return null;
            }

            if (string.IsNullOrWhiteSpace(html))
                return null;
            // A page carrying neither marker counts as no result, so the regexes below only run on
            // pages of the expected kind.
            if (html.IndexOf("randomBarcodes", StringComparison.OrdinalIgnoreCase) < 0
                && html.IndexOf("Нашите потребители са дефинирали", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            var m = FirstResultRow.Match(html);
            string? name = null;
            string? measure = null;
            if (m.Success)
            {
                name = DecodeHtml(m.Groups["name"].Value);
                measure = DecodeHtml(m.Groups["measure"].Value);
            }
            else
            {
                // Резерва: <title> Име - Баркод: 123
                Match t = TitleName.Match(html);
                if (t.Success)
                    name = DecodeHtml(t.Groups["name"].Value);
            }

            // A measure unit alone is not enough: without a usable name the lookup reports
            // nothing.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            // Име, съвпадащо със самия баркод, не е истинско име на артикул
            if (string.Equals(name.Trim(), bc, StringComparison.OrdinalIgnoreCase))
                return null;

            measure = NormalizeMeasure(measure);

            return new
            {
                Found = true,
                Barcode = bc,
                Name = name.Trim(),
                MeasureUnit = measure,
                Message = (string?)null,
                FetchedName = name.Trim(),
                FetchedMeasure = measure,
                Source = "barcode.bg",
            };
        }

        /// <summary>
        /// Decodes HTML entities, trims and collapses each whitespace run to one space, so
        /// "A&amp;amp;B" followed by a newline and "  C" becomes "A&amp;B C"; blank input gives an
        /// empty string.
        /// </summary>
        private static string DecodeHtml(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            var s = WebUtility.HtmlDecode(raw).Trim();
            return Regex.Replace(s, @"\s+", " ");
        }

        /// <summary>
        /// Blank or missing units become null; piece-count spellings match case-insensitively, so
        /// "бр", "БР." and "брой" all become "бр.", and any other unit comes back trimmed.
        /// </summary>
        private static string? NormalizeMeasure(string? measure)
        {
            var m = (measure ?? "").Trim();
            if (m.Length == 0)
                return null;
            // Еднакво с разпределение „бр.“ в Информация за баркод (BG)
            if (m.Equals("БР", StringComparison.OrdinalIgnoreCase)
                || m.Equals("БР.", StringComparison.OrdinalIgnoreCase)
                || m.Equals("БРОЙ", StringComparison.OrdinalIgnoreCase))
                return "бр.";
            return m;
        }
    }
}
