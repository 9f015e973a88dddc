/*
 * Saves the settings window: it checks the ports, flushes the SQL and replication fields, copies
 * every control into _settings, writes them to disk and then applies Windows autostart and
 * firewall changes, gathering their failures into one warning. It also loads the object and
 * partner-group trees from the saved ERP database and keeps their summary lines current. The
 * load-error strings tie those steps together: while one is set, the summary shows it and Save
 * leaves that saved list unchanged. _opened keeps the on-disk state from when the window opened,
 * so Save can tell whether the connection or the web ports changed and act only on those.
 */
using System.Net.Http;
using System.Net.Mail;
using System.Windows;
using Microsoft.Win32;
using MobileDeviceManager.Services;
using MessageBox = System.Windows.MessageBox;

namespace MobileDeviceManager;

public partial class SettingsWindow : Window
{
    private const string TokenMaskedPreview = "••••••••••••••••••••••••";
    /// <summary>
    /// Static clients shared by every window: the email test may take 30 seconds, the port test 5.
    /// </summary>
    private static readonly HttpClient EmailTestHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly HttpClient PortTestHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>The settings being edited; written to disk by Save (and by the token and SQL-login buttons).</summary>
    private readonly AppSettings _settings;

    /// <summary>The settings as they were on disk when the window opened, to see what Save changes.</summary>
    private readonly AppSettings _opened = AppSettings.Load();

    private bool _tokenRevealed;
    private bool _elmTokenRevealed;
    private bool _galaTokenRevealed;

    // Non-null until a tree has loaded; a tree that did not load leaves its saved list untouched.
    private string? _objectsLoadError = "Зареждане…";
    private string? _partnerGroupsLoadError = "Зареждане…";

