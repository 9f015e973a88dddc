/*
 * Holds the manager application's settings and stores them as one JSON document. The whole
 * document is encrypted with Windows DPAPI for the current user and written to settings.store next
 * to the executable, behind a 4-byte header. Load tries four sources in turn: the main store, its
 * .bak copy, a legacy plain settings.json, and then defaults. Each source normalises the work mode
 * and applies the embedded license-platform values, and Load then generates and saves any missing
 * API token. Secret fields are also encrypted one by one through paired *Stored properties. Other
 * helpers keep per-database install ids, mirror the flat Sql* fields into the primary replication
 * node, and validate the replication maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using MobileDeviceManager.Models;

namespace MobileDeviceManager
{
    /// <summary>
    /// Each secret or connection value appears twice. A [JsonIgnore] property holds the plain text
    /// for callers. A *Stored twin carries the original JSON name and converts on the fly, so
    /// Newtonsoft reads and writes only the encrypted form. On disk these values are therefore
    /// encrypted twice: once per field and once as the whole file.
    /// </summary>
    public class AppSettings
    {
        // Baked-in връзка към License Platform.
        // Попълни тези стойности, за да стават видими само в тази инсталация.
        private const string EmbeddedLicensePlatformBaseUrl = "https://licensing.example/lic-internal/";
        /// <summary>
        /// When these embedded values are non-blank, ApplyEmbeddedLicensePlatformSettings copies
        /// them over the user's values on every load and every save.
        /// </summary>
        private const string EmbeddedLicensePlatformManagerId = "";
        private const string EmbeddedLicensePlatformApiKey = "";
        /// <summary>
        /// Also used as the gate for the whole embedded-settings step (see
        /// UseEmbeddedLicensePlatformSettings).
        /// </summary>
        private const bool EmbeddedLicensePlatformSyncEnabled = true;
        /// <summary>
        /// These are the canonical spellings that NormalizeMode writes back. Stored values are
        /// matched case-insensitively, so "offline" is saved as "Offline".
        /// </summary>
        public const string ManagerModeOnline = "Online";
        public const string ManagerModeOffline = "Offline";

        /// <summary>Офлайн демонстрация в Fast Boss: симулирани данни за Електронно меню и Гала, поръчки и синхрон.</summary>
        public const string ManagerModeDemo = "Demo";

        /// <summary>
        /// The application's base directory, so all settings files sit next to the executable and
        /// not in a per-user profile folder.
        /// </summary>
        public static readonly string AppDataDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Copied from the constant at type initialisation. When false,
        /// ApplyEmbeddedLicensePlatformSettings returns without touching anything.
        /// </summary>
        private static readonly bool UseEmbeddedLicensePlatformSettings = EmbeddedLicensePlatformSyncEnabled;
        /// <summary>
        /// The main encrypted store. WriteSecureStore copies the previous file to the backup path
        /// before replacing it, and LoadInternal falls back to that backup when the main file
        /// cannot be read or parsed.
        /// </summary>
        private static readonly string SecureSettingsPath = Path.Combine(AppDataDir, "settings.store");
        private static readonly string SecureSettingsBackupPath = Path.Combine(AppDataDir, "settings.store.bak");
        /// <summary>
        /// A legacy unencrypted JSON file. It is migrated once into the encrypted store, and every
        /// Save deletes it.
        /// </summary>
        private static readonly string LegacyPlainSettingsPath = Path.Combine(AppDataDir, "settings.json");
        /// <summary>
        /// Written as byte 4 of the store header. TryReadSecureStore rejects any file whose version
        /// byte differs, so changing this value makes existing stores unreadable and sends loading
        /// to the backup or legacy path.
        /// </summary>
        private const byte SecureFileFormatVersion = 1;

        // ── Общи настройки ────────────────────────────────────────────────────
        public bool AutoStartApi { get; set; }

        public bool AutoStartWithWindows { get; set; }
        public bool ItemImagesEnabled { get; set; }
        public bool EmailNotifyEnabled { get; set; }

        /// <summary>Изпращане на отговор с номер на успешна поръчка (документ 7 - Направена поръчка) на клиентския имейл.</summary>
        public bool OrderEmailEnabled { get; set; }

        /// <summary>Автоматичен печат на документ 7 при нова поръчка (след успешен запис).</summary>
        public bool AutoPrintOrdersEnabled { get; set; }

        /// <summary>true = по-нови номера първи при избор от списък (DESC).</summary>
        public bool AutoPrintSortDescending { get; set; }

        /// <summary>
        /// An alias for AutoPrintReportPath that is not serialised on its own, so only one JSON key
        /// holds the path. A null assignment becomes an empty string.
        /// </summary>
        [JsonIgnore]
        public string AutoPrintHtmlTemplatePath
        {
            get => AutoPrintReportPath;
            set => AutoPrintReportPath = value ?? "";
        }

        // ── SQL сървър ────────────────────────────────────────────────────────
        public bool SqlWindowsAuth { get; set; }

        /// <summary>
        /// The setter turns null into "", so readers of SqlServer and its siblings never see null.
        /// </summary>
        [JsonIgnore]
        public string SqlServer { get => _sqlServer; set => _sqlServer = value ?? ""; }
        [JsonIgnore]
        public string SqlDatabase { get => _sqlDatabase; set => _sqlDatabase = value ?? ""; }
        [JsonIgnore]
        public string SqlUser { get => _sqlUser; set => _sqlUser = value ?? ""; }
        [JsonIgnore]
        public string SqlPassword { get => _sqlPassword; set => _sqlPassword = value ?? ""; }

        /// <summary>
        /// This is the JSON-facing twin. The getter encrypts the trimmed value into
        /// "enc:&lt;base64&gt;", or returns "" for blank input. The setter accepts either that form
        /// or plain legacy text, and yields "" if decryption fails.
        /// </summary>
        [JsonProperty("SqlServer")]
        public string SqlServerStored { get => ProtectForStorage(_sqlServer); set => _sqlServer = UnprotectOrPlain(value, ""); }
        [JsonProperty("SqlDatabase")]
        public string SqlDatabaseStored { get => ProtectForStorage(_sqlDatabase); set => _sqlDatabase = UnprotectOrPlain(value, ""); }
        [JsonProperty("SqlUser")]
        public string SqlUserStored { get => ProtectForStorage(_sqlUser); set => _sqlUser = UnprotectOrPlain(value, ""); }
        [JsonProperty("SqlPassword")]
        public string SqlPasswordStored { get => ProtectForStorage(_sqlPassword); set => _sqlPassword = UnprotectOrPlain(value, ""); }

        // ── Реплика на SQL ────────────────────────────────────────────────────
        /// <summary>
        /// Схеми SQL: първична база (#1) + незадължителни фиктивни репликационни схеми от Клиенти → Обекти.
        /// При пускане/качване се обхождат всички.
        /// </summary>
        public List<ReplicationSqlNode> SqlReplicationNodes { get; set; } = new();

        /// <summary>
        /// When false, SyncPrimaryReplicationNodeFromLegacySql is skipped unless forced, and both
        /// validators return null at once.
        /// </summary>
        public bool SqlReplicationEnabled { get; set; }
        /// <summary>
        /// Checked only by ValidateFictitiousSameDatabase, which then requires every node to point
        /// at the primary's server and database.
        /// </summary>
        public bool SqlReplicationFictitious { get; set; }

        // ── SMTP ──────────────────────────────────────────────────────────────
        [JsonIgnore]
        public string SmtpUser { get => _smtpUser; set => _smtpUser = value ?? ""; }
        [JsonIgnore]
        public string SmtpPassword { get => _smtpPassword; set => _smtpPassword = value ?? ""; }

        [JsonProperty("SmtpUser")]
        public string SmtpUserStored { get => ProtectForStorage(_smtpUser); set => _smtpUser = UnprotectOrPlain(value, ""); }
        [JsonProperty("SmtpPassword")]
        public string SmtpPasswordStored { get => ProtectForStorage(_smtpPassword); set => _smtpPassword = UnprotectOrPlain(value, ""); }

        /// <summary>
        /// SHA256 hex (малки букви) на паролата за отключване на „Редакция на менюта“, или празно = без парола (само старо поведение за празно).
        /// Не клонирайте хеша към самата парола в исходния код — достатъчно е тази стойност, въведена ръчно от оператор или в settings.json.
        /// </summary>
        public string? EditMenuPasswordSha256Hex { get; set; }

        // ── Оперативна таблица — колони, филтри, подредби ────────────────────
        public OperationsTableColumns OperationsColumns { get; set; } = new OperationsTableColumns();

        /// <summary>
        /// Вътрешен токен за локални извиквания (напр. PDF) без да се показва на оператора.
        /// Всички Mango/Tablet конфигурации използват същия Manager API токен.
        /// </summary>
        [JsonIgnore]
        public string ManagerApiToken { get => _managerApiToken; set => _managerApiToken = value ?? ""; }
        [JsonProperty("ManagerApiToken")]
        public string ManagerApiTokenStored { get => ProtectForStorage(_managerApiToken); set => _managerApiToken = UnprotectOrPlain(value, ""); }

        [JsonIgnore]
        public string ElmApiToken { get => _elmApiToken; set => _elmApiToken = value ?? ""; }
        [JsonProperty("ElmApiToken")]
        public string ElmApiTokenStored { get => ProtectForStorage(_elmApiToken); set => _elmApiToken = UnprotectOrPlain(value, ""); }

        [JsonIgnore]
        public string GalaApiToken { get => _galaApiToken; set => _galaApiToken = value ?? ""; }
        [JsonProperty("GalaApiToken")]
        public string GalaApiTokenStored { get => ProtectForStorage(_galaApiToken); set => _galaApiToken = UnprotectOrPlain(value, ""); }

        [JsonIgnore]
        public string FastWebReportsSqlPassword { get => _fastWebReportsSqlPassword; set => _fastWebReportsSqlPassword = value ?? ""; }
        [JsonProperty("FastWebReportsSqlPassword")]
        public string FastWebReportsSqlPasswordStored { get => ProtectForStorage(_fastWebReportsSqlPassword); set => _fastWebReportsSqlPassword = UnprotectOrPlain(value, ""); }
        /// <summary>
        /// Default ports for the two report endpoints, used when the stored JSON has no value for
        /// them.
        /// </summary>
        public int FastWebReportsLightPort { get; set; } = 3000;
        public int FastWebReportsMetabasePort { get; set; } = 3010;
        public bool FastWebReportsEnabled { get; set; }
        public bool FastWebReportsMetabaseEnabled { get; set; }
        public bool FastWebReportsOperatorRestricted { get; set; }

        [JsonIgnore]
        public string LicensePlatformBaseUrl { get => _licensePlatformBaseUrl; set => _licensePlatformBaseUrl = value ?? ""; }
        [JsonProperty("LicensePlatformBaseUrl")]
        public string LicensePlatformBaseUrlStored { get => ProtectForStorage(_licensePlatformBaseUrl); set => _licensePlatformBaseUrl = UnprotectOrPlain(value, ""); }

        [JsonIgnore]
        public string LicensePlatformManagerId { get => _licensePlatformManagerId; set => _licensePlatformManagerId = value ?? ""; }
        [JsonProperty("LicensePlatformManagerId")]
        public string LicensePlatformManagerIdStored { get => ProtectForStorage(_licensePlatformManagerId); set => _licensePlatformManagerId = UnprotectOrPlain(value, ""); }

        /// <summary>
        /// Saved as plain JSON, unlike the license-platform id and key above it.
        /// </summary>
        public string LicensePlatformManagerNo { get; set; } = "";

        [JsonIgnore]
        public string LicensePlatformApiKey { get => _licensePlatformApiKey; set => _licensePlatformApiKey = value ?? ""; }
        [JsonProperty("LicensePlatformApiKey")]
        public string LicensePlatformApiKeyStored { get => ProtectForStorage(_licensePlatformApiKey); set => _licensePlatformApiKey = UnprotectOrPlain(value, ""); }

        /// <summary>
        /// Overwritten by ApplyEmbeddedLicensePlatformSettings whenever the embedded gate is on, so
        /// in that case the stored value has no lasting effect.
        /// </summary>
        public bool LicensePlatformSyncEnabled { get; set; }
        public string DistributorName { get; set; } = "";

        // ── Онлайн / Офлайн работен режим (фиксирано за инсталацията) ───────
        public string ManagerWorkMode { get; set; } = ManagerModeOnline;

        // ── GlobalGoods: облачен каталог (глобални кодове СТ) ────────────────
        public string GlobalGoodsBaseUrl { get; set; } = "https://catalog.example";

        /// <summary>
        /// Together with the catalog base URL, API keys and install ids below, these hold the cloud
        /// catalog connection.
        /// </summary>
        public bool GlobalGoodsEnabled { get; set; }

        /// <summary>Еднократна миграция: v3.73+ — SetupAppName от FastBoss към AIChannel_AppName.</summary>
        public bool MigratedAiChannelAppNameFromFastBoss { get; set; }

        /// <summary>Еднократна миграция: AI каналните LastAppName в devices.db → "AI агент".</summary>
        public bool MigratedAiChannelAppNameFromVelvaRa { get; set; }
        /// <summary>
        /// Null means no catalog sync has been recorded yet.
        /// </summary>
        public DateTime? GlobalGoodsCatalogLastSyncUtc { get; set; }

        [JsonIgnore]
        public string GlobalGoodsApiKey { get => _globalGoodsApiKey; set => _globalGoodsApiKey = value ?? ""; }
        [JsonProperty("GlobalGoodsApiKey")]
        public string GlobalGoodsApiKeyStored { get => ProtectForStorage(_globalGoodsApiKey); set => _globalGoodsApiKey = UnprotectOrPlain(value, ""); }

        /// <summary>
        /// The getter adds its own null guard, although the backing field and setter already
        /// default to "".
        /// </summary>
        [JsonIgnore]
        public string GlobalGoodsAdminApiKey { get => _globalGoodsAdminApiKey ?? ""; set => _globalGoodsAdminApiKey = value ?? ""; }
        [JsonProperty("GlobalGoodsAdminApiKey")]
        public string GlobalGoodsAdminApiKeyStored { get => ProtectForStorage(_globalGoodsAdminApiKey); set => _globalGoodsAdminApiKey = UnprotectOrPlain(value, ""); }

        /// <summary>
        /// Записан <c>installation_id</c> за тази (server, database), без да го генерира и без запис в settings.store.
        /// За проверки (Copy-check и др.) — само чете кеша; <see cref="GetOrCreateGlobalGoodsInstallId"/> създава и записва.
        /// </summary>
        public string? PeekGlobalGoodsInstallId(string sqlServer, string databaseName)
        {
            // JSON can deserialise the dictionary as null, so it is re-created before use. This
            // does not call Save, so a null map is only repaired in memory.
            GlobalGoodsInstallIds ??= new Dictionary<string, string>();
            string key = BuildInstallFingerprint(sqlServer, databaseName);
            // Only entries that parse as a GUID count. Any other cached text is treated as absent
            // and yields null.
            if (GlobalGoodsInstallIds.TryGetValue(key, out string? existing)
                && Guid.TryParse(existing, out _))
                return existing.Trim();

            return null;
        }

        /// <summary>Запис на <c>installation_id</c> (напр. от License Platform активация).</summary>
        public void RememberGlobalGoodsInstallId(string sqlServer, string databaseName, string? installId)
        {
            // A null id is treated as empty. A "mi/" prefix is stripped, so "mi/<guid>" is stored
            // as the bare GUID in whatever GUID text format it was given.
            string id = (installId ?? "").Trim();
            if (id.StartsWith("mi/", StringComparison.OrdinalIgnoreCase))
                id = id["mi/".Length..].Trim();

            // Text that is not a GUID is ignored silently and nothing is written.
            if (!Guid.TryParse(id, out _))
                return;

            GlobalGoodsInstallIds ??= new Dictionary<string, string>();
            string key = BuildInstallFingerprint(sqlServer, databaseName);
            // If the same id is already stored (case-insensitive), the method returns early to
            // avoid rewriting the whole settings store.
            if (GlobalGoodsInstallIds.TryGetValue(key, out string? existing)
                && string.Equals(existing, id, StringComparison.OrdinalIgnoreCase))
                return;

            GlobalGoodsInstallIds[key] = id;
            // Each new or changed id persists the entire settings object immediately.
            Save();
        }

        /// <summary>
        /// Връща записания vendor install id (GUID) за този server + database.
        /// Ако липсва, генерира нов и го записва.
        /// </summary>
        public string GetOrCreateGlobalGoodsInstallId(string sqlServer, string databaseName)
        {
            // Reuses Peek, so a cached value that is not a GUID is replaced by a freshly generated
            // one.
            string? existing = PeekGlobalGoodsInstallId(sqlServer, databaseName);
            if (!string.IsNullOrWhiteSpace(existing))
                return existing;

            // The "N" format gives 32 hex digits without dashes. RememberGlobalGoodsInstallId
            // accepts this format because Guid.TryParse does.
            string id = Guid.NewGuid().ToString("N");
            RememberGlobalGoodsInstallId(sqlServer, databaseName, id);
            return id;
        }

        /// <summary>
        /// Builds the dictionary key as "server|database". For example, " SRV1 " and "Shop  DB"
        /// become "srv1|shop db". A blank part becomes "unknown_server" or "unknown_db", so all
        /// blank inputs share one key. Unlike NormalizeServer, it maps no aliases, so "." and
        /// "localhost" produce different keys.
        /// </summary>
        private static string BuildInstallFingerprint(string sqlServer, string databaseName)
        {
            string server = NormalizeInstallPart(sqlServer);
            string database = NormalizeInstallPart(databaseName);
            if (database.Length == 0)
                database = "unknown_db";
            if (server.Length == 0)
                server = "unknown_server";
            return server + "|" + database;
        }

        private static string NormalizeInstallPart(string? raw)
        {
            string s = (raw ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0)
                return "";

            // Repeats until no double space remains, because a single Replace pass turns three
            // spaces into two.
            while (s.Contains("  ", StringComparison.Ordinal))
                s = s.Replace("  ", " ", StringComparison.Ordinal);
            return s;
        }

        /// <summary>Монотонно нараства при всяка промяна на каталога — репликите я виждат.</summary>
        public long DataGeneration { get; set; }

        /// <summary>Увеличава поредния номер и записва настройките.</summary>
        public void BumpDataGeneration()
        {
            // Every increment rewrites the whole settings store, so each catalog change costs one
            // full encrypted save.
            DataGeneration++;
            Save();
        }

        /// <summary>Ширина на колони в DeviceGrid (ключ = име на колона в WPF), пиксели.</summary>
        public Dictionary<string, double>? DeviceGridColumnWidths { get; set; }

        // ── Зареждане ─────────────────────────────────────────────────────────
        public static AppSettings Load()
        {
            // The token steps run after every source, including defaults. On a first run the
            // generated tokens therefore trigger the first save of the store.
            var loaded = LoadInternal();
            EnsureManagerApiToken(loaded);
            EnsureChannelApiTokens(loaded);
            return loaded;
        }

        private static AppSettings LoadInternal()
        {
            // A missing file, bad header, failed decryption or blank text skips to the backup. A
            // JSON parse error is swallowed by the catch below and has the same effect.
            if (TryReadSecureStore(SecureSettingsPath, out string? json) && !string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var loaded = JsonConvert.DeserializeObject<AppSettings>(json) ?? new();
                    // An explicit null in JSON would overwrite the initialiser, so the column
                    // layout is re-created here.
                    loaded.OperationsColumns ??= new();
                    NormalizeMode(loaded);
                    ApplyEmbeddedLicensePlatformSettings(loaded);
                    return loaded;
                }
                catch { }
            }

            // Fallback: backup (ако имаме корупция в settings.store)
            if (TryReadSecureStore(SecureSettingsBackupPath, out string? jsonBackup) && !string.IsNullOrWhiteSpace(jsonBackup))
            {
                try
                {
                    var loaded = JsonConvert.DeserializeObject<AppSettings>(jsonBackup) ?? new();
                    loaded.OperationsColumns ??= new();
                    NormalizeMode(loaded);
                    ApplyEmbeddedLicensePlatformSettings(loaded);
                    // Опит да възстановим основния файл.
                    try { loaded.Save(); } catch { }
                    return loaded;
                }
                catch { }
            }

            // Migration: ако има стар plain settings.json, мигрирай към защитен store и изтрий стария файл.
            if (File.Exists(LegacyPlainSettingsPath))
            {
                try
                {
                    // The legacy JSON can hold plain or "enc:" values, because the *Stored setters
                    // accept both.
                    var loaded = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(LegacyPlainSettingsPath)) ?? new();
                    loaded.OperationsColumns ??= new();
                    NormalizeMode(loaded);
                    ApplyEmbeddedLicensePlatformSettings(loaded);
                    // Save writes the encrypted store and then deletes settings.json, so this
                    // migration runs only once when it succeeds. Unlike the backup path, a failure
                    // here is caught by the outer catch and leads to defaults.
                    loaded.Save();
                    return loaded;
                }
                catch { }
            }

            // Defaults are not saved here. Load's token step saves them when it generates tokens.
            var defaults = new AppSettings();
            NormalizeMode(defaults);
            ApplyEmbeddedLicensePlatformSettings(defaults);
            return defaults;
        }

        /// <summary>
        /// MangoClient/Tablet ползват само един операторски токен.
        /// Ако липсва (празен API/QR), тихо генерираме един и го записваме.
        /// </summary>
        private static void EnsureManagerApiToken(AppSettings s)
        {
            // A token that is present is kept as is, so a token is created only when the stored
            // one is blank or could not be decrypted.
            if (!string.IsNullOrWhiteSpace(s.ManagerApiToken))
                return;

            s.ManagerApiToken = GenerateManagerApiToken();
            // A failed save is ignored. The token then lives only in memory, and a new one is
            // generated on the next load.
            try { s.Save(); } catch { }
        }

        /// <summary>ЕЛМ и AI агент (gala) — собствени токени; липсващ се генерира и записва, както операторския.</summary>
        private static void EnsureChannelApiTokens(AppSettings s)
        {
            if (!string.IsNullOrWhiteSpace(s.ElmApiToken) && !string.IsNullOrWhiteSpace(s.GalaApiToken))
                return;

            // Each channel token is filled on its own, and a single Save follows, however many
            // tokens were generated.
            if (string.IsNullOrWhiteSpace(s.ElmApiToken))
                s.ElmApiToken = GenerateManagerApiToken();
            if (string.IsNullOrWhiteSpace(s.GalaApiToken))
                s.GalaApiToken = GenerateManagerApiToken();
            try { s.Save(); } catch { }
        }

        public static string GenerateManagerApiToken()
        {
            byte[] bytes = new byte[32];
            // Takes 32 bytes from a cryptographic random generator. Base64 gives 44 characters
            // ending in one '='. The characters '+' and '/' are swapped for URL-safe ones and the
            // padding is trimmed, leaving a 43-character token that is safe in URLs and QR codes.
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public void Save()
        {
            // Normalising and applying the embedded values again before serialising means the file
            // always contains the canonical mode and the embedded overrides, whatever callers set.
            NormalizeMode(this);
            ApplyEmbeddedLicensePlatformSettings(this);
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            WriteSecureStore(json);
            TryDeleteLegacyPlainSettings();
        }

        private static bool TryReadSecureStore(string filePath, out string? jsonUtf8)
        {
            jsonUtf8 = null;
            if (!File.Exists(filePath))
                return false;

            try
            {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                // The minimum length is the 4-byte header plus at least one payload byte.
                if (fileBytes.Length < 5)
                    return false;

                // Header: MDM + version
                if (fileBytes[0] != (byte)'M' || fileBytes[1] != (byte)'D' || fileBytes[2] != (byte)'M')
                    return false;
                if (fileBytes[3] != SecureFileFormatVersion)
                    return false;

                int payloadLen = fileBytes.Length - 4;
                byte[] protectedPayload = new byte[payloadLen];
                Buffer.BlockCopy(fileBytes, 4, protectedPayload, 0, payloadLen);

                // CurrentUser scope means only the same Windows user profile can decrypt the file.
                // Another user, or a copy on another machine, fails here and the method returns
                // false.
                byte[] plainPayload = ProtectedData.Unprotect(
                    protectedPayload, null, DataProtectionScope.CurrentUser);

                jsonUtf8 = Encoding.UTF8.GetString(plainPayload);
                return true;
            }
            catch { return false; }
        }

        private static void WriteSecureStore(string jsonUtf8)
        {
            byte[] plainPayload = Encoding.UTF8.GetBytes(jsonUtf8);
            byte[] protectedPayload = ProtectedData.Protect(
                plainPayload, null, DataProtectionScope.CurrentUser);

            byte[] output = new byte[4 + protectedPayload.Length];
            output[0] = (byte)'M';
            output[1] = (byte)'D';
            output[2] = (byte)'M';
            output[3] = SecureFileFormatVersion;
            Buffer.BlockCopy(protectedPayload, 0, output, 4, protectedPayload.Length);

            // The new content goes to a .tmp file first, so a failed write leaves settings.store
            // unchanged.
            string tempPath = SecureSettingsPath + ".tmp";
            File.WriteAllBytes(tempPath, output);

            // Backup на стария файл преди подмяната (старият файл все още валиден).
            try
            {
                // Copies the current store to .bak before it is replaced. Errors here are ignored
                // so that a backup failure never blocks the save.
                if (File.Exists(SecureSettingsPath))
                    File.Copy(SecureSettingsPath, SecureSettingsBackupPath, overwrite: true);
            }
            catch { }

            // Replaces the main store in one move. Unlike the steps above, exceptions from
            // encryption, the temp write or this move reach Save's caller.
            File.Move(tempPath, SecureSettingsPath, overwrite: true);
        }

        private static void TryDeleteLegacyPlainSettings()
        {
            try { if (File.Exists(LegacyPlainSettingsPath)) File.Delete(LegacyPlainSettingsPath); } catch { }
        }

        private static void ApplyEmbeddedLicensePlatformSettings(AppSettings s)
        {
            if (!UseEmbeddedLicensePlatformSettings)
                return;

            // Each embedded value replaces the user's value only when it is non-blank after
            // trimming. A blank embedded value leaves the stored setting untouched.
            if (!string.IsNullOrWhiteSpace(EmbeddedLicensePlatformBaseUrl))
                s.LicensePlatformBaseUrl = EmbeddedLicensePlatformBaseUrl.Trim();

            if (!string.IsNullOrWhiteSpace(EmbeddedLicensePlatformManagerId))
                s.LicensePlatformManagerId = EmbeddedLicensePlatformManagerId.Trim();

            if (!string.IsNullOrWhiteSpace(EmbeddedLicensePlatformApiKey))
                s.LicensePlatformApiKey = EmbeddedLicensePlatformApiKey.Trim();

            // This is assigned without a blank check. Because the gate and this flag are the same
            // constant, reaching this line always sets sync to true.
            s.LicensePlatformSyncEnabled = EmbeddedLicensePlatformSyncEnabled;
        }

        // Конвертира plain string в base64 DPAPI blob.
        // НЕ модифицирай тези методи — разкодирането зависи от DPAPI.
        public static string ProtectForStoragePublic(string? value) => ProtectForStorage(value);
        /// <summary>
        /// Public wrappers so that other code can read and write the same "enc:" field format as
        /// the *Stored properties.
        /// </summary>
        public static string UnprotectOrPlainPublic(string? stored, string fallback) => UnprotectOrPlain(stored, fallback);

        private static string ProtectForStorage(string? value)
        {
            // Values are trimmed before they are stored, so leading and trailing whitespace in
            // secrets is not kept.
            string s = value?.Trim() ?? "";
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(s);
                byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                return "enc:" + Convert.ToBase64String(enc);
            }
            catch
            {
                // If DPAPI fails, the trimmed plain text is stored instead. UnprotectOrPlain reads
                // it back because it has no "enc:" prefix.
                return s;
            }
        }

        private static string UnprotectOrPlain(string? stored, string fallback)
        {
            string s = stored?.Trim() ?? "";
            if (string.IsNullOrEmpty(s)) return fallback;
            // Text without the prefix is returned as plain text. This keeps older unencrypted
            // settings readable, and they are encrypted on the next Save.
            if (!s.StartsWith("enc:", StringComparison.Ordinal))
                return s;

            string b64 = s.Substring(4);
            try
            {
                byte[] enc = Convert.FromBase64String(b64);
                byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // A corrupt value, or one encrypted by another user, becomes the fallback instead
                // of throwing, so deserialisation continues.
                return fallback;
            }
        }

        /// <summary>
        /// Копира SQL настройките от формата в първичния възел на <see cref="SqlReplicationNodes"/>;
        /// ако няма първичен възел, създава го най-отпред.
        /// <paramref name="autoPersist"/> — записва настройките след копирането;
        /// <paramref name="force"/> — копира и при изключена репликация.
        /// </summary>
        public void SyncPrimaryReplicationNodeFromLegacySql(bool clearMapsIfNew = false, bool autoPersist = false, bool force = false)
        {
            if (!SqlReplicationEnabled && !force)
                return;
            SqlReplicationNodes ??= new();
            // If no node is flagged primary, a new one is created and inserted at index 0. Any
            // existing nodes stay in place behind it.
            var primary = SqlReplicationNodes.FirstOrDefault(n => n.IsPrimary);
            if (primary == null)
            {
                primary = new ReplicationSqlNode
                {
                    IsPrimary = true,
                    DisplayName = string.IsNullOrWhiteSpace(SqlDatabase) ? "База #1" : SqlDatabase.Trim(),
                    ObjectIds = new(),
                    PartnerGroupIds = new()
                };
                SqlReplicationNodes.Insert(0, primary);
            }

            primary.IsPrimary = true;
            primary.SqlServer = SqlServer;
            primary.SqlDatabase = SqlDatabase;
            primary.SqlUser = SqlUser;
            primary.SqlPassword = SqlPassword;
            primary.WindowsAuth = SqlWindowsAuth;

            // With clearMapsIfNew set, maps that are null or empty are replaced by new empty
            // lists. Maps that already hold ids are never cleared.
            if (clearMapsIfNew && (primary.ObjectIds == null || primary.ObjectIds.Count == 0)
                && (primary.PartnerGroupIds == null || primary.PartnerGroupIds.Count == 0))
            {
                primary.ObjectIds = new List<int>();
                primary.PartnerGroupIds = new List<int>();
            }

            // Demotes every other node, so exactly one primary remains even if the loaded data
            // flagged several.
            foreach (var other in SqlReplicationNodes)
                if (!ReferenceEquals(other, primary)) other.IsPrimary = false;

            if (autoPersist)
                Save();
        }

        /// <summary>
        /// Копира SQL настройките от възела с IsPrimary (или първия) обратно в <see cref="SqlServer"/>, <see cref="SqlDatabase"/> и останалите Sql* полета.
        /// </summary>
        public void SyncLegacySqlFromPrimaryReplicationNode()
        {
            // Uses the first flagged primary, or else the first node. With no nodes at all, the
            // flat fields are left as they are.
            var primary = SqlReplicationNodes?.FirstOrDefault(n => n.IsPrimary) ?? SqlReplicationNodes?.FirstOrDefault();
            if (primary == null)
                return;

            // The setters turn null node values into "", so the flat Sql* fields never become
            // null.
            SqlServer = primary.SqlServer;
            SqlDatabase = primary.SqlDatabase;
            SqlUser = primary.SqlUser;
            SqlPassword = primary.SqlPassword;
            SqlWindowsAuth = primary.WindowsAuth;
        }

        /// <summary>Един обект и една група партньори — до един възел на база (вкл. #1).</summary>
        public string? ValidateReplicationMapsExclusive()
        {
            if (!SqlReplicationEnabled)
                return null;

            // Returns the first problem as a Bulgarian message, or null when every map is valid.
            var nodes = SqlReplicationNodes ?? new List<ReplicationSqlNode>();
            var objectOwner = new Dictionary<int, string>();
            var partnerOwner = new Dictionary<int, string>();

            foreach (var node in nodes)
            {
                string nodeLabel = string.IsNullOrWhiteSpace(node.DisplayName) ? node.Id : node.DisplayName.Trim();
                // Non-positive ids and repeats inside one node are dropped before checking. For
                // example, [5, 5, 0] counts as the single object 5.
                var objIds = (node.ObjectIds ?? new List<int>()).Where(oid => oid > 0).Distinct().ToList();
                var partnerGroupIds = (node.PartnerGroupIds ?? new List<int>()).Where(gid => gid > 0).Distinct().ToList();

                if (objIds.Count > 1)
                    return $"База „{nodeLabel}“ има {objIds.Count} отметнати обекта. Разрешен е само един обект на база.";

                // A node with partner groups must also have exactly one object. A node with no
                // groups may have zero or one object.
                if (partnerGroupIds.Count > 0 && objIds.Count != 1)
                    return $"База „{nodeLabel}“: при отметнати групи партньори трябва да има точно един обект.";

                foreach (int oid in objIds)
                {
                    // Ownership is first come, first served in list order. If nodes A and B both
                    // tick object 5, the message names A as the earlier owner and B as the
                    // conflict.
                    if (objectOwner.TryGetValue(oid, out string? prevObj))
                        return $"Обект {oid} е отметнат и в „{prevObj}“, и в „{nodeLabel}“. Един обект — една база.";
                    objectOwner[oid] = nodeLabel;
                }

                foreach (int gid in partnerGroupIds)
                {
                    if (partnerOwner.TryGetValue(gid, out string? prevGrp))
                        return $"Група клиенти {gid} е отметната и в „{prevGrp}“, и в „{nodeLabel}“. Една група — една база.";
                    partnerOwner[gid] = nodeLabel;
                }
            }

            return null;
        }

        /// <summary>Фиктивна репликация — всички схеми трябва да сочат към една и съща SQL база (същ сървър + име на база).</summary>
        /// <returns>Текст за грешка или null.</returns>
        public string? ValidateFictitiousSameDatabase()
        {
            // This check applies only when both replication and the fictitious mode are on.
            if (!SqlReplicationEnabled || !SqlReplicationFictitious)
                return null;

            var nodes = SqlReplicationNodes ?? new List<ReplicationSqlNode>();
            var primary = nodes.FirstOrDefault(n => n.IsPrimary)
                ?? nodes.FirstOrDefault();
            if (primary == null)
                return "Липсва първична база (#1).";

            if (string.IsNullOrWhiteSpace(primary.SqlServer) || string.IsNullOrWhiteSpace(primary.SqlDatabase))
                return "Попълнете сървър и база за #1.";

            // The primary's key is the reference. For example, "(local)" / "Shop" gives
            // "localhost|shop", which matches a node with "LOCALHOST" / "shop ".
            string expectedKey = NormalizeReplicationDbKey(primary.SqlServer, primary.SqlDatabase);

            foreach (var n in nodes)
            {
                // Nodes are skipped by Id (case-insensitive), not by reference, so any other node
                // sharing the primary's Id is not checked.
                if (string.Equals(n.Id, primary.Id, StringComparison.OrdinalIgnoreCase))
                    continue;

                string nodeLabel = string.IsNullOrWhiteSpace(n.DisplayName) ? n.Id : n.DisplayName.Trim();
                if (string.IsNullOrWhiteSpace(n.SqlServer) || string.IsNullOrWhiteSpace(n.SqlDatabase))
                    return $"Схема „{nodeLabel}“: попълнете сървър и база (същите като #1).";

                string key = NormalizeReplicationDbKey(n.SqlServer, n.SqlDatabase);
                if (!string.Equals(key, expectedKey, StringComparison.Ordinal))
                    return $"Фиктивна репликация: „{nodeLabel}“ сочи към друга база " +
                        $"„{n.SqlServer} / {n.SqlDatabase}“, а #1 е " +
                        $"„{primary.SqlServer} / {primary.SqlDatabase}“. " +
                        $"Всички схеми трябва да са към една и съща база.";
            }

            return null;
        }

        /// <summary>
        /// Both the server and the database go through the same normalisation, alias mapping
        /// included.
        /// </summary>
        public static string NormalizeReplicationDbKey(string? server, string? database) =>
            NormalizeServer(server) + "|" + NormalizeServer(database);

        internal static string NormalizeServer(string? s)
        {
            string n = (s ?? "").Trim().ToLowerInvariant();
            while (n.Contains("  ", StringComparison.Ordinal))
                n = n.Replace("  ", " ", StringComparison.Ordinal);
            // Maps ".", "(local)" and "localhost" to one name after lowercasing and trimming.
            // Other server names are kept as they are.
            return n switch
            {
                "." or "(local)" or "localhost" => "localhost",
                _ => n
            };
        }

        private static void NormalizeMode(AppSettings s)
        {
            // Any value other than Offline or Demo, including null or a typo, becomes Online.
            if (string.Equals(s.ManagerWorkMode, ManagerModeOffline, StringComparison.OrdinalIgnoreCase))
                s.ManagerWorkMode = ManagerModeOffline;
            else if (string.Equals(s.ManagerWorkMode, ManagerModeDemo, StringComparison.OrdinalIgnoreCase))
                s.ManagerWorkMode = ManagerModeDemo;
            else
                s.ManagerWorkMode = ManagerModeOnline;

            // Миграция v3.65+: стари разработни пътища за външни справки изчезват; по подразбиране се използва Спрак.. от папката на приложението.
            string? rp = (s.CustomReportsFolder ?? "").Trim();
            // Clears the custom reports folder when it contains either of two fixed folder
            // fragments. Because this runs on every load and save, such a path cannot persist.
            if (rp.Length > 0)
            {
                if (rp.Contains(@"E:\Software\Micro\Spravki", StringComparison.OrdinalIgnoreCase)
                    || rp.Contains(@"\_CursorProject_\", StringComparison.OrdinalIgnoreCase))
                    s.CustomReportsFolder = "";
            }
        }

        /// <summary>Само тази инсталация (без подпроцес).</summary>
        public static bool IsDemoMode(AppSettings? s) =>
            string.Equals(s?.ManagerWorkMode, ManagerModeDemo, StringComparison.OrdinalIgnoreCase);

        /// <summary>Удобство за MangoClient API (без достъп до AppData).</summary>
        public static bool IsDemoMode(string? mode) =>
            string.Equals(mode, ManagerModeDemo, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Default port for the manager API, used when the stored JSON has no value for it.
        /// </summary>
        public int ManagerPort { get; set; } = 18701;
        public string CustomReportsFolder { get; set; } = "";
        public string ItemImagesDirectory { get; set; } = "";
        public string EmailNotifyRecipients { get; set; } = "";
        /// <summary>
        /// Stored as a single plain string. This file does not parse it.
        /// </summary>
        public string EikLicenseEmailSentMarkers { get; set; } = "";
        public string OrderEmailTemplatePath { get; set; } = "";

        /// <summary>Тема на имейла за изпратена поръчка.</summary>
        public string OrderEmailSubject { get; set; } = "Поръчка № {{document_number}}";

        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 587;
        public bool SmtpEnableSsl { get; set; } = true;
        public string SmtpFromEmail { get; set; } = "";
        public string SmtpFromName { get; set; } = "";
        public List<int> TrackedObjectIds { get; set; } = new();
        public List<string> TrackedPartnerGroupCodes { get; set; } = new();
        /// <summary>
        /// The default polling interval, in seconds, for auto-print.
        /// </summary>
        public int AutoPrintPollSeconds { get; set; } = 5;

        /// <summary>Път към HTML шаблона (справки → Печат на документ). Празно = вграден шаблон.</summary>
        public string AutoPrintReportPath { get; set; } = "";

        public string AutoPrintPrinterName { get; set; } = "";
        /// <summary>
        /// The default sort key for auto-print.
        /// </summary>
        public string AutoPrintSortBy { get; set; } = "id";

        /// <summary>
        /// The backing fields start as "" so that the plain and *Stored properties never return
        /// null, even before JSON sets them.
        /// </summary>
        private string _sqlServer = ""; private string _sqlDatabase = "";
        private string _sqlUser = ""; private string _sqlPassword = "";
        private string _smtpUser = ""; private string _smtpPassword = "";
        private string _managerApiToken = "";
        private string _elmApiToken = "";
        private string _galaApiToken = "";
        private string _fastWebReportsSqlPassword = "";
        private string _licensePlatformBaseUrl = "";
        private string _licensePlatformManagerId = "";
        private string _licensePlatformApiKey = "";
        private string _globalGoodsApiKey = "";
        private string _globalGoodsAdminApiKey = "";

        /// <summary>
        /// Запомнен <c>installation_id</c> (GUID без <c>mi/</c>) по схема (ключ = <see cref="BuildInstallFingerprint"/>).
        /// В settings.store се ключира <c>server|database</c>.
        /// </summary>
        public Dictionary<string, string> GlobalGoodsInstallIds { get; set; } = new();

        /// <summary>
        /// The default is true when the stored JSON has no value for this setting.
        /// </summary>
        public bool SingleManagerInstance { get; set; } = true;
    }
}
