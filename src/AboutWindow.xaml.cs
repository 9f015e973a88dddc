/*
 * Shows the product title, version and manager ID, and checks in the background for a newer
 * manager build. When one exists, an update button appears. Clicking it downloads the installer,
 * writes a temporary batch script that waits for this process to exit before starting the
 * installer, and then asks the main window to exit. Typing the service hotword and then pressing
 * F2 opens ManagerModeWindow, and the ID line is re-read if that dialog reports success.
 */
using System.Diagnostics;
using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MobileDeviceManager;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Compared against the typed buffer on F2 using an ordinal, case-sensitive match.
    /// </summary>
    private const string ServiceHotword = "C0nf!gServ!ce";
    /// <summary>
    /// Keeps at most the last ServiceHotword.Length characters typed, so it can only equal the
    /// hotword when the hotword was the most recent input.
    /// </summary>
    private string _typedBuffer = string.Empty;
    /// <summary>
    /// Starts at MinValue so the first keystroke is always treated as stale and clears the buffer.
    /// </summary>
    private DateTime _lastTypeAt = DateTime.MinValue;
    private readonly MobileDeviceManager.Services.ManagerUpdateService _managerUpdateService = new();
    /// <summary>
    /// Null unless the last check found a version newer than the current one.
    /// </summary>
    private MobileDeviceManager.Services.ManagerUpdateInfo? _availableUpdate;

    public AboutWindow()
    {
        InitializeComponent();
        Title = ProductBranding.AboutWindowTitle;
        TxtProductTitle.Text = ProductBranding.WindowsApplicationTitle;
        TxtVersion.Text = ProductBranding.AboutVersionLine;
        RefreshManagerIdText();
        // Fire-and-forget: RefreshUpdateButtonAsync catches its own failures and collapses the
        // button, so nothing here observes the task.
        _ = RefreshUpdateButtonAsync();
    }

    /// <summary>
    /// Picks the first matching case: demo mode, then the Offline work mode (matched
    /// case-insensitively), then a non-blank manager number, then the trimmed manager ID, and
    /// finally a dash when the ID is empty.
    /// </summary>
    private void RefreshManagerIdText()
    {
        AppSettings settings = AppSettings.Load();
        if (AppSettings.IsDemoMode(settings))
        {
            TxtManagerId.Text = "ID на мениджъра: Демо режим";
            return;
        }

        if (string.Equals(settings.ManagerWorkMode, "Offline", StringComparison.OrdinalIgnoreCase))
        {
            TxtManagerId.Text = "ID на мениджъра: Локален режим";
            return;
        }

        string managerNo = settings.LicensePlatformManagerNo?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(managerNo))
        {
            TxtManagerId.Text = $"ID на мениджъра: {managerNo}";
            return;
        }

        string managerId = settings.LicensePlatformManagerId?.Trim() ?? string.Empty;
        TxtManagerId.Text = "ID на мениджъра: " + (string.IsNullOrEmpty(managerId) ? "—" : managerId);
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute is required for the shell to open the URI with its default handler
        // instead of treating it as an executable path.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async System.Threading.Tasks.Task RefreshUpdateButtonAsync()
    {
        try
        {
            var info = await _managerUpdateService.CheckForUpdateAsync();
            // A result that is not newer is dropped, so the button only shows for a real upgrade.
            _availableUpdate = info != null && info.IsNewerThanCurrent ? info : null;
            if (_availableUpdate != null)
            {
                BtnManagerUpdate.Content = $"⬆ Обнови Мениджър ({_availableUpdate.VersionName})";
                BtnManagerUpdate.Visibility = Visibility.Visible;
            }
            else
            {
                BtnManagerUpdate.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // Any failure during the check hides the button rather than surfacing an error.
            BtnManagerUpdate.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnManagerUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The cached result may be missing if the startup check failed or has not finished yet, so
        // the check is repeated once before telling the user there is nothing new.
        if (_availableUpdate == null)
        {
            await RefreshUpdateButtonAsync();
            if (_availableUpdate == null)
            {
                System.Windows.MessageBox.Show("Няма налична по-нова версия.",
                    "Обновяване на Мениджъра", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
        }

        var update = _availableUpdate;

        if (System.Windows.MessageBox.Show(
                $"Налична е по-нова версия: {update.VersionName}.\n\n" +
                $"Да изтеглим и стартираме инсталатора сега?",
                "Обновяване на Мениджъра",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        // The button is disabled during the download to block a second click; the finally block
        // restores its state and caption whether or not the update succeeds.
        BtnManagerUpdate.IsEnabled = false;
        var oldText = BtnManagerUpdate.Content;
        BtnManagerUpdate.Content = "⬇ Изтегляне...";

        try
        {
            var installerPath = await _managerUpdateService.DownloadInstallerAsync(update);

            MobileDeviceManager.MainWindow.BeginUpdateExitMode();

            // Стартираме helper .cmd за чакане на PID-а и автоматичен старт на инсталатора.
            int currentPid = System.Environment.ProcessId;
            // The name is made unique with a GUID in "N" format (32 hex digits, no hyphens), so
            // repeated updates do not overwrite each other's script.
            string helperPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"mdm-update-launch-{System.Guid.NewGuid():N}.cmd");
            // The script checks every second whether the current PID is still listed. Once the PID
            // is gone, it starts the installer and then deletes itself through %~f0, its own full
            // path. This keeps the installer from running while this process still has its files
            // open.
            string script =
                "@echo off\r\n" +
                $"set \"TARGET_PID={currentPid}\"\r\n" +
                ":waitloop\r\n" +
                "tasklist /FI \"PID eq %TARGET_PID%\" 2>NUL | find \"%TARGET_PID%\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  timeout /t 1 /nobreak >NUL\r\n" +
                "  goto waitloop\r\n" +
                ")\r\n" +
                $"start \"\" \"{installerPath}\"\r\n" +
                "del \"%~f0\" >NUL 2>NUL\r\n";
            System.IO.File.WriteAllText(helperPath, script);
            Process.Start(new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                Arguments = $"/C \"{helperPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // Uses the owning window if it is a MainWindow, falling back to the application's main
            // window; without either, the process exits directly so the waiting script can
            // proceed.
            var main = Owner as MainWindow ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (main != null)
            {
                main.TriggerExitButtonForUpdate();
            }
            else
            {
                // Няма отворен мениджър — пускаме Exit напряко.
                System.Environment.Exit(0);
            }
        }
        catch (Exception updateEx)
        {
            System.Windows.MessageBox.Show($"Неуспешно обновяване: {updateEx.Message}",
                "Обновяване на Мениджъра", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            BtnManagerUpdate.IsEnabled = true;
            BtnManagerUpdate.Content = oldText;
        }
    }

    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // A gap of more than 6 seconds since the previous input clears the buffer. For example,
        // typing half the hotword, pausing 7 seconds and typing the rest leaves only the second
        // half.
        if ((DateTime.Now - _lastTypeAt).TotalSeconds > 6)
            _typedBuffer = string.Empty;
        _lastTypeAt = DateTime.Now;

        if (!string.IsNullOrEmpty(e.Text))
        {
            _typedBuffer += e.Text;
            // Keeps the tail. For example, with a 13-character hotword, a 14-character buffer
            // drops its first character.
            if (_typedBuffer.Length > ServiceHotword.Length)
                _typedBuffer = _typedBuffer[^ServiceHotword.Length..];
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F2)
            return;

        // F2 does nothing, and the key is left unhandled, unless the buffer matches the hotword
        // exactly.
        if (!string.Equals(_typedBuffer, ServiceHotword, StringComparison.Ordinal))
            return;

        _typedBuffer = string.Empty;
        var svc = new ManagerModeWindow { Owner = this };
        if (svc.ShowDialog() == true)
            RefreshManagerIdText();
        e.Handled = true;
    }
}
