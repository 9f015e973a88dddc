/*
 * Runs the replication part of the settings window. The settings' replication nodes are shown in a
 * list box, and the selected node is loaded into a detail panel. Edits in that panel are written
 * back to the node, and for the primary node also to the single-database SQL settings. Checkbox
 * handlers switch between single-database mode, real multi-database mode and a fictitious mode in
 * which every schema points at the primary's database, copying values between the single fields
 * and the primary node as they switch. A loading flag stops change handlers from flushing
 * half-filled controls into a node, and a wheel handler sends scrolling to the innermost list that
 * can still move.
 */
using MobileDeviceManager.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MobileDeviceManager.Models;
using QRCoder;

namespace MobileDeviceManager;

public partial class SettingsWindow : Window
{
    // ---- Replication SQL nodes UI logic (keeps single-SQL fields as main DB config) ----
    private ReplicationSqlNode? _selectedRepNode;
    /// <summary>
    /// True while LoadRepDetailAsync fills the detail panel. Handlers that would flush controls
    /// into the node return early while it is set, and a selection made during loading is handled
    /// once it clears.
    /// </summary>
    private bool _repUiLoading;
    /// <summary>
    /// While set, CollectRepMapsFromUi leaves the node's object and group lists untouched instead
    /// of reading the trees.
    /// </summary>
    private bool _repMapsLoading;
    private bool _repGroupCascadeSuppress;
    private bool _repObjectCascadeSuppress;

    /// <summary>
    /// When replication is on, the primary node is first refreshed from the single-field SQL
    /// settings without saving, so the list shows current values. Selecting index 0 raises the
    /// selection handler, which loads that node into the detail panel.
    /// </summary>
    private void InitReplicationUi()
    {
        if (_settings.SqlReplicationEnabled)
            _settings.SyncPrimaryReplicationNodeFromLegacySql(autoPersist: false);

        ChkSqlReplication.IsChecked = _settings.SqlReplicationEnabled;
        ChkSqlReplicationFictitious.IsChecked = _settings.SqlReplicationFictitious;
        _repNodes.Clear();
        // A null node list is treated as empty.
        foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
            _repNodes.Add(new ReplicationNodeListItem(n));

        LstReplicationNodes.ItemsSource = _repNodes;
        ApplyReplicationPanelVisibility();

        if (_repNodes.Count > 0)
            LstReplicationNodes.SelectedIndex = 0;
    }

    /// <summary>
    /// Fictitious mode only counts while multi-node mode is on. For example, with both boxes
    /// checked the verify button is hidden, and with multi-node unchecked the single panel shows
    /// and the fictitious checkbox is hidden whatever its state.
    /// </summary>
    private void ApplyReplicationPanelVisibility()
    {
        var multi = ChkSqlReplication.IsChecked == true;
        var fictitious = multi && ChkSqlReplicationFictitious.IsChecked == true;
        PnlSqlReplication.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        PnlSqlSingle.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        ChkSqlReplicationFictitious.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        BtnRepVerify.Visibility = multi && !fictitious ? Visibility.Visible : Visibility.Collapsed;
        BtnReplicationAdd.ToolTip = fictitious
            ? "Добави схема (същата база, друг обект + групи)"
            : "Добави база";
    }

    private bool IsFictitiousReplicationUi() =>
        ChkSqlReplication.IsChecked == true && ChkSqlReplicationFictitious.IsChecked == true;

    /// <summary>
    /// Tries the object tree, the group tree and the node list in that order. An inner control
    /// takes the wheel only if the pointer is inside it and its viewer reports a change in offset.
    /// Otherwise the event falls through to the page's outer viewer, or to the nearest viewer above
    /// the sender.
    /// </summary>
    private void RepZone_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
            return;

        var source = e.OriginalSource as DependencyObject;
        if (TvRepObjects != null && IsVisualUnder(source, TvRepObjects) &&
            TryScrollControl(TvRepObjects, e.Delta))
        {
            e.Handled = true;
            return;
        }

