/*
 * Finds local image files named after an item code and maps their extensions to MIME types.
 * ResolveFileNames returns file names, not full paths: the plain code file first, then
 * hyphen-numbered files in ascending number, using FindExactFileName and TryParseImageIndex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Общи помощници за локални снимки на артикули (<c>&lt;ItemCode&gt;.ext</c> и <c>&lt;ItemCode&gt;-0.ext</c>).
    /// </summary>
    public static class ItemImageFiles
    {
        /// <summary>
        /// Order matters: FindExactFileName returns the first hit, so with both ABC.jpg and ABC.png
        /// only ABC.jpg is used.
        /// </summary>
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".webp", ".gif" };

        public static bool IsSupportedImageExtension(string? ext) =>
            !string.IsNullOrWhiteSpace(ext) &&
            Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);

        public static string GuessContentType(string filePath)
        {
            // Lower-casing makes the match case-insensitive; unlisted or missing extensions get
            // the generic binary type.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".jpg" or ".jpeg" => "image/jpeg",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// <c>BO4000569.jpg</c>, <c>BO4000569-0.jpg</c>, … (0-базиран индекс; без празни пропуски).
        /// </summary>
        public static List<string> ResolveFileNames(string directoryPath, string? itemCode)
        {
            // Null or blank codes and a missing directory return an empty list.
            var code = (itemCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
                return new List<string>();

            if (!Directory.Exists(directoryPath))
                return new List<string>();

            var result = new List<string>();
            var exact = FindExactFileName(directoryPath, code);
            if (exact is not null)
                result.Add(exact);

            var prefix = code + "-";
            var indexed = new List<(string FileName, int Index)>();

            foreach (var ext in Extensions)
            {
                // Only top-level files whose names start with the code plus a hyphen, compared
                // case-insensitively, reach the index parser.
                foreach (var p in Directory.EnumerateFiles(directoryPath, "*" + ext, SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(p);
                    if (string.IsNullOrWhiteSpace(name) || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var idx = TryParseImageIndex(name, code);
                    if (idx is not null)
                        indexed.Add((name, idx.Value));
                }
            }

            // Sorts by parsed number, then by name, so ABC-2 precedes ABC-10 and ties such as
            // ABC-02 and ABC-2 are ordered by name; gaps in the numbering are kept, not filled.
            foreach (var item in indexed.OrderBy(x => x.Index).ThenBy(x => x.FileName, StringComparer.OrdinalIgnoreCase))
            {
                // A case-insensitive check keeps each file name in the result only once.
                if (!result.Contains(item.FileName, StringComparer.OrdinalIgnoreCase))
                    result.Add(item.FileName);
            }

            return result;
        }

        private static string? FindExactFileName(string directoryPath, string normalizedCode)
        {
            foreach (var ext in Extensions)
            {
                var candidate = normalizedCode + ext;
                if (File.Exists(Path.Combine(directoryPath, candidate)))
                    return candidate;
            }

            return null;
        }

        private static int? TryParseImageIndex(string fileName, string itemCode)
        {
            var withoutExt = Path.GetFileNameWithoutExtension(fileName);
            if (!withoutExt.StartsWith(itemCode + "-", StringComparison.OrdinalIgnoreCase))
                return null;

            // Takes the text after the code and hyphen, so ABC-3.png gives 3, while ABC-x or
            // ABC--1 return null.
            var suffix = withoutExt[(itemCode.Length + 1)..];
            if (!int.TryParse(suffix, out var idx) || idx < 0)
                return null;

            return idx;
        }
    }
}
