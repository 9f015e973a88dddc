/*
 * Edits one device record in a modal WPF window: loading fills the user and object pickers from
 * the SQL service and from the device's current values, and Save writes the form back into the
 * same device object before persisting it through DatabaseService. The app name and license rules
 * choose a single user combo or a user checklist (Fast-WEB-Reports), and a single object combo or
 * an object checklist (AI, FastBoss, FastOrder under replication); Save recomputes the same rules
 * to pick which control to read. _stored keeps the last persisted assignment so Save knows when to
 * bump the data generation. A separate button restores the device's offline backup after
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MobileDeviceManager.Services;
using MobileDeviceManager.Models;
using MobileDeviceManager.Data;

namespace MobileDeviceManager
{
    public partial class DeviceEditWindow : Window
    {
        /// <summary>
        /// The device being edited. Save and device replacement write straight into this instance,
        /// and the later checks in Save read it back.
        /// </summary>
        private readonly Models.Device _device;
        private readonly DatabaseService _db;
        /// <summary>
        /// The stored user and object assignment, the baseline of the data-generation bump. A save
        /// refused by validation has already changed _device, so the baseline is kept apart.
        /// </summary>
        private (int ObjectId, string ObjectIdsJson, int UserId) _stored;
        /// <summary>
        /// Set at load from ManagerWorkMode ("Online", case-insensitive). It makes the validity
        /// date read-only, stops Save from writing ValidUntil, and enables the cloud sync after
        /// saving ELM or AI devices.
        /// </summary>
        private bool _onlineMode;
        /// <summary>
        /// Re-entry guard for the web-user checklist. While it is true, WebUserCheckChanged ignores
        /// changes, so bulk updates do not cascade back into themselves.
        /// </summary>
        private bool _webUserCheckLock;
        /// <summary>
        /// Object checklist used only in multi-object mode. It stays empty when the single object
        /// combo is shown, and device replacement relies on that to pick which control to refresh.
        /// </summary>
        private List<ObjectCheckItem> _aiObjectChecks = new();
        /// <summary>
        /// User checklist for Fast-WEB-Reports devices. Its first entry is the "Всички" (all) item
        /// with Id -1.
        /// </summary>
        private List<ObjectCheckItem> _webUserChecks = new();

        /// <summary>
        /// The baseline is captured before any form edit touches the device. LoadDataAsync is async
        /// void, so the constructor returns at its first await, and the controls fill in
        /// afterwards.
        /// </summary>
        public DeviceEditWindow(Models.Device device, DatabaseService db)
        {
            InitializeComponent();
            _device = device;
            _db = db;
            _stored = (device.ObjectId, device.ObjectIdsJson ?? "", device.UserId);
            LoadDataAsync();
        }

        /// <summary>
        /// Two independent try blocks: a failure while loading users or objects shows its message
        /// in the status line, but the device fields below are still filled.
        /// </summary>
        private async void LoadDataAsync()
        {
            // Read before the first await so the mode is already known when ApplyValidityFieldMode
            // runs at the end.
            _onlineMode = string.Equals(AppSettings.Load().ManagerWorkMode, "Online", StringComparison.OrdinalIgnoreCase);

            try
            {
                var settings = AppSettings.Load();
                var svc = new Services.TelbebexDbService();
                svc.SetConnectionString(settings.SqlServer, settings.SqlDatabase, settings.SqlUser, settings.SqlPassword, settings.SqlWindowsAuth);

                // Зареждане на Потребители (само активни)
                var userItems = new List<ComboItem>();
                foreach (var u in await svc.GetUsersAsync())
                {
                    // Comparing with true also treats a missing (null) deleted flag as not
                    // deleted.
                    if (u.deleted == true) continue;
                    var userName = ((string)(u.name ?? "")).Trim();
                    var userCode = ((string)(u.code ?? "")).Trim();
                    userItems.Add(new ComboItem
                    {
                        Id = (int)u.id,
                        Name = userName,
                        Code = userCode,
                        DisplayName = userName + " (Код:" + (string.IsNullOrEmpty(userCode) ? "-" : userCode) + ")"
                    });
                }
                // Users without a code sort after those that have one (false before true). Example:
                // two users named "Иван", one with code "7" and one without, list as the coded one
                // first.
                userItems = userItems.OrderBy(u => u.Name).ThenBy(u => string.IsNullOrWhiteSpace(u.Code)).ThenBy(u => u.Code).ToList();
                CmbUser.ItemsSource = userItems;

                // Fast-WEB-Reports replaces the user combo with a checklist built from the same
                // sorted list, so checklist order matches combo order.
                if (DeviceLicenseRules.NormalizeAppName(_device.LastAppName) == "Fast-WEB-Reports")
                    ConfigureWebReportUsers(userItems);

                // Зареждане на Обекти
                var locItems = new List<ComboItem>();
                var isFastBoss = DeviceLicenseRules.IsFastBoss(_device);
                var isAi = DeviceLicenseRules.IsAi(_device);
                var isElm = string.Equals(DeviceLicenseRules.NormalizeAppName(_device.LastAppName), "ELM", StringComparison.OrdinalIgnoreCase);
                var allowFastBossAll = isFastBoss && DeviceLicenseRules.AllowsFastBossAllObjects(settings);
                var isFastOrderMulti = DeviceLicenseRules.IsFastOrder(_device) && settings.SqlReplicationEnabled;
                var isWebReport = DeviceLicenseRules.NormalizeAppName(_device.LastAppName) == "Fast-WEB-Reports";

                // The "Всички" entry (Id -1) is offered to FastBoss only when its rules allow all
                // objects, to AI and ELM only under replication, and always to Fast-WEB-Reports.
                if ((isFastBoss && allowFastBossAll) || ((isAi || isElm) && settings.SqlReplicationEnabled) || isWebReport)
                    locItems.Add(new ComboItem { Id = -1, Name = "Всички", Code = "", DisplayName = "Всички" });

                // Collects every positive object id ticked on any replication node; ids of 0 or
                // below are ignored.
                var mappedObjectIds = new HashSet<int>();
                if (settings.SqlReplicationEnabled)
                {
                    foreach (var node in settings.SqlReplicationNodes ?? new List<ReplicationSqlNode>())
                    {
                        foreach (var oid in node.ObjectIds ?? new List<int>())
                        {
                            if (oid > 0)
                                mappedObjectIds.Add(oid);
                        }
                    }
                }

                foreach (var o in await svc.GetObjectsAsync())
                {
                    if (o.deleted == true) continue;
                    var objId = (int)o.id;
                    // Under replication, FastOrder, FastBoss and AI devices see only objects
                    // mapped to a node. If no object is mapped at all, the filter is skipped and
                    // every object is listed, which the warning further down reports.
                    if ((isFastOrderMulti || ((isFastBoss || isAi) && settings.SqlReplicationEnabled))
                        && mappedObjectIds.Count > 0 && !mappedObjectIds.Contains(objId))
                        continue;

                    var code = ((string)(o.code ?? "")).Trim();
                    var name = ((string)(o.name ?? "")).Trim();
                    locItems.Add(new ComboItem
                    {
                        Id = objId,
                        Name = name,
                        Code = code,
                        DisplayName = name + " (Код:" + (string.IsNullOrEmpty(code) ? "-" : code) + ")"
                    });
                }
                // The -1 "Всички" entry is forced to the top, then the same name/code order as
                // users applies. Example: "Всички", "Склад (Код:2)", "Склад (Код:-)".
                locItems = locItems
                    .OrderBy(o => o.Id == -1 ? 0 : 1)
                    .ThenBy(o => o.Name)
                    .ThenBy(o => string.IsNullOrWhiteSpace(o.Code))
                    .ThenBy(o => o.Code)
                    .ToList();
                CmbObject.ItemsSource = locItems;

                // Предварително избиране на потребител (уеб репорти — чрез ConfigureWebReportUsers)
                if (_device.UserId > 0)
                    CmbUser.SelectedItem = userItems.Find(u => u.Id == _device.UserId);

                var loadingStatus = "";

                // Предварително избиране на обект / флагове обекти
                var isFastBossMulti = isFastBoss && (allowFastBossAll || settings.SqlReplicationEnabled);
                if (isAi || isFastBossMulti || isFastOrderMulti)
                {
                    LblObject.Text = isAi ? "Обекти (AI агент):" : (isFastBoss ? "Обекти (FastBoss):" : "Обекти (репликация):");
                    CmbObject.Visibility = Visibility.Collapsed;
                    PnlAiObjects.Visibility = Visibility.Visible;
                    _aiObjectChecks = new List<ObjectCheckItem>();
                    foreach (var l in locItems)
                    {
                        // FastOrder under replication gets no "Всички" entry, so its checklist
                        // holds concrete objects only.
                        if (isFastOrderMulti && l.Id == -1)
                            continue;
                        _aiObjectChecks.Add(new ObjectCheckItem
                        {
                            Id = l.Id,
                            Name = l.Name,
                            DisplayName = l.DisplayName
                        });
                    }

                    // Makes "Всички" and concrete objects mutually exclusive. FastOrder needs no
                    // such handler because its list has no sentinel.
                    if (isAi || isFastBoss)
                        WireAiObjectExclusiveAll();

                    // Check states are applied before the list is bound, so the first render
                    // already shows them.
                    ApplyAiObjectChecksFromDevice();
                    LstAiObjects.ItemsSource = _aiObjectChecks;

                    // Replication is on but no object is mapped to any node, so the list above was
                    // not filtered. The user is told to map one object per database.
                    if ((isFastOrderMulti || ((isFastBoss || isAi) && settings.SqlReplicationEnabled)) && mappedObjectIds.Count == 0)
                        loadingStatus = "Репликацията е включена, но в схемата няма отметнат обект. Настройте по един обект на база в Настройки → Репликация.";
                }
                else
                {
                    LblObject.Text = "Обект:";
                    CmbObject.Visibility = Visibility.Visible;
                    PnlAiObjects.Visibility = Visibility.Collapsed;
                    // The single combo is preselected only when the stored ObjectId counts as a
                    // selected object; otherwise it stays empty.
                    if (ChannelDeviceService.IsObjectSelected(_device.ObjectId))
                        CmbObject.SelectedItem = locItems.Find(l => l.Id == _device.ObjectId);
                }

                TxtLoadingStatus.Text = loadingStatus;
            }
            catch (Exception ex)
            {
                // Only the status line reports the failure; the window stays open with whatever
                // was loaded.
                TxtLoadingStatus.Text = "Грешка при зареждане: " + ex.Message;
            }

            // Зареждане на полета за устройството
            try
            {
                TxtDeviceId.Text = _device.DeviceId;
                // Falls back to InstallId when AndroidId is blank. If both are blank, the field
                // shows "—", which the copy button treats as empty.
                var androidId = !string.IsNullOrWhiteSpace(_device.AndroidId)
                    ? _device.AndroidId.Trim()
                    : (_device.InstallId ?? "").Trim();
                TxtAndroidId.Text = string.IsNullOrWhiteSpace(androidId) ? "—" : androidId;
                TxtDeviceName.Text = _device.DeviceName;
                TxtNickname.Text = _device.Nickname;
                DpValidUntil.SelectedDate = _device.ValidUntil;
                ChkActive.IsChecked = _device.IsActive;
                
                // This runs after ConfigureWebReportUsers, so this assignment decides the final
                // read-only state. A saved device (Id > 0) cannot have its Device ID edited.
                TxtDeviceId.IsReadOnly = _device.Id > 0;
                // Replace and emergency backup need a stored row, so both buttons appear only for
                // saved devices.
                BtnReplaceDevice.Visibility = _device.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
                BtnEmergencyBackupSync.Visibility = _device.Id > 0 ? Visibility.Visible : Visibility.Collapsed;

                // For devices in a package, the note warns that replacement also moves the linked
                // apps.
                if (_device.IsInPackage)
                {
                    TxtPackageInfo.Text = "Пакет: " + _device.PackageCode + " — при „Замени устройство“ се местят и свързаните приложения.";
                    TxtPackageInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtPackageInfo.Text = "";
                    TxtPackageInfo.Visibility = Visibility.Collapsed;
                }
                ApplyValidityFieldMode();
            }
            catch (Exception ex)
            {
                TxtLoadingStatus.Text = "Грешка при полетата: " + ex.Message;
            }
        }

        /// <summary>"Всички" и конкретен обект не могат да бъдат едновременно.</summary>
        private void WireAiObjectExclusiveAll()
        {
            // Each handler reacts only when its item becomes checked. Unchecking others sets them
            // to false, so their own handlers return at once and nothing recurses.
            foreach (var item in _aiObjectChecks)
            {
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(ObjectCheckItem.IsChecked) || !item.IsChecked)
                        return;

                    // Example: with objects 3 and 5 ticked, ticking "Всички" clears 3 and 5.
                    // Ticking 7 afterwards clears "Всички".
                    if (item.IsAllSentinel)
                    {
                        foreach (var other in _aiObjectChecks.Where(x => !x.IsAllSentinel))
                            other.IsChecked = false;
                    }
                    else
                    {
                        var all = _aiObjectChecks.FirstOrDefault(x => x.IsAllSentinel);
                        if (all != null)
                            all.IsChecked = false;
                    }
                };
            }
        }

        private void ApplyAiObjectChecksFromDevice()
        {
            // When the stored ObjectId means all objects, only the sentinel is ticked and every
            // concrete object is cleared.
            if (ChannelDeviceService.IsAllObjects(_device.ObjectId))
            {
                foreach (var d in _aiObjectChecks)
                    d.IsChecked = d.IsAllSentinel;
                return;
            }

            // Otherwise each concrete object is ticked when the device allows it, and the sentinel
            // is always cleared.
            var allowed = ChannelDeviceService.GetAllowedObjectIds(_device);
            foreach (var d in _aiObjectChecks)
                d.IsChecked = !d.IsAllSentinel && allowed.Contains(d.Id);
        }

        /// <summary>
        /// Online mode shows the date as read-only text. A null date shows "Без лиценз" (no
        /// license), and Save keeps ValidUntil untouched.
        /// </summary>
        private void ApplyValidityFieldMode()
        {
            if (_onlineMode)
            {
                DpValidUntil.Visibility = Visibility.Collapsed;
                TxtValidUntilReadOnly.Visibility = Visibility.Visible;
                TxtValidUntilReadOnly.Text = _device.ValidUntil?.ToString("dd.MM.yyyy") ?? "Без лиценз";
            }
            else
            {
                DpValidUntil.Visibility = Visibility.Visible;
                TxtValidUntilReadOnly.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Swaps the user combo for a checklist with a leading "Всички" item and locks the Device
        /// ID field, then derives the initial ticks from the device.
        /// </summary>
        private void ConfigureWebReportUsers(List<ComboItem> userItems)
        {
            LblUser.Visibility = Visibility.Collapsed;
            CmbUser.Visibility = Visibility.Collapsed;
            LblWebUsers.Visibility = Visibility.Visible;
            PnlWebUsers.Visibility = Visibility.Visible;
            TxtDeviceId.IsReadOnly = true;
            TxtDeviceId.Background = Brushes.WhiteSmoke;

            _webUserChecks = new List<ObjectCheckItem>();
            var allItem = new ObjectCheckItem { Id = -1, Name = "Всички", DisplayName = "Всички" };
            allItem.PropertyChanged += WebUserCheckChanged;
            _webUserChecks.Add(allItem);
            foreach (var u in userItems)
            {
                var check = new ObjectCheckItem { Id = u.Id, Name = u.Name, DisplayName = u.DisplayName };
                check.PropertyChanged += WebUserCheckChanged;
                _webUserChecks.Add(check);
            }

            // UserId -1 means all users. Then every item is ticked and the individual selection
            // ids are not consulted.
            var isAll = _device.UserId == -1;
            var selectedIds = new HashSet<int>(FastWebReportsDevice.SelectedUserIds(_device));
            _webUserCheckLock = true;
            foreach (var item in _webUserChecks)
            {
                if (item.Id == -1)
                    item.IsChecked = isAll;
                else
                    item.IsChecked = isAll
                        || selectedIds.Contains(item.Id)
                        || (selectedIds.Count == 0 && _device.UserId > 0 && item.Id == _device.UserId);
            }
            // If every user happens to be ticked individually, "Всички" is ticked too. The Count
            // check matters because All() on an empty list is true.
            if (!isAll)
                allItem.IsChecked = userItems.Count > 0 && _webUserChecks.Where(x => x.Id > 0).All(x => x.IsChecked);
            // The lock covered the whole initial fill, so none of these assignments ran
            // WebUserCheckChanged.
            _webUserCheckLock = false;
            LstWebUsers.ItemsSource = _webUserChecks;
        }

        /// <summary>
        /// Keeps "Всички" consistent with the individual users after each user click.
        /// </summary>
        private void WebUserCheckChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_webUserCheckLock || e.PropertyName != nameof(ObjectCheckItem.IsChecked))
                return;

            if (sender is not ObjectCheckItem changed)
                return;

            var allItem = _webUserChecks.FirstOrDefault(x => x.Id == -1);
            if (allItem == null)
                return;

            _webUserCheckLock = true;
            // Toggling "Всички" copies its state to every item (itself included): ticking selects
            // everyone, unticking clears everyone.
            if (changed.Id == -1)
            {
                foreach (var item in _webUserChecks)
                    item.IsChecked = allItem.IsChecked;
            }
            else
            {
                // Any individual change recomputes "Всички" as ticked only when all users with Id
                // > 0 are ticked.
                allItem.IsChecked = _webUserChecks.Where(x => x.Id > 0).All(x => x.IsChecked);
            }
            _webUserCheckLock = false;
        }

        /// <summary>
        /// Writes the web-user choice into the device. It returns false only when nothing is
        /// ticked, and then the device's user fields are left as they were.
        /// </summary>
        private bool TryApplyWebReportUsers()
        {
            var allItem = _webUserChecks.FirstOrDefault(x => x.Id == -1);
            var selected = _webUserChecks.Where(x => x.Id > 0 && x.IsChecked).ToList();

            if (allItem != null && allItem.IsChecked)
            {
                _device.UserId = -1;
                _device.UserName = "Всички";
                _device.UserIdsJson = "";
                return true;
            }

            if (selected.Count == 0)
            {
                MessageBox.Show("Изберете поне един потребител или „Всички“.", "Fast-WEB-Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The first ticked user in list order (name order) becomes the primary UserId.
            // Example: ticks on ids 9, 4, 12 in that order give UserId 9 and the name "3
            // потребителя".
            _device.UserIdsJson = ChannelDeviceService.ToObjectIdsJson(selected.Select(x => x.Id));
            _device.UserId = selected[0].Id;
            _device.UserName = selected.Count == 1 ? selected[0].Name : $"{selected.Count} потребителя";
            return true;
        }

        /// <summary>
        /// async void event handler: every exception from the save ends here as a message box, and
        /// the window stays open.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveDeviceCoreAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Записът не успя:\n" + ex.Message + "\n\nАко съобщението споменава ObjectIdsJson — рестартирайте Мениджъра, за да се приложи миграцията на базата.", "Грешка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Order matters: validate the Device ID, take the baseline, write the form into the
        /// device, run the app-specific checks, persist, then bump the generation and sync. A check
        /// that returns early leaves the device partly updated but unsaved.
        /// </summary>
        private async Task SaveDeviceCoreAsync()
        {
            if (string.IsNullOrWhiteSpace(TxtDeviceId.Text))
            {
                MessageBox.Show("Device ID е задължително!", "Грешка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Stored values, used after the save to decide whether the data generation must be
            // bumped.
            var (prevObjectId, prevObjectIdsJson, prevUserId) = _stored;

            _device.DeviceId = TxtDeviceId.Text.Trim();
            _device.DeviceName = TxtDeviceName.Text.Trim();
            _device.Nickname = TxtNickname.Text.Trim();

            // Web-report users come from the checklist. Otherwise an empty combo selection keeps
            // the device's existing user.
            if (DeviceLicenseRules.NormalizeAppName(_device.LastAppName) == "Fast-WEB-Reports")
            {
                if (!TryApplyWebReportUsers())
                    return;
            }
            else
            {
                var selectedUser = CmbUser.SelectedItem as ComboItem;
                if (selectedUser != null)
                {
                    _device.UserId = selectedUser.Id;
                    _device.UserName = selectedUser.Name;
                }
            }

            var settings = AppSettings.Load();
            var isAi = DeviceLicenseRules.IsAi(_device);
            var isFastBoss = DeviceLicenseRules.IsFastBoss(_device);
            var isFastOrderMulti = DeviceLicenseRules.IsFastOrder(_device) && settings.SqlReplicationEnabled;
            var isFastBossMulti = isFastBoss && (DeviceLicenseRules.AllowsFastBossAllObjects(settings) || settings.SqlReplicationEnabled);

            // Same mode test as loading, so the checklist that was shown is the one read here.
            if (isAi || isFastBossMulti || isFastOrderMulti)
            {
                // Only AI and FastBoss can ask for all objects; FastOrder's list has no sentinel.
                var wantsAll = (isAi || isFastBoss) && _aiObjectChecks.Any(x => x.IsAllSentinel && x.IsChecked);
                var objs = _aiObjectChecks.Where(x => !x.IsAllSentinel && x.IsChecked).ToList();
                var names = objs.ToDictionary(x => x.Id, x => x.Name);
                // The ticked ids, the all flag and the id-to-name map go to ApplyObjectSelection.
                // The checks below read the device's object fields afterwards.
                ChannelDeviceService.ApplyObjectSelection(_device, objs.Select(x => x.Id), wantsAll, names);
            }
            else
            {
                var selectedObj = CmbObject.SelectedItem as ComboItem;
                if (selectedObj != null)
                {
                    _device.ObjectId = selectedObj.Id;
                    _device.ObjectName = selectedObj.Name;
                    // A single combo choice clears any multi-object id list, so an old multi
                    // selection is not kept alongside the new single object.
                    _device.ObjectIdsJson = "";
                }
            }

            if (isFastOrderMulti)
            {
                // FastOrder under replication needs a real user (Id > 0) and at least one allowed
                // object.
                if (_device.UserId <= 0 || ChannelDeviceService.GetAllowedObjectIds(_device).Count == 0)
                {
                    MessageBox.Show("За FastOrder при репликация изберете потребител и поне един обект от схемата.", "FastOrder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (DeviceLicenseRules.IsElmOrAi(_device) || isFastBoss)
            {
                // ELM, AI and FastBoss all need a name, a nickname, a real user and a configured
                // object before saving.
                if (string.IsNullOrWhiteSpace(_device.DeviceName) || string.IsNullOrWhiteSpace(_device.Nickname) || _device.UserId <= 0 || !ChannelDeviceService.IsAdminConfigured(_device))
                {
                    var app = isAi ? "AI агент" : (isFastBoss ? "FastBoss" : "ЕЛМ");
                    MessageBox.Show(
                        isAi
                            ? "За AI агент попълнете наименование, прякор, потребител и поне един обект (или „Всички“ при репликация)."
                            : (isFastBoss
                                ? "За FastBoss попълнете наименование, прякор, потребител и поне един обект (или „Всички“)."
                                : "За ЕЛМ попълнете наименование, прякор, потребител и обект (или „Всички“ при репликация), след което Запис."),
                        app, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // "All objects" has extra rules: FastBoss needs its all-objects permission, and AI
                // and ELM need replication switched on.
                if (ChannelDeviceService.IsAllObjects(_device.ObjectId))
                {
                    if (isFastBoss && !DeviceLicenseRules.AllowsFastBossAllObjects(settings))
                    {
                        MessageBox.Show("Обект „Всички“ при настроена репликация изисква включена „Работа в репликация“.", "FastBoss", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (!isFastBoss && !settings.SqlReplicationEnabled)
                    {
                        MessageBox.Show("Обект „Всички“ е позволен само при включена „Работа в репликация“ и настроена схема за обекти/групи.", isAi ? "AI агент" : "ЕЛМ", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }

            var isActive = ChkActive.IsChecked == true;
            // In online mode the date field is hidden and is not written back.
            if (!_onlineMode)
                _device.ValidUntil = DpValidUntil.SelectedDate;
            _device.IsActive = isActive;

            // A device without a database id goes through AddOrUpdateDeviceAsync; a stored one is
            // updated directly.
            if (_device.Id > 0)
                await _db.UpdateDeviceAsync(_device);
            else
                await _db.AddOrUpdateDeviceAsync(_device);

            // The generation is bumped only when the user or object assignment changed. Example:
            // ObjectId 3 stays 3 but the id list goes from "[3]" to "[3,5]" under ordinal
            // comparison, so it bumps. A failed bump is ignored.
            if (_device.ObjectId != prevObjectId
                || _device.UserId != prevUserId
                || !string.Equals(_device.ObjectIdsJson ?? "", prevObjectIdsJson, StringComparison.Ordinal))
            {
                try { AppSettings.Load().BumpDataGeneration(); } catch { }
            }

            // Online ELM/AI devices push licenses to the cloud right after saving. Sync errors are
            // swallowed, so the save still closes with success.
            if (_onlineMode && DeviceLicenseRules.IsElmOrAi(_device))
            {
                try
                {
                    var sync = new LicenseCloudSyncService(_db);
                    await sync.SyncAsync(AppSettings.Load(), false);
                }
                catch { }
            }

            // The window closes right after, so _stored is not refreshed here.
            DialogResult = true;
            Close();
        }

        private void BtnCopyDeviceId_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(TxtDeviceId.Text))
            {
                System.Windows.Clipboard.SetText(TxtDeviceId.Text);
                MessageBox.Show("Device ID е копиран в клипборда!", "Копирано", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCopyAndroidId_Click(object sender, RoutedEventArgs e)
        {
            var raw = (TxtAndroidId.Text ?? "").Trim();
            // "—" is the placeholder for a missing ANDROID ID and is never copied.
            if (string.IsNullOrEmpty(raw) || raw == "—")
                return;
            System.Windows.Clipboard.SetText(raw);
            MessageBox.Show("ANDROID ID е копиран в клипборда!", "Копирано", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSetPassword_Click(object sender, RoutedEventArgs e)
        {
            // The password dialog is owned by the main window when one exists, and by this window
            // otherwise.
            var owner = Application.Current.MainWindow ?? this;
            new EditPasswordWindow { Owner = owner }.ShowDialog();
        }

        private async void BtnReplaceDevice_Click(object sender, RoutedEventArgs e)
        {
            // Replacement works on stored rows, so unsaved devices are refused.
            if (_device.Id <= 0)
            {
                MessageBox.Show("Запишете устройството преди замяна.", "Замяна", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var candidates = await _db.GetActiveLicensedDevicesAsync(_device.Id);
            if (candidates.Count == 0)
            {
                MessageBox.Show("Няма активни устройства за замяна.", "Замяна", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new ReplaceDeviceWindow(candidates) { Owner = this };
            // Cancelling or closing without a chosen device ends here with no changes.
            if (dlg.ShowDialog() != true || dlg.SelectedDevicePk == null)
                return;

            var (ok, error) = await _db.ReplaceDeviceRegistrationAsync(_device.Id, dlg.SelectedDevicePk.Value);
            if (!ok)
            {
                MessageBox.Show(error, "Замяна", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // After replacement the row is reloaded and its fields copied into the device, so a
            // later Save writes the replaced state and not the form's older values.
            var refreshed = await _db.GetDeviceByPkAsync(_device.Id);
            if (refreshed != null)
            {
                _device.UserId = refreshed.UserId;
                _device.UserName = refreshed.UserName;
                _device.ObjectId = refreshed.ObjectId;
                _device.ObjectName = refreshed.ObjectName;
                _device.ObjectIdsJson = refreshed.ObjectIdsJson ?? "";
                _device.ValidUntil = refreshed.ValidUntil;
                _device.IsActive = refreshed.IsActive;
                _device.Nickname = refreshed.Nickname;
                _device.DeviceName = refreshed.DeviceName;
                _device.PackageId = refreshed.PackageId;
                _device.PackageCode = refreshed.PackageCode;
                _device.LicenseSource = refreshed.LicenseSource;
                // The baseline is reset to the replaced state, so a later Save bumps the
                // generation only for edits made after the replacement.
                _stored = (_device.ObjectId, _device.ObjectIdsJson ?? "", _device.UserId);

                TxtDeviceName.Text = _device.DeviceName;
                TxtNickname.Text = _device.Nickname;
                ChkActive.IsChecked = _device.IsActive;
                DpValidUntil.SelectedDate = _device.ValidUntil;
                ApplyValidityFieldMode();
                if (CmbUser.ItemsSource is List<ComboItem> userItems)
                    CmbUser.SelectedItem = userItems.Find(u => u.Id == _device.UserId);
                // The object checklist is refreshed only if it was built at load (Count > 0);
                // otherwise the single combo is reselected.
                if ((DeviceLicenseRules.IsAi(_device) ||
                     DeviceLicenseRules.IsFastBoss(_device) ||
                     (DeviceLicenseRules.IsFastOrder(_device) && AppSettings.Load().SqlReplicationEnabled))
                    && _aiObjectChecks.Count > 0)
                    ApplyAiObjectChecksFromDevice();
                else if (CmbObject.ItemsSource is List<ComboItem> locItems)
                    CmbObject.SelectedItem = locItems.Find(o => o.Id == _device.ObjectId);
            }

            MessageBox.Show("Устройството е заменено успешно.", "Замяна", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void BtnEmergencyBackupSync_Click(object sender, RoutedEventArgs e)
        {
            var deviceId = (TxtDeviceId.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                MessageBox.Show("Липсва Device ID.", "Бекъп", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no backup on file, a restore lock means an emergency sync already consumed the
            // backup. That case is reported separately from "no backup".
            if (!OfflineDeviceBackupStore.TryGetInfo(deviceId, out var info))
            {
                if (OfflineDeviceBackupStore.TryLoadRestoreLock(deviceId, out var lockInfo))
                {
                    DateTime? restoredAt = null;
                    // RestoredAt is parsed as a date with offset and shown in local time. A blank
                    // or unparseable value shows "неизвестна дата" (unknown date).
                    if (!string.IsNullOrWhiteSpace(lockInfo.RestoredAt)
                        && DateTimeOffset.TryParse(lockInfo.RestoredAt, out var dto))
                        restoredAt = dto.ToLocalTime().DateTime;

                    var when = restoredAt?.ToString("dd.MM.yyyy HH:mm") ?? "неизвестна дата";
                    MessageBox.Show(
                        $"Аварийна синхронизация вече е извършена ({when}).\n\n"
                        + "Бекъпът е изтрит, за да не се ползва повторно. Ако устройството се върне, "
                        + "възстановените операции няма да се запишат втори път.",
                        "Аварийна синхронизация",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show(
                    "Няма бекъп за това устройство.\n\n"
                    + "Бекъпът се изпраща тихо от FastSale след всяка офлайн операция, когато има връзка с Мениджъра.",
                    "Аварийна синхронизация",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var backupWhen = info.BackupAtLocal?.ToString("dd.MM.yyyy HH:mm") ?? "неизвестна";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Ще се използва последният бекъп на това устройство.");
            sb.AppendLine();
            sb.AppendLine($"Устройство: {info.DeviceId}");
            sb.AppendLine($"Дата на бекъп: {backupWhen}");
            if (!string.IsNullOrWhiteSpace(info.AppVersion))
                sb.AppendLine($"Версия на приложението: {info.AppVersion}");
            sb.AppendLine($"Операции за възстановяване: {info.PendingCount}");
            // Per-kind counts are listed alphabetically by kind key, case-insensitive, each with
            // its label from KindLabelBg.
            foreach (var kv in info.CountsByKind.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"  • {OfflineDeviceBackupStore.KindLabelBg(kv.Key)}: {kv.Value}");
            sb.AppendLine();

            // A backup with nothing pending is shown for information only, and no restore is
            // offered.
            if (info.PendingCount <= 0)
            {
                sb.Append("Няма чакащи операции в този бекъп.");
                MessageBox.Show(sb.ToString(), "Аварийна синхронизация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            sb.AppendLine("Продължавате ли?");
            // The confirmation defaults to No, so dismissing it never starts a restore.
            if (MessageBox.Show(
                    sb.ToString(),
                    "Аварийна синхронизация от Бекъп",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The button stays disabled during the restore and is re-enabled in finally, whatever
            // the outcome.
            BtnEmergencyBackupSync.IsEnabled = false;
            TxtLoadingStatus.Text = "Аварийна синхронизация…";
            try
            {
                var settings = AppSettings.Load();
                var sql = new Services.TelbebexDbService();
                sql.SetConnectionString(
                    settings.SqlServer,
                    settings.SqlDatabase,
                    settings.SqlUser,
                    settings.SqlPassword,
                    settings.SqlWindowsAuth);
                // The restorer's SQL service also gets the configured operations columns, unlike
                // the service used for loading.
                sql.SetOperationsColumns(settings.OperationsColumns);

                var restorer = new OfflineDeviceBackupRestorer(_db, sql);
                var result = await restorer.RestoreLatestAsync(deviceId);

                var report = new System.Text.StringBuilder();
                report.AppendLine($"Успешни: {result.Succeeded}");
                if (result.Duplicates > 0)
                    report.AppendLine($"Вече съществуващи (пропуснати): {result.Duplicates}");
                if (result.Failed > 0)
                    report.AppendLine($"Грешки: {result.Failed}");
                if (result.Remaining > 0)
                    report.AppendLine($"Останали след спиране: {result.Remaining}");
                if (result.Notes.Count > 0)
                {
                    report.AppendLine();
                    // At most eight notes and eight errors are listed, to keep the message box
                    // readable.
                    foreach (var n in result.Notes.Take(8))
                        report.AppendLine(n);
                }
                if (result.BackupDeleted)
                    report.AppendLine("Бекъпът е изтрит, за да не се ползва повторно.");
                if (result.Succeeded + result.Duplicates > 0)
                    report.AppendLine("Ако устройството се върне, възстановените операции няма да се запишат втори път. Нови операции след бекъпа ще се качат нормално.");
                if (result.Errors.Count > 0)
                {
                    report.AppendLine();
                    foreach (var err in result.Errors.Take(8))
                        report.AppendLine(err);
                }

                // The icon shows a warning when any operation failed or the restore stopped on an
                // error. Skipped duplicates still count as success.
                var ok = result.Failed == 0 && !result.StoppedOnError;
                TxtLoadingStatus.Text = "";
                MessageBox.Show(
                    report.ToString(),
                    "Аварийна синхронизация",
                    MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                TxtLoadingStatus.Text = "";
                MessageBox.Show(ex.Message, "Аварийна синхронизация", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnEmergencyBackupSync.IsEnabled = true;
            }
        }
    }
}
