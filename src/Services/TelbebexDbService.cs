using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using MobileDeviceManager.Models;
using Newtonsoft.Json.Linq;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Data layer for the ERP's Microsoft SQL Server database. One instance is shared by the
    /// windows and the API; <see cref="UseConnectionString"/> routes the calls of one async flow to
    /// another replication node without touching the others.
    /// </summary>
    public partial class TelbebexDbService
    {
        private string _connectionString = "";
        private string? _database;
        private OperationsTableColumns _ops = new();
        private readonly AsyncLocal<string?> _scopedConnectionString = new();

        public void SetConnectionString(string server, string database, string user, string password, bool windowsAuth)
        {
            _database = string.IsNullOrWhiteSpace(database) ? null : database.Trim();
            _connectionString = ConnectionStringFor(new AppSettings
            {
                SqlServer = server,
                SqlDatabase = database,
                SqlUser = user,
                SqlPassword = password,
                SqlWindowsAuth = windowsAuth
            });
        }

        /// <summary>
        /// The ERP connection string of the settings, built as SqlConnectionRouter builds it; no
        /// server means no connection (""), so OpenAsync refuses instead of trying an empty one.
        /// </summary>
        public static string ConnectionStringFor(AppSettings settings) =>
            string.IsNullOrWhiteSpace(settings.SqlServer) ? "" : SqlConnectionRouter.BuildLegacyConnectionString(settings);

        public void SetOperationsColumns(OperationsTableColumns columns) => _ops = columns ?? new OperationsTableColumns();

        /// <summary>The catalog set by SetConnectionString, or null.</summary>
        public string? GetConfiguredDatabaseName() => _database;

        /// <summary>Routes this async flow's calls to another connection string until Dispose.</summary>
        public IDisposable UseConnectionString(string connectionString)
        {
            var previous = _scopedConnectionString.Value;
            _scopedConnectionString.Value = connectionString;
            return new ConnectionScope(() => _scopedConnectionString.Value = previous);
        }

        private sealed class ConnectionScope : IDisposable
        {
            private Action? _undo;
            public ConnectionScope(Action undo) => _undo = undo;
            public void Dispose() { _undo?.Invoke(); _undo = null; }
        }

        private string CurrentConnectionString => _scopedConnectionString.Value ?? _connectionString;

        /// <summary>Opens a connection to the current node (the scoped one, else the configured one).</summary>
        private async Task<SqlConnection> OpenAsync()
        {
            if (string.IsNullOrWhiteSpace(CurrentConnectionString))
                throw new InvalidOperationException("Няма конфигурирана връзка към SQL сървъра.");
            var conn = new SqlConnection(CurrentConnectionString);
            await conn.OpenAsync();
            return conn;
        }

        /// <summary>ERP flags are stored as 0 / -1; -1 is "yes".</summary>
        private const int ErpTrue = -1;

        /// <summary>Configuration rows with UserID -1 hold values shared by all users.</summary>
        private const int AllUsersConfig = -1;

        private const string GlobalGoodsApiKeyConfig = "GlobalGoodsApiKey";
        private const string GlobalGoodsProviderKeyConfig = "GlobalGoodsProviderKey";
        private const string GlobalGoodsBaseUrlConfig = "GlobalGoodsBaseUrl";

        /// <summary>The ERP's Deleted flag (0 / -1, possibly NULL) as a bit, so callers can compare it with true.</summary>
        private static string DeletedBit(string alias) =>
            $"CAST(CASE WHEN ISNULL({alias}.[Deleted], 0) <> 0 THEN 1 ELSE 0 END AS bit) AS [deleted]";

        public async Task<(bool Ok, string? Error)> ValidateSqlConnectionAsync()
        {
            try
            {
                await using var conn = await OpenAsync();
                await conn.ExecuteScalarAsync<int>("SELECT 1");
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// The tables SettingsWindow checks (Operations, Goods, Partners, Objects), then the configured
        /// Operations table and each of its configured columns.
        /// </summary>
        public async Task<(bool Ok, string? Error)> ValidateTelbebexSchemaAsync()
        {
            try
            {
                await using var conn = await OpenAsync();
                var missing = (await conn.QueryAsync<string>(@"
                SELECT t.name
                FROM (VALUES (N'Operations'), (N'Goods'), (N'Partners'), (N'Objects')) AS t(name)
                WHERE OBJECT_ID(N'[dbo].[' + t.name + N']', N'U') IS NULL")).ToList();
                if (missing.Count > 0)
                    return (false, "Базата не изглежда като Telbebex база (липсват: " + string.Join(", ", missing) + ").");

                var table = _ops.BracketedTableName();
                var columns = (await conn.QueryAsync<string>(
                    "SELECT [name] FROM sys.columns WHERE [object_id] = OBJECT_ID(@table, N'U')",
                    new { table })).ToList();
                if (columns.Count == 0)
                    return (false, $"Таблицата с операции „{_ops.TableName}“ липсва в базата.");

                var missingColumns = MissingOperationsColumns(_ops, columns);
                return missingColumns.Count == 0
                    ? (true, null)
                    : (false, $"Таблицата „{_ops.TableName}“ няма колоните: {string.Join(", ", missingColumns)}.");
            }
            catch (Exception ex)
            {
                return (false, "Неуспешна проверка на базата: " + ex.Message);
            }
        }

        /// <summary>
        /// The configured Operations column names (every mapping but the table name) that are not
        /// among <paramref name="existingColumns"/>; names are trimmed and compared without case.
        /// </summary>
        internal static List<string> MissingOperationsColumns(OperationsTableColumns ops, IEnumerable<string> existingColumns)
        {
            var existing = new HashSet<string>(existingColumns.Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
            return typeof(OperationsTableColumns).GetProperties()
                .Where(p => p.PropertyType == typeof(string) && p.Name != nameof(OperationsTableColumns.TableName))
                .Select(p => ((string?)p.GetValue(ops) ?? "").Trim())
                .Where(name => !existing.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Indexes for the lookups the program runs on every sale and restore: operations by
        /// document (type + number), stock by object and good, payments by document. Each one is
        /// created only when missing, and a failure skips just that index.
        /// </summary>
        public async Task WarmupFastSaleIndexesAsync()
        {
            await using var conn = await OpenAsync();
            var indexes = new (string Table, string Index, string Columns)[]
            {
                (_ops.BracketedTableName(), "IX_MDM_Operations_OperType_Acct",
                    OperationsTableColumns.Bracket(_ops.OperationType) + ", " + OperationsTableColumns.Bracket(_ops.Acct)),
                ("[Store]", "IX_MDM_Store_ObjectID_GoodID", "[ObjectID], [GoodID]"),
                ("[Payments]", "IX_MDM_Payments_Acct_OperType", "[Acct], [OperType]")
            };
            foreach (var (table, index, columns) in indexes)
            {
                try
                {
                    await conn.ExecuteAsync($@"
                        IF OBJECT_ID(@table, N'U') IS NOT NULL
                           AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE [object_id] = OBJECT_ID(@table, N'U') AND [name] = @index)
                            CREATE NONCLUSTERED INDEX [{index}] ON {table} ({columns});",
                        new { table, index }, commandTimeout: 600);
                }
                catch (Exception ex)
                {
                    ManagerLog.Warn($"Индекс {index} не е създаден: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// VAT groups without a name get the fiscal group letter of their rate (А 0%, Б 20%, Г 9%);
        /// the rate may be stored as percent (20) or as coefficient (0.2). Named groups are left as they are.
        /// </summary>
        public async Task EnsureVatGroupFiscalNamesAsync()
        {
            await using var conn = await OpenAsync();
            await conn.ExecuteAsync(@"
                UPDATE v
                SET v.[Name] = CASE r.[Rate] WHEN @rateA THEN @nameA WHEN @rateB THEN @nameB WHEN @rateG THEN @nameG END
                FROM [VATGroups] v
                CROSS APPLY (
                    SELECT ROUND(CASE WHEN ABS(v.[VATValue]) > 1 THEN ABS(v.[VATValue]) / 100.0 ELSE ABS(v.[VATValue]) END, 4) AS [Rate]
                ) r
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(v.[Name], N''))), N'') IS NULL
                  AND r.[Rate] IN (@rateA, @rateB, @rateG)",
                new { rateA = 0m, nameA = "А", rateB = 0.2m, nameB = "Б", rateG = 0.09m, nameG = "Г" });
        }

        public async Task<IEnumerable<dynamic>> GetUsersAsync()
        {
            await using var conn = await OpenAsync();
            return await conn.QueryAsync($@"
                SELECT u.[ID] AS [id], u.[Name] AS [name], u.[Code] AS [code], {DeletedBit("u")},
                       u.[UserLevel] AS [user_level]
                FROM [Users] u
                ORDER BY u.[ID]");
        }

        public async Task<IEnumerable<dynamic>> GetObjectsAsync()
        {
            await using var conn = await OpenAsync();
            return await conn.QueryAsync($@"
                SELECT o.[ID] AS [id], o.[Name] AS [name], o.[Code] AS [code], {DeletedBit("o")}
                FROM [Objects] o
                ORDER BY o.[ID]");
        }

        /// <summary>Partners, deleted ones included (flagged), optionally narrowed by company, code or bulstat.</summary>
        public async Task<IEnumerable<dynamic>> GetPartnersAsync(string? search, int limit)
        {
            await using var conn = await OpenAsync();
            return await conn.QueryAsync($@"
                SELECT TOP (@limit)
                       p.[ID] AS [id], p.[Company] AS [company], p.[Bulstat] AS [bulstat], p.[eMail] AS [email], {DeletedBit("p")}
                FROM [Partners] p
                WHERE @search IS NULL
                   OR CHARINDEX(@search, ISNULL(p.[Company], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(p.[Code], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(p.[Bulstat], N'')) > 0
                ORDER BY p.[ID]",
                new { limit = Math.Max(0, limit), search = string.IsNullOrWhiteSpace(search) ? null : search.Trim() });
        }

        /// <summary>
        /// One good per row; the VAT group comes from the reports' joins (<see cref="FastWebReportsHost.GoodJoins"/>),
        /// matched by ID or by code.
        /// </summary>
        private static readonly string GoodColumns = $@"
                g.[ID] AS [id], g.[Code] AS [code], g.[Name] AS [name], g.[Name2] AS [name2], g.[Description] AS [description],
                g.[BarCode1] AS [barcode1], g.[BarCode2] AS [barcode2], g.[BarCode3] AS [barcode3],
                g.[Catalog1] AS [catalog1], g.[Catalog2] AS [catalog2], g.[Catalog3] AS [catalog3],
                g.[Measure1] AS [measure1], g.[Measure2] AS [measure2], g.[Ratio] AS [ratio],
                ABS(g.[GroupID]) AS [group_id], g.[Type] AS [type], TRY_CONVERT(int, g.[TaxGroup]) AS [tax_group],
                vat.[Code] AS [vat_group], vat.[VATValue] AS [vat_rate], g.[PriceIn] AS [price_in],
                g.[PriceOut1] AS [price_out1], g.[PriceOut2] AS [price_out2], g.[PriceOut3] AS [price_out3],
                g.[PriceOut4] AS [price_out4], g.[PriceOut5] AS [price_out5], g.[PriceOut6] AS [price_out6],
                g.[PriceOut7] AS [price_out7], g.[PriceOut8] AS [price_out8], g.[PriceOut9] AS [price_out9],
                g.[PriceOut10] AS [price_out10],
                {DeletedBit("g")}";

        /// <summary>
        /// Goods that are not deleted. <paramref name="search"/> narrows by name, code, barcode or
        /// catalogue number; <paramref name="objectId"/> is the location whose stock
        /// <paramref name="includeLocationDemand"/> adds (qtty, with the good's min_qtty and
        /// normal_qtty); null means every location.
        /// </summary>
        public async Task<IEnumerable<dynamic>> GetGoodsAsync(string? search, int? objectId, int limit, bool includeLocationDemand = true)
        {
            var demandColumns = includeLocationDemand
                ? ",\n                st.[Qtty] AS [qtty], g.[MinQtty] AS [min_qtty], g.[NormalQtty] AS [normal_qtty]"
                : "";
            var demandJoin = includeLocationDemand
                ? @"
            OUTER APPLY (
                SELECT SUM(s.[Qtty]) AS [Qtty]
                FROM [Store] s
                WHERE s.[GoodID] = g.[ID] AND (@objectId IS NULL OR s.[ObjectID] = @objectId)
            ) st"
                : "";
            await using var conn = await OpenAsync();
            return await conn.QueryAsync($@"
            SELECT TOP (@limit) {GoodColumns}{demandColumns}
            FROM [Goods] g {FastWebReportsHost.GoodJoins}{demandJoin}
            WHERE ISNULL(g.[Deleted], 0) = 0
              AND (@search IS NULL
                   OR CHARINDEX(@search, ISNULL(g.[Name], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[Code], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[BarCode1], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[BarCode2], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[BarCode3], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[Catalog1], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[Catalog2], N'')) > 0
                   OR CHARINDEX(@search, ISNULL(g.[Catalog3], N'')) > 0)
            ORDER BY g.[ID]",
                new { limit = Math.Max(0, limit), search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(), objectId });
        }

        public async Task<JObject?> GetGoodByIdAsync(int id)
        {
            await using var conn = await OpenAsync();
            object? row = await conn.QueryFirstOrDefaultAsync($@"
            SELECT {GoodColumns}
            FROM [Goods] g {FastWebReportsHost.GoodJoins}
            WHERE g.[ID] = @id", new { id });
            return row == null ? null : JObject.FromObject(row);
        }

        public async Task<RegistrationInfoResponse?> GetRegistrationAsync()
        {
            await using var conn = await OpenAsync();
            return await conn.QueryFirstOrDefaultAsync<RegistrationInfoResponse>(@"
                SELECT TOP (1) LTRIM(RTRIM([Company])) AS [Company], LTRIM(RTRIM([Bulstat])) AS [Bulstat]
                FROM [Registration]
                WHERE [IsDefault] = @isDefault",
                new { isDefault = ErpTrue });
        }

        /// <summary>The password of a user that is not deleted, compared exactly (the column's padding aside).</summary>
        public async Task<bool> VerifyUserCredentialAsync(int userId, string password)
        {
            await using var conn = await OpenAsync();
            var stored = await conn.QueryFirstOrDefaultAsync<string?>(@"
                SELECT ISNULL([Password], N'')
                FROM [Users]
                WHERE [ID] = @userId AND ISNULL([Deleted], 0) = 0",
                new { userId });
            return stored != null && string.Equals(stored.TrimEnd(), password ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// The partner's card terms: its discount read as a negative markup over the catalogue
        /// price, and its payment days as the grace.
        /// </summary>
        public async Task<PartnerPricing?> GetPartnerPricingAsync(int partnerId)
        {
            await using var conn = await OpenAsync();
            return await conn.QueryFirstOrDefaultAsync<PartnerPricing>(@"
                SELECT CAST(-ISNULL([Discount], 0) AS float) AS [MarkupPercent],
                       CAST(ISNULL([PaymentDays], 0) AS int) AS [PaymentGrace]
                FROM [Partners]
                WHERE [ID] = @partnerId",
                new { partnerId });
        }

        public async Task<string?> GetObjectNameByIdAsync(int objectId)
        {
            await using var conn = await OpenAsync();
            return await conn.QueryFirstOrDefaultAsync<string?>(
                "SELECT LTRIM(RTRIM([Name])) FROM [Objects] WHERE [ID] = @objectId", new { objectId });
        }

        /// <summary>The partner's group (the ERP may store it negated, so ABS as in its joins); 0 when unknown.</summary>
        public async Task<int> GetPartnerGroupIdAsync(int partnerId)
        {
            await using var conn = await OpenAsync();
            return await conn.QueryFirstOrDefaultAsync<int?>(
                "SELECT ABS([GroupID]) FROM [Partners] WHERE [ID] = @partnerId", new { partnerId }) ?? 0;
        }

        public async Task<IReadOnlyDictionary<int, string>> GetPartnersGroupCodesByIdAsync()
        {
            await using var conn = await OpenAsync();
            var rows = await conn.QueryAsync<(int Id, string? Code)>("SELECT [ID], [Code] FROM [PartnersGroups]");
            var map = new Dictionary<int, string>();
            foreach (var (id, code) in rows)
                map[id] = (code ?? "").Trim();
            return map;
        }

        public async Task<string?> GetPartnerGroupNameByIdAsync(int partnerGroupId)
        {
            await using var conn = await OpenAsync();
            return await conn.QueryFirstOrDefaultAsync<string?>(
                "SELECT LTRIM(RTRIM([Name])) FROM [PartnersGroups] WHERE [ID] = @partnerGroupId", new { partnerGroupId });
        }

        /// <summary>The stored lines of one document (operation type + number), through the configured Operations columns.</summary>
        public async Task<IEnumerable<dynamic>> GetOperationsByDocumentAsync(int operationType, int acct)
        {
            string C(string name) => "o." + OperationsTableColumns.Bracket(name);
            await using var conn = await OpenAsync();
            return await conn.QueryAsync($@"
                SELECT {C(_ops.OperationType)} AS [operation_type], {C(_ops.ObjectId)} AS [object_id],
                       {C(_ops.PartnerId)} AS [partner_id], {C(_ops.Acct)} AS [document_number],
                       {C(_ops.GoodId)} AS [good_id], {C(_ops.Qtty)} AS [qtty], {C(_ops.PriceOut)} AS [price_out],
                       {C(_ops.PriceIn)} AS [price_in], {C(_ops.Discount)} AS [discount],
                       {C(_ops.LotId)} AS [lot_id], {C(_ops.Lot)} AS [lot]
                FROM {_ops.BracketedTableName()} o
                WHERE {C(_ops.OperationType)} = @operationType AND {C(_ops.Acct)} = @acct
                ORDER BY {C(_ops.Id)}",
                new { operationType, acct });
        }

        public async Task InsertApplicationLogAsync(int userId, string message, string source)
        {
            await using var conn = await OpenAsync();
            await conn.ExecuteAsync(
                "INSERT INTO [ApplicationLog] ([Message], [UserID], [MessageSource]) VALUES (@message, @userId, @source)",
                new { message, userId, source });
        }

        /// <summary>
        /// Reads the Global Goods identity kept in this ERP database (Configuration, shared rows)
        /// and brings the settings in line with it: a stored API key or platform URL replaces the
        /// local one (and is saved), and a stored provider key becomes this server + database's
        /// install id, so every manager on the database registers under the same key. Blank parts
        /// are returned as "".
        /// </summary>
        public async Task<(string ApiKey, string ProviderKey, string BaseUrl)> SyncGlobalGoodsIdentityAsync(AppSettings settings, string sqlServer, string database)
        {
            Dictionary<string, string> stored;
            await using (var conn = await OpenAsync(database))
            {
                stored = (await conn.QueryAsync<(string Key, string? Value)>(@"
                    SELECT [Key], [Value]
                    FROM [Configuration]
                    WHERE [Key] IN @keys AND [UserID] = @userId",
                    new { keys = new[] { GlobalGoodsApiKeyConfig, GlobalGoodsProviderKeyConfig, GlobalGoodsBaseUrlConfig }, userId = AllUsersConfig }))
                    .GroupBy(r => r.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (g.First().Value ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
            }

            var apiKey = stored.GetValueOrDefault(GlobalGoodsApiKeyConfig, "");
            var providerKey = stored.GetValueOrDefault(GlobalGoodsProviderKeyConfig, "");
            var baseUrl = stored.GetValueOrDefault(GlobalGoodsBaseUrlConfig, "");

            var changed = false;
            if (apiKey.Length > 0 && !string.Equals(apiKey, settings.GlobalGoodsApiKey.Trim(), StringComparison.Ordinal))
            {
                settings.GlobalGoodsApiKey = apiKey;
                settings.GlobalGoodsEnabled = true;
                changed = true;
            }
            if (baseUrl.Length > 0 && !string.Equals(baseUrl, (settings.GlobalGoodsBaseUrl ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                settings.GlobalGoodsBaseUrl = baseUrl;
                changed = true;
            }
            if (changed)
                settings.Save();
            if (providerKey.Length > 0)
                settings.RememberGlobalGoodsInstallId(sqlServer, database, providerKey);

            return (apiKey, providerKey, baseUrl);
        }

        /// <summary>
        /// Keeps the Global Goods identity in the ERP database (shared Configuration rows), with
        /// the platform URL the saved settings point at, for <see cref="SyncGlobalGoodsIdentityAsync"/>.
        /// </summary>
        public async Task PersistGlobalGoodsIdentityAsync(string apiKey, string providerKey, string database)
        {
            var values = new[]
            {
                (Key: GlobalGoodsApiKeyConfig, Value: (apiKey ?? "").Trim()),
                (Key: GlobalGoodsProviderKeyConfig, Value: (providerKey ?? "").Trim()),
                (Key: GlobalGoodsBaseUrlConfig, Value: (AppSettings.Load().GlobalGoodsBaseUrl ?? "").Trim())
            };
            await using var conn = await OpenAsync(database);
            await using var tx = conn.BeginTransaction();
            await conn.ExecuteAsync(@"
                UPDATE [Configuration] SET [Value] = @value WHERE [Key] = @key AND [UserID] = @userId;
                IF @@ROWCOUNT = 0
                    INSERT INTO [Configuration] ([Key], [Value], [UserID]) VALUES (@key, @value, @userId);",
                values.Where(v => v.Value.Length > 0).Select(v => new { key = v.Key, value = v.Value, userId = AllUsersConfig }),
                tx);
            await tx.CommitAsync();
        }

        /// <summary>Opens the current node and switches to <paramref name="database"/> when it names another catalog.</summary>
        private async Task<SqlConnection> OpenAsync(string database)
        {
            var conn = await OpenAsync();
            var db = (database ?? "").Trim();
            if (db.Length > 0 && !string.Equals(conn.Database, db, StringComparison.OrdinalIgnoreCase))
                await conn.ChangeDatabaseAsync(db);
            return conn;
        }
    }

    /// <summary>A partner's pricing terms: catalogue markup and payment grace days.</summary>
    public class PartnerPricing
    {
        public double MarkupPercent { get; set; }
        public int PaymentGrace { get; set; }
    }
}
