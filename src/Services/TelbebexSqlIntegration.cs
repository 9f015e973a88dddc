using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services;

public static class LocalSqlDiscovery
{
    /// <summary>The SQL server from the settings, else this machine's default instance.</summary>
    public static string DefaultSqlServerName
    {
        get
        {
            var server = (AppSettings.Load().SqlServer ?? "").Trim();
            return server.Length > 0 ? server : "(local)";
        }
    }
}

public static class TelbebexSqlIntegration
{
    /// <summary>The user databases on the default server, read with the SQL login of the settings.</summary>
    public static List<string> ReadTelbebexDatabaseNames()
    {
        var builder = new SqlConnectionStringBuilder(SqlConnectionRouter.BuildLegacyConnectionString(AppSettings.Load()))
        {
            DataSource = LocalSqlDiscovery.DefaultSqlServerName,
            InitialCatalog = "master",
            ConnectTimeout = 8,
        };
        return ReadDatabaseNames(builder.ConnectionString);
    }

    /// <summary>The user databases the connection's login sees (the settings window's list too); empty when the server cannot be read.</summary>
    public static List<string> ReadDatabaseNames(string connectionString)
    {
        var names = new List<string>();
        try
        {
            using var conn = new SqlConnection(connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT [name]
FROM sys.databases
WHERE [database_id] > 4
  AND [state] = 0
  AND [name] NOT LIKE 'ReportServer%'
ORDER BY [name];";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    names.Add(reader.GetString(0));
        }
        catch
        {
            // No server or no rights: the list stays empty.
        }

        return names;
    }
}
