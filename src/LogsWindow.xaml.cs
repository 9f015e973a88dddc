/*
 * Log viewer that loads the manager log and three database result sets for the last N days, each
 * into its own grid. The load runs when the window opens, when Refresh is clicked or when the
 * preset changes. RefreshAsync drives all of it, and ToTable turns the database rows into
 * DataTables so that grids can show columns known only at run time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MobileDeviceManager.Data;
using MobileDeviceManager.Services;

namespace MobileDeviceManager
{
    public partial class LogsWindow : Window
    {
        private readonly DatabaseService _db;

        public LogsWindow(DatabaseService db)
        {
            InitializeComponent();
            _db = db;
            Loaded += async (_, _) => await RefreshAsync();
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made before the window has loaded are ignored, because the Loaded
            // handler already does the first refresh.
            if (IsLoaded)
                await RefreshAsync();
        }

        /// <summary>
        /// Empty or non-numeric text gives 7 days, and numbers are clamped to 1..365, so "0"
        /// becomes 1 and "1000" becomes 365.
        /// </summary>
        private int Days() => int.TryParse(TxtDays.Text?.Trim(), out var d) ? Math.Clamp(d, 1, 365) : 7;

        private async Task RefreshAsync()
        {
            // The Refresh button is disabled while loading so it cannot start a second refresh,
            // and finally re-enables it even after an error.
            BtnRefresh.IsEnabled = false;
            try
            {
                var days = Days();
                var entries = ManagerLog.ReadEntries(days, 5000);
                GridManagerLog.ItemsSource = entries;
                GridApiSummary.ItemsSource = ToTable(await _db.GetApiRequestSummaryAsync(days)).DefaultView;
                GridSyncSummary.ItemsSource = ToTable(await _db.GetSyncSummaryAsync(days)).DefaultView;
                // The selected item's Tag names the preset query. With nothing selected, an empty
                // string is passed to RunLogPresetAsync.
                var preset = (CmbPreset.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
                var rows = ToTable(await _db.RunLogPresetAsync(preset, days));
                GridPreset.ItemsSource = rows.DefaultView;
                TxtStatus.Text = $"Заредено в {DateTime.Now:HH:mm:ss} · мениджър: {entries.Count} реда · справка: {rows.Rows.Count} реда";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Грешка при зареждане: " + ex.Message;
            }
            finally
            {
                BtnRefresh.IsEnabled = true;
            }
        }

        /// <summary>Редовете от Dapper (речници колона → стойност) като таблица, за да ги покаже DataGrid.</summary>
        private static DataTable ToTable(IEnumerable<object> rows)
        {
            var table = new DataTable();
            // Rows that are not dictionaries are skipped. Columns are added as new keys appear, so
            // earlier rows hold DBNull in columns first seen later. Null values are stored as
            // DBNull because a DataRow takes DBNull for missing values.
            foreach (var row in rows.OfType<IDictionary<string, object>>())
            {
                foreach (var key in row.Keys.Where(k => !table.Columns.Contains(k)))
                    table.Columns.Add(key, typeof(object));
                var r = table.NewRow();
                foreach (var kv in row)
                    r[kv.Key] = kv.Value ?? DBNull.Value;
                table.Rows.Add(r);
            }
            return table;
        }
    }
}
