/*
 * Lets the user pick one active device from a combo box and hands its Id back through
 * SelectedDevicePk, with DialogResult set to true on Replace and false on Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MobileDeviceManager.Models;

namespace MobileDeviceManager
{
    public partial class ReplaceDeviceWindow : Window
    {
        /// <summary>
        /// Holds Device.Id, not the DeviceId shown first in the list text; it stays null when the
        /// dialog is cancelled or closed without pressing Replace.
        /// </summary>
        public int? SelectedDevicePk { get; private set; }

        public ReplaceDeviceWindow(IEnumerable<Device> activeDevices)
        {
            InitializeComponent();
            // Each label is DeviceId | Nickname | DeviceName, with a blank nickname shown as "-";
            // for example, "A12 | - | Phone".
            var items = activeDevices
                .Select(d => new ReplaceItem { Id = d.Id, DisplayText = $"{d.DeviceId} | {(string.IsNullOrWhiteSpace(d.Nickname) ? "-" : d.Nickname)} | {d.DeviceName}" })
                .ToList();
            CmbActiveDevices.ItemsSource = items;
            // With no devices nothing is selected, so pressing Replace only shows the warning.
            if (items.Count > 0)
                CmbActiveDevices.SelectedIndex = 0;
        }

        private void BtnReplace_Click(object sender, RoutedEventArgs e)
        {
            if (CmbActiveDevices.SelectedItem is not ReplaceItem item)
            {
                MessageBox.Show("Изберете устройство за замяна.", "Замяна", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SelectedDevicePk = item.Id;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Pairs the Id returned to the caller with the label built in the constructor.
        /// </summary>
        public class ReplaceItem
        {
            public int Id { get; set; }
            public string DisplayText { get; set; } = string.Empty;
        }
    }
}