        if (TvRepGroups != null && IsVisualUnder(source, TvRepGroups) &&
            TryScrollControl(TvRepGroups, e.Delta))
        {
            e.Handled = true;
            return;
        }

        if (LstReplicationNodes != null && IsVisualUnder(source, LstReplicationNodes) &&
            TryScrollControl(LstReplicationNodes, e.Delta))
        {
            e.Handled = true;
            return;
        }

        var owner = SvConnectionTab ?? FindAncestorScrollViewer(sender as DependencyObject);
        if (owner == null)
            return;

        e.Handled = true;
        // A positive delta means the wheel rolled away from the user, so subtracting scrolls up.
        // For example, offset 300 with delta 120 asks for 180.
        owner.ScrollToVerticalOffset(owner.VerticalOffset - e.Delta);
    }

    /// <summary>
    /// Walks visual parents from start. It is true when start is the ancestor itself, and false for
    /// a null start.
    /// </summary>
    private static bool IsVisualUnder(DependencyObject? start, DependencyObject ancestor)
    {
        for (var current = start; current != null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false at once when content fits its viewport (scrollable height at most 0.01).
    /// Otherwise it returns true only when the offset read back differs from before.
    /// </summary>
    private static bool TryScrollControl(DependencyObject control, int delta)
    {
        var scroll = FindDescendantScrollViewer(control);
        if (scroll == null)
            return false;

        if (scroll.ScrollableHeight <= 0.01)
            return false;

        // For example, delta -120 with item scrolling asks for the offset plus 1, which is one
        // item down. With pixel scrolling it asks for the offset plus 120.
        var before = scroll.VerticalOffset;
        // A viewer that scrolls by items (a list's default) moves one item per notch, not 120.
        scroll.ScrollToVerticalOffset(before - (scroll.CanContentScroll ? delta / (double)Mouse.MouseWheelDeltaForOneLine : delta));
        return Math.Abs(scroll.VerticalOffset - before) > 0.01;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, including root itself. For a
    /// list or tree this is the viewer inside its template.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv)
            return sv;

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindDescendantScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Returns the nearest ScrollViewer at or above start.
    /// </summary>
    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject? start)
    {
        for (var current = start; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer sv)
                return sv;
        }

        return null;
    }

    /// <summary>
    /// Both duplicate checks compare keys built by the same AppSettings routine, so server and
    /// database spelling is treated the same way.
    /// </summary>
    private static string NormalizeReplicationDbKey(string? server, string? database) =>
        AppSettings.NormalizeReplicationDbKey(server, database);

    /// <summary>Една и съща база само веднъж (различен обект/група = схема).</summary>
    private bool TryFindDuplicateReplicationDatabase(
        ReplicationSqlNode node,
        out ReplicationSqlNode? conflict)
    {
        // Fictitious mode shares one database on purpose, so no conflict is reported there. Nodes
        // lacking a server or database are not compared. The node itself is skipped by a
        // case-insensitive Id match, and the first other node with the same key is returned.
        conflict = null;
        if (IsFictitiousReplicationUi())
            return false;

        var server = (node.SqlServer ?? "").Trim();
        var db = (node.SqlDatabase ?? "").Trim();
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(db))
            return false;

        var key = NormalizeReplicationDbKey(server, db);
        foreach (var other in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
        {
            if (string.Equals(other.Id, node.Id, StringComparison.OrdinalIgnoreCase))
                continue;

            if (NormalizeReplicationDbKey(other.SqlServer, other.SqlDatabase) == key)
            {
                conflict = other;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when there is no conflict. Otherwise the warning goes to the status line, and
    /// to a message box only when asked. The conflicting node is named by its display name, or by
    /// its Id if that is blank.
    /// </summary>
    private bool EnsureNoDuplicateReplicationDatabase(ReplicationSqlNode node, bool showMessage)
    {
        if (!TryFindDuplicateReplicationDatabase(node, out var conflict) || conflict == null)
            return true;

        var label = string.IsNullOrWhiteSpace(conflict.DisplayName)
            ? conflict.Id
            : conflict.DisplayName.Trim();
        var message =
            $"Базата „{node.SqlDatabase}“ на сървър „{node.SqlServer}“ вече е добавена като „{label}“. " +
            "Една и съща база не може да се дублира при реална Merge репликация.";
        TxtRepStatus.Text = message;
        if (showMessage)
            MessageBox.Show(message, "Репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Фиктивна репликация: всяка схема трябва да е същата база като базата #1.</summary>
    private bool EnsureFictitiousSameAsPrimary(ReplicationSqlNode node, bool showMessage)
    {
        // Passes outside fictitious mode, for the primary itself, when no primary exists, or while
        // the node lacks a server or database. The check only bites once both values are filled
        // in.
        if (!IsFictitiousReplicationUi() || node.IsPrimary)
            return true;

        var primary = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary);
        if (primary == null)
            return true;

        if (string.IsNullOrWhiteSpace(node.SqlServer) || string.IsNullOrWhiteSpace(node.SqlDatabase))
            return true;

        var expected = NormalizeReplicationDbKey(primary.SqlServer, primary.SqlDatabase);
        var actual = NormalizeReplicationDbKey(node.SqlServer, node.SqlDatabase);
        // Keys are compared ordinally after normalization.
        if (string.Equals(actual, expected, StringComparison.Ordinal))
            return true;

        var message =
            $"Фиктивна репликация: схемата трябва да сочи към същата база като #1 " +
            $"„{primary.SqlServer} / {primary.SqlDatabase}“, " +
            $"а не „{node.SqlServer} / {node.SqlDatabase}“.";
        TxtRepStatus.Text = message;
        if (showMessage)
            MessageBox.Show(message, "Фиктивна репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void ChkSqlReplication_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        if (ChkSqlReplication.IsChecked == true)
        {
            // The single fields are flushed first so the primary node is synced from what was just
            // typed. The settings are saved only when no primary existed before.
            FlushSingleSqlFieldsToSettings();
            // Първи път: единичните полета съдържат тази база -> първичен репликационен запис.
            var alreadyHasPrimary = (_settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>()).Any(n => n.IsPrimary);
            _settings.SqlReplicationEnabled = true;
            _settings.SyncPrimaryReplicationNodeFromLegacySql(autoPersist: !alreadyHasPrimary);
            // The hidden detail panel still holds the node as it was loaded before; without this
            // the list's clear below would flush it over the primary just synced.
            _selectedRepNode = null;
            // Selecting the primary in the rebuilt list raises the selection handler, which loads
            // it into the now visible panel.
            RebuildRepNodeList(true);
        }
        else
        {
            // Pending panel edits reach the node before the single-field settings are copied back
            // from the primary. Turning replication off also clears fictitious mode.
            FlushRepDetailToSelected();
            _settings.SqlReplicationEnabled = false;
            _settings.SqlReplicationFictitious = false;
            ChkSqlReplicationFictitious.IsChecked = false;
            // Изключване: върни основните полета към първичната база.
            _settings.SyncLegacySqlFromPrimaryReplicationNode();
            // The single-database controls are refilled so they show the primary's values.
            TxtSqlServer.Text = _settings.SqlServer;
            ChkWindowsAuth.IsChecked = _settings.SqlWindowsAuth;
            TxtSqlUser.Text = _settings.SqlUser;
            TxtSqlPassword.Password = _settings.SqlPassword;
            CmbSqlDatabase.Text = _settings.SqlDatabase;
        }

        // Both branches finish by refreshing panel visibility and the web reports section.
        ApplyReplicationPanelVisibility();
        UpdateWebReportsSection();
    }

    private void ChkSqlReplicationFictitious_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        _settings.SqlReplicationFictitious = ChkSqlReplicationFictitious.IsChecked == true;
        ApplyReplicationPanelVisibility();

        // Turning fictitious mode on fills blank server or database values on non-primary nodes
        // from the primary, so they point at the same database.
        if (_settings.SqlReplicationFictitious)
        {
            var primary = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary);
            if (primary != null)
            {
                foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
                {
                    if (n.IsPrimary)
                        continue;

                    if (string.IsNullOrWhiteSpace(n.SqlServer))
                        n.SqlServer = primary.SqlServer;
                    if (string.IsNullOrWhiteSpace(n.SqlDatabase))
                        n.SqlDatabase = primary.SqlDatabase;
                    // In fictitious mode every non-primary schema counts as verified. The
                    // "fictitious" marker lets the else branch undo only these flags and leave
                    // real verifications alone, so a real fingerprint is kept.
                    n.ReplicationVerified = true;
                    if (string.IsNullOrWhiteSpace(n.ReplicationFingerprint))
                        n.ReplicationFingerprint = "fictitious";
                }
            }

            // The selected node is reloaded so its status text matches the new mode. The same
            // happens in the branch below.
            if (_selectedRepNode != null)
                _ = LoadRepDetailAsync(_selectedRepNode);

            TxtRepStatus.Text =
                "Фиктивна репликация: всички схеми са към една база. „Провери репликация“ не е нужна.";
        }
        else
        {
            foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
            {
                if (n.IsPrimary)
                    continue;
                // Only flags set by the fictitious branch are cleared. Nodes verified for real
                // keep their fingerprint.
                if (string.Equals(n.ReplicationFingerprint, "fictitious", StringComparison.OrdinalIgnoreCase))
                {
                    n.ReplicationVerified = false;
                    n.ReplicationFingerprint = "";
                }
            }

            if (_selectedRepNode != null)
                _ = LoadRepDetailAsync(_selectedRepNode);
        }
    }

    /// <summary>
    /// Wrappers are recreated from the settings list. When the list is empty nothing is selected.
    /// With selectPrimary the primary's index is chosen, falling back to 0 if no node is marked
    /// primary.
    /// </summary>
    private void RebuildRepNodeList(bool selectPrimary)
    {
        _repNodes.Clear();
        foreach (var n in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
            _repNodes.Add(new ReplicationNodeListItem(n));

        if (_repNodes.Count == 0)
            return;

        if (selectPrimary)
        {
            var primaryIdx = _repNodes.ToList().FindIndex(x => x.Node.IsPrimary);
            LstReplicationNodes.SelectedIndex = primaryIdx >= 0 ? primaryIdx : 0;
        }
    }

    /// <summary>
    /// A blank server or user keeps the earlier value. The password is only replaced when the box
    /// is not empty, so an empty PasswordBox does not erase the stored one. The database name is
    /// always taken, even when empty.
    /// </summary>
    private void FlushSingleSqlFieldsToSettings()
    {
        var server = TxtSqlServer.Text.Trim();
        var db = GetSelectedDatabaseNameForSave();
        var user = TxtSqlUser.Text.Trim();

        _settings.SqlServer = string.IsNullOrWhiteSpace(server) ? _settings.SqlServer : server;
        _settings.SqlDatabase = db;
        _settings.SqlWindowsAuth = ChkWindowsAuth.IsChecked == true;
        _settings.SqlUser = string.IsNullOrWhiteSpace(user) ? _settings.SqlUser : user;
        if (!string.IsNullOrWhiteSpace(TxtSqlPassword.Password))
            _settings.SqlPassword = TxtSqlPassword.Password;
    }

    /// <summary>
    /// Edits in the panel are saved to the node being left before the new one is loaded.
    /// </summary>
    private void LstReplicationNodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_repUiLoading) return;
        FlushRepDetailToSelected();
        _selectedRepNode = (LstReplicationNodes.SelectedItem as ReplicationNodeListItem)?.Node;
        _ = LoadRepDetailAsync(_selectedRepNode);
    }

    /// <summary>
    /// The flag is set before the first await, so the change handlers raised by filling the
    /// controls below do nothing.
    /// </summary>
    private async Task LoadRepDetailAsync(ReplicationSqlNode? node)
    {
        _repUiLoading = true;
        try
        {
            if (node == null)
            {
                PnlReplicationDetail.IsEnabled = false;
                return;
            }

            PnlReplicationDetail.IsEnabled = true;

            TxtRepDisplayName.Text = node.DisplayName;
            TxtRepSqlServer.Text = node.SqlServer;
            ChkRepWindowsAuth.IsChecked = node.WindowsAuth;
            TxtRepSqlUser.Text = node.SqlUser;
            TxtRepSqlPassword.Password = node.SqlPassword;
            PnlRepSqlAuth.Visibility = node.WindowsAuth ? Visibility.Collapsed : Visibility.Visible;

            CmbRepSqlDatabase.Text = node.SqlDatabase;

            // The primary node cannot be removed.
            BtnReplicationRemove.IsEnabled = !node.IsPrimary;
            // Picks one of five status texts: primary in fictitious or real mode, schema in
            // fictitious mode, or a real node that is verified (with its fingerprint) or not yet
            // verified.
            TxtRepStatus.Text = node.IsPrimary
                ? (IsFictitiousReplicationUi()
                    ? "Схема #1 (основна). Отметнете обект и групи партньори."
                    : "База #1 (първична). Отметките за обекти/групи се попълват ръчно.")
                : (IsFictitiousReplicationUi()
                    ? "Фиктивна схема: същата база като #1, друг обект + групи."
                    : (node.ReplicationVerified
                        ? "Репликация: потвърдена (" + node.ReplicationFingerprint + ")"
                        : "Репликация: още не е потвърдена спрямо #1."));

            // The database list is loaded before the object and group checks.
            await LoadRepDatabasesAsync(node);
            await LoadRepObjectAndGroupChecksAsync(node);
        }
        finally
        {
            _repUiLoading = false;
            // A node picked in the list while this one was loading was skipped; it is loaded now.
            if ((LstReplicationNodes.SelectedItem as ReplicationNodeListItem)?.Node != _selectedRepNode)
                LstReplicationNodes_SelectionChanged(LstReplicationNodes, null!);
        }
    }

    /// <summary>
    /// Does nothing when no node is selected or a node is being loaded, so partly filled controls
    /// never overwrite a node.
    /// </summary>
    private void FlushRepDetailToSelected()
    {
        if (_selectedRepNode == null || _repUiLoading) return;
        _selectedRepNode.DisplayName = TxtRepDisplayName.Text?.Trim() ?? "";
        _selectedRepNode.SqlServer = TxtRepSqlServer.Text?.Trim() ?? "";
        _selectedRepNode.WindowsAuth = ChkRepWindowsAuth.IsChecked == true;
        _selectedRepNode.SqlUser = TxtRepSqlUser.Text?.Trim() ?? "";
        // The same password rule as the single fields applies: an empty box keeps the stored
        // password.
        if (!string.IsNullOrWhiteSpace(TxtRepSqlPassword.Password))
            _selectedRepNode.SqlPassword = TxtRepSqlPassword.Password;

        // The chosen list item wins, and typed text is used otherwise. This way a database name
        // that is not in the list is still saved.
        var dbName = CmbRepSqlDatabase.SelectedItem?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(dbName))
            dbName = CmbRepSqlDatabase.Text?.Trim();
        _selectedRepNode.SqlDatabase = dbName ?? "";

        CollectRepMapsFromUi(_selectedRepNode);

        // Edits to the primary are mirrored into the single-database settings, so the main
        // connection follows node #1.
        if (_selectedRepNode.IsPrimary)
        {
            _settings.SqlServer = _selectedRepNode.SqlServer;
            _settings.SqlDatabase = _selectedRepNode.SqlDatabase;
            _settings.SqlUser = _selectedRepNode.SqlUser;
            _settings.SqlPassword = _selectedRepNode.SqlPassword;
            _settings.SqlWindowsAuth = _selectedRepNode.WindowsAuth;
        }

        // List captions are refreshed because the display name or server may have changed.
        RefreshRepListLabels();
    }

    private void CollectRepMapsFromUi(ReplicationSqlNode node)
    {
        if (_repMapsLoading) return;

        // The checked IDs are deduplicated and sorted. For example, checks on 7, 3 and 7 give [3,
        // 7].
        node.ObjectIds = CollectCheckedObjectIds(_repObjectTreeRoots)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        node.PartnerGroupIds = CollectCheckedGroupIds(_repGroupTreeRoots)
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Counts only non-group nodes that are checked, enabled and have a positive key. Children are
    /// always visited, so a checked object under an unchecked group is still collected.
    /// </summary>
    private static List<int> CollectCheckedObjectIds(IEnumerable<CheckableTreeNode> nodes)
    {
        var result = new List<int>();
        foreach (var n in nodes)
        {
            if (!n.IsGroup && n.IsChecked && n.IsEnabled && n.IntKey > 0)
                result.Add(n.IntKey);
            result.AddRange(CollectCheckedObjectIds(n.Children));
        }
        return result;
    }

    /// <summary>
    /// Unlike the object version, any checked and enabled node with a positive key counts here, at
    /// any depth.
    /// </summary>
    private static List<int> CollectCheckedGroupIds(IEnumerable<CheckableTreeNode> nodes)
    {
        var result = new List<int>();
        foreach (var n in nodes)
        {
            if (n.IsChecked && n.IsEnabled && n.IntKey > 0)
                result.Add(n.IntKey);
            result.AddRange(CollectCheckedGroupIds(n.Children));
        }
        return result;
    }

    private void RefreshRepListLabels()
    {
        foreach (var item in _repNodes)
            item.NotifyLabel();
    }

    private void RepDetailField_Changed(object sender, RoutedEventArgs e)
    {
        if (_repUiLoading) return;
        FlushRepDetailToSelected();
    }

    /// <summary>
    /// After the credentials change, the database list is fetched again with them.
    /// </summary>
    private async void RepSqlCredential_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_repUiLoading || _selectedRepNode == null) return;
        FlushRepDetailToSelected();
        await LoadRepDatabasesAsync(_selectedRepNode);
    }

    private async void CmbRepSqlDatabase_DropDownOpened(object sender, EventArgs e)
    {
        if (_repUiLoading || _selectedRepNode == null) return;
        FlushRepDetailToSelected();
        // The list is only fetched when it has no items yet.
        if (CmbRepSqlDatabase.ItemsSource == null || CmbRepSqlDatabase.Items.Count == 0)
            await LoadRepDatabasesAsync(_selectedRepNode);
    }

    /// <summary>
    /// Validates quietly into the status line. The two checks apply in opposite modes, so at most
    /// one of them reports.
    /// </summary>
    private void CmbRepSqlDatabase_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_repUiLoading || _selectedRepNode == null) return;
        FlushRepDetailToSelected();
        EnsureNoDuplicateReplicationDatabase(_selectedRepNode, showMessage: false);
        EnsureFictitiousSameAsPrimary(_selectedRepNode, showMessage: false);
    }

    /// <summary>
    /// Same checks as on selection, but a message box is shown when leaving the field.
    /// </summary>
    private void RepDatabase_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_repUiLoading || _selectedRepNode == null) return;
        FlushRepDetailToSelected();
        EnsureNoDuplicateReplicationDatabase(_selectedRepNode, showMessage: true);
        EnsureFictitiousSameAsPrimary(_selectedRepNode, showMessage: true);
    }
}
