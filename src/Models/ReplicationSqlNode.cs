/*
 * Describes one SQL Server database in a replication group and builds its connection strings. The
 * plain connection fields are excluded from JSON. Matching *Stored properties carry the same JSON
 * names and pass each value through AppSettings.ProtectForStoragePublic on save and
 * AppSettings.UnprotectOrPlainPublic on load. BuildConnectionString and
 * BuildMasterConnectionString differ only in the target database. The object, partner-group and
 * fingerprint fields are plain serialized values.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// Един SQL сървер / база в реплика група — настройки само за него.
    /// </summary>
    public class ReplicationSqlNode
    {
        /// <summary>
        /// Each new node gets a fresh GUID written as 32 hex digits with no hyphens. A deserialized
        /// value replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayName { get; set; } = "";
        public bool IsPrimary { get; set; }

        public bool WindowsAuth { get; set; }

        /// <summary>
        /// Backing fields are shared by the plain properties and their *Stored JSON twins, so
        /// setting either one updates the same value.
        /// </summary>
        private string _sqlServer = "";
        private string _sqlDatabase = "";
        private string _sqlUser = "";
        private string _sqlPassword = "";

        [JsonIgnore]
        public string SqlServer
        {
            get => _sqlServer;
            // A null assignment is stored as "", so the getters never return null.
            set => _sqlServer = value ?? "";
        }

        [JsonIgnore]
        public string SqlDatabase
        {
            get => _sqlDatabase;
            set => _sqlDatabase = value ?? "";
        }

        [JsonIgnore]
        public string SqlUser
        {
            get => _sqlUser;
            set => _sqlUser = value ?? "";
        }

        [JsonIgnore]
        public string SqlPassword
        {
            get => _sqlPassword;
            set => _sqlPassword = value ?? "";
        }

        /// <summary>
        /// JSON key "SqlServer" maps here, not to SqlServer. Saving emits ProtectForStoragePublic's
        /// result, and loading runs the text through UnprotectOrPlainPublic with "" as its second
        /// argument.
        /// </summary>
        [JsonProperty("SqlServer")]
        public string SqlServerStored
        {
            get => AppSettings.ProtectForStoragePublic(_sqlServer);
            set => _sqlServer = AppSettings.UnprotectOrPlainPublic(value, "");
        }

        [JsonProperty("SqlDatabase")]
        public string SqlDatabaseStored
        {
            get => AppSettings.ProtectForStoragePublic(_sqlDatabase);
            set => _sqlDatabase = AppSettings.UnprotectOrPlainPublic(value, "");
        }

        [JsonProperty("SqlUser")]
        public string SqlUserStored
        {
            get => AppSettings.ProtectForStoragePublic(_sqlUser);
            set => _sqlUser = AppSettings.UnprotectOrPlainPublic(value, "");
        }

        [JsonProperty("SqlPassword")]
        public string SqlPasswordStored
        {
            get => AppSettings.ProtectForStoragePublic(_sqlPassword);
            set => _sqlPassword = AppSettings.UnprotectOrPlainPublic(value, "");
        }

        /// <summary>
        /// Server, database and user are trimmed, but the password is used exactly as entered. The
        /// connect timeout is 5 seconds.
        /// </summary>
        public string BuildConnectionString()
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = SqlServer.Trim(),
                InitialCatalog = SqlDatabase.Trim(),
                TrustServerCertificate = true,
                ConnectTimeout = 5
            };
            // With Windows authentication, integrated security is used and any stored user and
            // password are left out of the string.
            if (WindowsAuth)
                b.IntegratedSecurity = true;
            else
            {
                b.UserID = SqlUser.Trim();
                b.Password = SqlPassword ?? "";
            }
            return b.ConnectionString;
        }

        /// <summary>
        /// Same server/credentials as <see cref="BuildConnectionString"/> but targets system DB <c>master</c>.
        /// </summary>
        public string BuildMasterConnectionString()
        {
            // Same settings as BuildConnectionString, but InitialCatalog is fixed to master and
            // SqlDatabase is ignored.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = SqlServer.Trim(),
                InitialCatalog = "master",
                TrustServerCertificate = true,
                ConnectTimeout = 5
            };
            if (WindowsAuth)
                b.IntegratedSecurity = true;
            else
            {
                b.UserID = SqlUser.Trim();
                b.Password = SqlPassword ?? "";
            }
            return b.ConnectionString;
        }

        public List<int> ObjectIds { get; set; } = new List<int>();

        public List<int> PartnerGroupIds { get; set; } = new List<int>();

        public string ReplicationFingerprint { get; set; } = "";

        public bool ReplicationVerified { get; set; }
    }
}
