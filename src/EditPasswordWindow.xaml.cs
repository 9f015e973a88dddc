/*
 * Dialog that sets, changes or removes the edit-menu password. The constructor loads AppSettings
 * once and decides whether the current password must be proven. The OK handler checks the current
 * password, then the confirmation, and only then writes the new hash or an empty value into that
 * same settings object and saves it. Each failed check clears only the box at fault and returns,
 * so the dialog stays open.
 */
using System.Windows;

namespace MobileDeviceManager
{
    public partial class EditPasswordWindow : Window
    {
        private readonly AppSettings _settings;
        private readonly bool _hasPassword;

        public EditPasswordWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            // The current password is asked for only when one is set.
            _hasPassword = !string.IsNullOrWhiteSpace(_settings.EditMenuPasswordSha256Hex);
            PnlCurrent.Visibility = _hasPassword ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_hasPassword && !EditMenuPasswordProtection.Verify(PwdCurrent.Password, _settings.EditMenuPasswordSha256Hex))
            {
                MessageBox.Show("Невярна текуща парола.", "Парола", MessageBoxButton.OK, MessageBoxImage.Warning);
                PwdCurrent.Clear();
                PwdCurrent.Focus();
                return;
            }

            if (PwdNew.Password != PwdConfirm.Password)
            {
                MessageBox.Show("Новата парола и повторението не съвпадат.", "Парола", MessageBoxButton.OK, MessageBoxImage.Warning);
                PwdConfirm.Clear();
                PwdConfirm.Focus();
                return;
            }

            // An empty new password clears the hash, which turns the prompt off.
            var clear = PwdNew.Password.Length == 0;
            _settings.EditMenuPasswordSha256Hex = clear ? "" : EditMenuPasswordProtection.ComputeSha256Hex(PwdNew.Password);
            _settings.Save();
            MessageBox.Show(clear ? "Паролата е премахната." : "Паролата е записана.", "Парола", MessageBoxButton.OK, MessageBoxImage.Information);

            // DialogResult true tells the caller that the setting was saved, and the window closes
            // only on this path.
            DialogResult = true;
            Close();
        }
    }
}
