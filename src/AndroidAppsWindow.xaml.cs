/*
 * Shows download links and QR codes for several Android app packages and two web services, all
 * built from a host the user picks in a combo box. The constructor normalizes the suggested
 * addresses, falls back to default ports, fills and selects the host list, then generates
 * everything once. Later host changes are deferred through the dispatcher before regenerating.
 * Each QR code is a QRCoder PNG with a circular app logo drawn in its centre; logos are cached in
 * a static dictionary shared by all instances. The copy buttons put the matching URL on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace MobileDeviceManager;

public partial class AndroidAppsWindow : Window
{
    /// <summary>
    /// Case-insensitive keys, shared across window instances. A null value records a logo that
    /// failed to load, so the load is not retried.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource?> CachedCenterLogos =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly int _port;
    private readonly int _reportsPort;
    private readonly int _metabasePort;
    private readonly string _suggestedLan;
    private readonly string _suggestedWan;
    private readonly string _suggestedDdns;
    private IReadOnlyList<QrHostChoice> _hostChoices = Array.Empty<QrHostChoice>();
    /// <summary>
    /// Set while the code changes the selection itself, so the change handlers do not schedule a
    /// regeneration.
    /// </summary>
    private bool _suppressHostChange;
    /// <summary>
    /// False until the constructor has selected a host. RegenerateQrs does nothing before then,
    /// which covers events raised during InitializeComponent.
    /// </summary>
    private bool _isUiReady;

    public AndroidAppsWindow(
        string suggestedLanIp,
        string suggestedWanIp,
        string suggestedDdnsHost,
        int activePort,
        int reportsPort,
        int metabasePort)
    {
        _suggestedLan = QrHostSelector.NormalizeSuggestion(suggestedLanIp);
        _suggestedWan = QrHostSelector.NormalizeSuggestion(suggestedWanIp);
        _suggestedDdns = QrHostSelector.NormalizeSuggestion(suggestedDdnsHost);
        // Ports outside 1–65535 fall back to defaults. For example, 0 becomes 18701, 3000 or 3010
        // depending on the parameter.
        _port = activePort > 0 && activePort <= 65535 ? activePort : 18701;
        _reportsPort = reportsPort > 0 && reportsPort <= 65535 ? reportsPort : 3000;
        _metabasePort = metabasePort > 0 && metabasePort <= 65535 ? metabasePort : 3010;
        InitializeComponent();
        RebuildHostSuggestions();
        ApplyDefaultHostSelection();
        // Set only after the default selection, so the explicit RegenerateQrs call below produces
        // the first and only initial set of codes.
        _isUiReady = true;
        RegenerateQrs();
    }

    private string GetHostText()
    {
        return QrHostSelector.ResolveHostText(CmbQrHost, _hostChoices);
    }

    private void RebuildHostSuggestions()
    {
        _hostChoices = QrHostSelector.BuildChoices(_suggestedLan, _suggestedWan, _suggestedDdns);
        CmbQrHost.ItemsSource = _hostChoices;
    }

    private void ApplyDefaultHostSelection()
    {
        // Suppression is needed here because the constructor regenerates directly right after this
        // call.
        _suppressHostChange = true;
        try
        {
            // Selects the first choice, or clears the selection when there are no choices.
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
        ScheduleRegenerateQrsFromHost();
    }

    private void CmbQrHost_DropDownClosed(object sender, EventArgs e)
    {
        if (_suppressHostChange)
            return;
        // Both this handler and SelectionChanged schedule a regeneration, so one user action can
        // regenerate the codes twice.
        ScheduleRegenerateQrsFromHost();
    }

    private void ScheduleRegenerateQrsFromHost()
    {
        // Background priority runs the work after pending higher-priority dispatcher work, such as
        // the combo box updating its value, so GetHostText reads the new host. A blank host skips
        // the regeneration instead of falling back.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (string.IsNullOrWhiteSpace(GetHostText()))
                return;
            RegenerateQrs();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void BtnCopyOrder_Click(object sender, RoutedEventArgs e) => CopyText(TxtOrderUrl.Text);
    private void BtnCopySale_Click(object sender, RoutedEventArgs e) => CopyText(TxtSaleUrl.Text);
    private void BtnCopyGett_Click(object sender, RoutedEventArgs e) => CopyText(TxtGettUrl.Text);
    private void BtnCopyReports_Click(object sender, RoutedEventArgs e) => CopyText(TxtReportsUrl.Text);
    private void BtnCopyMetabase_Click(object sender, RoutedEventArgs e) => CopyText(TxtMetabaseUrl.Text);
    private void BtnCopyPos_Click(object sender, RoutedEventArgs e) => CopyText(TxtPosUrl.Text);
    private void BtnCopyControl_Click(object sender, RoutedEventArgs e) => CopyText(TxtControlUrl.Text);
    private void BtnCopyAi_Click(object sender, RoutedEventArgs e) => CopyText(TxtAiUrl.Text);

    private void RegenerateQrs()
    {
        // Returns early until the UI is ready and every named text box and image exists.
        if (!_isUiReady || TxtOrderUrl == null || TxtSaleUrl == null || TxtGettUrl == null || TxtReportsUrl == null || TxtMetabaseUrl == null || TxtPosUrl == null || TxtControlUrl == null || TxtAiUrl == null || ImgOrderQr == null || ImgSaleQr == null || ImgGettQr == null || ImgReportsQr == null || ImgMetabaseQr == null || ImgPosQr == null || ImgControlQr == null || ImgAiQr == null)
            return;

        string host = GetHostText();
        // A blank host falls back to the WAN suggestion, then the LAN suggestion, then 127.0.0.1.
        if (string.IsNullOrWhiteSpace(host))
            host = !string.IsNullOrEmpty(_suggestedWan)
                ? _suggestedWan
                : (!string.IsNullOrEmpty(_suggestedLan) ? _suggestedLan : "127.0.0.1");

        string orderUrl   = $"http://{host}:{_port}/api/mobile-app/apk?app=FastOrder";
        string saleUrl    = $"http://{host}:{_port}/api/mobile-app/apk?app=FastSale";
        string gettUrl    = $"http://{host}:{_port}/api/mobile-app/apk?app=FastGett";
        string reportsUrl = $"http://{host}:{_reportsPort}/";
        string metabaseUrl = $"http://{host}:{_metabasePort}/";
        string posUrl     = $"http://{host}:{_port}/api/mobile-app/apk?app=FastPOS";
        string controlUrl = $"http://{host}:{_port}/api/mobile-app/apk?app=FastControl";
        string aiUrl      = $"http://{host}:{_port}/api/mobile-app/apk?app=FastBoss";

        TxtOrderUrl.Text = orderUrl;
        TxtSaleUrl.Text = saleUrl;
        TxtGettUrl.Text = gettUrl;
        TxtReportsUrl.Text = reportsUrl;
        TxtMetabaseUrl.Text = metabaseUrl;
        TxtPosUrl.Text = posUrl;
        TxtControlUrl.Text = controlUrl;
        TxtAiUrl.Text = aiUrl;

        // The second argument chooses the centre logo through GetCenterLogo.
        ImgOrderQr.Source = BuildQrImage(orderUrl, "FastOrder");
        ImgSaleQr.Source = BuildQrImage(saleUrl, "FastSale");
        ImgGettQr.Source = BuildQrImage(gettUrl, "FastGett");
        ImgReportsQr.Source = BuildQrImage(reportsUrl, "Fast-WEB-Reports");
        ImgMetabaseQr.Source = BuildQrImage(metabaseUrl, "Metabase");
        ImgPosQr.Source = BuildQrImage(posUrl, "FastPOS");
        ImgControlQr.Source = BuildQrImage(controlUrl, "FastControl");
        ImgAiQr.Source = BuildQrImage(aiUrl, "FastBoss");
    }

    /// <summary>
    /// Returns null for a blank value or any generation failure, leaving that image empty.
    /// </summary>
    private static BitmapImage? BuildQrImage(string? value, string appName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            using QRCodeGenerator generator = new();
            using QRCodeData qrCodeData = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
            PngByteQRCode qrCode = new(qrCodeData);
            // Draws 16 pixels per module, and the true argument includes the quiet zone border.
            byte[] bitmapBytes = qrCode.GetGraphic(16, true);
            using MemoryStream ms = new(bitmapBytes);
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed when
            // the method returns. Freezing makes the bitmap immutable and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            // The composed image is re-encoded so the method still returns a BitmapImage.
            return ToBitmapImage(OverlayCenterLogo(bitmap, appName));
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource OverlayCenterLogo(BitmapSource qrBitmap, string appName)
    {
        BitmapSource? logo = GetCenterLogo(appName);
        if (logo == null)
            return qrBitmap;

        int width = qrBitmap.PixelWidth;
        int height = qrBitmap.PixelHeight;
        if (width <= 0 || height <= 0)
            return qrBitmap;

        // For a 500-pixel-wide code, the logo is 100 px square and the white disc has a 60 px
        // radius, which leaves a 10 px white ring around the logo. The logo itself is clipped to a
        // 50 px-radius circle.
        double centerLogoSize = Math.Min(width, height) * 0.20;
        double paddingSize = centerLogoSize * 0.6d;
        Point center = new(width / 2d, height / 2d);
        Rect logoRect = new(
            center.X - centerLogoSize / 2d,
            center.Y - centerLogoSize / 2d,
            centerLogoSize,
            centerLogoSize);

        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(qrBitmap, new Rect(0, 0, width, height));
            // The white disc is drawn before the logo, so it covers the QR modules behind the logo
            // area.
            dc.DrawEllipse(Brushes.White, null, center, paddingSize, paddingSize);

            EllipseGeometry clip = new(center, centerLogoSize / 2d, centerLogoSize / 2d);
            dc.PushClip(clip);
            dc.DrawImage(logo, logoRect);
            dc.Pop();
        }

        // Rendering at 96 DPI makes device-independent units equal pixels, so the output matches
        // the QR bitmap's pixel size.
        RenderTargetBitmap rtb = new(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    private static BitmapSource? GetCenterLogo(string appName)
    {
        // A cached null is returned as well, which makes OverlayCenterLogo return the plain QR
        // code.
        if (CachedCenterLogos.TryGetValue(appName, out BitmapSource? cached))
            return cached;

        try
        {
            // FastBoss, FastAI and AI share one icon. Any name not listed, including FastOrder,
            // gets the FastOrder icon.
            string uri = string.Equals(appName, "FastSale", StringComparison.OrdinalIgnoreCase)
                ? "pack://application:,,,/Assets/fastsale-icon.jpg"
                : (string.Equals(appName, "FastGett", StringComparison.OrdinalIgnoreCase)
                    ? "pack://application:,,,/Assets/fastgett-icon.png"
                    : (string.Equals(appName, "Fast-WEB-Reports", StringComparison.OrdinalIgnoreCase)
                        ? "pack://application:,,,/Assets/fastwebreports-icon.jpg"
                        : (string.Equals(appName, "Metabase", StringComparison.OrdinalIgnoreCase)
                            ? "pack://application:,,,/Assets/metabase-icon.jpg"
                            : (string.Equals(appName, "FastPOS", StringComparison.OrdinalIgnoreCase)
                                ? "pack://application:,,,/Assets/fastpos-icon.png"
                                : (string.Equals(appName, "FastControl", StringComparison.OrdinalIgnoreCase)
                                    ? "pack://application:,,,/Assets/fastcontrol-icon.png"
                                    : (string.Equals(appName, "FastBoss", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(appName, "FastAI", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(appName, "AI", StringComparison.OrdinalIgnoreCase)
                                        ? "pack://application:,,,/Assets/fastboss-icon.png"
                                        : "pack://application:,,,/Assets/fastorder-icon.jpg"))))));
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(uri, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            CachedCenterLogos[appName] = bitmap;
            return bitmap;
        }
        catch
        {
            // A failed load is cached as null, so later calls skip the attempt.
            CachedCenterLogos[appName] = null;
            return null;
        }
    }

    /// <summary>
    /// Encodes the source to PNG in memory and decodes it back. OnLoad reads the data fully before
    /// the using block disposes the stream.
    /// </summary>
    private static BitmapImage ToBitmapImage(BitmapSource source)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using MemoryStream ms = new();
        encoder.Save(ms);
        ms.Position = 0;
        BitmapImage image = new();
        image.BeginInit();
        image.StreamSource = ms;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A null text is copied as an empty string. Any clipboard failure is shown as a warning
    /// instead of being thrown.
    /// </summary>
    private static void CopyText(string text)
    {
        try
        {
            Clipboard.SetText(text ?? string.Empty);
            MessageBox.Show("Линкът е копиран.", "Android APP-s", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Неуспешно копиране: {ex.Message}", "Android APP-s", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