    private static bool IsValidEmail(string? email)
    {
        var t = (email ?? "").Trim();
        return t.Length > 0
               && MailAddress.TryCreate(t, out var address)
               && string.Equals(address.Address, t, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Commas, semicolons and line breaks separate addresses; duplicates count once.</summary>
    private static List<string> NormalizeRecipients(string? raw) =>
        (raw ?? "")
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Pre-order: each node comes before all of its descendants, to any depth.
    /// </summary>
    private static IEnumerable<CheckableTreeNode> Flatten(IEnumerable<CheckableTreeNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    /// <summary>
    /// Only checked, enabled nodes with a non-empty key count, each code once regardless of case.
    /// </summary>
    private static List<string> CollectCheckedGroupCodes(IEnumerable<CheckableTreeNode> nodes) =>
        Flatten(nodes)
            .Where(n => n.IsChecked && n.IsEnabled && !string.IsNullOrEmpty(n.Key))
            .Select(n => n.Key!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The saved ERP database (the one order auto-print reads).</summary>
    private string SavedDatabaseConnectionString() =>
        string.IsNullOrWhiteSpace(_settings.SqlDatabase)
            ? throw new InvalidOperationException("Изберете база данни и запишете настройките.")
            : SqlConnectionRouter.BuildLegacyConnectionString(_settings);

    /// <summary>Обекти, чиито поръчки се печатат/изпращат (TrackedObjectIds).</summary>
    private async Task LoadObjectTreeAsync()
    {
        try
        {
            // Any failure here, including no database chosen, is caught below and leaves an empty
            // tree plus an error text.
            await using var conn = new Microsoft.Data.SqlClient.SqlConnection(SavedDatabaseConnectionString());
            await conn.OpenAsync();
            var groups = await ReadCodedGroupsAsync(conn, ObjectGroupsSql);
            var objects = await ReadObjectsAsync(conn);
            // Saved tracked ids decide which objects start checked.
            _objectTreeRoots = BuildObjectsTree(groups, objects,
                new HashSet<int>(_settings.TrackedObjectIds ?? new List<int>()), new Dictionary<int, string>());
            // Cleared only after the tree is built, so Save writes TrackedObjectIds only from a
            // tree that actually loaded.
            _objectsLoadError = null;
        }
        catch (Exception ex)
        {
            _objectTreeRoots = new List<CheckableTreeNode>();
            _objectsLoadError = "Неуспешно зареждане на обекти: " + ex.Message;
        }

        // Assigned on both paths, so a failed load shows an empty tree rather than stale nodes.
        TvObjects.ItemsSource = _objectTreeRoots;
    }

    /// <summary>Групи партньори, чиито поръчки се печатат/изпращат (TrackedPartnerGroupCodes).</summary>
    private async Task LoadPartnerGroupTreeAsync()
    {
        try
        {
            await using var conn = new Microsoft.Data.SqlClient.SqlConnection(SavedDatabaseConnectionString());
            await conn.OpenAsync();
            var groups = await ReadCodedGroupsAsync(conn, PartnerGroupsSql);
            // Saved codes are matched to the database's groups regardless of case and turned into
            // ids for the tree builder.
            var codes = new HashSet<string>(_settings.TrackedPartnerGroupCodes ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // A saved code that no longer matches a group is not selected, so it is dropped the
            // next time Save writes the list.
            var selected = groups.Where(g => codes.Contains(g.Code)).Select(g => g.Id).ToHashSet();
            _partnerGroupTreeRoots = BuildPartnerGroupTreeByName(groups, selected, new Dictionary<int, string>());
            _partnerGroupsLoadError = null;
        }
        catch (Exception ex)
        {
            _partnerGroupTreeRoots = new List<CheckableTreeNode>();
            _partnerGroupsLoadError = "Неуспешно зареждане на групи партньори: " + ex.Message;
        }

        TvPartnerGroups.ItemsSource = _partnerGroupTreeRoots;
    }

    private void UpdateObjectsSummary()
    {
        // Each id counts once even when it is collected more than once.
        var count = CollectCheckedObjectIds(_objectTreeRoots).Distinct().Count();
        // The load error, when set, replaces the count in the summary.
        TxtObjectsSummary.Text = _objectsLoadError
            ?? (count == 0 ? "Няма отметнати обекти." : $"Отметнати обекти: {count}");
    }

    private void UpdatePartnerGroupsSummary()
    {
        var count = CollectCheckedGroupCodes(_partnerGroupTreeRoots).Count;
        TxtPartnerGroupsSummary.Text = _partnerGroupsLoadError
            ?? (count == 0 ? "Няма отметнати групи партньори." : $"Отметнати групи партньори: {count}");
    }

    /// <summary>Click (the user's own click only): a group's check goes down to every enabled node below it.</summary>
    private void TrackedTreeCheck_Click(object sender, RoutedEventArgs e)
    {
        // Only a checkbox bound to a tree node pushes its state to the children; the click does
        // not propagate upward.
        if (sender is System.Windows.Controls.CheckBox { DataContext: CheckableTreeNode node })
            SetChildrenChecked(node.Children, node.IsChecked);
        // One handler serves both trees, so both summaries are refreshed.
        UpdateObjectsSummary();
        UpdatePartnerGroupsSummary();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // All three ports are validated before anything is written; one bad port aborts the whole
        // save.
        if (!TryReadPort(TxtManagerPort.Text, out var managerPort)
            || !TryReadPort(TxtFastWebReportsLightPort.Text, out var lightPort)
            || !TryReadPort(TxtFastWebReportsMetabasePort.Text, out var metabasePort))
        {
            MessageBox.Show("Портовете (API, Fast-WEB-Reports, Metabase) трябва да са числа от 1 до 65535.",
                "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // In multi-database mode the single fields are hidden and node #1 holds the connection.
        // They are read after TrySaveReplicationSettings, whose flush copies a selected node #1
        // over the SQL settings even in single mode.
        if (!TrySaveReplicationSettings())
            return;
        // In multi-database mode the single fields are not read, since node #1 already holds the
        // connection.
        if (ChkSqlReplication.IsChecked != true)
            FlushSingleSqlFieldsToSettings();

        _settings.ManagerPort = managerPort;
        _settings.AutoStartApi = ChkAutoStart.IsChecked == true;
        _settings.AutoStartWithWindows = ChkAutoStartWindows.IsChecked == true;
        _settings.FastWebReportsEnabled = ChkFastWebReports.IsChecked == true;
        _settings.FastWebReportsMetabaseEnabled = ChkMetabase.IsChecked == true;
        _settings.FastWebReportsOperatorRestricted = ChkOperatorRestricted.IsChecked == true;
        _settings.FastWebReportsLightPort = lightPort;
        _settings.FastWebReportsMetabasePort = metabasePort;
        _settings.ItemImagesEnabled = ChkItemImages.IsChecked == true;
        _settings.ItemImagesDirectory = TxtItemImagesDirectory.Text?.Trim() ?? "";
        _settings.CustomReportsFolder = TxtCustomReportsFolder.Text?.Trim() ?? "";
        _settings.AutoPrintOrdersEnabled = ChkAutoPrintOrders.IsChecked == true;
        // A missing, non-numeric, zero or negative poll interval falls back to 5.
        _settings.AutoPrintPollSeconds = int.TryParse(TxtAutoPrintPollSeconds.Text?.Trim(), out var poll) && poll > 0 ? poll : 5;
        _settings.AutoPrintReportPath = TxtAutoPrintReportPath.Text?.Trim() ?? "";
        _settings.AutoPrintPrinterName = CmbAutoPrintPrinter.Text?.Trim() ?? "";
        // Each list is replaced only when its tree loaded, so a failed connection cannot wipe the
        // saved selection.
        if (_objectsLoadError == null)
            _settings.TrackedObjectIds = CollectCheckedObjectIds(_objectTreeRoots).Distinct().OrderBy(x => x).ToList();
        if (_partnerGroupsLoadError == null)
            _settings.TrackedPartnerGroupCodes = CollectCheckedGroupCodes(_partnerGroupTreeRoots);
        _settings.OrderEmailEnabled = ChkOrderEmailEnabled.IsChecked == true;
        _settings.OrderEmailSubject = TxtOrderEmailSubject.Text?.Trim() ?? "";
        _settings.OrderEmailTemplatePath = TxtOrderEmailTemplatePath.Text?.Trim() ?? "";
        _settings.SmtpHost = TxtSmtpHost.Text?.Trim() ?? "";
        // A missing or non-positive SMTP port falls back to 587.
        _settings.SmtpPort = int.TryParse(TxtSmtpPort.Text?.Trim(), out var smtpPort) && smtpPort > 0 ? smtpPort : 587;
        _settings.SmtpEnableSsl = ChkSmtpSsl.IsChecked == true;
        _settings.SmtpUser = TxtSmtpUser.Text?.Trim() ?? "";
        // The password is kept exactly as typed, without trimming.
        _settings.SmtpPassword = TxtSmtpPassword.Password ?? "";
        _settings.SmtpFromEmail = TxtSmtpFromEmail.Text?.Trim() ?? "";
        _settings.SmtpFromName = TxtSmtpFromName.Text?.Trim() ?? "";
        _settings.EmailNotifyEnabled = ChkEmailNotify.IsChecked == true;
        // Example: "a@x, b@x" and a line "A@x" are stored as "a@x; b@x".
        _settings.EmailNotifyRecipients = string.Join("; ", NormalizeRecipients(TxtEmailNotifyRecipients.Text));

        // A changed connection means the running API still talks to the old database.
        DatabaseChanged =
            AppSettings.NormalizeReplicationDbKey(_opened.SqlServer, _opened.SqlDatabase)
                != AppSettings.NormalizeReplicationDbKey(_settings.SqlServer, _settings.SqlDatabase)
            || _opened.SqlWindowsAuth != _settings.SqlWindowsAuth
            || _opened.SqlUser != _settings.SqlUser
            || _opened.SqlPassword != _settings.SqlPassword;
        // Server and database are compared through the normalized replication key, and credentials
        // exactly; the new database name is set only when something differed.
        if (DatabaseChanged)
            NewDatabaseName = _settings.SqlDatabase;

        try
        {
            // On failure the window stays open and DialogResult is not set, although _settings
            // already holds the edited values.
            _settings.Save();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Грешка при запис на настройките: " + ex.Message, "Настройки",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Autostart and firewall run only after a successful save, and their failures become
        // warnings rather than undoing it.
        var warnings = ApplyStartWithWindows(_settings.AutoStartWithWindows);
        // The firewall is touched only when a web service is switched or moved, since each change
        // asks Windows for elevation.
        var oldLight = PortOrDefault(_opened.FastWebReportsLightPort, 3000);
        if (_opened.FastWebReportsEnabled != _settings.FastWebReportsEnabled || oldLight != lightPort)
            warnings += SyncWebFirewall(_opened.FastWebReportsEnabled, oldLight, _settings.FastWebReportsEnabled, lightPort,
                p => $"MobileDeviceManager Fast-WEB-Reports TCP {p}");
        var oldMetabase = PortOrDefault(_opened.FastWebReportsMetabasePort, 3010);
        if (_opened.FastWebReportsMetabaseEnabled != _settings.FastWebReportsMetabaseEnabled || oldMetabase != metabasePort)
            warnings += SyncWebFirewall(_opened.FastWebReportsMetabaseEnabled, oldMetabase, _settings.FastWebReportsMetabaseEnabled, metabasePort,
                p => $"MobileDeviceManager Metabase TCP {p}");
        // The saved-with-warnings message appears only when some step reported text.
        if (!string.IsNullOrWhiteSpace(warnings))
            MessageBox.Show("Настройките са запазени.\n\n" + warnings.Trim(), "Настройки",
                MessageBoxButton.OK, MessageBoxImage.Warning);

        // Setting DialogResult closes a window shown as a dialog and reports success to its
        // caller.
        DialogResult = true;
    }

    /// <summary>Стартиране с Windows: запис в Run на текущия потребител, скрито в трея.</summary>
    private static string ApplyStartWithWindows(bool enabled)
    {
        try
        {
            // The Run key under the current user is opened or created; the value name is the
            // application title and the command quotes the executable path before --start-in-tray.
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled)
                run.SetValue(ProductBranding.WindowsApplicationTitle, $"\"{Environment.ProcessPath}\" --start-in-tray");
            else
                run.DeleteValue(ProductBranding.WindowsApplicationTitle, throwOnMissingValue: false);
            return "";
        }
        catch (Exception ex)
        {
            // The message ends with a line break so the warnings appended after it start on their
            // own lines.
            return "Стартирането с Windows не беше променено. " + ex.Message + Environment.NewLine;
        }
    }
}
