/*
 * Sets up the FastWebReports SQL login in three steps that must run in order. One batch on the
 * master connection creates or updates the login. A second batch on the target database maps a
 * user to the login and adds it to db_datareader. A third connection signs in as the login and
 * counts Objects. The PasswordChanged flag tells the caller whether the settings now hold a
 * generated password that the server uses.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace MobileDeviceManager.Services
{
    /// <summary>
    /// SQL вход „FastWebReports“, с който уеб справките четат ERP базата: създава го или обновява
    /// паролата му, дава му само четене в базата и проверява, че влиза и чете.
    /// </summary>
    public static class FastWebReportsSql
    {
        public const string LoginName = "FastWebReports";

        public static async Task<(bool Ok, string Message, bool PasswordChanged)> EnsureAndTestAsync(
            string masterConnectionString, AppSettings settings, string database)
        {
            // A blank database name stops here, before any password is generated or the server is
            // touched.
            database = (database ?? "").Trim();
            if (database.Length == 0)
                return (false, "Изберете база данни.", false);

            // A missing password is generated here; the caller keeps it and saves it only when
            // PasswordChanged says the login now uses it.
            var generated = string.IsNullOrEmpty(settings.FastWebReportsSqlPassword);
            if (generated)
                settings.FastWebReportsSqlPassword = AppSettings.GenerateManagerApiToken();
            var password = settings.FastWebReportsSqlPassword;
            // The names and the password are passed as parameters and wrapped by QUOTENAME inside
            // dynamic SQL, because CREATE LOGIN and CREATE USER do not accept variables.
            var args = new { login = LoginName, password, database };

            try
            {
                await using (var master = new SqlConnection(masterConnectionString))
                {
                    await master.OpenAsync();
                    // When the login already exists, this batch still resets its password and
                    // re-enables it, so running it again brings back a disabled login or one with
                    // a different password.
                    await master.ExecuteAsync("""
                        DECLARE @sql nvarchar(max);
                        IF SUSER_ID(@login) IS NULL
                            SET @sql = N'CREATE LOGIN ' + QUOTENAME(@login)
                                + N' WITH PASSWORD = ' + QUOTENAME(@password, N'''')
                                + N', DEFAULT_DATABASE = ' + QUOTENAME(@database)
                                + N', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;';
                        ELSE
                            SET @sql = N'ALTER LOGIN ' + QUOTENAME(@login)
                                + N' WITH PASSWORD = ' + QUOTENAME(@password, N'''')
                                + N', DEFAULT_DATABASE = ' + QUOTENAME(@database)
                                + N', CHECK_POLICY = OFF; ALTER LOGIN ' + QUOTENAME(@login) + N' ENABLE;';
                        EXEC sys.sp_executesql @sql;
                        """, args);
                }

                var dbCs = new SqlConnectionStringBuilder(masterConnectionString) { InitialCatalog = database }.ConnectionString;
                await using (var db = new SqlConnection(dbCs))
                {
                    await db.OpenAsync();
                    // The user is created for the login, or re-mapped to it after a restore from
                    // another server, and gets read access only.
                    await db.ExecuteAsync("""
                        DECLARE @sql nvarchar(max);
                        IF DATABASE_PRINCIPAL_ID(@login) IS NULL
                            SET @sql = N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';';
                        ELSE
                            SET @sql = N'ALTER USER ' + QUOTENAME(@login) + N' WITH LOGIN = ' + QUOTENAME(@login) + N';';
                        EXEC sys.sp_executesql @sql;
                        IF ISNULL(IS_ROLEMEMBER(N'db_datareader', @login), 0) = 0
                        BEGIN
                            SET @sql = N'ALTER ROLE [db_datareader] ADD MEMBER ' + QUOTENAME(@login) + N';';
                            EXEC sys.sp_executesql @sql;
                        END
                        """, args);
                }
            }
            catch (Exception ex)
            {
                // A password generated in this call is cleared again on failure. A password that
                // was already set is left as it was.
                if (generated)
                    settings.FastWebReportsSqlPassword = "";
                return (false, $"Неуспешно създаване на SQL вход {LoginName}: {ex.Message}", false);
            }

            try
            {
                // The test uses SQL authentication with the password from this call, even when the
                // master connection used Windows authentication.
                var testCs = new SqlConnectionStringBuilder(masterConnectionString)
                {
                    InitialCatalog = database,
                    IntegratedSecurity = false,
                    UserID = LoginName,
                    Password = password
                }.ConnectionString;
                await using var test = new SqlConnection(testCs);
                await test.OpenAsync();
                // Counting dbo.Objects proves that the login both connects and reads a table. If
                // this check fails, generated is still returned, because the login already uses
                // the new password.
                await test.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [dbo].[Objects];");
                return (true, $"SQL вход {LoginName} е готов: влиза и чете от „{database}“.", generated);
            }
            catch (Exception ex)
            {
                return (false, $"SQL вход {LoginName} е създаден, но проверката му е неуспешна: {ex.Message}", generated);
            }
        }
    }
}
