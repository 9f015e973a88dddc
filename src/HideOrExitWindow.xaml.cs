using System.Windows;

namespace MobileDeviceManager
{
    public partial class HideOrExitWindow : Window
    {
        public enum Choice { None, Hide, Exit }

        /// <summary>None unless a button was pressed, so closing the dialog leaves the window as it is.</summary>
        public Choice ResultChoice { get; private set; } = Choice.None;

        public HideOrExitWindow()
        {
            InitializeComponent();
        }

        private void BtnHide_Click(object sender, RoutedEventArgs e)
        {
            ResultChoice = Choice.Hide;
            DialogResult = true;
            Close();
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            ResultChoice = Choice.Exit;
            DialogResult = true;
            Close();
        }
    }
}
