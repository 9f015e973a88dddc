/*
 * Click handlers for the settings window's test and helper buttons. Three of them check outgoing
 * mail: a platform test through an HTTP endpoint, a direct plain-text SMTP send, and an HTML
 * order-template sample. Others cancel the dialog, open the QR and Android-apps windows with the
 * machine's addresses and ports, and probe the API port first on loopback and then through the
 * public IP. Each async test handler disables its own button before its network await, reports
 * every outcome in a message box, and re-enables the button in finally. The handlers read the form
 * controls and the _settings fields, and none of them depends on another having run first.
 */
using Microsoft.Win32;
using MobileDeviceManager.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace MobileDeviceManager;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Asks the platform's test_email endpoint to send a test message to the typed recipients. The
    /// stored platform URL, manager id and API key go in the JSON body as credentials. Every
    /// validation failure returns before any network call.
    /// </summary>
    private async void BtnSendTestEmail_Click(object sender, RoutedEventArgs e)
    {
        // The visibility of the notify checkbox is the gate here, so changing when that checkbox
        // is shown also changes when this test may run.
        if (ChkEmailNotify.Visibility != Visibility.Visible)
        {
            MessageBox.Show("Тестовият е-мейл е достъпен само в Online режим.", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A blank box, or any text from which NormalizeRecipients returns no entries, stops here
        // and puts focus back in the box.
        var recipients = NormalizeRecipients(TxtEmailNotifyRecipients.Text);
        if (recipients.Count == 0)
        {
            MessageBox.Show("Въведете поне един имейл получател.", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtEmailNotifyRecipients.Focus();
            return;
        }

        // Only the first failing address is reported. When all of them pass, FirstOrDefault gives
        // null, which the check below treats as no error.
        var invalid = recipients.FirstOrDefault(x => !IsValidEmail(x));
        if (!string.IsNullOrWhiteSpace(invalid))
        {
            MessageBox.Show($"Невалиден имейл адрес: {invalid}", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtEmailNotifyRecipients.Focus();
            return;
        }

        var baseUrl = _settings.LicensePlatformBaseUrl?.Trim().TrimEnd('/');
        var managerId = _settings.LicensePlatformManagerId?.Trim();
        var apiKey = _settings.LicensePlatformApiKey?.Trim();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(managerId) || string.IsNullOrWhiteSpace(apiKey))
        {
            MessageBox.Show("Липсват данни за връзка с платформата (URL / Manager ID / API Key).\nСтартирайте онлайн синхронизация и опитайте отново.", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabling before the first await stops a second click from starting a parallel request.
        // The finally block re-enables the button on every path, including the returns inside try.
        BtnSendTestEmail.IsEnabled = false;
        try
        {
            var payload = new JObject
            {
                ["manager_id"] = managerId,
                ["api_key"] = apiKey,
                ["recipients"] = new JArray(recipients.ToArray())
            };

            using var httpReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/test_email.php")
            {
                Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json")
            };
            using var resp = await EmailTestHttp.SendAsync(httpReq);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Error bodies are cut to 350 characters plus "..." so the box stays readable. A
                // 1000-character error page shows only its first 350.
                var snippet = body.Length > 350 ? body[..350] + "..." : body;
                MessageBox.Show($"Платформата върна HTTP {(int)resp.StatusCode}.\n{snippet}", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A success status whose body is not a JSON object makes Parse throw, and the catch
            // below then reports it.
            var root = JObject.Parse(body);
            // Only a JSON true counts as success. A missing "ok" gives null, which is not equal to
            // true.
            var ok = root["ok"]?.Value<bool>() == true;
            if (ok)
            {
                // If the reply omits sent or total, each falls back to the recipient count, so
                // three recipients with no counts show 3/3.
                var sent = root["sent"]?.Value<int>() ?? recipients.Count;
                var total = root["total"]?.Value<int>() ?? recipients.Count;
                MessageBox.Show($"Тестовият е-мейл е изпратен ({sent}/{total}).", "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var err = root["error"]?.Value<string?>() ?? "Неуспешно изпращане.";
            MessageBox.Show(err, "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and JSON errors all end here with the exception message.
            MessageBox.Show("Грешка при тестов е-мейл: " + ex.Message, "Тестов е-мейл", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnSendTestEmail.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends a plain-text message directly over SMTP, using the values now in the form controls
    /// rather than _settings. This lets unsaved edits be tried.
    /// </summary>
    private async void BtnTestSmtp_Click(object sender, RoutedEventArgs e)
    {
        var host = TxtSmtpHost.Text?.Trim() ?? string.Empty;
        // The port falls back to 587 when the text is blank, not a number, zero or negative: "abc"
        // gives 587, while "465" gives 465.
        var port = int.TryParse(TxtSmtpPort.Text?.Trim(), out var p) && p > 0 ? p : 587;
        var useSsl = ChkSmtpSsl.IsChecked == true;
        var user = TxtSmtpUser.Text?.Trim() ?? string.Empty;
        // The password is not trimmed, unlike the other fields, so leading or trailing spaces stay
        // part of the credential.
        var pass = TxtSmtpPassword.Password ?? string.Empty;
        var fromEmail = TxtSmtpFromEmail.Text?.Trim() ?? string.Empty;
        var fromName = TxtSmtpFromName.Text?.Trim() ?? string.Empty;
        // With no test recipient, the message goes to the From address itself.
        var toEmail = TxtSmtpTestRecipient.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(toEmail))
        {
            toEmail = fromEmail;
        }

        // The password is not among the required fields, so an empty password passes this check
        // and goes to the server as is.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(fromEmail))
        {
            MessageBox.Show("Попълнете SMTP Host, SMTP User и From e-mail.", "Тест SMTP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!IsValidEmail(fromEmail))
        {
            MessageBox.Show("Невалиден From e-mail.", "Тест SMTP", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtSmtpFromEmail.Focus();
            return;
        }

        if (!IsValidEmail(toEmail))
        {
            MessageBox.Show("Невалиден e-mail в Тест получател.", "Тест SMTP", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtSmtpTestRecipient.Focus();
            return;
        }

        BtnTestSmtp.IsEnabled = false;
        try
        {
            // The client and the message are disposed when the method ends, through using
            // declarations. EnableSsl follows the checkbox.
            using var client = new SmtpClient(host, port)
            {
                EnableSsl = useSsl,
                Credentials = new System.Net.NetworkCredential(user, pass)
            };

            using var msg = new MailMessage
            {
                From = new MailAddress(fromEmail, fromName, Encoding.UTF8),
                Subject = "SMTP тест от MobileDeviceManager",
                SubjectEncoding = Encoding.UTF8,
                Body = $"Това е тестово съобщение.\nДата: {DateTime.Now:dd.MM.yyyy HH:mm:ss}",
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = false
            };
            msg.To.Add(toEmail);

            // Authentication, connection and TLS failures all surface as exceptions and are caught
            // below.
            await client.SendMailAsync(msg);
            MessageBox.Show("Тестовият SMTP e-mail е изпратен до: " + toEmail, "Тест SMTP", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Грешка при SMTP тест:\n" + ex.Message, "Тест SMTP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnTestSmtp.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a sample order e-mail from fixed test values and sends it with the same SMTP fields
    /// and fallbacks as the plain SMTP test. The body comes from the chosen HTML template file when
    /// one exists, else from a built-in layout.
    /// </summary>
    private async void BtnTestClientTemplateEmail_Click(object sender, RoutedEventArgs e)
    {
        var host = TxtSmtpHost.Text?.Trim() ?? string.Empty;
        var port = int.TryParse(TxtSmtpPort.Text?.Trim(), out var p) && p > 0 ? p : 587;
        var useSsl = ChkSmtpSsl.IsChecked == true;
        var user = TxtSmtpUser.Text?.Trim() ?? string.Empty;
        var pass = TxtSmtpPassword.Password ?? string.Empty;
        var fromEmail = TxtSmtpFromEmail.Text?.Trim() ?? string.Empty;
        var fromName = TxtSmtpFromName.Text?.Trim() ?? string.Empty;
        var toEmail = TxtSmtpTestRecipient.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(toEmail))
        {
            toEmail = fromEmail;
        }

        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(fromEmail))
        {
            MessageBox.Show("Попълнете SMTP Host, SMTP User и From e-mail.", "Тест клиентски шаблон", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // One combined check: the message does not say which address failed, and focus is not
        // moved.
        if (!IsValidEmail(fromEmail) || !IsValidEmail(toEmail))
        {
            MessageBox.Show("Проверете e-mail адресите (From e-mail и Тест получател).", "Тест клиентски шаблон", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An empty path or a missing file falls through to the built-in layout, not to an error.
        var templatePath = TxtOrderEmailTemplatePath.Text?.Trim() ?? string.Empty;
        var subjectTpl = TxtOrderEmailSubject.Text?.Trim();
        if (string.IsNullOrWhiteSpace(subjectTpl))
        {
            // The default subject keeps the document_number placeholder, so it is filled like a
            // typed subject.
            subjectTpl = "Поръчка № {{document_number}}";
        }

        // The sample number is a twelve-digit local timestamp. The invariant culture keeps its
        // digits fixed whatever the user's locale.
        var sampleNumber = DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        var sampleDate = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        const string samplePartner = "Тест Клиент";
        const string sampleObject = "Тест Обект";
        const string sampleSupplier = "Тест Доставчик ООД";
        const string sampleOrderedBy = "Тест Потребител";
        // Raw HTML for one table row that is inserted for {{rows}}, so a template should place
        // that placeholder inside a table body. Quantity 2 at 12.50 gives 25.00, matching
        // sampleTotal.
        const string sampleRows = "<tr><td>1</td><td>TEST-001</td><td>Тестова стока</td><td style='text-align:right'>2</td><td style='text-align:right'>12.50</td><td style='text-align:right'>25.00</td></tr>";
        const string sampleTotal = "25.00";
        const string sampleNote = "Това е тестово съобщение за HTML шаблон.";

        string bodyHtml;
        // File.Exists also returns false for a path the process cannot access, which likewise
        // selects the built-in layout.
        if (!string.IsNullOrWhiteSpace(templatePath) && File.Exists(templatePath))
        {
            string tpl;
            try
            {
                tpl = await File.ReadAllTextAsync(templatePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A template that exists but cannot be read (locked, no rights) is reported like a
                // failed send instead of escaping this handler.
                MessageBox.Show("Грешка при тест клиентски шаблон:\n" + ex.Message, "Тест клиентски шаблон", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Matching is case-insensitive, so {{DATE}} is filled too. Each Replace substitutes
            // every occurrence, and any placeholder not listed here stays as literal text in the
            // sent HTML.
            bodyHtml = tpl
                .Replace("{{document_number}}", sampleNumber, StringComparison.OrdinalIgnoreCase)
                .Replace("{{date}}", sampleDate, StringComparison.OrdinalIgnoreCase)
                .Replace("{{supplier_company}}", sampleSupplier, StringComparison.OrdinalIgnoreCase)
                .Replace("{{partner_name}}", samplePartner, StringComparison.OrdinalIgnoreCase)
                .Replace("{{object_name}}", sampleObject, StringComparison.OrdinalIgnoreCase)
                .Replace("{{ordered_by}}", sampleOrderedBy, StringComparison.OrdinalIgnoreCase)
                .Replace("{{rows}}", sampleRows, StringComparison.OrdinalIgnoreCase)
                .Replace("{{total}}", sampleTotal, StringComparison.OrdinalIgnoreCase)
                .Replace("{{note}}", sampleNote, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // The built-in layout shows the same sample values. Its six header columns match the
            // six cells of sampleRows.
            bodyHtml = $"<!doctype html><html><body style='font-family:Segoe UI,Arial,sans-serif;font-size:13px;'>\n" +
                       $"<h2>Поръчка № {sampleNumber}</h2>\n" +
                       $"<div><b>Дата:</b> {sampleDate}</div>\n" +
                       $"<div><b>Доставчик:</b> {sampleSupplier}</div>\n" +
                       $"<div><b>Клиент:</b> {samplePartner}</div>\n" +
                       $"<div><b>Обект:</b> {sampleObject}</div>\n" +
                       $"<div><b>Потребител:</b> {sampleOrderedBy}</div>\n" +
                       $"<table style='width:100%;border-collapse:collapse;margin-top:10px'>\n" +
                       $"<thead><tr><th style='border:1px solid #ccc;padding:6px'>#</th><th style='border:1px solid #ccc;padding:6px'>Код</th><th style='border:1px solid #ccc;padding:6px'>Име</th><th style='border:1px solid #ccc;padding:6px'>Кол-во</th><th style='border:1px solid #ccc;padding:6px'>Цена</th><th style='border:1px solid #ccc;padding:6px'>Сума</th></tr></thead>\n" +
                       $"<tbody>{sampleRows}</tbody></table>\n" +
                       $"<div style='margin-top:10px;text-align:right'><b>Общо: {sampleTotal}</b></div>\n" +
                       $"<div style='margin-top:10px'><b>Забележка:</b> {sampleNote}</div>\n" +
                       "</body></html>";
        }

        // Only three placeholders are filled in the subject; others such as {{total}} are sent as
        // typed.
        var subject = subjectTpl
            .Replace("{{document_number}}", sampleNumber, StringComparison.OrdinalIgnoreCase)
            .Replace("{{date}}", sampleDate, StringComparison.OrdinalIgnoreCase)
            .Replace("{{partner_name}}", samplePartner, StringComparison.OrdinalIgnoreCase);

        BtnTestClientTemplateEmail.IsEnabled = false;
        try
        {
            using var client = new SmtpClient(host, port)
            {
                EnableSsl = useSsl,
                Credentials = new System.Net.NetworkCredential(user, pass)
            };

            using var msg = new MailMessage
            {
                From = new MailAddress(fromEmail, fromName, Encoding.UTF8),
                Subject = subject,
                SubjectEncoding = Encoding.UTF8,
                Body = bodyHtml,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true
            };
            msg.To.Add(toEmail);

            await client.SendMailAsync(msg);
            MessageBox.Show("Тестовият клиентски HTML e-mail е изпратен до: " + toEmail, "Тест клиентски шаблон", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Грешка при тест клиентски шаблон:\n" + ex.Message, "Тест клиентски шаблон", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnTestClientTemplateEmail.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult is valid only when this window was opened with ShowDialog, and the
        // caller then receives false.
        DialogResult = false;
        Close();
    }

    private async void BtnQrConnection_Click(object sender, RoutedEventArgs e)
    {
        // The external address lookup is awaited before the window is built, so the QR window
        // appears only after that lookup completes. The owner falls back to this window when it
        // has none.
        var lanIp = ManagerNetworkInfo.GetLocalIpv4Address();
        var wanIp = await ManagerNetworkInfo.GetExternalIpAsync();
        var port = GetActivePort();
        var owner = Owner ?? this;
        var qrWindow = new QrSetupWindow(lanIp, wanIp, string.Empty, port)
        {
            Owner = owner
        };
        qrWindow.ShowDialog();
    }

    private async void BtnAndroidApps_Click(object sender, RoutedEventArgs e)
    {
        var lanIp = ManagerNetworkInfo.GetLocalIpv4Address();
        var wanIp = await ManagerNetworkInfo.GetExternalIpAsync();
        var port = GetActivePort();
        var owner = Owner ?? this;
        // 3000 and 3010 are the default values passed to ReadOptionalPort for the two report
        // ports.
        var fastLight = ReadOptionalPort(TxtFastWebReportsLightPort, 3000);
        var fastMb = ReadOptionalPort(TxtFastWebReportsMetabasePort, 3010);
        var w = new AndroidAppsWindow(lanIp, wanIp, string.Empty, port, fastLight, fastMb) { Owner = owner };
        w.ShowDialog();
    }

    /// <summary>
    /// Tests the API port in two stages: loopback first, then the same port through the public IP.
    /// Each outcome shows its own message and returns, and the port test stops at the first stage
    /// that settles the result.
    /// </summary>
    private async void BtnTestPort_Click(object sender, RoutedEventArgs e)
    {
        var port = GetActivePort();
        var localIp = ManagerNetworkInfo.GetLocalIpv4Address();

        BtnTestPort.IsEnabled = false;
        try
        {
            // 1) Локален API (от този компютър)
            var localInfo = $"http://127.0.0.1:{port}/api/manager/info";
            // A reply with an error status means something answered on the port. An exception,
            // such as a refused connection or a timeout, means no connection at all, so the two
            // cases get different advice.
            try
            {
                var localResp = await PortTestHttp.GetAsync(localInfo);
                if (!localResp.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        $"API не отговаря локално на порт {port}.\n\n" +
                        "Стартирайте API от Мениджъра (или включете „Автоматично стартиране на API“) и опитайте отново.",
                        "Тест на порта",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            catch
            {
                // This bare catch turns any exception from the loopback request into the
                // no-connection warning.
                MessageBox.Show(
                    $"Няма връзка до API на порт {port} на този компютър.\n\n" +
                    $"Стартирайте API от Мениджъра и проверете защитната стена за „MobileDeviceManager“ / порт {port}.",
                    "Тест на порта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 2) Публичен IP → същият порт (thin клиент). NAT може да е OK, без hairpin да не мине от LAN.
            var wanIp = await ManagerNetworkInfo.GetExternalIpAsync();
            // Both empty and "-" count as no public address. In either case only the local success
            // is reported.
            if (string.IsNullOrWhiteSpace(wanIp) || wanIp == "-")
            {
                MessageBox.Show(
                    "Локалният API отговаря.\n\n" +
                    "Не успяхме да определим публичен IP (няма интернет / api.ipify.org).\n" +
                    "За тест на пренасочването използвайте телефон с мобилни данни или https://www.yougetsignal.com/tools/open-ports/",
                    "Тест на порта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A request from inside the LAN to its own public address succeeds only if the router
            // loops it back. The failure messages below therefore use the information icon,
            // because failure here does not prove that forwarding is missing.
            var wanInfo = $"http://{wanIp}:{port}/api/manager/info";
            try
            {
                var wanResp = await PortTestHttp.GetAsync(wanInfo);
                if (wanResp.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        $"Успешен тест през публичен IP ({wanIp}) — порт {port} е достъпен отвън (или рутерът поддържа hairpin).",
                        "Тест на порта",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Both this error-status case and the exception below state the expected
                // forwarding rule, external port to localIp on the same port.
                MessageBox.Show(
                    "Локалният API отговаря, но заявката през публичния IP не мина от този компютър.\n\n" +
                    "Това е често при рутери без hairpin NAT — не значи непременно липсва forwarding.\n\n" +
                    $"Проверете пренасочване: външен порт {port} → {localIp}:{port}.\n" +
                    "Тествайте от телефон извън Wi‑Fi (мобилни данни) или онлайн port checker.",
                    "Тест на порта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            catch
            {
                MessageBox.Show(
                    "Локалният API отговаря, но връзката до публичния адрес от този компютър не успя.\n\n" +
                    "При много рутери това е нормално (няма „обратно“ към собствения WAN от LAN).\n\n" +
                    $"Очаквано пренасочване: порт {port} → {localIp}:{port}.\n" +
                    "Потвърдете от телефон с мобилни данни или външен инструмент за отворени портове.",
                    "Тест на порта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
        }
        finally
        {
            // Runs after every return above, so the button never stays disabled.
            BtnTestPort.IsEnabled = true;
        }
    }
}
