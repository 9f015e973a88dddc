/*
 * Event handlers for the settings window. The SQL section builds connection strings from the
 * form's unsaved values, falling back to the saved password when the password box is empty. It
 * then tests the connection, lists the server's databases and checks the chosen database for four
 * required tables. Other handlers regenerate and copy API keys, fill text boxes from folder and
 * file pickers, list printers, run one test print on a background thread, and open the log folder
 * and log viewer. The firewall helper turns a before and after listener state into rule removals
 * and additions. State shared across handlers is `_settings` plus the form controls; only API keys
 * and the fast web reports password are written back from here.
 */
using System.Data.Common;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MobileDeviceManager.Services;

namespace MobileDeviceManager;

public partial class SettingsWindow : Window
{
    /// <summary>Системен firewall за TCP порта на менаджъра (делегира към <see cref="WindowsFirewallPortHelper"/>).</summary>
    private static string SyncWebFirewall(bool wasOn, int oldPort, bool nowOn, int newPort, Func<int, string> ruleName)
    {
        // Only failures are collected, one line each. An empty result means every requested change
        // succeeded or nothing needed changing, so failures come back as text for the caller
        // instead of exceptions.
        var sb = new StringBuilder();
        // The old rule is removed when the listener was on and is now off or on another port.
        // Example: on at 8080, then on at 8081, removes the 8080 rule and adds 8081. Staying on at
        // 8080 skips the removal.
        if (wasOn && (!nowOn || oldPort != newPort))
        {
            var (removeOk, removeMsg) = WindowsFirewallPortHelper.TryRemoveInboundRuleElevated(ruleName(oldPort));
            if (!removeOk)
            {
                sb.AppendLine($"Порт {oldPort} не беше затворен. {removeMsg}");
            }
        }

        // Whenever the listener is on, the new port's rule is requested again, even if nothing
        // changed. The same `ruleName` mapping names the rule for removal and for addition, so
        // both calls refer to the same rule for a given port.
        if (nowOn)
        {
            var (addOk, addMsg) = WindowsFirewallPortHelper.TryAddInboundRuleElevated(newPort, ruleName(newPort));
            if (!addOk)
            {
                sb.AppendLine($"Порт {newPort} не беше отворен. {addMsg}");
            }
        }

        return sb.ToString();
    }

