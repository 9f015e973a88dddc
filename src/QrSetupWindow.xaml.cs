/*
 * Builds a setup QR code from a host and port that the user picks or types, and shows it with its
 * JSON text so it can be copied or saved as a PNG. The constructor normalizes the LAN, WAN and
 * DDNS suggestions, fills the host combo box from them, selects the first entry and draws a code
 * at once if a host resolves. Host changes queue a regeneration on the dispatcher, while port
 * edits regenerate directly. All of these paths end in RegenerateQr, which keeps the latest PNG
 * bytes for the save button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using QRCoder;

namespace MobileDeviceManager
{
    public partial class QrSetupWindow : Window
    {
        /// <summary>
        /// PNG bytes of the last code drawn; null until RegenerateQr first succeeds, and a failed
        /// validation leaves the previous bytes in place.
        /// </summary>
        private byte[]? _lastPng;
        private readonly string _suggestedLan;
        private readonly string _suggestedWan;
        private readonly string _suggestedDdns;
        /// <summary>
        /// Set while the default host is selected so the change handlers ignore that programmatic
        /// selection instead of queuing a regeneration.
        /// </summary>
        private bool _suppressHostChange;
        /// <summary>
        /// Starts as an empty list so GetHostText always receives a non-null list, even before
        /// RebuildHostSuggestions runs.
        /// </summary>
        private IReadOnlyList<QrHostChoice> _hostChoices = Array.Empty<QrHostChoice>();

        public QrSetupWindow(string suggestedLanIp, string suggestedWanIp, string suggestedDdnsHost, int suggestedPort)
        {
            _suggestedLan = QrHostSelector.NormalizeSuggestion(suggestedLanIp);
            _suggestedWan = QrHostSelector.NormalizeSuggestion(suggestedWanIp);
            _suggestedDdns = QrHostSelector.NormalizeSuggestion(suggestedDdnsHost);
            InitializeComponent();
            // Any port outside 1–65535, including zero or a negative value, falls back to 18701;
            // for example, 70000 shows 18701.
            TxtQrPort.Text = suggestedPort > 0 && suggestedPort <= 65535 ? suggestedPort.ToString() : "18701";
            RebuildHostSuggestions();
            // The default selection runs with the handlers muted, so the explicit check below is
            // what draws the first code.
            ApplyDefaultHostSelection();
            if (!string.IsNullOrWhiteSpace(GetHostText()))
                RegenerateQr();
        }

        private string GetHostText() =>
            QrHostSelector.ResolveHostText(CmbQrHost, _hostChoices);

        private void RebuildHostSuggestions()
        {
            _hostChoices = QrHostSelector.BuildChoices(_suggestedLan, _suggestedWan, _suggestedDdns);
            CmbQrHost.ItemsSource = _hostChoices;
        }

        private void ApplyDefaultHostSelection()
        {
            _suppressHostChange = true;
            try
            {
                CmbQrHost.SelectedIndex = _hostChoices.Count > 0 ? 0 : -1;
            }
            finally
            {
                _suppressHostChange = false;
            }
        }

        private void CmbQrHost_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressHostChange)
                return;
            ScheduleRegenerateQrFromHost();
        }

        private void CmbQrHost_DropDownClosed(object? sender, EventArgs e)
        {
            if (_suppressHostChange)
                return;
            ScheduleRegenerateQrFromHost();
        }

        private void TxtQrPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressHostChange)
                return;
            // A port box cleared while typing another port waits for the digits instead of
            // warning about an invalid port.
            if (!string.IsNullOrWhiteSpace(GetHostText()) && !string.IsNullOrWhiteSpace(TxtQrPort.Text))
                RegenerateQr();
        }

        private void ScheduleRegenerateQrFromHost()
        {
            // Deferred at Background priority so the host text is read only after the dispatcher
            // has processed the pending combo box selection and input work.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrWhiteSpace(GetHostText()))
                    RegenerateQr();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void BtnRegenerate_Click(object sender, RoutedEventArgs e)
        {
            RegenerateQr();
        }

        private void RegenerateQr()
        {
            string h = GetHostText();
            string portStr = (TxtQrPort.Text ?? "").Trim();
            // An empty host or an invalid port shows a warning and returns before anything
            // changes, so the image, the payload text and _lastPng keep their previous values.
            if (string.IsNullOrWhiteSpace(h))
            {
                MessageBox.Show("Въведете адрес за QR: публичен или локален IP, DDNS, DNS име на компютъра и т.н.", "QR настройка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse(portStr, out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Портът трябва да е число 1–65535.", "QR настройка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The port is stored as the trimmed text, not the parsed number: a port box of " 8080
            // " gives {"v":1,"I":"host","o":"8080"}, and "08080" passes validation but is sent as
            // "08080".
            var obj = new { v = 1, I = h, o = portStr };
            string json = JsonConvert.SerializeObject(obj);

            TxtPayload.Text = json;

            using var qrGenerator = new QRCodeGenerator();
            // Uses error correction level Q; GetGraphic(20) then renders 20 pixels per module.
            using var data = qrGenerator.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
            var png = new PngByteQRCode(data);
            _lastPng = png.GetGraphic(20);

            using var ms = new MemoryStream(_lastPng);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            // OnLoad decodes the whole image during EndInit, which is needed because the
            // MemoryStream is disposed when the method returns; Freeze then makes the bitmap
            // read-only.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            ImgQr.Source = bmp;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies whatever the payload box currently holds, which is the last generated
                // JSON or an empty string if nothing has been generated yet.
                Clipboard.SetText(TxtPayload.Text ?? "");
                MessageBox.Show("Текстът е копиран в клипборда.", "QR настройка", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Неуспешно копиране: " + ex.Message, "QR настройка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnSavePng_Click(object sender, RoutedEventArgs e)
        {
            // Saving is refused until at least one code has been generated.
            if (_lastPng == null || _lastPng.Length == 0)
            {
                MessageBox.Show("Няма генериран QR.", "QR настройка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "PNG изображение|*.png",
                FileName = "FastOrder-manager-qr.png"
            };
            // ShowDialog returns bool?, so both a cancelled dialog (false) and a null result skip
            // the write.
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                File.WriteAllBytes(dlg.FileName, _lastPng);
                MessageBox.Show("Файлът е запазен.", "QR настройка", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Грешка: " + ex.Message, "QR настройка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
