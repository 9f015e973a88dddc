/*
 * Polls the database for new orders. For each one it prints an HTML template filled with the
 * order's data, e-mails it to the partner, or both, and then marks the order's lines handled so
 * that later reads skip them. ReloadFromSettings, which Start also calls, cancels any running poll
 * loop and starts a new one on a thread-pool task when printing or e-mail is enabled. Stop cancels
 * the loop and waits for a print in progress. Printing runs on its own STA thread with a hidden
 * form and WebView2, one print at a time, and every step appends one line to a daily orders log.
 */
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace MobileDeviceManager.Services;

/// <summary>
/// Следи новите поръчки (документ 7 — Направена поръчка), печата ги безшумно и/или ги праща на клиента по имейл,
/// маркира ги в ERP (SrcDocID) и записва всяка стъпка в orders-*.log.
/// </summary>
public sealed class OrderAutoPrintService
{
    /// <summary>
    /// Serializes appends to the shared daily log file across all instances and threads.
    /// </summary>
    private static readonly object LogSync = new();
    /// <summary>
    /// Allows one print at a time in the whole process. Stop also takes it to wait out a print in
    /// progress.
    /// </summary>
    private static readonly object PrintSync = new();
    /// <summary>
    /// When this passes, the waiting caller reports a timeout. The print thread is a background
    /// thread, so it does not hold up process exit.
    /// </summary>
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromMinutes(2);

    private readonly TelbebexDbService _db;
    private readonly Action<string> _status;
    private readonly Action<long> _orderPrinted;
    /// <summary>
    /// Guards _cts, _startConnection and _startLastId, which are shared between reloads and the
    /// poll loops.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the order numbers this instance has already taken. It is never cleared, so an order
    /// that shows up again, for example after a failed mark, is not processed twice while the
    /// process runs.
    /// </summary>
    private readonly HashSet<long> _handled = new();
    private CancellationTokenSource? _cts;
    // Orders already in the ERP when polling starts are not new: only lines after this ID (read on
    // that connection) count. A reload of running polling on the same database keeps it.
    private string? _startConnection;
    private long _startLastId;

    public OrderAutoPrintService(TelbebexDbService db, Action<string> status, Action<long> orderPrinted)
    {
        _db = db;
        _status = status;
        _orderPrinted = orderPrinted;
    }

    /// <summary>Папка на orders-*.log (същата като за ManagerLog).</summary>
    public static string GetLogsDirectoryPath() =>
        ManagerLog.LogDirectory() ?? Path.Combine(AppSettings.AppDataDir, "logs");

    public void Start() => ReloadFromSettings();

    /// <summary>Спира текущото следене и го пуска отново със записаните настройки (ако печатът или имейлът са включени).</summary>
    public void ReloadFromSettings()
    {
        var settings = AppSettings.Load();
        lock (_gate)
        {
            // With no loop running, the old baseline is forgotten and the next loop reads a fresh
            // one. During a reload of a running loop, the baseline is kept for reuse when the
            // connection is the same.
            if (_cts == null)
                _startConnection = null;
            _cts?.Cancel();
            _cts = null;
            // With both features off, the old loop is cancelled and no new one starts.
            if (!settings.AutoPrintOrdersEnabled && !settings.OrderEmailEnabled)
                return;
            var cts = new CancellationTokenSource();
            _cts = cts;
            // Each loop captures its own token, so cancelling the previous loop never stops the
            // new one. Because cancelling does not wait, an old loop can briefly overlap the new
            // one.
            _ = Task.Run(() => PollLoopAsync(settings, cts.Token));
        }
    }

