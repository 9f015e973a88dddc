/*
 * Helpers for the partial ApiService class. The largest one resolves a device against a remote
 * license platform over HTTP: when the settings lack manager credentials, it first obtains them
 * from manager_resolve.php, saves them into the settings, and then calls device_resolve.php. The
 * other members parse query strings and calendar dates, map JSON product and partner data into
 * anonymous response objects, test device IDs and platform error text, and check draft kinds and
 * file names. They share one static HttpClient and one single-permit semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using QRCoder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Never throws for HTTP, parse or platform failures; every failure path returns a result
        /// with Ok false and a Bulgarian ErrorMessage. Ok is set to true only after a 10-digit
        /// device_id comes back. The settings object passed in is mutated and saved when
        /// credentials are fetched, so later calls skip the manager_resolve step.
        /// </summary>
        private async Task<PlatformDeviceResolveResult> TryResolveDeviceViaPlatformAsync(AppSettings settings, string androidId, string appName, string deviceName, string? knownDeviceId = null)
        {
            var result = new PlatformDeviceResolveResult();
            var baseUrl = settings.LicensePlatformBaseUrl?.Trim();
            // A missing base URL stops everything before any request is sent, because both
            // endpoints are built from it.
            if (string.IsNullOrWhiteSpace(baseUrl)) { result.ErrorMessage = "Липсва URL на лицензната платформа."; return result; }
            var managerId = settings.LicensePlatformManagerId?.Trim() ?? string.Empty;
            var apiKey = settings.LicensePlatformApiKey?.Trim() ?? string.Empty;
            // Both values must be present. If either is blank, the pair is fetched again from the
            // platform, keyed by the machine fingerprint from BuildManagerInstallId.
            if (string.IsNullOrWhiteSpace(managerId) || string.IsNullOrWhiteSpace(apiKey)) {
                var resolveUrl = baseUrl.TrimEnd('/') + "/api/manager_resolve.php";
                var resolvePayload = new {
                    install_id = BuildManagerInstallId(settings),
                    manager_port = settings.ManagerPort,
                    sql_database = settings.SqlDatabase?.Trim() ?? string.Empty,
                    app_type = string.Empty,
                    app_version = string.Empty,
                    distributor = settings.DistributorName?.Trim() ?? string.Empty
                };
                // This catch also wraps settings.Save. A failed save is therefore reported as a
                // manager_resolve network error, and the method returns before device_resolve.
                try {
                    using var resolveReq = new HttpRequestMessage(HttpMethod.Post, resolveUrl) { Content = new StringContent(JsonConvert.SerializeObject(resolvePayload), Encoding.UTF8, "application/json") };
                    using var resolveResp = await _http.SendAsync(resolveReq);
                    var resolveText = await resolveResp.Content.ReadAsStringAsync();
                    if (!resolveResp.IsSuccessStatusCode) {
                        result.ErrorMessage = $"manager_resolve HTTP {(int)resolveResp.StatusCode}: {TruncatePlatformResponseBody(resolveText)}";
                        return result;
                    }
                    JObject resolveJo;
                    try { resolveJo = JObject.Parse(resolveText); }
                    catch (Exception ex) {
                        result.ErrorMessage = FormatInvalidPlatformResponse("manager_resolve.php", ex, resolveText);
                        return result;
                    }
                    var resolveOk = resolveJo["ok"];
                    // A missing "ok" field counts as failure, the same as "ok": false. The
                    // platform's own error text is preferred over the raw body when
                    // ExtractPlatformJsonError finds one.
                    if (resolveOk == null || !resolveOk.Value<bool>()) {
                        var err = ExtractPlatformJsonError(resolveJo);
                        result.ErrorMessage = !string.IsNullOrWhiteSpace(err) ? "manager_resolve: " + err : "manager_resolve неуспешен. Отговор: " + TruncatePlatformResponseBody(resolveText);
                        return result;
                    }
                    managerId = resolveJo["manager_id"]?.Value<string>()?.Trim() ?? "";
                    apiKey = resolveJo["api_key"]?.Value<string>()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(managerId) || string.IsNullOrWhiteSpace(apiKey)) {
                        result.ErrorMessage = "manager_resolve не върна manager_id или api_key.";
                        return result;
                    }
                    // Both values are written back only after they are checked as non-blank, so a
                    // partial answer never overwrites the stored credentials.
                    settings.LicensePlatformManagerId = managerId;
                    settings.LicensePlatformApiKey = apiKey;
                    settings.Save();
                }
                catch (Exception ex) {
                    result.ErrorMessage = "Мрежова грешка при manager_resolve: " + ex.Message;
                    return result;
                }
            }

            var url = baseUrl.TrimEnd('/') + "/api/device_resolve.php";
            // Spaces and hyphens are stripped first, so a known ID typed as groups of digits can
            // still pass the 10-digit check. Anything else, including null, is simply not sent.
            var normalizedKnownDeviceId = NormalizeDeviceId(knownDeviceId ?? string.Empty);
            var payload = new Dictionary<string, object>
            {
                ["manager_id"] = managerId,
                ["api_key"] = apiKey,
                ["android_id"] = androidId,
                ["app_name"] = appName,
                ["device_name"] = deviceName
            };
            // Валидният 10-цифров DeviceID е силно предпочитан идентификатор в платформата.
            // Ако приложението вече го е видяло, го подаваме паралелно с android_id.
            if (IsValidNumericDeviceId(normalizedKnownDeviceId))
                payload["device_id"] = normalizedKnownDeviceId;
            try
            {
                using var resolveReq = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json") };
                using var resolveResp = await _http.SendAsync(resolveReq);
                var resolveText = await resolveResp.Content.ReadAsStringAsync();
                if (!resolveResp.IsSuccessStatusCode)
                {
                    // An HTML body or PHP "Fatal error" text gets a separate message telling the
                    // operator to upload the current platform files. Other non-success statuses
                    // report the code and a shortened body.
                    var trimmed = (resolveText ?? string.Empty).TrimStart();
                    if (trimmed.StartsWith("<", StringComparison.Ordinal) ||
                        trimmed.Contains("Fatal error", StringComparison.OrdinalIgnoreCase))
                    {
                        result.ErrorMessage =
                            "device_resolve.php: PHP грешка на лицензната платформа (очаква се JSON). Качете актуален LicensePlatform (device_resolve.php + includes/app.php). Отговор: " +
                            TruncatePlatformResponseBody(resolveText);
                    }
                    else
                    {
                        result.ErrorMessage = $"device_resolve HTTP {(int)resolveResp.StatusCode}: {TruncatePlatformResponseBody(resolveText)}";
                    }
                    return result;
                }
                JObject jo;
                try
                {
                    jo = JObject.Parse(resolveText);
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = FormatInvalidPlatformResponse("device_resolve.php", ex, resolveText);
                    return result;
                }
                var okToken = jo["ok"];
                if (okToken == null || !okToken.Value<bool>())
                {
                    var err = ExtractPlatformJsonError(jo);
                    result.ErrorMessage = !string.IsNullOrWhiteSpace(err)
                        ? "device_resolve: " + err
                        : "device_resolve неуспешен. Отговор: " + TruncatePlatformResponseBody(resolveText);
                    return result;
                }
                // The platform's ID is held to the same exactly-10-digit rule as the locally known
                // one. A blank value and a malformed value get different messages.
                var receivedDeviceId = jo["device_id"]?.Value<string>()?.Trim() ?? "";
                if (!IsValidNumericDeviceId(receivedDeviceId))
                {
                    result.ErrorMessage = string.IsNullOrWhiteSpace(receivedDeviceId)
                        ? "device_resolve не върна DeviceID."
                        : $"device_resolve върна невалиден DeviceID: \"{receivedDeviceId}\".";
                    return result;
                }
                result.Ok = true;
                result.DeviceId = receivedDeviceId;
                var validUntilStr = jo["valid_until"]?.Value<string>()?.Trim();
                // DateTime.TryParse uses the current culture here. The time part is dropped, and
                // an unparsable value leaves ValidUntil null rather than failing the call.
                if (!string.IsNullOrWhiteSpace(validUntilStr) && DateTime.TryParse(validUntilStr, out var vu))
                    result.ValidUntil = vu.Date;
                // is_active is read as an integer, and any nonzero value means active. When the
                // field is absent, IsActive stays null so callers can tell "unknown" from
                // "inactive".
                if (jo["is_active"] != null)
                    result.IsActive = jo["is_active"]!.Value<int>() != 0;
                result.UserName = jo["user_name"]?.Value<string>()?.Trim() ?? "";
                result.ObjectName = jo["object_name"]?.Value<string>()?.Trim() ?? "";
                result.Nickname = jo["nickname"]?.Value<string>()?.Trim() ?? "";
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Мрежова грешка при device_resolve: " + ex.Message;
                return result;
            }
        }
        /// <summary>
        /// Result of the platform device lookup. ValidUntil and IsActive are nullable because the
        /// platform may omit them; the string fields default to empty, not null.
        /// </summary>
        private sealed class PlatformDeviceResolveResult
        {
            public bool Ok { get; set; }
            public string ErrorMessage { get; set; } = string.Empty;
            public string DeviceId { get; set; } = string.Empty;
            public DateTime? ValidUntil { get; set; }
            public bool? IsActive { get; set; }
            public string UserName { get; set; } = string.Empty;
            public string ObjectName { get; set; } = string.Empty;
            public string Nickname { get; set; } = string.Empty;
        }
        /// <summary>
        /// Returns 64 lowercase hex characters: the SHA-256 of machine name, user name, OS version
        /// and port joined with '|'. The same machine, user and port produce the same ID until the
        /// OS version string changes.
        /// </summary>
        private static string BuildManagerInstallId(AppSettings settings)
        {
            // Stable-ish fingerprint per machine+user+port (no secrets).
            var port = settings.ManagerPort;
            // An out-of-range port, such as 0, is replaced with 18701 before hashing. Every
            // invalid setting therefore yields the same fingerprint.
            if (port < 1 || port > 65535) port = 18701;
            var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}|{port}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Връща редовете като JSON масив от обекти.
        /// </summary>
        private static IResult JsonRows(IEnumerable<object> rows)
            => Results.Content(JsonConvert.SerializeObject(rows), "application/json; charset=utf-8", Encoding.UTF8);

        /// <summary>
        /// Accepts an ISO date, optionally followed by a time, or day-first forms with '.', '-' or
        /// '/' separators. The result is always a date with no time part; empty or unmatched input
        /// returns false with day left at default.
        /// </summary>
        private static bool TryParseAiCalendarDate(string? raw, out DateTime day)
        {
            day = default;
            var s = (raw ?? "").Trim();
            if (s.Length == 0) return false;
            // Only the first 10 characters are tried against yyyy-MM-dd, so a full ISO timestamp
            // still parses to its date. Shorter strings are tried whole.
            if (DateTime.TryParseExact(
                    s.Length >= 10 ? s.Substring(0, 10) : s,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out day))
            {
                day = day.Date;
                return true;
            }
            // The fallback formats are matched against the whole string, not the 10-character
            // prefix, and the first format that matches wins.
            foreach (var f in new[] { "d.M.yyyy", "dd.MM.yyyy", "d-M-yyyy", "dd-MM-yyyy", "d/M/yyyy", "dd/MM/yyyy", "d.M.yy", "dd.MM.yy" })
            {
                if (!DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                    continue;
                // A parsed year below 100 is moved into the 2000s by adding 2000.
                if (day.Year < 100)
                    day = new DateTime(2000 + day.Year, day.Month, day.Day);
                day = day.Date;
                return true;
            }
            return false;
        }

        /// <summary>Пълен път до <c>ProductionLotAlgorithm.json</c> до изпълнимия файл (копирано от <c>Documents\</c>).</summary>
        private static string? ResolveProductionLotAlgorithmPath()
        {
            // Candidates are checked in order: a Documents folder next to the executable, the
            // executable folder itself, then a sibling Documents folder one level up. The first
            // existing file wins; null means none exists.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var candidate in new[]
                     {
                         Path.Combine(baseDir, "Documents", "ProductionLotAlgorithm.json"),
                         Path.Combine(baseDir, "ProductionLotAlgorithm.json"),
                         Path.Combine(baseDir, "..", "Documents", "ProductionLotAlgorithm.json")
                     })
            {
                try
                {
                    // GetFullPath can throw on malformed segments. Such a candidate is skipped
                    // instead of aborting the search.
                    var full = Path.GetFullPath(candidate);
                    if (File.Exists(full))
                        return full;
                }
                catch { /* ignore invalid path segments */ }
            }

            return null;
        }

        /// <summary>
        /// Built-in version 1 algorithm shape: a date-pattern hint for agreement numbers, today's
        /// date for the book date, no party or line sources, and a global production-line mode with
        /// fixed line number 0.
        /// </summary>
        private static object DefaultProductionLotAlgorithm()
            => new
            {
                version = 1,
                agreementNumber = new { formatHint = "{yyyyMMdd}" },
                bookDate = new { source = "today" },
                parties = new { source = "none" },
                productionLineMode = new { enabled = true, scope = "global", fixedLineNumber = 0 },
                linesFromParty = new { source = "none" }
            };

        // ------------------------------------------------------------------ helpers

        private static int QueryInt(HttpRequest req, string key, int defaultValue)
        {
            // StringValues.ToString joins repeated keys with commas, so "a=1&a=2" becomes "1,2",
            // fails int parsing and yields the default. Missing and non-numeric values do the
            // same.
            var val = req.Query[key].ToString();
            if (string.IsNullOrEmpty(val)) return defaultValue;
            return int.TryParse(val, out var n) ? n : defaultValue;
        }

        private static int? QueryIntNullable(HttpRequest req, string key)
        {
            // Same rules as QueryInt, but missing or unparsable input gives null instead of a
            // default.
            var val = req.Query[key].ToString();
            if (string.IsNullOrEmpty(val)) return null;
            return int.TryParse(val, out var n) ? n : null;
        }

        private static long? QueryLongNullable(HttpRequest req, string key)
        {
            // Long variant of QueryIntNullable, for IDs that may exceed the int range.
            var val = req.Query[key].ToString();
            if (string.IsNullOrEmpty(val)) return null;
            return long.TryParse(val, out var n) ? n : null;
        }

        private static string? QueryString(HttpRequest req, string key)
        {
            // Maps an absent or empty parameter to null; whitespace-only values are returned
            // unchanged.
            var val = req.Query[key].ToString();
            return string.IsNullOrEmpty(val) ? null : val;
        }
        /// <summary>
        /// Only trims and removes spaces and hyphens; other characters remain. For example,
        /// "123-456 7890" becomes "1234567890".
        /// </summary>
        private static string NormalizeDeviceId(string value)
            => (value ?? string.Empty).Trim().Replace(" ", "").Replace("-", "");
        /// <summary>
        /// Съобщение „... вече съществува.“ от Telbebex, свързано с REQUESTED_ACCT.
        /// </summary>
        private static bool IsRequestedAcctAlreadyExistsMessage(string message)
        {
            // Case-insensitive through lowercasing. The text must mention requested_acct and also
            // contain either the Bulgarian or the English "already exists" phrase; one alone is
            // not enough.
            if (string.IsNullOrWhiteSpace(message)) return false;
            var lower = message.ToLowerInvariant();
            return lower.Contains("requested_acct", StringComparison.Ordinal)
                && (lower.Contains("вече съществува", StringComparison.Ordinal)
                    || lower.Contains("already exists", StringComparison.Ordinal));
        }

        /// <summary>
        /// Отговор 404 от платформата, който изглежда като липсващ маршрут (напр. <c>/api/matching/product-links</c>).
        /// </summary>
        private static bool LooksLikeMissingPlatformRoute(string? detail)
        {
            // "404" must appear somewhere, plus one of three markers: "not found", the
            // product-links path, or a JSON "path" key. A bare 404 with none of these returns
            // false.
            if (string.IsNullOrWhiteSpace(detail)) return false;
            var lower = detail.ToLowerInvariant();
            if (!lower.Contains("404", StringComparison.Ordinal)) return false;
            return lower.Contains("not found", StringComparison.Ordinal)
                || lower.Contains("/api/matching/product-links", StringComparison.Ordinal)
                || lower.Contains("\"path\"", StringComparison.Ordinal);
        }

        /// <summary>
        /// Exactly ten decimal digits; null is treated as empty and fails.
        /// </summary>
        private static bool IsValidNumericDeviceId(string? value)
            => Regex.IsMatch(value ?? string.Empty, @"^\d{10}$");

        /// <summary>
        /// When the database returns no pricing row for the partner, markup and payment grace fall
        /// back to 0 rather than null.
        /// </summary>
        private async Task<object> MapPartnerFieldsCoreAsync(int id, string? company, string? eik)
        {
            var cp = await _telbebexDb.GetPartnerPricingAsync(id);
            return new
            {
                id,
                company,
                eik,
                catalogMarkupPercent = cp?.MarkupPercent ?? 0d,
                paymentGrace = cp?.PaymentGrace ?? 0,
            };
        }

        /// <summary>
        /// Each field accepts a snake_case key first and an alternate key second, such as group_id
        /// then GroupID. Missing integers become 0, missing strings stay null, and prices go
        /// through ReadDouble.
        /// </summary>
        internal static object MapProductFromJson(JObject jo)
        {
            var id = jo.Value<int?>("id") ?? 0;
            var code = jo.Value<string>("code");
            var name = jo.Value<string>("name");
            var name2 = jo.Value<string>("name2");
            var description = jo.Value<string>("description");
            var barcode1 = jo.Value<string>("barcode1") ?? jo.Value<string>("barcode");
            var barcode2 = jo.Value<string>("barcode2");
            var barcode3 = jo.Value<string>("barcode3");
            var catalog1 = jo.Value<string>("catalog1");
            var catalog2 = jo.Value<string>("catalog2");
            var catalog3 = jo.Value<string>("catalog3");
            var measure1 = jo.Value<string>("measure1") ?? jo.Value<string>("measure");
            var groupId = jo.Value<int?>("group_id") ?? jo.Value<int?>("GroupID") ?? 0;
            var type = jo.Value<int?>("type") ?? jo.Value<int?>("Type") ?? 0;
            var taxGroup = jo.Value<int?>("tax_group") ?? jo.Value<int?>("TaxGroup") ?? 0;
            return new
            {
                id,
                code,
                name,
                name2,
                description,
                barcode1,
                barcode2,
                barcode3,
                catalog1,
                catalog2,
                catalog3,
                measure1,
                groupId,
                type,
                taxGroup,
                vatGroup = jo.Value<string>("vat_group"),
                vatRate = ReadDouble(jo, "vat_rate", "VATValue"),
                priceIn = ReadDouble(jo, "price_in", "PriceIn"),
                ratio = ReadDouble(jo, "ratio", "Ratio"),
                priceOut1 = ReadDouble(jo, "price_out1", "PriceOut1"),
                priceOut2 = ReadDouble(jo, "price_out2", "PriceOut2"),
                priceOut3 = ReadDouble(jo, "price_out3", "PriceOut3"),
                priceOut4 = ReadDouble(jo, "price_out4", "PriceOut4"),
                priceOut5 = ReadDouble(jo, "price_out5", "PriceOut5"),
                priceOut6 = ReadDouble(jo, "price_out6", "PriceOut6"),
                priceOut7 = ReadDouble(jo, "price_out7", "PriceOut7"),
                priceOut8 = ReadDouble(jo, "price_out8", "PriceOut8"),
                priceOut9 = ReadDouble(jo, "price_out9", "PriceOut9"),
                priceOut10 = ReadDouble(jo, "price_out10", "PriceOut10"),
            };
        }

        internal static double ReadDouble(JObject jo, params string[] names)
        {
            // Names are tried in order, and the first usable value wins. For example, {"price_in":
            // null, "PriceIn": "12.5"} skips the null and returns 12.5.
            foreach (var name in names)
            {
                var token = jo[name];
                if (token == null || token.Type == JTokenType.Null)
                    continue;
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    return token.Value<double>();
                // String values are parsed with the invariant culture, so "12,5" fails and the
                // next name is tried. If no name gives a number, the result is 0.
                if (double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
            return 0d;
        }

        /// <summary>
        /// 32 random bytes from the cryptographic generator, encoded as a 44-character Base64
        /// string.
        /// </summary>
        private static string GenerateApiToken()
            => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Null on either side or a length mismatch returns false at once. Otherwise the XOR of
        /// every character pair is ORed into diff, so the loop visits all characters instead of
        /// stopping at the first difference.
        /// </summary>
        private static bool FixedTimeEquals(string? a, string? b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>Клиентът е от същата машина (loopback).</summary>
        private static bool IsLoopbackRequest(HttpContext ctx)
        {
            // A connection with no known remote address counts as not loopback.
            var ip = ctx.Connection.RemoteIpAddress;
            return ip != null && IPAddress.IsLoopback(ip);
        }

        /// <summary>
        /// Initial and maximum count are both 1, so at most one caller holds it at a time.
        /// </summary>
        private static readonly SemaphoreSlim KeyedOperationCreateLock = new(1, 1);
        /// <summary>Срок на валидност „до края на 2099“ за тестови/демо устройства без платформа.</summary>
        private static readonly DateTime DemoLifetimeValidUntil = new(2099, 12, 31);
        /// <summary>
        /// One client is shared by all calls. Its 30-second timeout surfaces as an exception, which
        /// the platform resolve method reports as a network error.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };


        /// <summary>
        /// WriteOut is matched case-insensitively and returned with its fixed casing. Any other
        /// kind must appear in the draft writer's AllowedKinds and is then rewritten with an
        /// upper-case first letter and the rest lower-case, so "abc" would become "Abc".
        /// </summary>
        private static bool TryNormalizeManagerDraftKind(string? kind, out string normalized)
        {
            normalized = string.Empty;
            var input = (kind ?? string.Empty).Trim();
            if (input.Length == 0)
                return false;
            if (string.Equals(input, "WriteOut", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "WriteOut";
                return true;
            }
            if (!TelbebexDraftWriter.AllowedKinds.Contains(input))
                return false;
            normalized = char.ToUpperInvariant(input[0]) + input[1..].ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// A file is pending when it starts with the prefix and carries no "-OK" marker. Both the
        /// Cyrillic "ОК" and the Latin "OK" spellings are excluded.
        /// </summary>
        private static bool IsPendingManagerDraftFile(string fileName, string prefix)
            =>
                fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                !fileName.Contains("-ОК", StringComparison.OrdinalIgnoreCase) &&
                !fileName.Contains("-OK", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts only a bare .xml file name. It rejects invalid file-name characters, any "..",
        /// and any name that differs from its own Path.GetFileName, so a name carrying a directory
        /// part fails.
        /// </summary>
        private static bool IsSafeManagerDraftFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;
            var f = fileName.Trim();
            if (!f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                return false;
            if (f.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            if (f.Contains("..", StringComparison.Ordinal))
                return false;
            if (!string.Equals(f, Path.GetFileName(f), StringComparison.Ordinal))
                return false;
            return true;
        }
    }
}
