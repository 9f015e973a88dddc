/*
 * Asks for a password and closes with DialogResult true only when
 * EditMenuPasswordProtection.Verify accepts it against the SHA-256 hex string given to the
 * constructor.
 */
using System.Windows;

namespace MobileDeviceManager
{
    public partial class PasswordPromptWindow : Window
    {
        private readonly string _storedSha256Hex;

        public PasswordPromptWindow(string storedSha256Hex)
        {
            InitializeComponent();
            _storedSha256Hex = storedSha256Hex;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!EditMenuPasswordProtection.Verify(PwdBox.Password, _storedSha256Hex))
            {
                MessageBox.Show("Невярна парола.", "Достъп", MessageBoxButton.OK, MessageBoxImage.Warning);
                // A wrong entry keeps the dialog open, clears the box and refocuses it for another
                // attempt.
                PwdBox.Clear();
                PwdBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