    /// <summary>Спира следенето и изчаква започнат печат.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
        }
        // The print thread never calls back into the UI, so waiting here cannot deadlock.
        lock (PrintSync) { }
    }

    /// <summary>Печата веднага поръчка № <paramref name="acct"/> с дадените настройки (тест от настройките).</summary>
    public static bool TryPrintNow(AppSettings settings, long acct, out string message, out string errorDetails)
    {
        OrderForPrint? order;
        try
        {
            // A separate database service is built from the given settings instead of _db, so the
            // test reads with the settings passed in, which need not be the saved ones.
            var db = new TelbebexDbService();
            db.SetConnectionString(settings.SqlServer, settings.SqlDatabase, settings.SqlUser, settings.SqlPassword, settings.SqlWindowsAuth);
            db.SetOperationsColumns(settings.OperationsColumns);
            // Blocks the caller until the read completes.
            order = db.GetOrderForPrintAsync(acct).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            message = "Грешка при четене на поръчката от базата: " + ex.Message;
            errorDetails = ex.ToString();
            WriteLog(acct, "print", false, null, message);
            return false;
        }

        if (order == null)
        {
            message = $"Поръчка № {DocumentNumber(acct)} (документ 7) не е намерена.";
            errorDetails = message;
            WriteLog(acct, "print", false, null, message);
            return false;
        }

        // A test print does not mark the order or add it to _handled, so it does not affect the
        // polling.
        var error = PrintOrder(settings, order);
        WriteLog(acct, "print", error == null, order.EnteredAt, error ?? "тестов печат");
        message = error ?? $"Поръчка № {DocumentNumber(acct)} е отпечатана.";
        errorDetails = error ?? "";
        return error == null;
    }

    private async Task PollLoopAsync(AppSettings settings, CancellationToken ct)
    {
        // A poll interval of zero or less falls back to 5 seconds.
        var interval = TimeSpan.FromSeconds(settings.AutoPrintPollSeconds > 0 ? settings.AutoPrintPollSeconds : 5);
        var connectionString = TelbebexDbService.ConnectionStringFor(settings);
        _db.SetOperationsColumns(settings.OperationsColumns);
        long? lastIdAtStart = null;
        lock (_gate)
        {
            // The stored baseline is reused only when it was taken on this same connection string.
            // After a switch to another database, the first pass reads a new baseline.
            if (_startConnection == connectionString)
                lastIdAtStart = _startLastId;
        }
        string? lastError = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each pass runs with this loop's connection string on the shared _db for the
                // duration of the block.
                using (_db.UseConnectionString(connectionString))
                {
                    if (lastIdAtStart == null)
                    {
                        // The first successful pass records the highest order line ID, so orders
                        // already present are never printed. If this read throws, the baseline
                        // stays null and the next pass tries again.
                        lastIdAtStart = await _db.GetLastOrderOperationIdAsync();
                        lock (_gate)
                        {
                            _startConnection = connectionString;
                            _startLastId = lastIdAtStart.Value;
                        }
                    }
                    // Null filter lists become empty lists, which means no filtering.
                    var accts = await _db.GetNewOrderAcctsAsync(lastIdAtStart.Value,
                        settings.TrackedObjectIds ?? new List<int>(),
                        settings.TrackedPartnerGroupCodes ?? new List<string>(),
                        settings.AutoPrintSortBy, settings.AutoPrintSortDescending);
                    foreach (var acct in accts)
                    {
                        if (ct.IsCancellationRequested)
                            break;
                        // The check before the read skips known orders cheaply. The Add after the
                        // await catches an order that an overlapping loop took in the meantime.
                        lock (_handled)
                        {
                            if (_handled.Contains(acct))
                                continue;
                        }
                        // If this read throws, the order is not yet in _handled, so a later pass
                        // retries it.
                        var order = await _db.GetOrderForPrintAsync(acct);
                        lock (_handled)
                        {
                            if (!_handled.Add(acct))
                                continue;
                        }
                        // An order that returned null (no lines) stays in _handled and is not
                        // retried by this instance.
                        if (order != null)
                            await HandleOrderAsync(settings, order);
                    }
                }
                // Clearing the last error after a good pass means the same error is logged again
                // if it comes back later.
                lastError = null;
            }
            catch (Exception ex)
            {
                // A lasting fault (e.g. SQL down) is logged once, not on every poll.
                if (ex.Message != lastError)
                    ManagerLog.Warn("Авто печат на поръчки: " + ex.Message);
                lastError = ex.Message;
            }

            try
            {
                // A cancelled token ends the delay at once, so the loop exits without waiting a
                // full interval.
                await Task.Delay(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task HandleOrderAsync(AppSettings settings, OrderForPrint order)
    {
        // The order is marked when at least one enabled channel succeeds, and a failure in the
        // other channel is then not retried. When every enabled channel fails, the order stays
        // unmarked.
        var handled = false;
        if (settings.AutoPrintOrdersEnabled)
        {
            var error = PrintOrder(settings, order);
            // On success the reason is null, so the log line has an empty reason field.
            WriteLog(order.Acct, "print", error == null, order.EnteredAt, error);
            if (error == null)
            {
                _status($"Отпечатана поръчка № {DocumentNumber(order.Acct)}");
                _orderPrinted(order.Acct);
                handled = true;
            }
            else
            {
                _status($"Неуспешен печат на поръчка № {DocumentNumber(order.Acct)}: {error}");
            }
        }

        if (settings.OrderEmailEnabled)
        {
            var error = await SendOrderEmailAsync(settings, order);
            // On success the logged reason is the partner's address, which records where the mail
            // went.
            WriteLog(order.Acct, "email", error == null, order.EnteredAt, error ?? order.PartnerEmail);
            handled |= error == null;
        }

        if (!handled)
            return;
        try
        {
            // If marking throws, the failure is only logged. The order stays in _handled here, and
            // after a restart it lies at or below the new baseline, so it is not picked up again
            // either way.
            var marked = await _db.MarkOrderHandledAsync(order.Acct);
            WriteLog(order.Acct, "mark_srcdocid", true, order.EnteredAt, $"SrcDocID={TelbebexDbService.OrderHandledSrcDocId}, редове: {marked}");
        }
        catch (Exception ex)
        {
            WriteLog(order.Acct, "mark_srcdocid", false, order.EnteredAt, ex.Message);
        }
    }

    /// <summary>Fills the print template and prints it; returns null on success, else the reason.</summary>
    private static string? PrintOrder(AppSettings settings, OrderForPrint order)
    {
        try
        {
            // An empty path uses the built-in template. A configured path that does not exist
            // throws, and the message becomes the returned error.
            var path = (settings.AutoPrintReportPath ?? "").Trim();
            var template = File.ReadAllText(path.Length > 0 ? path : BuiltInTemplatePath(), Encoding.UTF8);
            return PrintHtml(FillTemplate(template, order), (settings.AutoPrintPrinterName ?? "").Trim());
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>The built-in template, copied beside the executable.</summary>
    private static string BuiltInTemplatePath() =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderTemplate.html");

    /// <summary>
    /// Pads to ten digits, so acct 123 becomes "0000000123".
    /// </summary>
    private static string DocumentNumber(long acct) => acct.ToString("0000000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Placeholders match case-insensitively. Text fields are HTML-encoded, while item rows, VAT
    /// rows and money amounts come from the helper ready to insert. Placeholders missing from the
    /// template are simply not replaced.
    /// </summary>
    private static string FillTemplate(string template, OrderForPrint order)
    {
        var summary = InvoiceHtmlTemplateHelper.ComputeVatSummary(order.Lines);
        return template
            .Replace("{{document_number}}", DocumentNumber(order.Acct), StringComparison.OrdinalIgnoreCase)
            .Replace("{{date}}", order.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{{supplier_company}}", WebUtility.HtmlEncode(order.SupplierCompany), StringComparison.OrdinalIgnoreCase)
            .Replace("{{partner_name}}", WebUtility.HtmlEncode(order.PartnerName), StringComparison.OrdinalIgnoreCase)
            .Replace("{{object_name}}", WebUtility.HtmlEncode(order.ObjectName), StringComparison.OrdinalIgnoreCase)
            .Replace("{{ordered_by}}", WebUtility.HtmlEncode(order.OrderedBy), StringComparison.OrdinalIgnoreCase)
            .Replace("{{rows}}", InvoiceHtmlTemplateHelper.BuildItemRowsHtml(order.Lines), StringComparison.OrdinalIgnoreCase)
            .Replace("{{tax_base}}", InvoiceHtmlTemplateHelper.FormatMoney(summary.TaxBaseTotal), StringComparison.OrdinalIgnoreCase)
            .Replace("{{vat_rows}}", InvoiceHtmlTemplateHelper.BuildVatSummaryRowsHtml(summary), StringComparison.OrdinalIgnoreCase)
            .Replace("{{total}}", InvoiceHtmlTemplateHelper.FormatMoney(summary.GrandTotal), StringComparison.OrdinalIgnoreCase)
            .Replace("{{note}}", WebUtility.HtmlEncode(order.Note), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads the HTML into a WebView2 on a non-activating <see cref="SilentPrintForm"/> (own STA thread) and prints
    /// it without a dialog on the named printer (empty = the default printer). Returns null on success.
    /// </summary>
    private static string? PrintHtml(string html, string printerName)
    {
        // PrintSync is held through the whole print and the wait for it, so concurrent callers
        // queue here.
        lock (PrintSync)
        {
            string? error = null;
            var thread = new Thread(() =>
            {
                // The form has no border and no taskbar entry and sits far off-screen, so nothing
                // shows, yet the form still raises Shown once its message loop runs.
                using var form = new SilentPrintForm
                {
                    FormBorderStyle = WinForms.FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = WinForms.FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000),
                    Size = new System.Drawing.Size(800, 1100)
                };
                var view = new WebView2 { Dock = WinForms.DockStyle.Fill };
                form.Controls.Add(view);
                // Runs on the print thread's message loop. The finally block closes the form,
                // which ends Application.Run and lets the thread exit so Join returns.
                form.Shown += async (_, _) =>
                {
                    try
                    {
                        await view.EnsureCoreWebView2Async();
                        var loaded = new TaskCompletionSource<bool>();
                        // The handler is attached before NavigateToString so the completion cannot
                        // be missed.
                        view.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                        view.CoreWebView2.NavigateToString(html);
                        if (!await loaded.Task)
                        {
                            error = "Шаблонът не се зареди за печат.";
                            return;
                        }
                        var printSettings = view.CoreWebView2.Environment.CreatePrintSettings();
                        // With headers and footers off, the page holds only the template.
                        printSettings.ShouldPrintHeaderAndFooter = false;
                        if (printerName.Length > 0)
                            printSettings.PrinterName = printerName;
                        var status = await view.CoreWebView2.PrintAsync(printSettings);
                        if (status == CoreWebView2PrintStatus.PrinterUnavailable)
                            error = $"Принтерът „{(printerName.Length > 0 ? printerName : "по подразбиране")}“ не е достъпен.";
                        else if (status != CoreWebView2PrintStatus.Succeeded)
                            error = "Печатът е неуспешен.";
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                    finally
                    {
                        form.Close();
                    }
                };
                // Gives the thread the message loop that the form and WebView2 need, and blocks
                // until the form closes.
                WinForms.Application.Run(form);
            });
            // WinForms controls and WebView2 need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // After a successful Join, the thread's writes to error are visible here. On a
            // timeout, the thread is left running in the background.
            if (!thread.Join(PrintTimeout))
                return "Печатът не завърши навреме.";
            return error;
        }
    }

    /// <summary>Sends the order to the client's e-mail as the SMTP test in the settings does; returns null on success.</summary>
    private static async Task<string?> SendOrderEmailAsync(AppSettings settings, OrderForPrint order)
    {
        try
        {
            // The query turns a NULL address into an empty string, so Trim never sees null.
            var to = order.PartnerEmail.Trim();
            if (to.Length == 0)
                return "Клиентът няма имейл.";
            var templatePath = (settings.OrderEmailTemplatePath ?? "").Trim();
            // Unlike PrintOrder, a configured template that does not exist falls back to the
            // built-in one.
            var template = await File.ReadAllTextAsync(
                templatePath.Length > 0 && File.Exists(templatePath) ? templatePath : BuiltInTemplatePath(), Encoding.UTF8);
            // The subject is plain text, so the partner name goes in without HTML encoding.
            var subjectTpl = string.IsNullOrWhiteSpace(settings.OrderEmailSubject)
                ? "Поръчка № {{document_number}}"
                : settings.OrderEmailSubject.Trim();
            var subject = subjectTpl
                .Replace("{{document_number}}", DocumentNumber(order.Acct), StringComparison.OrdinalIgnoreCase)
                .Replace("{{date}}", order.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{{partner_name}}", order.PartnerName, StringComparison.OrdinalIgnoreCase);

            // A port of zero or less falls back to 587.
            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort > 0 ? settings.SmtpPort : 587)
            {
                EnableSsl = settings.SmtpEnableSsl,
                Credentials = new NetworkCredential(settings.SmtpUser, settings.SmtpPassword)
            };
            using var msg = new MailMessage
            {
                From = new MailAddress(settings.SmtpFromEmail, settings.SmtpFromName, Encoding.UTF8),
                Subject = subject,
                SubjectEncoding = Encoding.UTF8,
                Body = FillTemplate(template, order),
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true
            };
            // An invalid address makes MailAddressCollection.Add throw, and the message is
            // returned as the failure reason.
            msg.To.Add(to);
            await client.SendMailAsync(msg);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// One line in orders-yyyyMMdd.log as OrderOpsLogWindow reads it:
    /// "yyyy-MM-dd HH:mm:ss.fff | acct=… | action=… | status=OK|FAIL | entered_at=… | reason=…".
    /// </summary>
    private static void WriteLog(long acct, string action, bool ok, DateTime? enteredAt, string? reason)
    {
        try
        {
            var now = DateTime.Now;
            // A null enteredAt leaves the entered_at field empty.
            var entered = enteredAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
            // "|" separates the fields and a line is one entry, so neither may appear in the reason.
            var why = (reason ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
            var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} | acct={acct} | action={action} | " +
                       $"status={(ok ? "OK" : "FAIL")} | entered_at={entered} | reason={why}{Environment.NewLine}";
            var dir = GetLogsDirectoryPath();
            lock (LogSync)
            {
                Directory.CreateDirectory(dir);
                // The file name comes from the local date of now, so a run that passes midnight
                // writes to two files.
                File.AppendAllText(Path.Combine(dir, $"orders-{now:yyyyMMdd}.log"), line, Encoding.UTF8);
            }
        }
        catch
        {
            // the log is best-effort; a failed write must not stop printing
        }
    }
}
