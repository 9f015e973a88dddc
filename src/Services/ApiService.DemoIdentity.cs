using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Each name is looked up on its own, so a failed user lookup still lets the object name
        /// resolve; the fallback stays whenever a call throws, no row matches or the name is blank.
        /// </summary>
        private async Task<(string UserName, string ObjectName)> ResolveDemoIdentityNamesAsync()
        {
            var userName = DemoUserNameFallback;
            var objectName = DemoObjectNameFallback;

            try
            {
                var users = await _telbebexDb.GetUsersAsync();
                // Rows are matched by reading their "id" through JSON, so any row shape works; a
                // row without a readable id counts as 0.
                var u1 = users.FirstOrDefault(x => ToIntDynamic(x, "id") == DemoUserId);
                var candidate = ToStringDynamic(u1, "name");
                // Names made only of whitespace are ignored, and accepted names are trimmed.
                if (!string.IsNullOrWhiteSpace(candidate)) userName = candidate.Trim();
            }
            catch { }

            try
            {
                var objects = await _telbebexDb.GetObjectsAsync();
                var o2 = objects.FirstOrDefault(x => ToIntDynamic(x, "id") == DemoObjectId);
                var candidate = ToStringDynamic(o2, "name");
                if (!string.IsNullOrWhiteSpace(candidate)) objectName = candidate.Trim();
            }
            catch { }

            return (userName, objectName);
        }

        /// <summary>
        /// Serializes the object to a JToken and reads the key as an int; a null source, a missing
        /// key or a failed conversion all yield 0.
        /// </summary>
        private static int ToIntDynamic(object source, string key)
        {
            if (source == null) return 0;
            try
            {
                var json = JToken.FromObject(source);
                return json[key]?.Value<int>() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Works like ToIntDynamic but for strings, yielding an empty string for a null source, a
        /// missing key or a failure.
        /// </summary>
        private static string ToStringDynamic(object source, string key)
        {
            if (source == null) return string.Empty;
            try
            {
                var json = JToken.FromObject(source);
                return json[key]?.Value<string>() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The comparison ignores case, so "online" also counts; a null mode gives false.
        /// </summary>
        private static bool IsOnlineMode(AppSettings settings)
            => string.Equals(settings.ManagerWorkMode, "Online", StringComparison.OrdinalIgnoreCase);

        private static string TruncatePlatformResponseBody(string body, int maxLen = 220)
        {
            // Example: a 300-character body becomes its first 220 characters plus the ellipsis,
            // 221 characters in all.
            var s = (body ?? string.Empty).Trim();
            if (s.Length <= maxLen) return s;
            return s.Substring(0, maxLen) + "…";
        }

        private static string FormatInvalidPlatformResponse(string endpoint, Exception ex, string body)
        {
            var preview = TruncatePlatformResponseBody(body);
            var trimmed = (body ?? string.Empty).TrimStart();
            // A body that starts with "<" after leading whitespace, contains "<br" or contains
            // "Fatal error" gets the PHP-specific message; any other body gets the generic message
            // with the exception text.
            if (trimmed.StartsWith("<", StringComparison.Ordinal)
                || trimmed.Contains("<br", StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("Fatal error", StringComparison.OrdinalIgnoreCase))
            {
                return $"{endpoint}: PHP грешка на лицензната платформа (очаква се JSON). Качете актуален LicensePlatform (device_resolve.php + includes/app.php). Отговор: {preview}";
            }

            return $"Невалиден отговор от {endpoint}: {ex.Message}. Отговор: {preview}";
        }

        private static string ExtractPlatformJsonError(JObject json)
        {
            // "error" takes precedence over "message"; both are trimmed, and the result is empty
            // when neither has text.
            var err = json["error"]?.Value<string>()?.Trim();
            if (!string.IsNullOrWhiteSpace(err))
                return err;
            var msg = json["message"]?.Value<string>()?.Trim();
            if (!string.IsNullOrWhiteSpace(msg))
                return msg;
            return string.Empty;
        }
    }
}
