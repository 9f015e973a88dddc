using System.Windows;

namespace MobileDeviceManager;

/// <summary>Потвърждение Да/Не пред действие, което не може да се върне.</summary>
public static class ConfirmDialog
{
    public static bool Ask(Window owner, string message, string title) =>
        MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            == MessageBoxResult.Yes;
}
