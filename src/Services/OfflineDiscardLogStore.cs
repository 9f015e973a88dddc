/*
 * Writes each discarded outbox operation as its own JSON file in an OfflineDiscarded folder under
 * the manager's log directory. Files whose last write is older than RetentionDays are pruned. Save
 * and CleanupNow share one lock, so writes and pruning never overlap. Failures are swallowed: a
 * missing directory or a failed write makes Save return null instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services;

/// <summary>
/// Детайлен лог за outbox операции, премахнати от изчакващите.
/// Файлове: &lt;лог директория&gt;\OfflineDiscarded\*.json, пазят се RetentionDays дни.
/// </summary>
public static class OfflineDiscardLogStore
{
    private static readonly object Sync = new();

    private static bool _cleanupDone;

    public const int RetentionDays = 30;

    /// <summary>
    /// Returns null when the log directory is unavailable or the subfolder cannot be created. Both
    /// public methods then do nothing.
    /// </summary>
    public static string? DirectoryPath()
    {
        var dir = ManagerLog.LogDirectory();
        if (dir == null)
            return null;
        var path = Path.Combine(dir, "OfflineDiscarded");
        try
        {
            Directory.CreateDirectory(path);
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the saved_at and retention_days fields to the passed document, so the caller's object
    /// is changed. The GUID keeps two saves in the same second apart. For example, kind SALE and
    /// label "Ф 123/4" produce a name ending in _SALE_Ф-1234_ followed by the GUID. Returns the
    /// file name, not the full path.
    /// </summary>
    public static string? Save(JObject document)
    {
        var dir = DirectoryPath();
        if (dir == null)
            return null;
        try
        {
            var kind = SanitizeFilePart(document.Value<string>("kind") ?? "outbox", 24);
            var label = SanitizeFilePart(document.Value<string>("document_label")
                                       ?? document.Value<string>("document_number")?.ToString()
                                       ?? "doc", 40);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var fileName = $"{stamp}_{kind}_{label}_{Guid.NewGuid():N}.json";
            var full = Path.Combine(dir, fileName);
            document["saved_at_local"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            document["saved_at_utc"] = DateTime.UtcNow.ToString("o");
            document["retention_days"] = RetentionDays;
            var json = document.ToString(Formatting.Indented);
            lock (Sync)
            {
                File.WriteAllText(full, json, new UTF8Encoding(false));
                if (!_cleanupDone)
                {
                    _cleanupDone = true;
                    CleanupOldFiles(dir);
                }
                else
                    CleanupOldFiles(dir);
            }

            ManagerLog.Info($"Офлайн discard лог: {fileName}");
            return fileName;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[OFFLINE-DISCARD-LOG] Save failed: " + ex.Message);
            ManagerLog.Warn("Офлайн discard лог — записът във файл неуспешен: " + ex.Message);
            return null;
        }
    }

    /// <summary>Ръчно почистване на старите файлове.</summary>
    public static void CleanupNow()
    {
        var dir = DirectoryPath();
        if (dir == null)
            return;
        lock (Sync)
            CleanupOldFiles(dir);
    }

    /// <summary>
    /// Compares the LastWriteTime of each top-level *.json file with local now minus RetentionDays.
    /// A file that cannot be inspected or deleted is skipped, and the rest are still processed.
    /// </summary>
    private static void CleanupOldFiles(string dir)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var fi = new FileInfo(file);
                    if (fi.LastWriteTime < cutoff)
                        File.Delete(file);
                }
                catch
                {
                    /* continue */
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_', turns whitespace into '-', drops everything else,
    /// trims outer hyphens and cuts the result to maxLen. Input that ends up empty, such as "  !!
    /// ", becomes "x".
    /// </summary>
    private static string SanitizeFilePart(string raw, int maxLen)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0)
            s = "x";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('-');
        }

        var t = sb.ToString().Trim('-');
        if (t.Length == 0)
            t = "x";
        if (t.Length > maxLen)
            t = t.Substring(0, maxLen);
        return t;
    }
}
