/*
 * Appends timestamped, level-tagged lines to one log file per local day and reads them back as
 * parsed entries. Every write goes through Write, which resolves the log folder once and, on its
 * first append in the process, prunes old files. The known-error helpers throttle repeated codes
 * through a per-code timestamp map before formatting. ReadEntries walks the daily files newest
 * first and relies on ParseFile recognising the fixed layout Write produces, so the two must
 * change together. Logging failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MobileDeviceManager.Services;

/// <summary>
/// Лог на Manager; пише в manager-*.log в папката за логове.
/// </summary>
public static class ManagerLog
{
    /// <summary>Дни ротация.</summary>
    private const int RetentionDays = 14;

    /// <summary>
    /// Guards the throttle map, the one-time cleanup flag, folder resolution and the file append,
    /// so concurrent writers never interleave a line.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Cached once a candidate folder passes the write probe; stays null if none does, so every
    /// later call retries resolution.
    /// </summary>
    private static string? _logDir;
    private static bool _cleanupDone;
    /// <summary>
    /// Must match the timestamp Write emits; ParseFile reads exactly these 23 characters from the
    /// start of each line.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// Last time each known code was actually written, keyed case-insensitively; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, DateTime> LastKnownEmitUtc = new(StringComparer.OrdinalIgnoreCase);

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex = null)
    {
        var full = ex == null ? message : $"{message}{Environment.NewLine}{ex}";
        Write("ERROR", full);
    }

    public static void WarnKnown(string code, string? context = null, TimeSpan? minInterval = null)
    {
        // With the default interval of 60 seconds, a code written at t is suppressed at t+30s and
        // written again at t+61s.
        if (!ShouldEmitKnown(code, minInterval ?? TimeSpan.FromSeconds(60))) return;
        Write("WARN ", ManagerKnownErrors.Format(code, context, null));
    }

    public static void ErrorKnown(string? code, Exception? ex = null, string? context = null, TimeSpan? minInterval = null)
    {
        // An explicit code wins; otherwise the exception is classified, and if that yields nothing
        // the entry is logged as UI_UNHANDLED.
        var resolved = code ?? ManagerKnownErrors.TryClassify(ex) ?? "UI_UNHANDLED";
        if (!ShouldEmitKnown(resolved, minInterval ?? TimeSpan.FromSeconds(60))) return;
        Write("ERROR", ManagerKnownErrors.Format(resolved, context, ex));
    }

    private static bool ShouldEmitKnown(string code, TimeSpan minInterval)
    {
        // A zero or negative interval disables throttling and leaves the map untouched.
        if (minInterval <= TimeSpan.Zero) return true;
        lock (Sync)
        {
            var now = DateTime.UtcNow;
            // Suppressed calls do not refresh the timestamp, so the window is measured from the
            // last emitted line, not the last attempt.
            if (LastKnownEmitUtc.TryGetValue(code, out var last) && (now - last) < minInterval)
                return false;
            LastKnownEmitUtc[code] = now;
            return true;
        }
    }

    public static string? CurrentLogFilePath()
    {
        var dir = ResolveLogDir();
        return dir == null ? null : Path.Combine(dir, FileNameForToday());
    }

    /// <summary>Папка за логовете (същата като за ManagerLog).</summary>
    public static string? LogDirectory() => ResolveLogDir();

    /// <summary>Зарежда manager-*.log файловете парсирани, сортирани от най-нов към най-стар.</summary>
    /// <param name="days">Колко дни назад от сега да заредя (минимум 1).</param>
    /// <param name="maxCount">Горен лимит на редовете (до 5000); по-стари се отрязват.</param>
    public static List<ManagerLogEntry> ReadEntries(int days, int maxCount)
    {
        var list = new List<ManagerLogEntry>();
        var dir = ResolveLogDir();
        if (dir == null) return list;

        // Example: days 0 becomes 1; maxCount 10000 becomes 5000 and maxCount 0 becomes 1.
        var clampedDays = Math.Max(1, days);
        var clampedMax = Math.Max(1, Math.Min(5000, maxCount));
        var cutoff = DateTime.Now.AddDays(-clampedDays);

        List<string> files;
        try
        {
            // The yyyyMMdd part of the name makes a descending ordinal sort put the newest day
            // first.
            files = Directory
                .GetFiles(dir, "manager-*.log")
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return list;
        }

        foreach (var path in files)
        {
            // Stops once the cap is reached; before that every file is parsed, even ones whose
            // lines all fall before the cutoff and yield nothing.
            if (list.Count >= clampedMax) break;
            var fileEntries = ParseFile(path, cutoff);
            // В рамките на файла новите са в края; взимаме от края.
            for (var i = fileEntries.Count - 1; i >= 0 && list.Count < clampedMax; i--)
                list.Add(fileEntries[i]);
        }

        return list;
    }

    private static List<ManagerLogEntry> ParseFile(string path, DateTime cutoff)
    {
        var entries = new List<ManagerLogEntry>();
        string[] lines;
        try
        {
            // ReadWrite sharing lets the current day's file be read while Write may still be
            // appending to it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            lines = sr.ReadToEnd().Split('\n');
        }
        catch
        {
            return entries;
        }

        ManagerLogEntry? current = null;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;

            // Layout check: timestamp in characters 0-22, space at 23, '[' at 24, five-character
            // level at 25-29, ']' at 30, space at 31, message from 32.
            if (line.Length > 32 && line[23] == ' ' && line[24] == '[' && line[30] == ']'
                && DateTime.TryParseExact(line.Substring(0, 23), TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime))
            {
                // Resetting current keeps continuation lines of a too-old entry from being glued
                // onto the previous kept entry.
                if (parsedTime < cutoff)
                {
                    current = null;
                    continue;
                }
                current = new ManagerLogEntry
                {
                    time = parsedTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    level = line.Substring(25, 5).Trim(),
                    message = line.Substring(32),
                };
                entries.Add(current);
            }
            else if (current != null)
            {
                // Multi-line продължение (напр. exception StackTrace реди без timestamp префикс) - append в запис.
                entries[^1] = new ManagerLogEntry
                {
                    time = current.time,
                    level = current.level,
                    message = current.message + Environment.NewLine + line,
                };
                // The record is rebuilt rather than mutated, so current is re-pointed at the
                // replacement for the next continuation line.
                current = entries[^1];
            }
        }

        return entries;
    }

    private static void Write(string level, string message)
    {
        try
        {
            var dir = ResolveLogDir();
            if (dir == null) return;
            // Формат: "2026-05-25 13:41:02.117 [INFO ] съобщение" - с точни ms и фиксирана дължина на ниво.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(dir, FileNameForToday()), line, Encoding.UTF8);
                if (!_cleanupDone)
                {
                    _cleanupDone = true;
                    CleanupOldLogs(dir);
                }
            }
        }
        catch
        {
            // log is best-effort; no way to fall back from inside the log sink
        }
    }

    private static string FileNameForToday() => $"manager-{DateTime.Now:yyyyMMdd}.log";

    private static string? ResolveLogDir()
    {
        // Fast path without locking once the folder is known; the second check inside the lock
        // covers two threads racing on first use.
        if (_logDir != null) return _logDir;
        lock (Sync)
        {
            if (_logDir != null) return _logDir;
            var candidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MobileDeviceManager", "logs"),
            };
            foreach (var d in candidates)
            {
                try
                {
                    Directory.CreateDirectory(d);
                    // Creating and deleting a uniquely named file proves the folder is writable,
                    // not merely creatable.
                    var probe = Path.Combine(d, $".probe-{Guid.NewGuid():N}");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    _logDir = d;
                    return _logDir;
                }
                catch
                {
                    // try next
                }
            }
            return null;
        }
    }

    private static void CleanupOldLogs(string dir)
    {
        try
        {
            // DateTime.Now.Date = date-truncated; subtract int days. Старите файлове (по LastWrite) биват изтрити.
            var cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
            foreach (var f in Directory.GetFiles(dir, "manager-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }
}
