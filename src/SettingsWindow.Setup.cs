/*
 * Builds the partner-group checkbox tree for the settings window, fills every settings control
 * from the loaded AppSettings, and checks the replication settings before they are kept.
 * BuildPartnerGroupTreeByName nests groups by code prefix and gives the service root the Партньори
 * label. PinServiceRootFirst and SortGroupTreeByName then order that root before its siblings. The
 * constructor copies stored values into the controls, fills in defaults where a value is missing,
 * wires the change handlers, and leaves database and tree loading to the Loaded event. The web
 * reports panel, its port fields and the install button are enabled from the database choice and
 * from FastWebReportsMetabase.IsInstalled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using MobileDeviceManager.Data;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager
{
    public partial class SettingsWindow : Window {
        /// <summary>
        /// Decides from the name alone whether a group is the service group: a null, empty or blank
        /// name counts, as do the exact names Партньори and Обекти and any name containing Служебн,
        /// all matched case-insensitively.
        /// </summary>
        private static bool IsLikelyServiceGroup(string code, string name)
        {
            // Null becomes an empty string, so a missing name falls into the empty check on the
            // next line and returns true.
            var n = (name ?? "").Trim();
            if (n.Length == 0) return true;
            if (n.Equals("Партньори", StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Обекти", StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Contains("Служебн", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the root nodes. Groups listed in ownedByOther are shown unchecked and disabled,
        /// with the owner appended to the label. Children hang under the node whose code equals
        /// their own code minus its last three characters.
        /// </summary>
        private static List<CheckableTreeNode> BuildPartnerGroupTreeByName(
            List<(int Id, string Code, string Name)> allGroups,
            HashSet<int> selectedIds,
            Dictionary<int, string> ownedByOther)
        {
            // Maps codes to nodes already built. A later group with the same code replaces the
            // earlier entry here, but both nodes stay in the tree.
            var byCode = new Dictionary<string, CheckableTreeNode>(StringComparer.OrdinalIgnoreCase);
            var roots = new List<CheckableTreeNode>();

            // Sort by code — parents before children
            var ordered = allGroups.OrderBy(g => g.Code, StringComparer.OrdinalIgnoreCase).ToList();

            // Sorting ordinally puts a prefix before its extensions: "001" sorts before "001002",
            // so a parent is already in byCode when its child arrives.
            foreach (var (id, code, name) in ordered)
            {
                // owner is the display text taken from ownedByOther and goes into the label
                // suffix. That suffix is the text the backup rename and PinServiceRootFirst search
                // for.
                var isOwnedByOther = ownedByOther.TryGetValue(id, out var owner);
                // A root group with a service-like name is relabelled Партньори. Any other group
                // with a blank name shows its code instead.
                var nodeName = IsRootGroupCode(code, allGroups) && IsLikelyServiceGroup(code, name)
                    ? "Партньори"
                    : string.IsNullOrWhiteSpace(name) ? code : name;
                // For example, a group named Склад that is owned by X gets the label "Склад
                // (заето: X)".
                var label = isOwnedByOther ? $"{nodeName} (заето: {owner})" : nodeName;
                var node = new CheckableTreeNode
                {
                    IntKey = id,
                    Key = code,
                    Name = label,
                    IsGroup = true,
                    IsChecked = selectedIds.Contains(id) && !isOwnedByOther,
                    IsEnabled = !isOwnedByOther
                };

                // Blank codes are not registered, so nothing can be nested under them.
                if (!string.IsNullOrEmpty(code))
                    byCode[code] = node;

                // Find parent by stripping last 3 chars (ElMandat tree format)
                var parentCode = code.Length >= 6 ? code[..^3] : "";
                // Example: code "001002" looks up "001". A code of five characters or fewer, such
                // as "00001", gets no parent code and becomes a root. So does a code whose parent
                // is absent from allGroups.
                if (!string.IsNullOrEmpty(parentCode) && byCode.TryGetValue(parentCode, out var parent))
                    parent.Children.Add(node);
                else
                    roots.Add(node);
            }

            // Backup: ако няма коренен възел с име Партньори, преименуваме корена с най-къс код
            if (!roots.Any(r => r.Name.StartsWith("Партньори", StringComparison.OrdinalIgnoreCase)))
            {
                // Picks the root with the shortest code, breaking ties by code. With roots "002"
                // and "00001", "002" is chosen.
                var typicalRoot = roots.OrderBy(r => (r.Key ?? "").Length).ThenBy(r => r.Key ?? "", StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (typicalRoot != null)
                {
                    // Keeps the " (заето: …)" ownership suffix so the relabelled root still shows
                    // who holds it.
                    var suffix = typicalRoot.Name.Contains("(заето:", StringComparison.Ordinal)
                        ? typicalRoot.Name.Substring(typicalRoot.Name.IndexOf(" (заето:", StringComparison.Ordinal))
                        : "";
                    typicalRoot.Name = "Партньори" + suffix;
                }
            }
            // The sort below pulls the Партньори root to the front again, so the service root ends
            // up first even after sorting by name.
            PinServiceRootFirst(roots, allGroups, "Партньори");

            SortGroupTreeByName(roots, "Партньори");
            return roots;
        }

        /// <summary>Service root (00001) first — not always Code == "00001" in DB.</summary>
        private static void PinServiceRootFirst(
            List<CheckableTreeNode> roots,
            List<(int Id, string Code, string Name)> allGroups,
            string serviceDisplayName)
        {
            // With zero or one root there is nothing to reorder.
            if (roots.Count <= 1) return;
            // First: node with display name Партньори (like 00001)
            var service = roots.FirstOrDefault(r =>
                r.Name.StartsWith(serviceDisplayName, StringComparison.OrdinalIgnoreCase));
            // Else: crude root with service-group name (see IsLikelyServiceGroup), shortest code
            if (service == null)
            {
                // Fallback candidate: the root with the shortest code, ties broken ordinally by
                // code.
                service = roots
                    .OrderBy(r => (r.Key ?? "").Length)
                    .ThenBy(r => r.Key ?? "", StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (service != null)
                {
                    // If the id is not in allGroups, dbGroup is the default tuple and its Name is null.
                    // IsLikelyServiceGroup then sees an empty name and returns true, so the node
                    // is renamed.
                    var dbGroup = allGroups.FirstOrDefault(g => g.Id == service.IntKey);
                    // The candidate is renamed only when its stored database name looks like a
                    // service group. Otherwise it is still moved to the front, but keeps its
                    // label.
                    if (IsLikelyServiceGroup(service.Key, dbGroup.Name))
                    {
                        // Any ownership suffix already on the label is carried over onto the new
                        // name.
                        var suffix = service.Name.Contains("(заето:", StringComparison.Ordinal)
                            ? service.Name.Substring(service.Name.IndexOf(" (заето:", StringComparison.Ordinal))
                            : "";
                        service.Name = serviceDisplayName + suffix;
                    }
                }
            }
            // Only reached with a null service when roots contains no node at all.
            if (service == null) return;
            // Remove followed by Insert(0) moves the node to the front without duplicating it.
            roots.Remove(service);
            roots.Insert(0, service);
        }

        /// <summary>
        /// Sorts groups before non-groups, then by display name using the current culture and
        /// ignoring case, and recurses into children. Only the top level honours pinServiceNamed.
        /// </summary>
        private static void SortGroupTreeByName(List<CheckableTreeNode> nodes, string? pinServiceNamed = null)
        {
            if (nodes.Count == 0) return;
            // The pinned node is taken out before sorting and put back at index 0, so it leads
            // regardless of its name.
            CheckableTreeNode? pinned = null;
            if (!string.IsNullOrWhiteSpace(pinServiceNamed))
            {
                pinned = nodes.FirstOrDefault(n => n.Name.StartsWith(pinServiceNamed, StringComparison.OrdinalIgnoreCase));
                if (pinned != null) nodes.Remove(pinned);
            }
            // List.Sort is not stable, so nodes with equal names can swap places.
            nodes.Sort((a, b) => a.IsGroup == b.IsGroup
                        ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
                        : (a.IsGroup ? -1 : 1));
            if (pinned != null) nodes.Insert(0, pinned);
            foreach (var n in nodes)
            {
                // Children are sorted without a pin, so a nested node named Партньори is ordered
                // like any other.
                if (n.Children.Count > 0)
                    SortGroupTreeByName(n.Children, null);
            }
        }

        /// <summary>
        /// Writes the replication UI state into _settings and returns false after showing a warning
        /// when the configuration must not be kept. Nodes rejected as unverified are removed from
        /// _settings even though false is returned.
        /// </summary>
        private bool TrySaveReplicationSettings()
        {
            // Pulls the edits of the currently selected node back into its settings object first;
            // otherwise they would be missed by the checks below.
            FlushRepDetailToSelected();
            _settings.SqlReplicationEnabled = ChkSqlReplication.IsChecked == true;
            // The fictitious flag can only be true while replication itself is enabled.
            _settings.SqlReplicationFictitious = _settings.SqlReplicationEnabled && ChkSqlReplicationFictitious.IsChecked == true;

            // With replication off, no node validation runs and the settings are accepted at once.
            if (!_settings.SqlReplicationEnabled)
            {
                _settings.SqlReplicationFictitious = false;
                return true;
            }

            // Aligns the primary replication node with the legacy single-database fields before
            // any node is checked.
            _settings.SyncPrimaryReplicationNodeFromLegacySql(force: false);

            if (_settings.SqlReplicationFictitious)
            {
                // Fictitious mode is checked by ValidateFictitiousSameDatabase. Its message, if
                // any, blocks saving.
                var fictErr = _settings.ValidateFictitiousSameDatabase();
                if (fictErr != null)
                {
                    MessageBox.Show(fictErr, "Фиктивна репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Fictitious mode needs no real merge check, so every non-primary node is marked
                // verified. A fingerprint value is supplied only where none exists, leaving real
                // fingerprints untouched.
                foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
                {
                    if (n.IsPrimary) continue;
                    n.ReplicationVerified = true;
                    if (string.IsNullOrWhiteSpace(n.ReplicationFingerprint))
                        n.ReplicationFingerprint = "fictitious";
                }
            }
            else
            {
                foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
                {
                    // Stops at the first node that fails the duplicate-database check.
                    if (!EnsureNoDuplicateReplicationDatabase(n, true))
                        return false;
                }

                // Non-primary nodes that were never confirmed by the replication check are
                // collected for removal.
                var unverified = (_settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
                    .Where(n => !n.IsPrimary && !n.ReplicationVerified)
                    .ToList();
                if (unverified.Count > 0)
                {
                    MessageBox.Show(
                        "Има допълнителни бази без потвърдена Merge репликация с #1. Те няма да бъдат записани. " +
                        "Потвърдете с „Провери репликация“ или ги премахнете (или включете „Фиктивна“ за схема върху една база).",
                        "Репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The nodes are removed by Id and the list is rebuilt, so the user sees what
                    // remains. The method still returns false, so the trimmed list has to be
                    // confirmed by saving again.
                    foreach (var u in unverified)
                        _settings.SqlReplicationNodes.RemoveAll(x => x.Id == u.Id);
                    RebuildRepNodeList(true);
                    return false;
                }
            }

            // Runs after the node checks in both modes. A message from
            // ValidateReplicationMapsExclusive blocks saving.
            var err = _settings.ValidateReplicationMapsExclusive();
            if (err != null)
            {
                MessageBox.Show(err, "Репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Copies the primary node back into the legacy SQL fields once every check has passed,
            // the reverse direction of the earlier sync.
            _settings.SyncLegacySqlFromPrimaryReplicationNode();
            return true;
        }


        public bool DatabaseChanged { get; private set; }

        /// <summary>
        /// Items shown in the replication node list.
        /// </summary>
        private readonly ObservableCollection<ReplicationNodeListItem> _repNodes = new();

        public string NewDatabaseName { get; private set; } = "";
        /// <summary>
        /// Root node lists behind the replication group, replication object, object and partner
        /// group trees.
        /// </summary>
        private List<CheckableTreeNode> _repGroupTreeRoots = new();
        private List<CheckableTreeNode> _repObjectTreeRoots = new();
        private List<CheckableTreeNode> _objectTreeRoots = new();
        private List<CheckableTreeNode> _partnerGroupTreeRoots = new();

        /// <summary>
        /// Controls get their values before the handlers that react to them are attached. For
        /// example, the TextChanged handlers for the port box and the database combo boxes only
        /// fire for later edits.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            // Manager mode is compared to "Online" ignoring case. Only in that mode are the email
            // notification controls shown further down.
            var managerOnline = string.Equals(_settings.ManagerWorkMode, "Online", StringComparison.OrdinalIgnoreCase);
            TxtManagerPort.Text = _settings.ManagerPort.ToString();
            TxtManagerPort.TextChanged += TxtManagerPort_TextChanged;
            ChkAutoStart.IsChecked = _settings.AutoStartApi;
            ChkAutoStartWindows.IsChecked = _settings.AutoStartWithWindows;
            TxtSqlServer.Text = _settings.SqlServer;
            ChkWindowsAuth.IsChecked = _settings.SqlWindowsAuth;
            TxtSqlUser.Text = _settings.SqlUser;
            TxtSqlPassword.Password = _settings.SqlPassword;
            CmbSqlDatabase.Text = _settings.SqlDatabase;
            ChkFastWebReports.IsChecked = _settings.FastWebReportsEnabled;
            ChkMetabase.IsChecked = _settings.FastWebReportsMetabaseEnabled;
            ChkOperatorRestricted.IsChecked = _settings.FastWebReportsOperatorRestricted;
            // Stored ports outside 1–65535 fall back to 3000 for the light reports and 3010 for
            // the second service.
            TxtFastWebReportsLightPort.Text = PortOrDefault(_settings.FastWebReportsLightPort, 3000).ToString();
            TxtFastWebReportsMetabasePort.Text = PortOrDefault(_settings.FastWebReportsMetabasePort, 3010).ToString();
            InitReplicationUi();
            // The database combo boxes raise no TextChanged event of their own. The routed TextBox
            // event is caught here so that typing a name updates the web reports section.
            CmbSqlDatabase.AddHandler(System.Windows.Controls.TextBox.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((_, _) => UpdateWebReportsSection()));
            CmbSqlDatabase.SelectionChanged += (_, _) => UpdateWebReportsSection();
            CmbRepSqlDatabase.AddHandler(System.Windows.Controls.TextBox.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((_, _) => UpdateWebReportsSection()));
            CmbRepSqlDatabase.SelectionChanged += (_, _) => UpdateWebReportsSection();
            UpdateWebReportsSection();
            ChkItemImages.IsChecked = _settings.ItemImagesEnabled;
            TxtItemImagesDirectory.Text = _settings.ItemImagesDirectory ?? string.Empty;
            TxtCustomReportsFolder.Text = string.IsNullOrWhiteSpace(_settings.CustomReportsFolder)
                ? @"E:\Software\Micro\Spravki\Custom"
                : _settings.CustomReportsFolder;
            ChkAutoPrintOrders.IsChecked = _settings.AutoPrintOrdersEnabled;
            // A poll interval of zero or less shows as 5 seconds, and an SMTP port of zero or less
            // shows as 587.
            TxtAutoPrintPollSeconds.Text = (_settings.AutoPrintPollSeconds <= 0 ? 5 : _settings.AutoPrintPollSeconds).ToString();
            TxtAutoPrintReportPath.Text = _settings.AutoPrintReportPath ?? string.Empty;
            ChkOrderEmailEnabled.IsChecked = _settings.OrderEmailEnabled;
            TxtOrderEmailSubject.Text = _settings.OrderEmailSubject ?? string.Empty;
            TxtOrderEmailTemplatePath.Text = _settings.OrderEmailTemplatePath ?? string.Empty;
            TxtSmtpHost.Text = _settings.SmtpHost ?? string.Empty;
            TxtSmtpPort.Text = (_settings.SmtpPort <= 0 ? 587 : _settings.SmtpPort).ToString();
            ChkSmtpSsl.IsChecked = _settings.SmtpEnableSsl;
            TxtSmtpUser.Text = _settings.SmtpUser ?? string.Empty;
            TxtSmtpPassword.Password = _settings.SmtpPassword ?? string.Empty;
            TxtSmtpFromEmail.Text = _settings.SmtpFromEmail ?? string.Empty;
            TxtSmtpFromName.Text = _settings.SmtpFromName ?? string.Empty;
            // The test recipient field starts with the sender address.
            TxtSmtpTestRecipient.Text = _settings.SmtpFromEmail ?? string.Empty;
            // With no stored print template, the first existing file from this ordered list is
            // used: Documents under the app folder, then the app folder itself, then one and two
            // levels up, and last the older AutoPrintTemplate names.
            if (string.IsNullOrWhiteSpace(TxtAutoPrintReportPath.Text))
            {
                var candidates = new[]
                {
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderTemplate.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderTemplate-Discount.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderTemplate-Description.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderTemplate-Location.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrderTemplate.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrderTemplate-Discount.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrderTemplate-Description.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrderTemplate-Location.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Documents", "OrderTemplate.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Documents", "OrderTemplate-Discount.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Documents", "OrderTemplate-Description.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Documents", "OrderTemplate-Location.htm"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "OrderTemplate.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "OrderTemplate.html"),
                    // fallback за стари версии
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documents", "AutoPrintTemplate.html"),
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoPrintTemplate.html")
                }.Select(System.IO.Path.GetFullPath);
                // GetFullPath has already resolved the ".." parts, so the path shown is absolute.
                // If no candidate exists, the box stays empty.
                var firstExisting = candidates.FirstOrDefault(File.Exists);
                if (!string.IsNullOrWhiteSpace(firstExisting))
                    TxtAutoPrintReportPath.Text = firstExisting;
            }
            if (string.IsNullOrWhiteSpace(TxtOrderEmailTemplatePath.Text))
            {
                // Default OrderEmailTemplate.html
                var emailTemplateDefault = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Documents", "OrderEmailTemplate.html");
                if (File.Exists(emailTemplateDefault))
                    TxtOrderEmailTemplatePath.Text = emailTemplateDefault;
            }

            // Printers are listed first, so a saved printer name can be put into the combo box
            // text.
            LoadInstalledPrinters();
            if (!string.IsNullOrWhiteSpace(_settings.AutoPrintPrinterName))
                CmbAutoPrintPrinter.Text = _settings.AutoPrintPrinterName;
            ChkEmailNotify.IsChecked = _settings.EmailNotifyEnabled;
            TxtEmailNotifyRecipients.Text = _settings.EmailNotifyRecipients ?? string.Empty;
            // The SQL user and password panel is hidden under Windows authentication.
            PnlSqlAuth.Visibility = _settings.SqlWindowsAuth ? Visibility.Collapsed : Visibility.Visible;
            PnlItemImagesPath.Visibility = _settings.ItemImagesEnabled ? Visibility.Visible : Visibility.Collapsed;
            ChkEmailNotify.Visibility = managerOnline ? Visibility.Visible : Visibility.Collapsed;
            PnlEmailNotifyRecipients.Visibility = managerOnline && _settings.EmailNotifyEnabled
                ? Visibility.Visible : Visibility.Collapsed;

            // Leaving the server, user or password field reloads the database list with the new
            // connection values.
            TxtSqlServer.LostFocus += async (_, _) => await LoadDatabasesAsync();
            TxtSqlUser.LostFocus += async (_, _) => await LoadDatabasesAsync();
            TxtSqlPassword.LostFocus += async (_, _) => await LoadDatabasesAsync();
            RefreshForwardingHint();
            ApplyTokenDisplay();

            // Each load is awaited before the next one starts. The trees load after the database
            // list, and the summaries are built from the loaded trees.
            Loaded += async (_, _) =>
            {
                await LoadDatabasesAsync();
                await LoadObjectTreeAsync();
                await LoadPartnerGroupTreeAsync();
                UpdateObjectsSummary();
                UpdatePartnerGroupsSummary();
            };
        }

        /// <summary>
        /// Redraws all three token boxes from the stored tokens and their reveal flags.
        /// </summary>
        private void ApplyTokenDisplay()
        {
            ApplyOneTokenDisplay(TxtManagerApiToken, BtnTokenShow, BtnTokenCopy, _settings.ManagerApiToken, _tokenRevealed);
            ApplyOneTokenDisplay(TxtElmApiToken, BtnElmTokenShow, BtnElmTokenCopy, _settings.ElmApiToken, _elmTokenRevealed);
            ApplyOneTokenDisplay(TxtGalaApiToken, BtnGalaTokenShow, BtnGalaTokenCopy, _settings.GalaApiToken, _galaTokenRevealed);
        }

        /// <summary>
        /// Both buttons are disabled when the token is missing. Otherwise the box shows either the
        /// token or TokenMaskedPreview, and the show button's caption switches between Покажи and
        /// Скрий.
        /// </summary>
        private static void ApplyOneTokenDisplay(
            System.Windows.Controls.TextBox box,
            System.Windows.Controls.Button btnShow,
            System.Windows.Controls.Button btnCopy,
            string? token,
            bool revealed)
        {
            // Null controls are tolerated; a null box skips the whole update.
            if (box == null) return;
            token ??= string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                box.Text = "(няма генериран ключ — натиснете „Генерирай нов“)";
                if (btnShow != null) btnShow.IsEnabled = false;
                if (btnCopy != null) btnCopy.IsEnabled = false;
                return;
            }
            if (btnShow != null) btnShow.IsEnabled = true;
            if (btnCopy != null) btnCopy.IsEnabled = true;
            box.Text = revealed ? token : TokenMaskedPreview;
            if (btnShow != null) btnShow.Content = revealed ? "Скрий" : "Покажи";
        }

        private void BtnTokenShow_Click(object sender, RoutedEventArgs e)
        {
            // Each show button flips only its own flag, but all three boxes are redrawn.
            _tokenRevealed = !_tokenRevealed;
            ApplyTokenDisplay();
        }

        private void BtnElmTokenShow_Click(object sender, RoutedEventArgs e)
        {
            _elmTokenRevealed = !_elmTokenRevealed;
            ApplyTokenDisplay();
        }

        private void BtnGalaTokenShow_Click(object sender, RoutedEventArgs e)
        {
            _galaTokenRevealed = !_galaTokenRevealed;
            ApplyTokenDisplay();
        }

        private void BtnTokenCopy_Click(object sender, RoutedEventArgs e)
        {
            // The second argument is the label passed to CopyTokenToClipboard for this token.
            CopyTokenToClipboard(_settings.ManagerApiToken, "DraftManager");
        }

        private void BtnElmTokenCopy_Click(object sender, RoutedEventArgs e)
        {
            CopyTokenToClipboard(_settings.ElmApiToken, "ЕЛМ");
        }

        private void BtnGalaTokenCopy_Click(object sender, RoutedEventArgs e)
        {
            CopyTokenToClipboard(_settings.GalaApiToken, "AI агент");
        }

        /// <summary>
        /// Example: 0 or 70000 returns the fallback, while 8080 is kept.
        /// </summary>
        private static int PortOrDefault(int value, int fallback)
        {
            if (value <= 0 || value > 65535) return fallback;
            return value;
        }

        /// <summary>
        /// Surrounding whitespace is ignored. " 8080 " yields true and 8080, "0" yields false, and
        /// "abc" yields false with port 0.
        /// </summary>
        private static bool TryReadPort(string? text, out int port)
        {
            port = 0;
            return int.TryParse((text ?? "").Trim(), out port)
                && port > 0
                && port <= 65535;
        }

        /// <summary>
        /// Either web service checkbox changing recomputes which port fields are enabled.
        /// </summary>
        private void WebServiceCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateWebPortFields();
        }

        /// <summary>
        /// With replication on, the primary node's combo text counts only while that node is
        /// selected, which covers a name typed but not yet saved. Otherwise the stored primary
        /// node's database name decides.
        /// </summary>
        private bool HasDatabaseChosen()
        {
            if (ChkSqlReplication.IsChecked == true)
            {
                if (_selectedRepNode?.IsPrimary == true && !string.IsNullOrWhiteSpace(CmbRepSqlDatabase.Text))
                    return true;
                return !string.IsNullOrWhiteSpace(_settings.SqlReplicationNodes?
                    .FirstOrDefault(n => n.IsPrimary)?.SqlDatabase);
            }

            // Without replication, only the main database combo box text counts.
            return !string.IsNullOrWhiteSpace(CmbSqlDatabase.Text);
        }

        /// <summary>
        /// The web reports panel stays disabled, with a hint shown, until a database is chosen.
        /// </summary>
        private void UpdateWebReportsSection()
        {
            // Returns early if the named controls are not yet available.
            if (PnlFastWebReports == null || TxtFastWebReportsNeedDatabase == null) return;
            var ready = HasDatabaseChosen();
            PnlFastWebReports.IsEnabled = ready;
            TxtFastWebReportsNeedDatabase.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            if (ready) UpdateWebPortFields();
        }

        /// <summary>
        /// The light port field follows its checkbox. The install button is offered only while
        /// FastWebReportsMetabase.IsInstalled is false.
        /// </summary>
        private void UpdateWebPortFields()
        {
            if (TxtFastWebReportsLightPort == null
                || TxtFastWebReportsMetabasePort == null
                || BtnInstallMetabase == null)
                return;
            TxtFastWebReportsLightPort.IsEnabled = ChkFastWebReports.IsChecked == true;
            var metabaseInstalled = FastWebReportsMetabase.IsInstalled();
            BtnInstallMetabase.IsEnabled = !metabaseInstalled;
            BtnInstallMetabase.ToolTip = metabaseInstalled
                ? "Metabase вече е инсталирана."
                : "Сваля Metabase 0.65.2.4.";
            ChkMetabase.IsEnabled = metabaseInstalled;
            // Without an installation the second service cannot stay switched on, so its checkbox
            // is cleared.
            if (!metabaseInstalled)
                ChkMetabase.IsChecked = false;
            TxtFastWebReportsMetabasePort.IsEnabled = metabaseInstalled
                && ChkMetabase.IsChecked == true;
        }

        /// <summary>
        /// Downloads only after a Yes to the confirmation. Progress text goes into the status line,
        /// and the status colour shows success or failure.
        /// </summary>
        private async void BtnInstallMetabase_Click(object sender, RoutedEventArgs e)
        {
            // If the component is already installed, the controls are only refreshed.
            if (FastWebReportsMetabase.IsInstalled())
            {
                UpdateWebPortFields();
                return;
            }

            var confirm = MessageBox.Show(
                "Ще се свали Metabase 0.65.2.4 (около 680 MB).\n\n" +
                "Ако Windows поиска потвърждение за запис, приемете го.",
                "Metabase",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Disabled for the whole download so it cannot be started twice.
            BtnInstallMetabase.IsEnabled = false;
            TxtFastWebReportsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(85, 85, 85));
            try
            {
                // The Progress object is created on the UI thread, so its callbacks can set the
                // status text directly.
                await FastWebReportsMetabase.InstallApprovedAsync(
                    new Progress<string>(text => TxtFastWebReportsStatus.Text = text));
                TxtFastWebReportsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(31, 78, 61));
                TxtFastWebReportsStatus.Text =
                    "Metabase 0.65.2.4 е инсталирана. Отметката за включване е активна.";
            }
            catch (Exception ex)
            {
                TxtFastWebReportsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(138, 52, 30));
                // The exception message stays in the status line instead of a dialog.
                TxtFastWebReportsStatus.Text = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike. It re-enables the install button if the
                // install did not complete and enables the checkbox if it did.
                UpdateWebPortFields();
            }
        }
    }
}
