/*
 * Runs the main window: it shows the device grid and supervises the internal HTTP API host, the
 * reports host and the Metabase process, along with order auto-printing and a tray icon. The
 * constructor starts InitializeAsync, which loads devices, starts the API and the report servers,
 * and then starts timers that refresh the grid, recheck licences, sync with the licence cloud,
 * retry the API start and health-probe the API. The field _api is the shared running signal:
 * start, stop, restart, health probing, the tray icon and the buttons all gate on it, together
 * with _apiStartInProgress and _userStoppedApi. A close either hides the window to the tray or,
 * once _forceRealExit is set, stops every timer and service and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MobileDeviceManager.Data;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;
using DrawingGraphics = System.Drawing.Graphics;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace MobileDeviceManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This flag is static, so it is set on the class and not on one window instance.
        /// BeginUpdateExitMode and ExitForUpdate set it, and MainWindow_OnClosing reads it to force
        /// a real exit with no hide-or-exit prompt.
        /// </summary>
        private static bool _globalSuppressClosePromptForUpdate;

        private readonly DatabaseService _db = new();
        /// <summary>
        /// This service gets its connection string and operations columns only inside
        /// StartApiAsync, just before the SQL reachability and schema checks run.
        /// </summary>
        private readonly TelbebexDbService _telbebexDb = new();
        private readonly FastWebReportsMetabase _metabase = new();
        /// <summary>
        /// The field is null whenever no API host runs. It is assigned only after StartAsync
        /// returns and cleared around every stop, so timers, buttons and the tray icon use it as
        /// the running flag.
        /// </summary>
        private ApiService? _api;
        /// <summary>
        /// Holds the running reports host, or null. It is set only after the host's StartAsync
        /// succeeds, and it is cleared in StopFastWebServersAsync and on close.
        /// </summary>
        private FastWebReportsHost? _reports;
        /// <summary>
        /// Each hourly tick reloads the grid and enforces the reports licence. The timer starts at
        /// the end of InitializeAsync.
        /// </summary>
        private DispatcherTimer _licenseTimer = new();
        private readonly DispatcherTimer _devicesAutoRefreshTimer = new();
        private readonly DispatcherTimer _licenseCloudTimer = new();
        private readonly DispatcherTimer _sqlAutoStartTimer = new();
        private readonly DispatcherTimer _apiHealthTimer = new();
        /// <summary>
        /// Counts health-probe failures in a row. The third failure triggers a restart; a
        /// successful probe or a new API start resets the count to zero.
        /// </summary>
        private int _apiHealthConsecutiveFailures;
        /// <summary>
        /// Stops health ticks from overlapping, because one tick may await a stop of up to 25 s and
        /// then a full start.
        /// </summary>
        private bool _apiHealthCheckInProgress;
        /// <summary>
        /// One client is shared by all probes. The 5 s timeout bounds each probe, so an
        /// unresponsive listener counts as a failure and does not stall the check.
        /// </summary>
        private static readonly HttpClient ApiHealthClient = new() { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Stays true for the whole of StartApiAsync. A second start call, the retry tick and the
        /// health tick all return early while it is set.
        /// </summary>
        private bool _apiStartInProgress;
        /// <summary>
        /// Set by the Stop button. It blocks auto-start retries and the health restart until the
        /// Start button, the initial auto-start or a Settings save with auto-start on clears it.
        /// </summary>
        private bool _userStoppedApi;
        private readonly OrderAutoPrintService _orderAutoPrint;
        private WinFormsNotifyIcon? _trayIcon;
        private bool _forceRealExit;
        private bool _suppressClosePrompt;
        /// <summary>
        /// Holds the port the API actually listens on. It is set after a successful start and
        /// nulled in ApplyStoppedApiUiState; the title, tray tooltip and health probe use it ahead
        /// of the configured port.
        /// </summary>
        private int? _apiListeningPort;
        /// <summary>
        /// Makes a 6 s refresh tick skip its load while the previous load is still running.
        /// </summary>
        private bool _devicesRefreshInProgress;
        /// <summary>
        /// Debounces width saves. Each width change restarts this timer, so settings are written
        /// once, 450 ms after the last change, and not on every drag step.
        /// </summary>
        private readonly DispatcherTimer _deviceGridColumnSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
        /// <summary>
        /// Loaded can fire again when the grid re-enters the visual tree, so this flag attaches the
        /// width handlers only once.
        /// </summary>
        private bool _deviceGridColumnHooksAttached;

        /// <summary>
        /// Пълно затваряне без MessageBox (в т.ч. след „Exit“ на трей менюто и при Windows Installer).
        /// </summary>
        public static void BeginUpdateExitMode() => _globalSuppressClosePromptForUpdate = true;

        /// <summary>Стартиране скрит в трея (аргумент --start-in-tray).</summary>
        private readonly bool _startInTray;

        /// <summary>
        /// The components must exist before the auto-print callbacks and the title touch them.
        /// InitializeAsync is started last and not awaited, so the constructor returns while
        /// loading goes on through the dispatcher.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The flag is matched without regard to case against every command-line argument,
            // including the executable path at index 0.
            _startInTray = Environment.GetCommandLineArgs().Any(a =>
                string.Equals(a, "--start-in-tray", StringComparison.OrdinalIgnoreCase));
            // Both callbacks marshal through Dispatcher.Invoke, so the service may call them from
            // any thread. One writes the status text; the other shows the printed-order balloon.
            _orderAutoPrint = new OrderAutoPrintService(_telbebexDb,
                msg => Dispatcher.Invoke(() => TxtStatus.Text = msg),
                acct => Dispatcher.Invoke(() => NotifyOrderPrinted(acct)));
            _deviceGridColumnSaveTimer.Tick += (_, _) =>
            {
                // The timer is stopped first so that one burst of width changes leads to exactly
                // one save.
                _deviceGridColumnSaveTimer.Stop();
                PersistDeviceGridColumnWidths();
            };
            if (_startInTray)
            {
                // Hiding waits for Loaded and then for ApplicationIdle priority, so the window is
                // laid out and queued startup work has run before it goes to the tray.
                Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(HideToTray), DispatcherPriority.ApplicationIdle);
            }
            // Until an API host is listening, the title shows the configured port.
            RefreshWindowTitle(GetConfiguredManagerPort());
            InitializeAsync();
        }

        private void DevicesGrid_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Saved widths are applied before the change handlers are attached, so restoring them
            // does not at once schedule a save.
            if (_deviceGridColumnHooksAttached)
                return;
            _deviceGridColumnHooksAttached = true;
            ApplyDeviceGridColumnWidthsFromSettings();
            foreach (var c in DevicesGrid.Columns)
            {
                // DataGridColumn has no width-changed event, so a property descriptor subscribes
                // to WidthProperty on each column. The handlers are never removed; the guard flag
                // above keeps them to one per column.
                DependencyPropertyDescriptor
                    .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                    .AddValueChanged(c, (_, _) => SchedulePersistDeviceGridColumnWidths());
            }
        }

        /// <summary>
        /// Columns are keyed by trimmed header text, so a header " Name " is stored as "Name". A
        /// column whose key comes out null or empty is skipped both on load and on save.
        /// </summary>
        private static string? DeviceGridColumnKey(DataGridColumn col)
        {
            if (col.Header is string s && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
            return col.Header?.ToString()?.Trim();
        }

        private void ApplyDeviceGridColumnWidthsFromSettings()
        {
            // Each call reads the settings fresh, so a save made meanwhile by
            // PersistDeviceGridColumnWidths is seen.
            var saved = AppSettings.Load().DeviceGridColumnWidths;
            if (saved == null || saved.Count == 0)
                return;
            foreach (DataGridColumn c in DevicesGrid.Columns)
            {
                var key = DeviceGridColumnKey(c);
                // Only positive saved widths are applied. A column with no saved entry keeps its
                // XAML width, and a saved 120 becomes a 120-pixel DataGridLength.
                if (string.IsNullOrEmpty(key) || !saved.TryGetValue(key, out var w) || w <= 0)
                    continue;
                c.Width = new DataGridLength(w);
            }
        }

        private void SchedulePersistDeviceGridColumnWidths()
        {
            // Calling Stop and then Start restarts the 450 ms countdown from zero.
            _deviceGridColumnSaveTimer.Stop();
            _deviceGridColumnSaveTimer.Start();
        }

        private void PersistDeviceGridColumnWidths()
        {
            try
            {
                var cfg = AppSettings.Load();
                // The new widths are merged into the stored dictionary, so entries for columns not
                // in the grid now are kept.
                var d = cfg.DeviceGridColumnWidths ?? new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (DataGridColumn c in DevicesGrid.Columns)
                {
                    var key = DeviceGridColumnKey(c);
                    if (string.IsNullOrEmpty(key))
                        continue;
                    // Star, Auto and size-to-cells widths are not absolute and are skipped. Only
                    // pixel widths, whether dragged by the user or restored earlier, are stored.
                    if (!c.Width.IsAbsolute)
                        continue;
                    if (c.Width.Value <= 0)
                        continue;
                    d[key] = c.Width.Value;
                }

                cfg.DeviceGridColumnWidths = d;
                cfg.Save();
            }
            catch
            {
                // ignore save errors
            }
        }

        /// <summary>
        /// The order matters. The local database is initialized before any device load, the API
        /// start is attempted before the report servers are applied, and the periodic timers are
        /// set up last, so their first ticks come after startup work.
        /// </summary>
        private async void InitializeAsync()
        {
            await _db.InitializeAsync();
            await LoadDevicesAsync(reportStatus: true);
            // This call is not awaited; TxtIpInfo updates whenever the external address lookup
            // finishes.
            RefreshIpInfoAsync();
            _orderAutoPrint.Start();

            var settings = AppSettings.Load();
            RefreshWindowTitleFromPort();
            RefreshDatabaseInfoText();
            ConfigureSqlAutoStartTimer();
            ConfigureApiHealthTimer();

            if (settings.AutoStartApi)
            {
                // The stop flag is cleared and the retry timer synced before the first start, so a
                // failed attempt goes on retrying every 30 s.
                _userStoppedApi = false;
                SyncSqlAutoStartTimer();
                await StartApiAsync(GetConfiguredManagerPort());
            }

            TelbebexReports.EnsureFolder();
            // The report servers are applied whether the API start above succeeded or not.
            await ApplyFastWebReportsAsync(settings);

            _licenseTimer.Interval = TimeSpan.FromHours(1);
            _licenseTimer.Tick += async (_, _) =>
            {
                // Each hourly tick reloads the grid with a "loaded at" status and stops the report
                // servers if their licence has lapsed.
                await LoadDevicesAsync(reportStatus: true);
                await EnforceFastWebReportsLicenseAsync();
            };
            _licenseTimer.Start();

            _devicesAutoRefreshTimer.Interval = TimeSpan.FromSeconds(6);
            _devicesAutoRefreshTimer.Tick += async (_, _) =>
            {
                // The 6 s refresh runs only while an API host exists. The in-progress flag skips a
                // tick whose predecessor has not finished loading.
                if (_api == null || _devicesRefreshInProgress)
                    return;
                _devicesRefreshInProgress = true;
                try
                {
                    await LoadDevicesAsync(reportStatus: false);
                }
                finally
                {
                    _devicesRefreshInProgress = false;
                }
            };
            _devicesAutoRefreshTimer.Start();

            _licenseCloudTimer.Interval = TimeSpan.FromMinutes(10);
            _licenseCloudTimer.Tick += async (_, _) =>
            {
                await RunLicenseCloudSyncAsync(silent: true);
            };
            // The cloud timer always gets its handler, but it starts only in Online mode.
            // ApplyLicenseCloudTimerForMode starts or stops it after Settings or a mode change.
            if (IsOnlineMode(settings))
            {
                _licenseCloudTimer.Start();
                _ = RunLicenseCloudSyncAsync(silent: true);
            }
        }

        /// <summary>
        /// Compares with "Online" regardless of case; any other value, including null, is not
        /// Online mode.
        /// </summary>
        private static bool IsOnlineMode(AppSettings settings) =>
            string.Equals(settings.ManagerWorkMode, "Online", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Settings are reloaded on every call, so a change saved in Settings applies without
        /// resetting the timer. Silent calls from the timer and mode changes report only in the
        /// status bar. The Refresh button uses silent false, which shows a message box on failure.
        /// </summary>
        private async Task RunLicenseCloudSyncAsync(bool silent)
        {
            try
            {
                var config = AppSettings.Load();
                if (!IsOnlineMode(config) || !config.LicensePlatformSyncEnabled)
                    return;

                var service = new LicenseCloudSyncService(_db);
                var (ok, message) = await service.SyncAsync(config, ignoreEnabled: false);
                if (ok)
                {
                    // After a successful sync the grid is reloaded and the reports licence is
                    // enforced again, so licence data changed by the sync takes effect at once.
                    await LoadDevicesAsync(reportStatus: false);
                    await EnforceFastWebReportsLicenseAsync();
                    if (!silent)
                        TxtStatus.Text = $"{DateTime.Now:HH:mm:ss} · {message}";
                }
                else if (!silent)
                {
                    MessageBox.Show(message, "Лицензна платформа", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    TxtStatus.Text = $"{DateTime.Now:HH:mm:ss} · Платформа: {message}";
                }
            }
            catch (Exception ex)
            {
                // The innermost exception message is used; the outer message is the fallback when
                // the inner one is blank.
                var msg = ex.GetBaseException().Message;
                if (string.IsNullOrWhiteSpace(msg))
                    msg = ex.Message;
                if (!silent)
                    MessageBox.Show(msg, "Лицензна платформа", MessageBoxButton.OK, MessageBoxImage.Error);
                // The status line is written on failures in both modes, and a message box is added
                // only when the call is not silent.
                TxtStatus.Text = $"{DateTime.Now:HH:mm:ss} · Платформа: {msg}";
            }
        }

        private async Task LoadDevicesAsync(bool reportStatus = true)
        {
            // Every call re-reads the whole device list and rebinds the grid to it; the count
            // label follows the new list.
            var devices = await _db.GetAllDevicesAsync();
            DevicesGrid.ItemsSource = devices;
            TxtDeviceCount.Text = $"Устройства: {devices.Count}";
            if (reportStatus)
                TxtStatus.Text = $"Заредено в {DateTime.Now:HH:mm:ss}";
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A new Device is edited in the dialog, and the grid reloads only when the dialog
            // returns true.
            var win = new DeviceEditWindow(new Device(), _db) { Owner = this };
            if (win.ShowDialog() == true)
                _ = LoadDevicesAsync(reportStatus: true);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (DevicesGrid.SelectedItem is not Device device) { MessageBox.Show("Избери устройство за редактиране!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var cfg = AppSettings.Load();
            // The password prompt appears only when a hash is configured. Any result other than
            // true leaves the edit dialog unopened.
            if (!string.IsNullOrWhiteSpace(cfg.EditMenuPasswordSha256Hex))
            {
                var pw = new PasswordPromptWindow(cfg.EditMenuPasswordSha256Hex) { Owner = this };
                if (pw.ShowDialog() != true)
                    return;
            }

            var win = new DeviceEditWindow(device, _db) { Owner = this };
            // Reloaded also after a cancel: a save refused by validation has already changed the
            // grid's device, and the reload puts back the stored one.
            win.ShowDialog();
            _ = LoadDevicesAsync(reportStatus: true);
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DevicesGrid.SelectedItem is not Device device) { MessageBox.Show("Избери устройство за изтриване!", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (MessageBox.Show($"Сигурен ли си че искаш да изтриеш '{device.DeviceName}'?",
                "Потвърди изтриване", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The device is deleted by its Id only after Yes, and the grid is then reloaded.
                await _db.DeleteDeviceAsync(device.Id);
                await LoadDevicesAsync(reportStatus: true);
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // A non-silent cloud sync runs first; it does nothing outside Online mode or with sync
            // disabled. The grid is reloaded in every case.
            await RunLicenseCloudSyncAsync(silent: false);
            await LoadDevicesAsync(reportStatus: true);
        }

        private async void BtnStartApi_Click(object sender, RoutedEventArgs e)
        {
            // A manual start clears the stop flag and rearms the retry timer first, so a failed
            // manual start is retried while auto-start is on.
            _userStoppedApi = false;
            SyncSqlAutoStartTimer();
            await StartApiAsync(GetConfiguredManagerPort());
        }

        private static int GetConfiguredManagerPort()
        {
            var cfg = AppSettings.Load();
            // A port outside 1–65535 falls back to 18701: a stored 0 gives 18701, while 8080 stays
            // 8080.
            return cfg.ManagerPort is > 0 and <= 65535 ? cfg.ManagerPort : 18701;
        }

        /// <summary>
        /// This only sets the interval and the handler; SyncSqlAutoStartTimer decides when the
        /// timer runs.
        /// </summary>
        private void ConfigureSqlAutoStartTimer()
        {
            _sqlAutoStartTimer.Interval = TimeSpan.FromSeconds(30);
            _sqlAutoStartTimer.Tick += async (_, _) => await SqlAutoStartTimerTickAsync();
        }

        private void SyncSqlAutoStartTimer()
        {
            // The retry timer runs only when auto-start is on, the user has not stopped the API
            // and no host exists; otherwise it is stopped. The IsEnabled check leaves a running
            // timer untouched.
            if (AppSettings.Load().AutoStartApi && !_userStoppedApi && _api == null)
            {
                if (!_sqlAutoStartTimer.IsEnabled)
                    _sqlAutoStartTimer.Start();
            }
            else
            {
                _sqlAutoStartTimer.Stop();
            }
        }

        private async Task SqlAutoStartTimerTickAsync()
        {
            // The conditions are checked again at each tick, because a start, a stop or a Settings
            // change may have happened since the timer was armed.
            if (_apiStartInProgress || _api != null || _userStoppedApi)
                return;

            var cfg = AppSettings.Load();
            // Turning auto-start off in Settings also ends the retries from here.
            if (!cfg.AutoStartApi)
            {
                _sqlAutoStartTimer.Stop();
                return;
            }

            await StartApiAsync(GetConfiguredManagerPort());
        }

        /// <summary>
        /// Контрола на вътрешната API процедура: ако <see cref="ApiService"/> е инициализиран,
        /// но HTTP не отговаря няколко поредни проверки (зависал процес, изключен слушател и т.н.),
        /// пълен рестарт на хоста без потребител да натиска Стоп/Старт.
        /// </summary>
        private void ConfigureApiHealthTimer()
        {
            // The timer runs every 60 s and starts at once whether or not an API exists; ticks
            // return early while there is no host.
            _apiHealthTimer.Interval = TimeSpan.FromSeconds(60);
            _apiHealthTimer.Tick += async (_, _) => await ApiHealthTimerTickAsync();
            _apiHealthTimer.Start();
        }

        private async Task ApiHealthTimerTickAsync()
        {
            if (_api == null || _apiStartInProgress || _apiHealthCheckInProgress)
                return;
            // With no recorded listening port there is nothing to probe.
            if (_apiListeningPort is not { } port)
                return;

            _apiHealthCheckInProgress = true;
            try
            {
                try
                {
                    // Any HTTP response counts as alive, error status codes included, because only
                    // an exception from a connection failure or timeout lands in the catch.
                    // ResponseHeadersRead avoids downloading the body.
                    using var _ = await ApiHealthClient.GetAsync($"http://127.0.0.1:{port}/api/manager/info", HttpCompletionOption.ResponseHeadersRead);
                    _apiHealthConsecutiveFailures = 0;
                    ShowApiLight(true, port);
                    return;
                }
                catch (Exception ex)
                {
                    // If the host was stopped or a start began during the probe, this failure no
                    // longer concerns the running host and is dropped.
                    if (_api == null || _apiStartInProgress)
                        return;

                    // Failures one and two only turn the light amber and log a warning; the third
                    // in a row falls through to the restart below.
                    _apiHealthConsecutiveFailures++;
                    ShowApiLight(null, port);
                    ManagerLog.Warn($"Health check неуспешен ({_apiHealthConsecutiveFailures}/3) на порт {port}: {ex.Message}");
                    if (_apiHealthConsecutiveFailures < 3)
                        return;
                }

                _apiHealthConsecutiveFailures = 0;
                ManagerLog.ErrorKnown("API_HEALTH_DOWN", null, $"Порт {port} — автоматичен рестарт на API хоста.");
                TxtStatus.Text = "API не отговаря — автоматичен рестарт…";

                // _api is cleared before the stop so the timers, the Stop button and StartApiAsync
                // treat the old host as gone while it shuts down.
                var api = _api;
                _api = null;
                try
                {
                    // StopAsync runs on the thread pool and races a 25 s delay. If it hangs, the
                    // restart goes on and the stop task is left running.
                    var stopTask = Task.Run(() => api.StopAsync().GetAwaiter().GetResult());
                    var finished = await Task.WhenAny(stopTask, Task.Delay(TimeSpan.FromSeconds(25)));
                    if (!ReferenceEquals(finished, stopTask))
                        ManagerLog.Warn("StopAsync при автоматичен рестарт не приключи за 25 сек.");
                }
                catch (Exception exStop)
                {
                    ManagerLog.Warn("Грешка при спиране на API за автоматичен рестарт: " + exStop.Message);
                }

                // A Stop pressed while the old host was stopping found no API to stop; it stands,
                // so no new host is started.
                if (_userStoppedApi)
                {
                    ApplyStoppedApiUiState();
                    TxtStatus.Text = "Готов";
                    return;
                }

                // Винаги показваме „чакане“, дори ако настройката „Стартирай API автоматично“ е изключена —
                // при автоматичен рестарт от health таймера искаме ясен индикатор, че стартираме нов инстанс.
                ApplyStoppedApiUiState(waiting: true);
                // The new host starts on the configured port, which differs from the probed port
                // if Settings changed it meanwhile.
                await StartApiAsync(GetConfiguredManagerPort());
            }
            finally
            {
                // This runs on every exit path, including the early returns inside the try.
                _apiHealthCheckInProgress = false;
            }
        }

        private static string StatusOneLine(string? message, int maxLen = 140)
        {
            // Line breaks become spaces and the text is trimmed, then cut so the result, ellipsis
            // included, fits maxLen. A 200-character message with maxLen 140 becomes its first 139
            // characters plus "…"; null gives "".
            var t = (message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return t.Length <= maxLen ? t : t[..(maxLen - 1)] + "…";
        }

        private async Task StartApiAsync(int port)
        {
            // The start runs a chain of checks: port free, SQL server and database set, SQL
            // reachable, schema valid. Each failure shows the stopped or waiting UI, writes a
            // status that says whether retries follow, logs a known code, re-syncs the 30 s retry
            // timer and returns. willRetry is true when auto-start is on and the user has not
            // stopped the API.
            if (_apiStartInProgress)
                return;

            if (_api != null)
            {
                TxtStatus.Text = $"API вече е активен на порт {port}.";
                return;
            }

            _apiStartInProgress = true;
            BeginApiStartupUi(port);
            try
            {
                // The port is probed by a brief bind; a busy-port error thrown by StartAsync
                // itself is still handled in the catch below.
                if (!IsPortAvailable(port))
                {
                    var willRetry = AppSettings.Load().AutoStartApi && !_userStoppedApi;
                    ApplyStoppedApiUiState(waiting: willRetry);
                    TxtStatus.Text = willRetry
                        ? $"Порт {port} е зает — опит на всеки 30 сек. (или Спрян → Старт)"
                        : $"Порт {port} е зает — сменете порта в Настройки или спрете другия процес.";
                    ManagerLog.WarnKnown("API_PORT_BUSY", $"Порт {port}");
                    RefreshDatabaseInfoText();
                    if (willRetry)
                        SyncSqlAutoStartTimer();
                    return;
                }

                var cfg = AppSettings.Load();
                if (string.IsNullOrWhiteSpace(cfg.SqlServer) || string.IsNullOrWhiteSpace(cfg.SqlDatabase))
                {
                    var willRetry = cfg.AutoStartApi && !_userStoppedApi;
                    ApplyStoppedApiUiState(waiting: willRetry);
                    TxtStatus.Text = willRetry
                        ? "Няма избран SQL сървър/база — Настройки → изберете база (опит на всеки 30 сек.)"
                        : "Няма избран SQL сървър/база — Настройки → изберете база → Старт";
                    ManagerLog.WarnKnown("SQL_NOT_CONFIGURED", null);
                    RefreshDatabaseInfoText();
                    SyncSqlAutoStartTimer();
                    return;
                }

                // Connection settings are applied on every start, so a database chosen in Settings
                // takes effect at the next start.
                _telbebexDb.SetConnectionString(cfg.SqlServer, cfg.SqlDatabase, cfg.SqlUser, cfg.SqlPassword, cfg.SqlWindowsAuth);
                _telbebexDb.SetOperationsColumns(cfg.OperationsColumns);

                TxtStatus.Text = "Проверка на SQL връзка…";
                var (sqlOk, sqlError) = await _telbebexDb.ValidateSqlConnectionAsync();
                if (!sqlOk)
                {
                    var willRetry = AppSettings.Load().AutoStartApi && !_userStoppedApi;
                    ApplyStoppedApiUiState(waiting: willRetry);
                    TxtStatus.Text = willRetry
                        ? "SQL недостъпен — опит на всеки 30 сек.: " + StatusOneLine(sqlError)
                        : "SQL грешка: " + StatusOneLine(sqlError) + " — Настройки → тествай връзката → Старт";
                    ManagerLog.WarnKnown("SQL_UNAVAILABLE", sqlError);
                    SyncSqlAutoStartTimer();
                    return;
                }

                TxtStatus.Text = "Проверка на базата…";
                var (schemaOk, schemaError) = await _telbebexDb.ValidateTelbebexSchemaAsync();
                if (!schemaOk)
                {
                    var willRetry = AppSettings.Load().AutoStartApi && !_userStoppedApi;
                    ApplyStoppedApiUiState(waiting: willRetry);
                    TxtStatus.Text = willRetry
                        ? StatusOneLine(schemaError) + " — Настройки → изберете база (опит на всеки 30 сек.)"
                        : StatusOneLine(schemaError) + " — Настройки → изберете база → Старт";
                    ManagerLog.WarnKnown("SQL_SCHEMA_INVALID", schemaError);
                    RefreshDatabaseInfoText();
                    SyncSqlAutoStartTimer();
                    return;
                }

                // Each start makes a new ApiService, and _api is assigned only after StartAsync
                // returns, so a throwing start leaves it null.
                var api = new ApiService(_db, _telbebexDb);
                api.SetPort(port);

                await api.StartAsync();
                _api = api;
                _apiHealthConsecutiveFailures = 0;

                ManagerLog.Info($"API стартиран на порт {port}.");
                BtnStartApi.IsEnabled = false;
                BtnStopApi.IsEnabled = true;
                _apiListeningPort = port;
                ShowApiLight(true, port);
                TxtStatus.Text = "Готов";
                RefreshWindowTitle(port);
                RefreshDatabaseInfoText();
                // A host is now running, so the retry timer stops; the IP refresh and the firewall
                // check are left to finish on their own.
                _sqlAutoStartTimer.Stop();
                _ = RefreshIpInfoAsync();
                _ = CheckFirewallRuleInBackgroundAsync(port);
                RefreshTrayIconIfPresent();
            }
            catch (Exception ex)
            {
                _api = null;
                var kind = ManagerKnownErrors.TryClassify(ex);
                if (kind == "API_PORT_BUSY")
                    ManagerLog.ErrorKnown("API_PORT_BUSY", ex, $"Порт {port}");
                else if (kind == "SQL_UNAVAILABLE")
                    ManagerLog.ErrorKnown("SQL_UNAVAILABLE", ex, $"Старт на API на порт {port}");
                else
                    ManagerLog.ErrorKnown("API_START_FAILED", ex, $"Порт {port}");
                var willRetry = AppSettings.Load().AutoStartApi && !_userStoppedApi;
                ApplyStoppedApiUiState(waiting: willRetry);
                // A port conflict is detected either by the classifier or by the English or
                // Bulgarian "already in use" text in the message.
                var busy = kind == "API_PORT_BUSY" ||
                           ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase) ||
                           ex.Message.Contains("вече се използва", StringComparison.OrdinalIgnoreCase);
                TxtStatus.Text = busy
                    ? (willRetry ? $"Порт {port} зает — опит на всеки 30 сек." : $"Порт {port} зает — затворете друг Мениджър или сменете порта.")
                    : "Грешка при старт на API: " + StatusOneLine(ex.Message);
                SyncSqlAutoStartTimer();
            }
            finally
            {
                _apiStartInProgress = false;
                // Clears the wait cursor set by BeginApiStartupUi on every path, whether the start
                // succeeded, failed or returned early.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        private void BeginApiStartupUi(int port)
        {
            // Both buttons stay disabled during the start; success enables Stop, while
            // ApplyStoppedApiUiState enables Start again.
            BtnStartApi.IsEnabled = false;
            BtnStopApi.IsEnabled = false;
            TxtStatus.Text = "Стартиране на API…";
            ShowApiLight(null, port);
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
        }

        private async Task CheckFirewallRuleInBackgroundAsync(int port)
        {
            bool? allowed;
            try
            {
                // The firewall query runs off the UI thread. An exception or a null (unknown)
                // result ends the check silently; only a definite false leads to the prompt.
                allowed = await Task.Run(() => WindowsFirewallPortHelper.IsInboundTcpPortEffectivelyAllowed(port));
            }
            catch
            {
                return;
            }

            if (allowed != false)
                return;

            // The check is repeated before and inside the dispatcher call, because the API may
            // have stopped or restarted on another port while the query or the dispatch was
            // pending.
            if (_api == null || _apiListeningPort != port)
                return;

            await Dispatcher.InvokeAsync(() =>
            {
                if (_api == null || _apiListeningPort != port)
                    return;

                var yn = MessageBox.Show(
                    $"Порт {port} не е отворен в защитната стена на Windows за входящи TCP връзки " +
                    $"(или липсва правило за него).\n\n" +
                    $"Желаете ли автоматично да се създаде правило за порт {port}?",
                    "Защитна стена",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (yn != MessageBoxResult.Yes)
                    return;

                // The result of the elevated attempt picks the message: success confirms the port
                // is open, while failure shows the error text together with the manual
                // alternatives.
                var (ok, err) = WindowsFirewallPortHelper.TryAddInboundRuleElevated(port);
                if (ok)
                {
                    MessageBox.Show(
                        $"Порт {port} е вече отворен!",
                        "Защитна стена",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show(
                    "Правилото не беше създадено автоматично.\n\n" + err + "\n\nМожете да стартирате Мениджъра като администратор " +
                    "или да добавите правило ръчно в „Защитна стена на Windows“.",
                    "Защитна стена",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            });
        }

        private void ApplyStoppedApiUiState(bool waiting = false)
        {
            // waiting true shows the amber light because a start is expected; false shows red. The
            // method clears _apiListeningPort, so the title and tray fall back to the configured
            // port, but _api is left for callers to clear.
            BtnStartApi.IsEnabled = true;
            BtnStopApi.IsEnabled = false;
            _apiListeningPort = null;
            ShowApiLight(waiting ? null : false, GetConfiguredManagerPort());
            RefreshWindowTitleFromPort();
            RefreshTrayIconIfPresent();
        }

        /// <summary>
        /// null shows amber, true green and false red.
        /// </summary>
        private void ShowApiLight(bool? running, int port) =>
            ShowServiceLight(ApiStatus, TxtApiStatus, "API", running, port);

        private static bool IsPortAvailable(int port)
        {
            // An out-of-range port such as 0 or 70000 returns false without binding. Otherwise the
            // port is bound on all IPv4 addresses and released at once, and any failure counts as
            // busy.
            if (port is <= 0 or > 65535) return false;
            TcpListener? l = null;
            try
            {
                l = new TcpListener(System.Net.IPAddress.Any, port);
                l.Start();
                return true;
            }
            catch { return false; }
            finally { try { l?.Stop(); } catch { } }
        }

        private async void BtnStopApi_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the stopped retry timer take effect even when no host exists. When a
            // host does exist, _api is cleared only after StopAsync finishes.
            _userStoppedApi = true;
            _sqlAutoStartTimer.Stop();
            if (_api != null)
            {
                ManagerLog.Info("API спрян от потребителя.");
                await _api.StopAsync();
                _api = null;
                ApplyStoppedApiUiState();
                TxtStatus.Text = "Готов";
                RefreshDatabaseInfoText();
            }
        }

        private void RefreshWindowTitleFromPort()
        {
            // The live listening port wins; the configured port is used when no API is listening.
            RefreshWindowTitle(_apiListeningPort ?? GetConfiguredManagerPort());
        }

        private void RefreshWindowTitle(int port)
        {
            Title = $"{ProductBranding.WindowsApplicationTitle} [{port}]";
        }

        private void RefreshDatabaseInfoText()
        {
            // The label shows "-" when no database name is configured.
            var db = _telbebexDb.GetConfiguredDatabaseName();
            TxtDbInfo.Text = "DataBase: " + (string.IsNullOrWhiteSpace(db) ? "-" : db);
            var cfg = AppSettings.Load();
            var mode = cfg.ManagerWorkMode;
            // The label reads Demo when IsDemoMode says so, Offline for "Offline" in any case, and
            // Online for every other value.
            var modeLabel = AppSettings.IsDemoMode(mode) ? "Demo"
                : string.Equals(mode, "Offline", StringComparison.OrdinalIgnoreCase) ? "Offline" : "Online";
            TxtModeInfo.Text = "Режим: " + modeLabel;
            TxtModeInfo.Foreground = AppSettings.IsDemoMode(mode) ? Brushes.DarkOrange : new SolidColorBrush(Color.FromRgb(102, 102, 102));

            var demoMode = AppSettings.IsDemoMode(mode);
            // Demo mode also turns off the Edit button.
            BtnEdit.IsEnabled = !demoMode;
        }

        private async Task RefreshIpInfoAsync()
        {
            // The label updates only after the external address lookup completes.
            var localIp = ManagerNetworkInfo.GetLocalIpv4Address();
            var wanIp = await ManagerNetworkInfo.GetExternalIpAsync();
            TxtIpInfo.Text = "LAN: " + localIp + " | WAN: " + wanIp;
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            // The mode is read before the dialog so it can be compared with the mode saved
            // afterwards.
            var modeBefore = AppSettings.Load().ManagerWorkMode;
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
            RefreshDatabaseInfoText();
            // The hidden manager-mode switch lives in About, so the cloud timer follows a mode change here.
            if (!string.Equals(modeBefore, AppSettings.Load().ManagerWorkMode, StringComparison.OrdinalIgnoreCase))
                ApplyLicenseCloudTimerForMode();
        }

        /// <summary>The licence cloud timer runs only in Online mode; entering it also runs a silent sync.</summary>
        private void ApplyLicenseCloudTimerForMode()
        {
            if (IsOnlineMode(AppSettings.Load()))
            {
                if (!_licenseCloudTimer.IsEnabled)
                    _licenseCloudTimer.Start();
                _ = RunLicenseCloudSyncAsync(silent: true);
            }
            else
            {
                _licenseCloudTimer.Stop();
            }
        }

        private void BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            // The logs dialog is modal and gets the same local database service.
            var win = new LogsWindow(_db) { Owner = this };
            win.ShowDialog();
        }

        private async Task StopFastWebServersAsync(AppSettings settings)
        {
            // The reports host stop is awaited before the field is cleared.
            if (_reports != null)
            {
                await _reports.StopAsync();
                _reports = null;
            }

            // Metabase stops whatever port it was started on. 3010 is used when the saved port is
            // out of range, the same fallback ApplyFastWebReportsAsync uses to start it.
            var metabasePort = settings.FastWebReportsMetabasePort is > 0 and <= 65535
                ? settings.FastWebReportsMetabasePort
                : 3010;
            _metabase.Stop(metabasePort);
        }

        private static int ListenPort(int configured, int fallback)
        {
            // ListenPort(0, 3000) gives 3000; ListenPort(8080, 3000) gives 8080.
            return configured is > 0 and <= 65535 ? configured : fallback;
        }

        private void ShowReportsLight(bool? running, int port) =>
            ShowServiceLight(ReportsStatus, TxtReportsStatus, "Справки", running, port);

        private void ShowMetabaseLight(bool? running, int port) =>
            ShowServiceLight(MetabaseStatus, TxtMetabaseStatus, "Metabase", running, port);

        private static void ShowServiceLight(
            System.Windows.Shapes.Ellipse dot,
            System.Windows.Controls.TextBlock label,
            string title,
            bool? running,
            int port)
        {
            // There are three states: null is amber with the port and an "expected to start"
            // tooltip, true is green with the port, and false is red with "stopped" and no port.
            string text;
            string tip;
            Color color;
            if (running == null)
            {
                color = Color.FromRgb(230, 154, 0);
                text = $"{title}: порт {port}";
                tip = $"{title} е включен и се очаква да заработи";
            }
            else if (running == true)
            {
                color = Colors.Green;
                text = $"{title}: порт {port}";
                tip = $"{title} е активен";
            }
            else
            {
                color = Colors.Red;
                text = $"{title}: спрян";
                tip = $"{title} е изключен";
            }

            dot.Fill = new SolidColorBrush(color);
            dot.ToolTip = tip;
            label.Text = text;
            label.ToolTip = tip;
        }

        private async Task ApplyFastWebReportsAsync(AppSettings settings)
        {
            // The lights start amber for enabled services and red for disabled ones. Both servers
            // are then stopped, so calling this after Settings restarts them with the new values.
            var lightPort = ListenPort(settings.FastWebReportsLightPort, 3000);
            var metabasePort = ListenPort(settings.FastWebReportsMetabasePort, 3010);

            ShowReportsLight(settings.FastWebReportsEnabled ? null : false, lightPort);
            ShowMetabaseLight(settings.FastWebReportsMetabaseEnabled ? null : false, metabasePort);

            await StopFastWebServersAsync(settings);

            // With no database, or with both services disabled, the licence device is marked
            // inactive, the grid is reloaded and nothing starts.
            if (string.IsNullOrWhiteSpace(settings.SqlDatabase) ||
                (!settings.FastWebReportsEnabled && !settings.FastWebReportsMetabaseEnabled))
            {
                await FastWebReportsDevice.SetActiveAsync(_db, false);
                await LoadDevicesAsync(reportStatus: false);
                return;
            }

            Device device;
            try
            {
                // If the licence device cannot be ensured, a warning is shown and both servers
                // stay stopped.
                device = await FastWebReportsDevice.EnsureAsync(_db, settings);
            }
            catch (Exception ex)
            {
                ManagerLog.Warn("Fast-WEB-Reports DeviceID: " + ex.Message);
                TxtStatus.Text = "Fast-WEB-Reports: " + StatusOneLine(ex.Message);
                MessageBox.Show(ex.Message, "Fast-WEB-Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Expiry is not checked in Demo mode.
            if (!AppSettings.IsDemoMode(settings) && FastWebReportsDevice.IsExpired(device))
            {
                await RefuseFastWebReportsLicenseAsync();
                return;
            }

            await FastWebReportsDevice.SetActiveAsync(_db, true);
            // The device is read again after activation, so later checks see the stored state; the
            // earlier object is kept if the lookup finds nothing.
            device = await FastWebReportsDevice.FindAsync(_db) ?? device;

            if (!AppSettings.IsDemoMode(settings) && IsOnlineMode(settings) && settings.LicensePlatformSyncEnabled)
            {
                TxtStatus.Text = "Fast-WEB-Reports: проверка на лиценз…";
                var syncService = new LicenseCloudSyncService(_db);
                var (accessOk, accessMsg) = await syncService.SyncAsync(settings, ignoreEnabled: false);
                device = await FastWebReportsDevice.FindAsync(_db) ?? device;
                if (!DeviceLicenseRules.AllowsDeviceApiAccess(device))
                {
                    // If the device is expired or the sync succeeded, the standard
                    // inactive-licence text is used; only a failed sync with a non-blank message
                    // shows that message instead.
                    var msg = FastWebReportsDevice.IsExpired(device) || accessOk
                        ? "Лицензът на Fast-WEB-Reports е неактивен. Спрени са Fast-WEB-Reports и Metabase."
                        : (string.IsNullOrWhiteSpace(accessMsg)
                            ? "Лицензът на Fast-WEB-Reports е неактивен. Спрени са Fast-WEB-Reports и Metabase."
                            : accessMsg);
                    await RefuseFastWebReportsLicenseAsync(msg);
                    return;
                }
            }
            else if (!AppSettings.IsDemoMode(settings) && !DeviceLicenseRules.AllowsDeviceApiAccess(device))
            {
                await RefuseFastWebReportsLicenseAsync();
                return;
            }

            // If the reports host fails to start, its light stays amber and the status shows the
            // error, and Metabase is still attempted.
            if (settings.FastWebReportsEnabled)
            {
                var lightPortReports = ListenPort(settings.FastWebReportsLightPort, 3000);
                ShowReportsLight(null, lightPortReports);
                try
                {
                    var host = new FastWebReportsHost();
                    await host.StartAsync(settings);
                    _reports = host;
                    ManagerLog.Info($"Fast-WEB-Reports слуша на порт {host.Port}, база {settings.SqlDatabase}.");
                    TxtStatus.Text = $"Справки: http://localhost:{host.Port}";
                    ShowReportsLight(true, host.Port);
                }
                catch (Exception ex)
                {
                    ManagerLog.Warn("Fast-WEB-Reports не стартира: " + ex.Message);
                    TxtStatus.Text = "Fast-WEB-Reports: " + StatusOneLine(ex.Message);
                    ShowReportsLight(null, lightPortReports);
                }
            }

            var metabaseNote = StartMetabaseIfEnabled(settings);
            if (_reports != null && metabaseNote.Length > 0)
                TxtStatus.Text += metabaseNote;

            await LoadDevicesAsync(reportStatus: false);
        }

        private string StartMetabaseIfEnabled(AppSettings settings)
        {
            // Returns "" when Metabase is disabled or starts; on failure it returns a note with a
            // leading space, ready to append to the status.
            if (!settings.FastWebReportsMetabaseEnabled)
                return "";

            var metabasePort = ListenPort(settings.FastWebReportsMetabasePort, 3010);
            ShowMetabaseLight(null, metabasePort);
            try
            {
                _metabase.Start(settings);
                ManagerLog.Info($"Metabase слуша на порт {metabasePort}.");
                if (_reports == null)
                    TxtStatus.Text = $"Metabase: http://localhost:{metabasePort}";
                ShowMetabaseLight(true, metabasePort);
                return "";
            }
            catch (Exception ex)
            {
                ManagerLog.Warn("Metabase не стартира: " + ex.Message);
                var note = " Metabase: " + StatusOneLine(ex.Message);
                if (_reports == null)
                    TxtStatus.Text = "Metabase: " + StatusOneLine(ex.Message);
                ShowMetabaseLight(null, metabasePort);
                return note;
            }
        }

        private async Task EnforceFastWebReportsLicenseAsync()
        {
            var settings = AppSettings.Load();
            // Does nothing in Demo mode, when both services are disabled, or when no licence
            // device exists; otherwise an expired or disallowed device leads to a refusal.
            if (AppSettings.IsDemoMode(settings) ||
                (!settings.FastWebReportsEnabled && !settings.FastWebReportsMetabaseEnabled))
                return;

            var device = await FastWebReportsDevice.FindAsync(_db);
            if (device == null)
                return;

            if (FastWebReportsDevice.IsExpired(device) || !DeviceLicenseRules.AllowsDeviceApiAccess(device))
                await RefuseFastWebReportsLicenseAsync();
        }

        private async Task RefuseFastWebReportsLicenseAsync(string? message = null)
        {
            var settings = AppSettings.Load();
            // The servers are stopped with the settings as they are, so the current Metabase port
            // is used. Both services are then saved as disabled, which keeps later applies from
            // restarting them, and the lights turn red from the freshly saved settings.
            await StopFastWebServersAsync(settings);
            await FastWebReportsDevice.SetActiveAsync(_db, false);
            await TurnFastWebReportsOffAsync();

            var fresh = AppSettings.Load();
            ShowReportsLight(false, ListenPort(fresh.FastWebReportsLightPort, 3000));
            ShowMetabaseLight(false, ListenPort(fresh.FastWebReportsMetabasePort, 3010));

            await LoadDevicesAsync(reportStatus: false);
            MessageBox.Show(
                string.IsNullOrWhiteSpace(message)
                    ? "Лицензът на Fast-WEB-Reports е неактивен. Спрени са Fast-WEB-Reports и Metabase."
                    : message,
                "Fast-WEB-Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static async Task TurnFastWebReportsOffAsync()
        {
            var cfg = AppSettings.Load();
            // Saves only when a service is still enabled.
            if (!cfg.FastWebReportsEnabled && !cfg.FastWebReportsMetabaseEnabled)
                return;
            cfg.FastWebReportsEnabled = false;
            cfg.FastWebReportsMetabaseEnabled = false;
            cfg.Save();
            await Task.CompletedTask;
        }

        private async void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsWindow { Owner = this };
            // After a save the steps run in order: title, tray, auto-print reload, report servers,
            // cloud timer, then the API state.
            if (dialog.ShowDialog() == true)
            {
                TxtStatus.Text = "Настройките са запазени";
                RefreshWindowTitleFromPort();
                RefreshTrayIconIfPresent();
                _orderAutoPrint.ReloadFromSettings();
                await ApplyFastWebReportsAsync(AppSettings.Load());
                ApplyLicenseCloudTimerForMode();

                // With auto-start on, the stop flag is cleared, so the retry timer and the start
                // below may run.
                if (AppSettings.Load().AutoStartApi)
                {
                    _userStoppedApi = false;
                }

                SyncSqlAutoStartTimer();

                // A database change restarts a running host so it takes the new connection, or
                // starts one when auto-start allows it.
                if (dialog.DatabaseChanged)
                {
                    if (_api != null)
                    {
                        TxtStatus.Text = "Рестартиране на API...";
                        ShowApiLight(null, GetConfiguredManagerPort());
                        // This stop is awaited on the UI thread with no timeout.
                        await _api.StopAsync();
                        _api = null;
                        ApplyStoppedApiUiState(waiting: true);
                        await StartApiAsync(GetConfiguredManagerPort());
                    }
                    else if (AppSettings.Load().AutoStartApi && !_userStoppedApi)
                    {
                        await StartApiAsync(GetConfiguredManagerPort());
                    }

                    RefreshDatabaseInfoText();
                }
            }
        }

        private void BtnHideTray_Click(object sender, RoutedEventArgs e)
        {
            HideToTray();
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // With the flag set, MainWindow_OnClosing skips the prompt and does the full shutdown.
            _forceRealExit = true;
            Close();
        }

        /// <summary>От обновителя (авто / изтегляне на .exe без инсталатор).</summary>
        public void TriggerExitButtonForUpdate() => BtnExit_Click(this, new RoutedEventArgs());

        public void ExitForUpdate()
        {
            // Sets the static flag as well as the instance flags, so this close and any later
            // close skip the prompt.
            _globalSuppressClosePromptForUpdate = true;
            _suppressClosePrompt = true;
            _forceRealExit = true;
            Close();
        }

        private void HideToTray()
        {
            // Записваме ширините на колоните преди скриване.
            PersistDeviceGridColumnWidths();
            // The icon is created only once; it is shown before the window leaves the taskbar, so
            // the application stays reachable.
            EnsureTrayIcon();
            _trayIcon!.Visible = true;
            ShowInTaskbar = false;
            Hide();
        }

        private void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Either update flag turns this close into a real exit.
            if (_suppressClosePrompt || _globalSuppressClosePromptForUpdate)
            {
                _suppressClosePrompt = true;
                _forceRealExit = true;
            }

            if (!_forceRealExit)
            {
                // WPF does not allow Close or Hide while a window is closing, so the close is
                // cancelled and the chosen action is queued at ApplicationIdle. A result other
                // than Hide or Exit leaves the window open.
                e.Cancel = true;
                var choiceWindow = new HideOrExitWindow { Owner = this };
                choiceWindow.ShowDialog();

                switch (choiceWindow.ResultChoice)
                {
                    case HideOrExitWindow.Choice.Hide:
                        Dispatcher.BeginInvoke(new Action(HideToTray), DispatcherPriority.ApplicationIdle);
                        break;
                    case HideOrExitWindow.Choice.Exit:
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _forceRealExit = true;
                            Close();
                        }), DispatcherPriority.ApplicationIdle);
                        break;
                }

                return;
            }

            // The debounce timer is stopped and the widths saved directly, so a pending save is
            // not lost.
            _deviceGridColumnSaveTimer.Stop();
            PersistDeviceGridColumnWidths();
            _licenseTimer.Stop();
            _devicesAutoRefreshTimer.Stop();
            _licenseCloudTimer.Stop();
            _sqlAutoStartTimer.Stop();
            _orderAutoPrint.Stop();
            try
            {
                var reports = _reports;
                _reports = null;
                if (reports != null)
                {
                    // Closing is synchronous, so the stop runs on the thread pool and is waited on
                    // with a timeout: 10 s for reports here, 25 s for the API below. A timeout
                    // only moves on, since the Wait result is discarded.
                    _ = Task.Run(() => reports.StopAsync().GetAwaiter().GetResult())
                        .Wait(TimeSpan.FromSeconds(10));
                }

                // Uses the same 3010 fallback used when Metabase was started.
                var metabasePort = AppSettings.Load().FastWebReportsMetabasePort is > 0 and <= 65535
                    ? AppSettings.Load().FastWebReportsMetabasePort
                    : 3010;
                _metabase.Stop(metabasePort);
            }
            catch { }

            if (_api != null)
            {
                var api = _api;
                _api = null;
                try
                {
                    _ = Task.Run(() => api.StopAsync().GetAwaiter().GetResult())
                        .Wait(TimeSpan.FromSeconds(25));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Грешка при спиране на API:\n" + ex.Message, "Грешка", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // The UI and the tray are set to stopped before the icon is disposed below.
                ApplyStoppedApiUiState();
                RefreshDatabaseInfoText();
            }

            if (_trayIcon != null)
            {
                // The icon is hidden and disposed so it does not stay in the notification area
                // after exit.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
        }

        private void MainWindow_OnClosed(object? sender, EventArgs e)
        {
            // Exit code 0 ends the whole application, even if other windows are still open.
            Application.Current.Shutdown(0);
        }

        private void EnsureTrayIcon()
        {
            if (_trayIcon != null) return;
            // The icon starts hidden. Its menu and double-click events arrive as WinForms events
            // and are posted to the WPF dispatcher; Exit sets the force flag before Close, so no
            // prompt appears.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            var showItem = new System.Windows.Forms.ToolStripMenuItem("Покажи");
            showItem.Click += (_, _) => Dispatcher.BeginInvoke(new Action(ShowFromTray));
            var exitItem = new System.Windows.Forms.ToolStripMenuItem("Изход");
            exitItem.Click += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                _forceRealExit = true;
                Close();
            }));
            menu.Items.Add(showItem);
            menu.Items.Add(exitItem);
            _trayIcon = new WinFormsNotifyIcon
            {
                ContextMenuStrip = menu,
                Visible = false
            };
            ApplyTrayIconAndTooltip();
            _trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(new Action(ShowFromTray));
        }

        private void ShowFromTray()
        {
            // The tray icon is hidden while the window is shown, and WindowState Normal restores
            // the window if it was minimized.
            if (_trayIcon != null)
                _trayIcon.Visible = false;
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Reads _api, so "running" means a host object exists and not that the last probe
        /// succeeded.
        /// </summary>
        private static bool IsApiRunning(MainWindow w) => w._api != null;

        /// <summary>
        /// The icon is drawn at 32×32 pixels. GetHicon gives an unmanaged handle that
        /// Icon.FromHandle does not own, so it is cloned, the temporary disposed and the raw HICON
        /// destroyed.
        /// </summary>
        private static System.Drawing.Icon CreateApiStatusTrayIcon(bool apiRunning)
        {
            using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = DrawingGraphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.Clear(System.Drawing.Color.Transparent);

                // The disc is green when running and near-black otherwise.
                var fill = apiRunning
                    ? System.Drawing.Color.FromArgb(0, 200, 70)
                    : System.Drawing.Color.FromArgb(16, 16, 16);

                using var brush = new System.Drawing.SolidBrush(fill);
                // A 22 px disc inset by 5 px on each side is centred in the 32 px bitmap, since 5
                // + 22 + 5 = 32.
                g.FillEllipse(brush, 5, 5, 22, 22);

                using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(90, 90, 90), 1f);
                g.DrawEllipse(pen, 5, 5, 21, 21);
            }

            var hIcon = bmp.GetHicon();
            try
            {
                using var temp = System.Drawing.Icon.FromHandle(hIcon);
                return (System.Drawing.Icon)temp.Clone();
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }

        /// <summary>
        /// Releases the HICON that GetHicon allocated.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private void RefreshTrayIconIfPresent()
        {
            if (_trayIcon == null)
                return;
            ApplyTrayIconAndTooltip();
        }

        private void ApplyTrayIconAndTooltip()
        {
            if (_trayIcon == null)
                return;
            var running = IsApiRunning(this);
            var port = _apiListeningPort ?? GetConfiguredManagerPort();
            // Each call makes a new Icon, so the previous one is disposed before it is replaced.
            _trayIcon.Icon?.Dispose();
            _trayIcon.Icon = CreateApiStatusTrayIcon(running);
            _trayIcon.Text = ProductBranding.TrayTooltip(running, port);
        }

        /// <summary>Известие в областта за уведомления чрез иконата в трея; ако иконата не е създадена, тя се създава и става видима.</summary>
        public void NotifyOrderPrinted(long acct)
        {
            // The icon is created if missing and then refreshed, so the balloon shows the current
            // API state.
            EnsureTrayIcon();
            if (_trayIcon == null)
                return;
            ApplyTrayIconAndTooltip();
            _trayIcon.BalloonTipTitle = "Печат";
            // The number is zero-padded to ten digits, so 42 shows as 0000000042.
            _trayIcon.BalloonTipText = $"Успешно е отпечатана поръчка № {acct:0000000000}.";
            _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _trayIcon.Visible = true;
            // The icon is made visible before the balloon is requested for 8000 ms.
            _trayIcon.ShowBalloonTip(8000);
        }
    }
}
