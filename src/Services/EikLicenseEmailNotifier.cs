/*
 * Sends one HTML e-mail per EIK, expiry date and threshold when a licence is 30, 7 or 1 day(s)
 * from expiring, through SmtpClient with values from AppSettings. TryNotify checks in order that
 * notifications are enabled, that there are recipients and SMTP host, user and sender, that the
 * EIK and date parse, that today is a threshold day and that no marker exists yet; a failed check
 * returns without sending. After a send it stores a marker in EikLicenseEmailSentMarkers and saves
 * the settings, so repeating the call for the same threshold sends nothing. TableReady is false
 * for missing SMTP settings, bad input and send errors.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace MobileDeviceManager.Services;

public static class EikLicenseEmailNotifier
{
    /// <summary>
    /// Thresholds, in days left, on which a notice is sent.
    /// </summary>
    private static readonly int[] NotifyDays = [30, 7, 1];

    /// <summary>
    /// A daysLeftHint of 1, 7 or 30 overrides the computed day count; any other hint, including
    /// null, is ignored.
    /// </summary>
    public static (bool TableReady, bool Sent, string Message) TryNotify(
        AppSettings settings,
        string bulstat,
        string company,
        string validUntilRaw,
        int? daysLeftHint)
    {
        if (!settings.EmailNotifyEnabled)
            return (true, false, "Email известяването е изключено.");

        var recipients = SplitEmails(settings.EmailNotifyRecipients);
        if (recipients.Count == 0)
            return (true, false, "Няма получатели за известяване.");

        if (string.IsNullOrWhiteSpace(settings.SmtpHost) ||
            string.IsNullOrWhiteSpace(settings.SmtpUser) ||
            string.IsNullOrWhiteSpace(settings.SmtpFromEmail))
            return (false, false, "Липсват SMTP настройки.");

        var eik = NormalizeEik(bulstat);
        if (string.IsNullOrWhiteSpace(eik))
            return (false, false, "Липсва ЕИК.");

        if (!TryParseDate(validUntilRaw, out var validUntil))
            return (false, false, "Невалидна дата на лиценз.");

        // Whole calendar days from today: expiry on the 17th with today the 10th gives 7.
        var daysLeft = (validUntil.Date - DateTime.Today).Days;
        if (daysLeftHint is 1 or 7 or 30)
            daysLeft = daysLeftHint.Value;

        if (!NotifyDays.Contains(daysLeft))
            return (true, false, $"Днес не е ден за известяване (остават {daysLeft} дни).");

        // Marker format "EIK|yyyy-MM-dd|days", so one licence gets at most three markers, and a
        // renewed licence with a new date starts with none.
        var markerKey = $"{eik}|{validUntil:yyyy-MM-dd}|{daysLeft}";
        var sent = SplitMarkers(settings.EikLicenseEmailSentMarkers);
        if (sent.Contains(markerKey, StringComparer.OrdinalIgnoreCase))
            return (true, false, "Вече е изпратено за този праг.");

        var companyLabel = string.IsNullOrWhiteSpace(company) ? "—" : company.Trim();
        var days = daysLeft;
        var dateStr = validUntil.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        // A value of 30 takes the default branch.
        var subject = days switch
        {
            1 => $"Fast-EDI: лицензът изтича утре ({dateStr})",
            7 => $"Fast-EDI: лицензът изтича след 7 дни ({dateStr})",
            _ => $"Fast-EDI: лицензът изтича след {days} дни ({dateStr})",
        };
        // Company, EIK and date are HTML-encoded before they go into the body; days is an int.
        var htmlBody =
            $"<p>Уведомление за изтичащ абонамент <b>Fast-EDI</b>.</p>" +
            $"<p><b>Фирма:</b> {WebUtility.HtmlEncode(companyLabel)}<br/>" +
            $"<b>ЕИК:</b> {WebUtility.HtmlEncode(eik)}<br/>" +
            $"<b>Валиден до:</b> {WebUtility.HtmlEncode(dateStr)}<br/>" +
            $"<b>Остават:</b> {days} ден/дни</p>" +
            $"<p>Свържете се с Примерна Фирма ООД (support.example) за подновяване.</p>";

        try
        {
            // A port of zero or less falls back to 587, and a null password is sent as empty.
            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort <= 0 ? 587 : settings.SmtpPort)
            {
                EnableSsl = settings.SmtpEnableSsl,
                Credentials = new NetworkCredential(settings.SmtpUser, settings.SmtpPassword ?? string.Empty),
            };
            using var msg = new MailMessage
            {
                From = new MailAddress(settings.SmtpFromEmail, settings.SmtpFromName ?? string.Empty, Encoding.UTF8),
                Subject = subject,
                SubjectEncoding = Encoding.UTF8,
                Body = htmlBody,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true,
            };
            foreach (var to in recipients)
                msg.To.Add(to);
            // A send failure is caught below and returned as its message, and no marker is stored.
            client.Send(msg);

            sent.Add(markerKey);
            // Only the 48 markers with the latest expiry dates are kept, so markers of licences that
            // expired first are dropped before the one just sent.
            settings.EikLicenseEmailSentMarkers = string.Join(";", sent.OrderByDescending(x => x[(x.IndexOf('|') + 1)..]).Take(48));
            settings.Save();
            return (true, true, "Изпратено.");
        }
        catch (Exception ex)
        {
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// Splits on ';' and line breaks, trims, drops blanks and removes duplicates
    /// case-insensitively.
    /// </summary>
    private static HashSet<string> SplitMarkers(string? raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return set;
        foreach (var x in raw.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = x.Trim();
            if (t.Length > 0)
                set.Add(t);
        }
        return set;
    }

    private static List<string> SplitEmails(string? raw)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
            return list;
        // Commas, semicolons and line breaks all separate addresses; parts without '@' are dropped
        // and duplicates are removed case-insensitively.
        foreach (var part in Regex.Split(raw.Replace(',', ';').Replace('\r', '\n'), @"[;\n]+"))
        {
            var t = part.Trim();
            if (t.Length > 0 && t.Contains('@'))
                list.Add(t);
        }
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Upper-cases, strips a leading "BG" and keeps only digits, so " bg 123-456 " becomes
    /// "123456".
    /// </summary>
    private static string NormalizeEik(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var t = raw.Trim().ToUpperInvariant();
        if (t.StartsWith("BG", StringComparison.Ordinal))
            t = t[2..];
        return new string(t.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Tries "yyyy-MM-dd", then "dd.MM.yyyy", then a general invariant-culture parse that assumes
    /// local time.
    /// </summary>
    private static bool TryParseDate(string? raw, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var t = raw.Trim();
        if (DateTime.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;
        if (DateTime.TryParseExact(t, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;
        return DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date);
    }
}
