/*
 * Drives the replication part of the settings window: choosing how each SQL node signs in, adding
 * and removing secondary nodes, testing connections, checking merge replication against the
 * primary node (#1), and loading each node's object and partner-group trees. Handlers write edited
 * fields back with FlushRepDetailToSelected before acting on `_selectedRepNode`. Tree changes
 * reach the node through CollectRepMapsFromUi. The `_repUiLoading`, `_repMapsLoading` and two
 * cascade-suppress flags keep handlers from acting while the UI or trees are being filled, or
 * while a handler is changing checks itself. Object and group ids already taken by another node
 * are shown disabled, with that node's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager;

public partial class SettingsWindow
{
    /// <summary>
    /// Hides the SQL login panel when Windows authentication is on, then reloads the database list
    /// for the selected node with the new setting.
    /// </summary>
    private void ChkRepWindowsAuth_Changed(object sender, RoutedEventArgs e)
    {
        // While the window is filling its controls, changes are programmatic and must not be
        // written back to the node.
        if (_repUiLoading) return;
        PnlRepSqlAuth.Visibility = ChkRepWindowsAuth.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        // The flush must come before the reload so that LoadRepDatabasesAsync reads the node's
        // updated WindowsAuth flag rather than the old one.
        FlushRepDetailToSelected();
        // The task is discarded; failures while connecting are caught inside LoadRepDatabasesAsync
        // and shown in the status text.
        if (_selectedRepNode != null)
            _ = LoadRepDatabasesAsync(_selectedRepNode);
    }

    /// <summary>
    /// Makes the object tree act as a single choice: at most one enabled leaf stays checked.
    /// Checking a group picks that group's first enabled leaf.
    /// </summary>
    private void RepObjectTreeCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The suppress flag is set below while this handler changes checks itself, so those nested
        // changes are ignored here.
        if (_repUiLoading || _repMapsLoading || _repObjectCascadeSuppress || _selectedRepNode == null)
            return;
        if (sender is not CheckBox cb || cb.DataContext is not CheckableTreeNode node)
            return;

        _repObjectCascadeSuppress = true;
        try
        {
            if (node.IsGroup)
            {
                // A group node never keeps its own check; it only serves to pick a leaf.
                node.IsChecked = false;
                if (cb.IsChecked == true)
                {
                    // For example, checking a group whose only objects are all taken by other
                    // nodes finds no leaf, so every leaf is cleared instead.
                    var firstLeaf = FindFirstEnabledObjectLeaf(node.Children);
                    if (firstLeaf != null)
                        SelectSingleObjectLeaf(firstLeaf);
                    else
                        ClearAllObjectLeafChecks(_repObjectTreeRoots);
                }
            }
            else if (node.IsChecked)
            {
                // Checking a leaf clears every other leaf and all groups, leaving this one
                // checked.
                SelectSingleObjectLeaf(node);
            }
            else
            {
                // Unchecking the single checked leaf leaves nothing selected, so only the group
                // marks need clearing.
                UncheckAllObjectGroupNodes(_repObjectTreeRoots);
            }
        }
        finally
        {
            _repObjectCascadeSuppress = false;
        }

        // Runs after the suppress flag is reset, so the node's stored maps reflect the final tree
        // state.
        CollectRepMapsFromUi(_selectedRepNode);
    }

    /// <summary>
    /// Clears the whole tree, then checks the leaf only if it is enabled and has a positive id. A
    /// disabled (owned) leaf therefore ends with nothing checked.
    /// </summary>
    private void SelectSingleObjectLeaf(CheckableTreeNode leaf)
    {
        ClearAllObjectLeafChecks(_repObjectTreeRoots);
        UncheckAllObjectGroupNodes(_repObjectTreeRoots);
        if (leaf.IsEnabled && leaf.IntKey > 0)
            leaf.IsChecked = true;
    }

    /// <summary>
    /// Reduces the checked leaves to one. It keeps `prefer` when that is a checked, enabled leaf
    /// with an id; otherwise it keeps the first one found depth-first. Example: leaves 12 and 30
    /// are checked and prefer is null, so 12 is kept.
    /// </summary>
    private void EnforceSingleCheckedObjectLeaf(CheckableTreeNode? prefer)
    {
        var leaves = new List<CheckableTreeNode>();
        CollectCheckedObjectLeaves(_repObjectTreeRoots, leaves);
        // With no checked leaf, only stray group checks are cleared.
        if (leaves.Count == 0)
        {
            UncheckAllObjectGroupNodes(_repObjectTreeRoots);
            return;
        }

        var keep = prefer != null && !prefer.IsGroup && prefer.IsEnabled && prefer.IntKey > 0 && leaves.Contains(prefer)
            ? prefer
            : leaves[0];
        SelectSingleObjectLeaf(keep);
    }

    /// <summary>
    /// Depth-first, pre-order search. Group nodes are searched into but never returned. Returns
    /// null when no enabled leaf with a positive id exists.
    /// </summary>
    private static CheckableTreeNode? FindFirstEnabledObjectLeaf(IEnumerable<CheckableTreeNode> nodes)
    {
        foreach (var n in nodes)
        {
            if (!n.IsGroup && n.IsEnabled && n.IntKey > 0)
                return n;
            var inner = FindFirstEnabledObjectLeaf(n.Children);
            if (inner != null)
                return inner;
        }

        return null;
    }

    /// <summary>
    /// Clears only leaves, at every depth; group checks are left as they are.
    /// </summary>
    private static void ClearAllObjectLeafChecks(IEnumerable<CheckableTreeNode> nodes)
    {
        foreach (var n in nodes)
        {
            if (!n.IsGroup)
                n.IsChecked = false;
            if (n.Children.Count > 0)
                ClearAllObjectLeafChecks(n.Children);
        }
    }

    /// <summary>
    /// The counterpart of ClearAllObjectLeafChecks: it clears only group nodes, at every depth.
    /// </summary>
    private static void UncheckAllObjectGroupNodes(IEnumerable<CheckableTreeNode> nodes)
    {
        foreach (var n in nodes)
        {
            if (n.IsGroup)
                n.IsChecked = false;
            if (n.Children.Count > 0)
                UncheckAllObjectGroupNodes(n.Children);
        }
    }

    /// <summary>
    /// Uses the same filter as SelectSingleObjectLeaf, so disabled or id-less leaves never count as
    /// checked.
    /// </summary>
    private static void CollectCheckedObjectLeaves(IEnumerable<CheckableTreeNode> nodes, List<CheckableTreeNode> into)
    {
        foreach (var n in nodes)
        {
            if (!n.IsGroup && n.IsChecked && n.IsEnabled && n.IntKey > 0)
                into.Add(n);
            if (n.Children.Count > 0)
                CollectCheckedObjectLeaves(n.Children, into);
        }
    }

    /// <summary>
    /// The partner-group tree allows many checks: a change on a node is copied to all its
    /// descendants, then the selection is stored on the node.
    /// </summary>
    private void RepGroupTreeCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_repUiLoading || _repMapsLoading || _repGroupCascadeSuppress || _selectedRepNode == null)
            return;
        if (sender is not CheckBox cb || cb.DataContext is not CheckableTreeNode node)
            return;

        _repGroupCascadeSuppress = true;
        try
        {
            // The node's IsChecked already holds the new state when this handler runs, and that
            // state is pushed down.
            SetChildrenChecked(node.Children, node.IsChecked);
        }
        finally
        {
            _repGroupCascadeSuppress = false;
        }

        CollectRepMapsFromUi(_selectedRepNode);
    }

    /// <summary>
    /// Disabled (owned) nodes keep their state, but the recursion still goes below them. Enabled
    /// descendants of an owned group therefore change too.
    /// </summary>
    private static void SetChildrenChecked(IEnumerable<CheckableTreeNode> children, bool value)
    {
        foreach (var n in children)
        {
            if (n.IsEnabled)
                n.IsChecked = value;
            SetChildrenChecked(n.Children, value);
        }
    }

    /// <summary>
    /// Adds a secondary node that copies the primary node's server and credentials. In fictitious
    /// mode it also uses the primary's database and starts verified with the fingerprint
    /// "fictitious". Otherwise the database is blank and the node is unverified until Verify
    /// succeeds.
    /// </summary>
    private async void BtnReplicationAdd_Click(object sender, RoutedEventArgs e)
    {
        // Flushed first so that edits to the currently shown node are saved before the selection
        // moves to the new one.
        FlushRepDetailToSelected();
        var primaryRef = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary);
        if (primaryRef == null)
        {
            MessageBox.Show("Липсва първична база (#1).", "Репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var node = new ReplicationSqlNode
        {
            IsPrimary = false,
            DisplayName = IsFictitiousReplicationUi() ? "Нова схема" : "Нова база",
            SqlServer = primaryRef.SqlServer,
            SqlDatabase = IsFictitiousReplicationUi() ? primaryRef.SqlDatabase : "",
            SqlUser = primaryRef.SqlUser,
            SqlPassword = primaryRef.SqlPassword,
            WindowsAuth = primaryRef.WindowsAuth,
            ReplicationVerified = IsFictitiousReplicationUi(),
            ReplicationFingerprint = IsFictitiousReplicationUi() ? "fictitious" : ""
        };
        // The settings list may still be null when only the primary node existed in memory.
        _settings.SqlReplicationNodes ??= new List<ReplicationSqlNode>();
        _settings.SqlReplicationNodes.Add(node);
        _repNodes.Add(new ReplicationNodeListItem(node));
        LstReplicationNodes.SelectedItem = _repNodes.Last();
        TxtRepStatus.Text = IsFictitiousReplicationUi()
            ? "Нова схема върху същата база като #1. Отметнете обект и групи партньори, после Тест."
            : "Попълнете съървъра/IP. Потребител и парола са копирани от #1. После Тест и проверка на репликацията.";
    }

    /// <summary>
    /// Removes the selected secondary node from both the settings and the list. The primary node,
    /// or an empty selection, only produces an information message.
    /// </summary>
    private void BtnReplicationRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRepNode == null || _selectedRepNode.IsPrimary)
        {
            MessageBox.Show("Първичната база (#1) не може да се премахне от списъка.", "Репликация",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Removal matches by Id in both collections, so the settings entry and its list item go
        // together.
        _settings.SqlReplicationNodes?.RemoveAll(n => n.Id == _selectedRepNode.Id);
        var item = _repNodes.FirstOrDefault(x => x.Node.Id == _selectedRepNode.Id);
        if (item != null)
            _repNodes.Remove(item);
        // The removed node is no longer the selection target; the list then selects its first
        // remaining item.
        _selectedRepNode = null;
        if (_repNodes.Count > 0)
            LstReplicationNodes.SelectedIndex = 0;
    }

    /// <summary>
    /// Opens a connection with the node's connection string and reports any missing expected
    /// tables. Duplicate databases and fictitious nodes that differ from #1 are rejected before
    /// connecting.
    /// </summary>
    private async void BtnRepTest_Click(object sender, RoutedEventArgs e)
    {
        FlushRepDetailToSelected();
        if (_selectedRepNode == null)
            return;
        if (!EnsureNoDuplicateReplicationDatabase(_selectedRepNode, showMessage: true))
            return;
        if (!EnsureFictitiousSameAsPrimary(_selectedRepNode, showMessage: true))
            return;
        try
        {
            await using var conn = new Microsoft.Data.SqlClient.SqlConnection(_selectedRepNode.BuildConnectionString());
            await conn.OpenAsync();
            var missing = await FindMissingTelbebexTablesAsync(conn);
            // A fictitious secondary node with all tables present gets a message noting that it
            // shares #1's database.
            if (missing.Count == 0 && IsFictitiousReplicationUi() && !_selectedRepNode.IsPrimary)
            {
                TxtRepStatus.Text = "SQL връзката е успешна (същата база като #1).";
            }
            else
            {
                TxtRepStatus.Text = missing.Count == 0
                    ? "SQL връзката е успешна."
                    : "Връзката е OK, но липсват таблици: " + string.Join(", ", missing);
            }
            // The message box repeats the status text, with a warning icon when tables are
            // missing.
            MessageBox.Show(TxtRepStatus.Text, "Тест", MessageBoxButton.OK,
                missing.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            TxtRepStatus.Text = "Грешка: " + ex.Message;
            MessageBox.Show(ex.Message, "Тест", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Verifies a secondary node against the primary through
    /// SqlMergeReplicationChecker.CompareAsync. On failure the node's verification and fingerprint
    /// are cleared. On success both nodes are marked verified and the trees are reloaded for the
    /// node.
    /// </summary>
    private async void BtnRepVerify_Click(object sender, RoutedEventArgs e)
    {
        FlushRepDetailToSelected();
        if (_selectedRepNode == null)
            return;
        if (_selectedRepNode.IsPrimary)
        {
            MessageBox.Show("Проверката е за допълнителни бази спрямо #1.", "Репликация",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!EnsureNoDuplicateReplicationDatabase(_selectedRepNode, showMessage: true))
            return;

        var primary = _settings.SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary);
        if (primary == null)
        {
            MessageBox.Show("Липсва първична база.", "Репликация", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = await SqlMergeReplicationChecker.CompareAsync(
            primary.BuildConnectionString(),
            _selectedRepNode.BuildConnectionString());

        if (!result.Ok)
        {
            _selectedRepNode.ReplicationVerified = false;
            _selectedRepNode.ReplicationFingerprint = "";
            TxtRepStatus.Text = result.Message;
            MessageBox.Show(result.Message, "Репликация", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _selectedRepNode.ReplicationVerified = true;
        _selectedRepNode.ReplicationFingerprint =
            result.Candidate?.Fingerprint ?? result.Primary?.Fingerprint ?? "";
        // The primary takes this fingerprint only when it has none; an existing one is kept.
        if (primary.ReplicationFingerprint == "")
            primary.ReplicationFingerprint = _selectedRepNode.ReplicationFingerprint;
        primary.ReplicationVerified = true;
        TxtRepStatus.Text = result.Message;
        // The trees are rebuilt before the message box, so they reflect the now-verified node.
        await LoadRepObjectAndGroupChecksAsync(_selectedRepNode);
        MessageBox.Show(result.Message, "Репликация", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Fills the database combo box from the server's catalog. It needs a server name and, unless
    /// Windows authentication is used, both a user and a password.
    /// </summary>
    private async Task LoadRepDatabasesAsync(ReplicationSqlNode node)
    {
        var server = (node.SqlServer ?? "").Trim();
        if (string.IsNullOrWhiteSpace(server))
        {
            CmbRepSqlDatabase.ItemsSource = null;
            return;
        }

        if (!node.WindowsAuth &&
            (string.IsNullOrWhiteSpace(node.SqlUser) || string.IsNullOrWhiteSpace(node.SqlPassword)))
        {
            CmbRepSqlDatabase.ItemsSource = null;
            TxtRepStatus.Text = "Въведете потребител и парола, за да се заредят базите.";
            return;
        }

        try
        {
            // The node's current database name is saved before ItemsSource is replaced, because
            // replacing it can reset the combo box's text.
            var previous = node.SqlDatabase;
            await using var conn = new Microsoft.Data.SqlClient.SqlConnection(node.BuildMasterConnectionString());
            await conn.OpenAsync();
            var names = new List<string>();
            await using var cmd = conn.CreateCommand();
            // Ids 1–4 are SQL Server's system databases, and state 0 means ONLINE. Names starting
            // with ReportServer are also left out.
            cmd.CommandText = """
                SELECT [name]
                FROM sys.databases
                WHERE [database_id] > 4
                  AND [state] = 0
                  AND [name] NOT LIKE 'ReportServer%'
                ORDER BY [name];
                """;
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                names.Add(reader.GetString(0));

            CmbRepSqlDatabase.ItemsSource = names;
            // A case-insensitive match selects the list entry while keeping the node's own
            // spelling as text. Example: the node has "sales" and the server lists "Sales", so
            // "Sales" is selected and "sales" shown.
            if (!string.IsNullOrWhiteSpace(previous) &&
                names.Any(n => n.Equals(previous, StringComparison.OrdinalIgnoreCase)))
            {
                CmbRepSqlDatabase.SelectedItem = names.First(n => n.Equals(previous, StringComparison.OrdinalIgnoreCase));
                CmbRepSqlDatabase.Text = previous;
            }
            else
            {
                CmbRepSqlDatabase.Text = previous ?? "";
            }

            // With no databases found, the status line keeps its previous text.
            if (names.Count > 0)
                TxtRepStatus.Text = $"Заредени {names.Count} бази от {server}.";
        }
        catch (Exception ex)
        {
            // On failure the list is emptied, but the node's database name stays visible for
            // manual editing.
            CmbRepSqlDatabase.ItemsSource = null;
            CmbRepSqlDatabase.Text = node.SqlDatabase;
            TxtRepStatus.Text = "Неуспешно зареждане на бази: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the object and partner-group trees from the node's own database. Items whose ids are
    /// stored on any other node are shown disabled with that node's label. The node's ObjectIds are
    /// then reduced to at most one object.
    /// </summary>
    private async Task LoadRepObjectAndGroupChecksAsync(ReplicationSqlNode node)
    {
        // While this flag is set, tree handlers and CollectRepMapsFromUi ignore changes made
        // during the build.
        _repMapsLoading = true;
        var loaded = false;
        try
        {
            var ownedObjects = new Dictionary<int, string>();
            var ownedGroups = new Dictionary<int, string>();
            // When two other nodes list the same id, the later node in the list wins as the shown
            // owner.
            foreach (var other in _settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
            {
                if (other.Id == node.Id)
                    continue;
                // The owner label is the display name, or the node's Id when the name is blank.
                var owner = string.IsNullOrWhiteSpace(other.DisplayName) ? other.Id : other.DisplayName;
                foreach (var objectId in other.ObjectIds ?? new List<int>())
                    ownedObjects[objectId] = owner;
                foreach (var groupId in other.PartnerGroupIds ?? new List<int>())
                    ownedGroups[groupId] = owner;
            }

            var selectedObjects = new HashSet<int>(node.ObjectIds ?? new List<int>());
            var selectedGroups = new HashSet<int>(node.PartnerGroupIds ?? new List<int>());
            // The roots are reset before connecting, so a failed load leaves empty trees rather
            // than another node's trees.
            _repObjectTreeRoots = new List<CheckableTreeNode>();
            _repGroupTreeRoots = new List<CheckableTreeNode>();

            try
            {
                await using var conn = new Microsoft.Data.SqlClient.SqlConnection(node.BuildConnectionString());
                await conn.OpenAsync();

                // Groups are read before objects because BuildObjectsTree places each object under
                // its group's node.
                var objectGroups = await ReadCodedGroupsAsync(conn, ObjectGroupsSql);
                var objects = await ReadObjectsAsync(conn);
                _repObjectTreeRoots = BuildObjectsTree(objectGroups, objects, selectedObjects, ownedObjects);

                var allPartnerGroups = await ReadCodedGroupsAsync(conn, PartnerGroupsSql);
                _repGroupTreeRoots = BuildPartnerGroupTreeByName(allPartnerGroups, selectedGroups, ownedGroups);
                loaded = true;
            }
            catch (Exception ex)
            {
                TxtRepStatus.Text = "Неуспешно зареждане на обекти/партньори: " + ex.Message;
            }

            // The node's ObjectIds are taken from the trees only when they loaded and the node is
            // still the selected one; a failed load or another node selected meanwhile leaves them.
            EnforceSingleCheckedObjectLeaf(null);
            if (loaded && _selectedRepNode == node)
                node.ObjectIds = CollectCheckedObjectIds(_repObjectTreeRoots)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

            // The trees are bound even after a failure, which clears the previous node's trees
            // from view.
            TvRepObjects.ItemsSource = _repObjectTreeRoots;
            TvRepGroups.ItemsSource = _repGroupTreeRoots;
        }
        finally
        {
            // After a failed load of the selected node the flag stays set, so the empty trees are
            // not collected over its stored maps (CollectRepMapsFromUi) until a load succeeds.
            _repMapsLoading = !loaded && _selectedRepNode == node;
        }
    }

    /// <summary>
    /// Object groups come back ordered by code, the order BuildObjectsTree relies on to nest them.
    /// </summary>
    private const string ObjectGroupsSql = "SELECT ID, Code, Name FROM ObjectsGroups ORDER BY Code;";

    private const string PartnerGroupsSql = """
        SELECT ID, Code, Name FROM PartnersGroups
        ORDER BY Code;
        """;

    /// <summary>ObjectsGroups / PartnersGroups: (ID, Code, Name), подредени по код.</summary>
    private static async Task<List<(int Id, string Code, string Name)>> ReadCodedGroupsAsync(
        Microsoft.Data.SqlClient.SqlConnection conn, string sql)
    {
        var groups = new List<(int Id, string Code, string Name)>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Rows with a null or non-positive ID are dropped. A null code or name becomes an
            // empty string, and both are trimmed.
            var id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            var code = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim();
            var name = reader.IsDBNull(2) ? "" : reader.GetString(2).Trim();
            if (id > 0)
                groups.Add((id, code, name));
        }
        return groups;
    }

    private static async Task<List<(int Id, string Name, int GroupId)>> ReadObjectsAsync(
        Microsoft.Data.SqlClient.SqlConnection conn)
    {
        var objects = new List<(int Id, string Name, int GroupId)>();
        await using var cmd = conn.CreateCommand();
        // Deleted objects are skipped. A null GroupID becomes 0, which BuildObjectsTree treats as
        // having no group.
        cmd.CommandText = """
            SELECT ID, Name, ISNULL(GroupID, 0)
            FROM Objects
            WHERE ISNULL(Deleted, 0) = 0
            ORDER BY Name;
            """;
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            var name = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim();
            var gid = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
            if (id > 0)
                objects.Add((id, name, gid));
        }
        return objects;
    }

    /// <summary>
    /// Nests groups by code, where each level adds three characters. A code's parent is the code
    /// minus its last three characters, when the code has at least six. Example: "001002" goes
    /// under "001", while "001" is a root. Objects are attached to their group, and ones without a
    /// known group stay at the top level.
    /// </summary>
    private static List<CheckableTreeNode> BuildObjectsTree(
        List<(int Id, string Code, string Name)> groups,
        List<(int Id, string Name, int GroupId)> objects,
        HashSet<int> selectedObjectIds,
        Dictionary<int, string> ownedObjects)
    {
        var groupIdToCode = groups.ToDictionary(g => g.Id, g => g.Code);
        var codeToNode = new Dictionary<string, CheckableTreeNode>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<CheckableTreeNode>();

        // The code order places a parent such as "001" before "001002", so the parent's node
        // exists when the child looks it up.
        foreach (var g in groups.OrderBy(g => g.Code, StringComparer.OrdinalIgnoreCase))
        {
            var nodeId = g.Id;
            var code = g.Code;
            var name = g.Name;
            // A root group that IsLikelyServiceGroup accepts is shown under the fixed label used
            // for objects. Other groups show their name, or their code when the name is blank.
            var displayName = IsRootGroupCode(code, groups) && IsLikelyServiceGroup(code, name)
                ? "Обекти"
                : string.IsNullOrWhiteSpace(name) ? code : name;
            var node = new CheckableTreeNode
            {
                IntKey = nodeId,
                Key = code,
                Name = displayName,
                IsGroup = true,
                IsChecked = false,
                IsEnabled = true
            };
            // A group with an empty code is never registered, so it cannot become anyone's parent.
            if (!string.IsNullOrEmpty(code))
                codeToNode[code] = node;
            var parentCode = code.Length >= 6 ? code[..^3] : "";
            if (!string.IsNullOrEmpty(parentCode) && codeToNode.TryGetValue(parentCode, out var parent))
                parent.Children.Add(node);
            else
                roots.Add(node);
        }

        PinServiceRootFirst(roots, groups, "Обекти");

        var rootObjects = new List<CheckableTreeNode>();
        foreach (var o in objects)
        {
            var objId = o.Id;
            var name = o.Name;
            var gid = o.GroupId;
            // An object owned by another node is disabled and labelled with the owner. It is never
            // checked, even if this node's saved ids include it.
            var isOwned = ownedObjects.TryGetValue(objId, out var ownerName);
            var objNode = new CheckableTreeNode
            {
                IntKey = objId,
                Name = isOwned ? $"{name} (заето: {ownerName})" : name,
                IsGroup = false,
                IsChecked = selectedObjectIds.Contains(objId) && !isOwned,
                IsEnabled = !isOwned
            };
            // Objects with group 0, an unknown group id, or a group with an empty code stay at the
            // top level.
            if (gid > 0 && groupIdToCode.TryGetValue(gid, out var gCode) &&
                codeToNode.TryGetValue(gCode, out var groupNode))
                groupNode.Children.Add(objNode);
            else
                rootObjects.Add(objNode);
        }

        var result = new List<CheckableTreeNode>();
        // Group branches with no object anywhere below them are dropped. Top-level objects follow
        // the groups, sorted by name.
        result.AddRange(roots.Where(HasAnyObjectLeaf));
        result.AddRange(rootObjects.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase));
        SortGroupTreeByName(result, "Обекти");
        return result;
    }

    /// <summary>
    /// True for any leaf, or for a group with a leaf at any depth below it.
    /// </summary>
    private static bool HasAnyObjectLeaf(CheckableTreeNode node)
    {
        if (!node.IsGroup)
            return true;
        return node.Children.Any(HasAnyObjectLeaf);
    }

    /// <summary>
    /// A code counts as a root when it is shorter than six characters or when its parent code is
    /// absent from the list. Example: "001002" is a root when no "001" group exists.
    /// </summary>
    private static bool IsRootGroupCode(string code,
        List<(int Id, string Code, string Name)> all)
    {
        var parentCode = code.Length >= 6 ? code[..^3] : "";
        if (string.IsNullOrEmpty(parentCode))
            return true;
        return !all.Any(g => g.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase));
    }
}
