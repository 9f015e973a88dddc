/*
 * Shows order-operation log entries from "orders-*.log" files in the folder given by
 * OrderAutoPrintService. The entries can be filtered by day range, account substring, failed
 * status and action type. RefreshLogs runs when the window loads and when Refresh is clicked. It
 * selects files by last write time, parses each pipe-separated line into a LogRow through
 * ParseLine, applies the filters, and binds the newest rows to the grid. Read errors show a
 * warning and leave the previous grid contents in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace MobileDeviceManager
{
    public partial class OrderOpsLogWindow : Window
    {
        public OrderOpsLogWindow()
        {
            InitializeComponent();
            // Reading is deferred to Loaded, so the filter controls already hold their XAML
            // defaults when the first refresh reads them.
            Loaded += (_, _) => RefreshLogs();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshLogs();

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dir = Services.OrderAutoPrintService.GetLogsDirectoryPath();
                // Creating the folder first gives the shell an existing path to open on first use.
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Неуспешно отваряне на лог папката:\n" + ex.Message, "Order Ops логове", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefreshLogs()
        {
            try
            {
                // Text that is not a number gives 7 days; numbers are clamped, so "0" becomes 1
                // and "100" becomes 60.
                var days = int.TryParse(TxtDays.Text?.Trim(), out var d) ? Math.Clamp(d, 1, 60) : 7;
                // The range includes today, so 7 days gives midnight six days ago as the earliest
                // time shown.
                var minDate = DateTime.Now.Date.AddDays(-(days - 1));
                var acctFilter = (TxtAcct.Text ?? "").Trim();
                var onlyFailed = ChkOnlyFailed.IsChecked == true;
                // If nothing is selected, or the item has no Tag, the type filter is "all".
                var typeTag = (CmbType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "all";

                var dir = Services.OrderAutoPrintService.GetLogsDirectoryPath();
                Directory.CreateDirectory(dir);
                // A file last written before minDate cannot hold a newer line, so it is skipped
                // without being read.
                var files = Directory.GetFiles(dir, "orders-*.log", SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .Where(fi => fi.LastWriteTime >= minDate)
                    .OrderBy(fi => fi.Name)
                    .ToList();

                var rows = new List<LogRow>();
                foreach (var fi in files)
                {
                    IEnumerable<string> lines;
                    // A file that cannot be opened is skipped, and the remaining files are still
                    // listed.
                    try
                    {
                        lines = File.ReadLines(fi.FullName);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var line in lines)
                    {
                        var row = ParseLine(line);
                        if (row == null) continue;
                        // Lines are also filtered by their own timestamp, because a recent file
                        // can still contain older lines.
                        if (row.SortTime < minDate) continue;
                        if (!string.IsNullOrWhiteSpace(acctFilter) &&
                            !row.Acct.Contains(acctFilter, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (onlyFailed && !string.Equals(row.Status, "FAIL", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!MatchesType(typeTag, row.Action))
                            continue;
                        rows.Add(row);
                    }
                }

                // Only the 5000 newest rows are bound, while the status line reports the full
                // match count.
                GridLogs.ItemsSource = rows.OrderByDescending(x => x.SortTime).Take(5000).ToList();
                TxtStatus.Text = $"Показани редове: {rows.Count} (последни {days} дни)";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Грешка при четене на логове";
                MessageBox.Show(ex.Message, "Order Ops логове", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// "all" matches every action. "print" matches actions containing "print" or
        /// "mark_srcdocid". "email" matches actions containing "email". Any other tag accepts
        /// everything, because the final expression is then true.
        /// </summary>
        private static bool MatchesType(string typeTag, string action)
        {
            if (string.Equals(typeTag, "all", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(typeTag, "print", StringComparison.OrdinalIgnoreCase))
                return action.Contains("print", StringComparison.OrdinalIgnoreCase) ||
                       action.Contains("mark_srcdocid", StringComparison.OrdinalIgnoreCase);
            return !string.Equals(typeTag, "email", StringComparison.OrdinalIgnoreCase) ||
                   action.Contains("email", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects a leading timestamp in "yyyy-MM-dd HH:mm:ss.fff" format, followed by key=value
        /// fields, for example "&lt;time&gt; | acct=A7 | action=print | status=FAIL". Returns null
        /// only for blank lines.
        /// </summary>
        private static LogRow? ParseLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            // Empty segments, such as those from "a||b", are dropped, and every field is trimmed.
            var parts = line.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            var whenRaw = parts[0].Trim();
            var sortTime = DateTime.TryParseExact(
                whenRaw,
                "yyyy-MM-dd HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var dt)
                ? dt
                : DateTime.MinValue;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < parts.Length; i++)
            {
                var p = parts[i];
                var eq = p.IndexOf('=');
                // Fields without '=' or starting with '=' have no key and are ignored.
                if (eq <= 0) continue;
                var k = p[..eq].Trim();
                // Splitting at the first '=' keeps any later '=' inside the value. A repeated key
                // keeps its last value, and keys match regardless of case.
                var v = p[(eq + 1)..].Trim();
                dict[k] = v;
            }

            dict.TryGetValue("acct", out var acct);
            dict.TryGetValue("action", out var action);
            dict.TryGetValue("status", out var status);
            dict.TryGetValue("entered_at", out var enteredAt);
            dict.TryGetValue("reason", out var reason);

            return new LogRow
            {
                SortTime = sortTime == DateTime.MinValue ? DateTime.Now : sortTime,
                When = whenRaw,
                Acct = acct ?? "",
                Action = action ?? "",
                Status = status ?? "",
                EnteredAt = enteredAt ?? "",
                Reason = reason ?? ""
            };
        }

        /// <summary>
        /// Holds one grid row with init-only properties; missing fields are stored as empty
        /// strings, so the filters can call Contains without null checks.
        /// </summary>
        private sealed class LogRow
        {
            public DateTime SortTime { get; init; }
            public string When { get; init; } = "";
            public string Acct { get; init; } = "";
            public string Action { get; init; } = "";
            public string Status { get; init; } = "";
            public string EnteredAt { get; init; } = "";
            public string Reason { get; init; } = "";
        }
    }
}
