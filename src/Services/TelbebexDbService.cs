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
            _connectionString = SqlConnectionRouter.BuildLegacyConnectionString(new AppSettings
            {
                SqlServer = server,
                SqlDatabase = database,
                SqlUser = user,
                SqlPassword = password,
                SqlWindowsAuth = windowsAuth
            });
        }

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

        // ── SKELETON: bodies below are filled by the ERP access issue ──────────
        public Task<(bool Ok, string? Error)> ValidateSqlConnectionAsync() => throw new NotImplementedException();
        public Task<(bool Ok, string? Error)> ValidateTelbebexSchemaAsync() => throw new NotImplementedException();
        public Task WarmupFastSaleIndexesAsync() => throw new NotImplementedException();
        public Task EnsureVatGroupFiscalNamesAsync() => throw new NotImplementedException();
        public Task<IEnumerable<dynamic>> GetUsersAsync() => throw new NotImplementedException();
        public Task<IEnumerable<dynamic>> GetObjectsAsync() => throw new NotImplementedException();
        public Task<IEnumerable<dynamic>> GetPartnersAsync(string? search, int limit) => throw new NotImplementedException();
        public Task<IEnumerable<dynamic>> GetGoodsAsync(string? search, int? groupId, int limit, bool includeLocationDemand = true) => throw new NotImplementedException();
        public Task<JObject?> GetGoodByIdAsync(int id) => throw new NotImplementedException();
        public Task<RegistrationInfoResponse?> GetRegistrationAsync() => throw new NotImplementedException();
        public Task<bool> VerifyUserCredentialAsync(int userId, string password) => throw new NotImplementedException();
        public Task<PartnerPricing?> GetPartnerPricingAsync(int partnerId) => throw new NotImplementedException();
        public Task<string?> GetObjectNameByIdAsync(int objectId) => throw new NotImplementedException();
        public Task<int> GetPartnerGroupIdAsync(int partnerId) => throw new NotImplementedException();
        public Task<IReadOnlyDictionary<int, string>> GetPartnersGroupCodesByIdAsync() => throw new NotImplementedException();
        public Task<string?> GetPartnerGroupNameByIdAsync(int partnerGroupId) => throw new NotImplementedException();
        public Task<IEnumerable<dynamic>> GetOperationsByDocumentAsync(int operationType, int acct) => throw new NotImplementedException();
        public Task InsertApplicationLogAsync(int userId, string message, string source) => throw new NotImplementedException();
        public Task<(string ApiKey, string ProviderKey, string BaseUrl)> SyncGlobalGoodsIdentityAsync(AppSettings settings, string sqlServer, string database) => throw new NotImplementedException();
        public Task PersistGlobalGoodsIdentityAsync(string apiKey, string providerKey, string database) => throw new NotImplementedException();
    }

    /// <summary>A partner's pricing terms: catalogue markup and payment grace days.</summary>
    public class PartnerPricing
    {
        public double MarkupPercent { get; set; }
        public int PaymentGrace { get; set; }
    }
}
