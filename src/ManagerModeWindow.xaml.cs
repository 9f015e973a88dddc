/*
 * Lets the user choose the manager's work mode (online, offline or demo) and whether only one
 * manager instance may run, stored in AppSettings. The constructor loads the settings and maps the
 * stored mode string onto the radio buttons. Radio and checkbox events rebuild the hint text. Save
 * writes the mode back as "Demo", "Offline" or "Online", turns license platform sync off for demo,
 * saves, and closes with DialogResult true.
 */
using System;
using System.Windows;

namespace MobileDeviceManager
{
    public partial class ManagerModeWindow : Window
    {
        private readonly AppSettings _settings;

        public ManagerModeWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();

            var w = _settings.ManagerWorkMode ?? string.Empty;
            RbOnline.IsChecked = string.Equals(w, "Online", StringComparison.OrdinalIgnoreCase);
            RbOffline.IsChecked = string.Equals(w, "Offline", StringComparison.OrdinalIgnoreCase);
            RbDemo.IsChecked = AppSettings.IsDemoMode(w);
            // A null, empty or unrecognised stored mode matches no button, so Online becomes the
            // default selection.
            if (RbOnline.IsChecked != true && RbOffline.IsChecked != true && RbDemo.IsChecked != true)
                RbOnline.IsChecked = true;
            ChkSingleManagerInstance.IsChecked = _settings.SingleManagerInstance;
            RefreshHint();
        }

        private void Mode_Checked(object sender, RoutedEventArgs e) => RefreshHint();

        private void SingleInstance_Changed(object sender, RoutedEventArgs e) => RefreshHint();

        private void RefreshHint()
        {
            if (RbOffline.IsChecked == true)
                TxtHint.Text = "Офлайн: мениджърът работи без платформата и управлява DeviceID/валидност локално.";
            else if (RbDemo.IsChecked == true)
                TxtHint.Text = "Демо: офлайн работа с автоматична активация, валидност до 31.12.2099 и фиксирани User=1 / Object=2.";
            else
                TxtHint.Text = "Онлайн: платформата е източникът за идентификатори и лицензна валидност.";

            // The instance hint is appended after a blank line, so the hint always has a mode part
            // and an instance part.
            var single = ChkSingleManagerInstance.IsChecked == true;
            TxtHint.Text += single
                ? "\n\nЕдиничен екземпляр: втори старт на програмата се отказва, докато първият процес работи."
                : "\n\nМного екземпляри: могат да работят няколко процеса (обикновено с различен порт в Настройки).";
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Demo is tested first, then Offline; any other state is saved as "Online".
            _settings.ManagerWorkMode = RbDemo.IsChecked == true
                ? "Demo"
                : RbOffline.IsChecked == true ? "Offline" : "Online";
            // This runs after the new mode is assigned, so the demo check applies to the selection
            // being saved.
            if (AppSettings.IsDemoMode(_settings))
                _settings.LicensePlatformSyncEnabled = false;
            _settings.SingleManagerInstance = ChkSingleManagerInstance.IsChecked == true;
            _settings.Save();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