    private async void BtnFastWebReportsTest_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the await, so a second click cannot start a parallel
        // check. The finally block re-enables it after success or an exception.
        BtnFastWebReportsTest.IsEnabled = false;
        TxtFastWebReportsStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        TxtFastWebReportsStatus.Text = "Проверка…";
        try
        {
            // `probe` carries the unsaved form values. An empty password box falls back to the
            // saved password. The stored fast web reports password is passed in so
            // `EnsureAndTestAsync` can use it and may leave a different one on `probe`.
            var probe = new AppSettings
            {
                SqlServer = TxtSqlServer.Text?.Trim() ?? "",
                SqlWindowsAuth = ChkWindowsAuth.IsChecked == true,
                SqlUser = TxtSqlUser.Text?.Trim() ?? "",
                SqlPassword = string.IsNullOrWhiteSpace(TxtSqlPassword.Password) ? _settings.SqlPassword : TxtSqlPassword.Password,
                FastWebReportsSqlPassword = _settings.FastWebReportsSqlPassword
            };

            // The connection always targets master with an 8 second timeout. The chosen database
            // is passed separately.
            var masterCs = new SqlConnectionStringBuilder(SqlConnectionRouter.BuildLegacyConnectionString(probe))
            {
                InitialCatalog = "master",
                ConnectTimeout = 8
            }.ConnectionString;

            // The combo's selection or typed text wins. The saved database name is used only when
            // both are blank.
            var selectedDatabaseName = GetSelectedDatabaseNameForSave();
            if (string.IsNullOrWhiteSpace(selectedDatabaseName))
            {
                selectedDatabaseName = _settings.SqlDatabase?.Trim() ?? "";
            }

            var result = await FastWebReportsSql.EnsureAndTestAsync(masterCs, probe, selectedDatabaseName);

            // A non-empty password left on `probe` is copied into `_settings`, but the file is
            // written only when the result reports a password change.
            if (!string.IsNullOrEmpty(probe.FastWebReportsSqlPassword))
            {
                _settings.FastWebReportsSqlPassword = probe.FastWebReportsSqlPassword;
            }

            if (result.PasswordChanged)
            {
                _settings.Save();
            }

            // The status color follows `result.Ok`. The catch below reuses the failure color.
            TxtFastWebReportsStatus.Foreground = new SolidColorBrush(result.Ok
                ? Color.FromRgb(0x1F, 0x4E, 0x3D)
                : Color.FromRgb(0x8A, 0x34, 0x1E));
            TxtFastWebReportsStatus.Text = result.Message;
        }
        catch (Exception ex)
        {
            TxtFastWebReportsStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x34, 0x1E));
            TxtFastWebReportsStatus.Text = ex.Message;
        }
        finally
        {
            BtnFastWebReportsTest.IsEnabled = true;
        }
    }

    private void CopyTokenToClipboard(string? token, string channelName)
    {
        // Null and empty are treated alike: both show the "no key" message and leave the clipboard
        // untouched.
        token ??= string.Empty;
        if (string.IsNullOrEmpty(token))
        {
            MessageBox.Show(
                "Няма генериран API ключ. Натиснете „Генерирай нов“.",
                "API ключ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard. The catch turns
            // that into a warning instead of letting it escape the handler.
            Clipboard.SetText(token);
            MessageBox.Show(
                $"Ключът за {channelName} е копиран в клипборда.",
                "API ключ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Не успяхме да копираме ключа: " + ex.Message,
                "API ключ",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void BtnTokenRegenerate_Click(object sender, RoutedEventArgs e)
    {
        // The three regenerate buttons differ only in the channel label, the settings property
        // that receives the key and the reveal flag. All three use the same generator.
        RegenerateToken("DraftManager",
            () => _settings.ManagerApiToken = AppSettings.GenerateManagerApiToken(),
            () => _tokenRevealed = true);
    }
    private void BtnElmTokenRegenerate_Click(object sender, RoutedEventArgs e)
    {
        RegenerateToken("ЕЛМ",
            () => _settings.ElmApiToken = AppSettings.GenerateManagerApiToken(),
            () => _elmTokenRevealed = true);
    }
    private void BtnGalaTokenRegenerate_Click(object sender, RoutedEventArgs e)
    {
        RegenerateToken("AI агент",
            () => _settings.GalaApiToken = AppSettings.GenerateManagerApiToken(),
            () => _galaTokenRevealed = true);
    }

    private void RegenerateToken(string channelName, Action assignNew, Action reveal)
    {
        // Declining the confirmation leaves the key and the settings unchanged.
        if (!ConfirmDialog.Ask(this,
                $"Внимание, това ще прекъсне връзката за канал „{channelName}“, докато не се сложи новият ключ!\n\nЖелаете ли да създадете нов ключ?",
                "Нов API ключ"))
        {
            return;
        }

        // The new key is assigned in memory before `Save`. The reveal and the display refresh run
        // only after a successful save.
        assignNew();
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Грешка при запис на новия ключ: " + ex.Message,
                "API ключ",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The reveal flag is set before `ApplyTokenDisplay` runs, so the refresh sees it.
        reveal();
        ApplyTokenDisplay();
    }

    private void TxtManagerPort_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The forwarding hint is rebuilt on every text change in the port box.
        RefreshForwardingHint();
    }

    private void RefreshForwardingHint()
    {
        // The parse result is discarded: a failed parse leaves `port` at 0, which the range check
        // replaces with 18701. For example, "abc" and "70000" both show 18701.
        _ = int.TryParse(TxtManagerPort.Text, out var port);
        if (port <= 0 || port > 65535)
        {
            port = 18701;
        }

        // The local IPv4 address is read again on each refresh.
        var ip = ManagerNetworkInfo.GetLocalIpv4Address();
        TxtForwardingHint.Text = $"Направете пренасочване (forwarding) на порт: {port} към IP: {ip}.";
    }

    private int GetActivePort()
    {
        // Uses the same validation and fallback as the hint, so the hint and the active port agree
        // for any input.
        if (!int.TryParse(TxtManagerPort.Text, out var p) || p <= 0 || p > 65535)
        {
            return 18701;
        }

        return p;
    }

    private static int ReadOptionalPort(System.Windows.Controls.TextBox? box, int fallback)
    {
        // A missing text box counts like invalid input, so an absent optional box yields
        // `fallback`.
        if (box == null || !int.TryParse(box.Text, out var p) || p <= 0 || p > 65535)
        {
            return fallback;
        }

        return p;
    }

    private void ChkWindowsAuth_Changed(object sender, RoutedEventArgs e)
    {
        // Changed events can fire while the window is still being built, before the panel field is
        // set, hence the null check.
        if (PnlSqlAuth != null)
        {
            PnlSqlAuth.Visibility = ChkWindowsAuth.IsChecked == true
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        // The auth mode changes the credentials used to list databases, so the list is reloaded.
        // The task is not awaited.
        _ = LoadDatabasesAsync();
    }

    private void ChkItemImages_Changed(object sender, RoutedEventArgs e)
    {
        if (PnlItemImagesPath != null)
        {
            PnlItemImagesPath.Visibility = ChkItemImages.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ChkEmailNotify_Changed(object sender, RoutedEventArgs e)
    {
        // The recipients panel is toggled only while the checkbox itself is visible. Otherwise its
        // visibility is left as it was.
        if (PnlEmailNotifyRecipients != null
            && ChkEmailNotify.Visibility == Visibility.Visible)
        {
            PnlEmailNotifyRecipients.Visibility = ChkEmailNotify.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void BtnSelectCustomReportsFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Папка с Telbebex Custom XML справки",
            Multiselect = false
        };
        // The dialog starts in the current folder if it exists, otherwise in a fixed folder if
        // that exists, otherwise at the dialog's default.
        var currentPath = TxtCustomReportsFolder.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
        {
            dlg.InitialDirectory = currentPath;
        }
        else if (Directory.Exists(@"E:\Software\Micro\Spravki\Custom"))
        {
            dlg.InitialDirectory = @"E:\Software\Micro\Spravki\Custom";
        }
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        // Cancelling or a blank folder name leaves the text box unchanged.
        var r = dlg.FolderName?.Trim();
        if (string.IsNullOrEmpty(r))
        {
            return;
        }
        TxtCustomReportsFolder.Text = r;
    }

    private void BtnSelectItemImagesDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Папка със снимки на стоки",
            Multiselect = false
        };
        // The dialog starts in the current folder if it exists, otherwise in the user's Pictures
        // folder.
        var currentPath = TxtItemImagesDirectory.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
        {
            dlg.InitialDirectory = currentPath;
        }
        else
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (Directory.Exists(pictures))
            {
                dlg.InitialDirectory = pictures;
            }
        }
        if (dlg.ShowDialog() == true)
        {
            var result = dlg.FolderName?.Trim();
            if (!string.IsNullOrEmpty(result))
            {
                TxtItemImagesDirectory.Text = result;
            }
        }
    }

    private void LoadInstalledPrinters()
    {
        try
        {
            // Printer names are de-duplicated case-insensitively, then sorted by the current
            // culture for display.
            var names = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            CmbAutoPrintPrinter.ItemsSource = names;
        }
        catch
        {
            // Any failure while listing printers leaves an empty list rather than an error.
            CmbAutoPrintPrinter.ItemsSource = Array.Empty<string>();
        }
    }

    private void BtnSelectAutoPrintReportPath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Избор на HTML шаблон",
            Filter = "HTML (*.html;*.htm)|*.html;*.htm|Всички файлове (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // The dialog is pre-filled from the current path: the folder if it exists, and the file
        // name only if the file exists. Any exception from these path checks is ignored, so the
        // dialog still opens.
        var currentPath = TxtAutoPrintReportPath.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    dlg.InitialDirectory = dir;
                }
                if (File.Exists(currentPath))
                {
                    dlg.FileName = System.IO.Path.GetFileName(currentPath);
                }
            }
            catch { }
        }

        // The dialog is owned by this window. With `CheckFileExists` set, only an existing file
        // can be returned.
        if (dlg.ShowDialog(this) == true)
        {
            TxtAutoPrintReportPath.Text = dlg.FileName;
        }
    }

    private void BtnSelectOrderEmailTemplatePath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Избор на HTML шаблон за клиентски e-mail",
            Filter = "HTML (*.html;*.htm)|*.html;*.htm|Всички файлове (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // Same pre-fill as the print template picker: an existing folder, then an existing file
        // name, with errors ignored.
        var currentPath = TxtOrderEmailTemplatePath.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(currentPath))
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    dlg.InitialDirectory = dir;
                }
                if (File.Exists(currentPath))
                {
                    dlg.FileName = System.IO.Path.GetFileName(currentPath);
                }
            }
            catch { }
        }

        if (dlg.ShowDialog(this) == true)
        {
            TxtOrderEmailTemplatePath.Text = dlg.FileName;
        }
    }

    private void BtnOpenAutoPrintLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell open does not fail on a missing directory;
            // this does nothing if it already exists. `UseShellExecute` lets the shell open the
            // folder itself.
            var path = OrderAutoPrintService.GetLogsDirectoryPath();
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Неуспешно отваряне на лог директорията:\n" + ex.Message, "AutoPrint лог",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnOpenOrderOpsLogViewer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The viewer is modal and owned by this window, which stays blocked until the viewer
            // closes.
            var w = new OrderOpsLogWindow
            {
                Owner = this
            };
            w.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Неуспешно отваряне на лог viewer:\n" + ex.Message, "Лог viewer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnAutoPrintTestOne_Click(object sender, RoutedEventArgs e)
    {
        // The account number must parse as a positive long. Otherwise focus returns to the box and
        // nothing is printed.
        if (!long.TryParse((TxtAutoPrintTestAcct.Text ?? string.Empty).Trim(), out var testAcct) || testAcct <= 0)
        {
            MessageBox.Show("Въведете валиден Acct номер.", "Тест печат",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtAutoPrintTestAcct.Focus();
            return;
        }

        // `probe` starts from freshly loaded saved settings and overlays the form's print and SQL
        // values. The test therefore uses unsaved edits without touching `_settings`. A blank
        // password box keeps the loaded password.
        var probe = AppSettings.Load();
        probe.AutoPrintReportPath = TxtAutoPrintReportPath.Text?.Trim() ?? string.Empty;
        probe.AutoPrintPrinterName = CmbAutoPrintPrinter.Text?.Trim() ?? string.Empty;
        probe.SqlServer = TxtSqlServer.Text?.Trim() ?? probe.SqlServer;
        probe.SqlDatabase = GetSelectedDatabaseNameForSave();
        probe.SqlUser = TxtSqlUser.Text?.Trim() ?? probe.SqlUser;
        if (!string.IsNullOrWhiteSpace(TxtSqlPassword.Password))
        {
            probe.SqlPassword = TxtSqlPassword.Password;
        }
        probe.SqlWindowsAuth = ChkWindowsAuth.IsChecked == true;

        // A non-empty template path must exist on disk. An empty path passes this check and goes
        // to `TryPrintNow` unchanged.
        var rawReport = (TxtAutoPrintReportPath.Text ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(rawReport) && !File.Exists(rawReport))
        {
            MessageBox.Show(
                "Избраният HTML шаблон не съществува на диска:\n\n" + rawReport + "\n\n" +
                "Изберете отново файл (напр. OrderTemplate-Discount.html) или запишете настройките.",
                "Тест печат",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtAutoPrintReportPath.Focus();
            return;
        }

        BtnAutoPrintTestOne.IsEnabled = false;
        try
        {
            // Printing runs on a thread-pool thread so the window stays responsive. The out values
            // are returned as a tuple because they cannot leave the lambda directly. `errDetails`
            // is returned but not shown here.
            var result = await Task.Run(() =>
            {
                var ok = OrderAutoPrintService.TryPrintNow(probe, testAcct, out var msg, out var errDetails);
                return (ok, msg, errDetails);
            });
            if (result.ok)
            {
                // On success the main window is told which account was printed. Nothing happens if
                // the main window is not a `MainWindow`.
                if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                {
                    mw.NotifyOrderPrinted(testAcct);
                }
            }
            else
            {
                MessageBox.Show("Тестовият печат е неуспешен.\n\n" + (result.msg ?? "Непозната грешка."),
                    "Тест печат",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // The button is re-enabled whether printing succeeded, failed or threw.
            BtnAutoPrintTestOne.IsEnabled = true;
        }
    }

    private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
    {
        TxtConnectionStatus.Text = "Тестване...";
        TxtConnectionStatus.Foreground = Brushes.Gray;

        try
        {
            // Either a selected item or typed text counts as a chosen database. With neither, only
            // the server login is tested, against master.
            var selectedDatabase = (CmbSqlDatabase.SelectedItem as string)?.Trim();
            var typedDatabase = CmbSqlDatabase.Text?.Trim();
            var hasSelectedDatabase = !string.IsNullOrWhiteSpace(selectedDatabase)
                                      || !string.IsNullOrWhiteSpace(typedDatabase);

            var connString = hasSelectedDatabase
                ? BuildConnectionString()
                : BuildServerOnlyConnectionString();

            // `await using` closes the connection when the try block exits, on success or error.
            await using var conn = new SqlConnection(connString);
            await conn.OpenAsync();

            if (hasSelectedDatabase)
            {
                // The table check runs only when a database was chosen, since master would always
                // fail it.
                var missing = await FindMissingTelbebexTablesAsync(conn);
                if (missing.Count == 0)
                {
                    TxtConnectionStatus.Text = "✅ Връзката е успешна!";
                    TxtConnectionStatus.Foreground = Brushes.Green;
                }
                else
                {
                    // The connection works but some tables are missing, so an orange warning lists
                    // the missing names.
                    TxtConnectionStatus.Text = "⚠️ Връзка ОК, но базата не изглежда като Telbebex база (липсват: "
                                               + string.Join(", ", missing) + "). API няма да стартира с нея.";
                    TxtConnectionStatus.Foreground = Brushes.DarkOrange;
                }
            }
            else
            {
                TxtConnectionStatus.Text = "⚠️ Има връзка до SQL, но няма избрана база данни.";
                TxtConnectionStatus.Foreground = Brushes.DarkOrange;
            }
        }
        catch (Exception ex)
        {
            TxtConnectionStatus.Text = "❌ Грешка: " + ex.Message;
            TxtConnectionStatus.Foreground = Brushes.Red;
        }
    }

    /// <summary>Списък с Telbebex таблици, които не съществуват в текущата БД (за проверка при тест на връзката).</summary>
    private static async Task<List<string>> FindMissingTelbebexTablesAsync(SqlConnection conn)
    {
        var missing = new List<string>();
        // All four names are checked in one round trip. `OBJECT_ID` with type 'U' returns NULL
        // when no user table of that name exists in dbo, so the rows returned are exactly the
        // missing names. An empty list means all four exist.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT t.name
                FROM (VALUES (N'Operations'), (N'Goods'), (N'Partners'), (N'Objects')) AS t(name)
                WHERE OBJECT_ID(N'[dbo].[' + t.name + N']', N'U') IS NULL";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            missing.Add(reader.GetString(0));
        }
        return missing;
    }

    private string BuildConnectionString()
    {
        var selectedDatabase = GetSelectedDatabaseName();
        // Takes the server-only string and replaces its catalog. When nothing is chosen,
        // `GetSelectedDatabaseName` supplies master.
        return new SqlConnectionStringBuilder(BuildServerOnlyConnectionString())
        {
            InitialCatalog = selectedDatabase
        }.ConnectionString;
    }

    private string GetSelectedDatabaseName()
    {
        // Order is selection, then typed text, then master, so a connection always has a catalog.
        var selectedDatabase = (CmbSqlDatabase.SelectedItem as string)?.Trim();
        if (!string.IsNullOrWhiteSpace(selectedDatabase))
        {
            return selectedDatabase;
        }

        var typedDatabase = CmbSqlDatabase.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(typedDatabase))
        {
            return typedDatabase;
        }

        return "master";
    }

    private string GetSelectedDatabaseNameForSave()
    {
        // Unlike the connect variant, this returns an empty string instead of master, so an empty
        // choice is saved as empty.
        var selectedDatabase = (CmbSqlDatabase.SelectedItem as string)?.Trim();
        if (!string.IsNullOrWhiteSpace(selectedDatabase))
        {
            return selectedDatabase;
        }

        return CmbSqlDatabase.Text?.Trim() ?? string.Empty;
    }

    private string BuildServerOnlyConnectionString()
    {
        // Built as the saved connection is, so a ';' or '=' in a value stays part of it. An empty
        // password box keeps the saved password, as Save and the other tests do.
        return SqlConnectionRouter.BuildLegacyConnectionString(new AppSettings
        {
            SqlServer = TxtSqlServer.Text,
            SqlDatabase = "master",
            SqlWindowsAuth = ChkWindowsAuth.IsChecked == true,
            SqlUser = TxtSqlUser.Text,
            SqlPassword = string.IsNullOrWhiteSpace(TxtSqlPassword.Password) ? _settings.SqlPassword : TxtSqlPassword.Password
        });
    }

    private async Task LoadDatabasesAsync()
    {
        // Without a server name nothing is queried and the combo is left as it is.
        var server = TxtSqlServer.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(server))
        {
            return;
        }

        // The typed text is captured before `ItemsSource` is replaced, because replacing the
        // source can change the combo's text.
        var previous = CmbSqlDatabase.Text?.Trim() ?? string.Empty;
        // Discovery errors give an empty list; the database can still be typed manually.
        var connectionString = BuildServerOnlyConnectionString();
        // The connection string is built on the UI thread because it reads controls. Only the
        // query runs on the background thread.
        var loaded = await Task.Run(() => TelbebexSqlIntegration.ReadDatabaseNames(connectionString));

        // Names that differ only in case collapse to the first occurrence.
        var distinct = loaded
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        CmbSqlDatabase.ItemsSource = distinct;

        // With an empty list, the previous text is restored so a manually typed name survives.
        if (distinct.Count == 0)
        {
            CmbSqlDatabase.Text = previous;
            return;
        }

        // The previous text is preferred, then the saved database. Example: previous "Shop" and
        // list ["master","shop"] select "shop", using the list's casing.
        var preferred = distinct.FirstOrDefault(x => x.Equals(previous, StringComparison.OrdinalIgnoreCase))
                        ?? distinct.FirstOrDefault(x => x.Equals(_settings.SqlDatabase, StringComparison.OrdinalIgnoreCase));

        if (preferred != null)
        {
            CmbSqlDatabase.SelectedItem = preferred;
            CmbSqlDatabase.Text = preferred;
        }
        else
        {
            // With no match, the selection is cleared but the typed text is kept.
            CmbSqlDatabase.SelectedItem = null;
            CmbSqlDatabase.Text = previous;
        }
    }
}
