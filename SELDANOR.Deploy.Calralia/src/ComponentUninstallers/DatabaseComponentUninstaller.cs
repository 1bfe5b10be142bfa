/*
 * Takes database components offline rather than dropping them. UninstallComponent picks the
 * targets. A component named "HRP.Admin" uses this uninstaller's own connection data, and any
 * other component goes over every database that DatabasesManager.GetDatabasesToInstallPackageOn
 * returns. For each target, SetDatabaseOffline runs ALTER DATABASE with SET OFFLINE.
 */
using System;
using System.Data.SqlClient;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Logger;
using SELDANOR.Data;
using SELDANOR.Data.Extensions;

namespace SELDANOR.Deploy.Calralia.ComponentUninstallers
{
    public class DatabaseComponentUninstaller : BaseComponentUninstaller
    {
        public DatabaseComponentUninstaller(SELDANOR.Data.ConnectionData connectionData) : base(connectionData)
        {

        }
        public override void UninstallComponent(Component component)
        {
            SELDANOR.Logger.Log.Info("Uninstalling {0}...", component.Name);
            if (component.Name == "HRP.Admin")
            {
                SetDatabaseOffline(this.ConnectionData);
            }
            else
            {
                var databasesManager = new DatabasesManager(this.ConnectionData);
                var databases = databasesManager.GetDatabasesToInstallPackageOn();

                foreach (var database in databases)
                {
                    // Each database is reached with its own instance, username and password, not
                    // the uninstaller's connection data.
                    SetDatabaseOffline(new ConnectionData(database.Instance, database.Database, database.Username, database.Password));
                }
            }
            SELDANOR.Logger.Log.Info("Uninstall finished.");
        }

        private void SetDatabaseOffline(ConnectionData connectionData)
        {
            using (SqlConnection sqlConnection = new SqlConnection(connectionData.GenerateConnectionString(false, null)))
            {
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlConnection.Open();
                }

                SqlCommand sqlCommand = sqlConnection.CreateCommand();
                // Doubling "]" keeps the name a single quoted identifier, for example a]b becomes
                // [a]]b]. ROLLBACK IMMEDIATE rolls back other sessions' open transactions instead
                // of waiting for them. The GO lines split the text into batches for
                // ExecuteNonQueryWithGos.
                sqlCommand.CommandText = "USE master \n GO\n ALTER DATABASE [" + (connectionData.Database ?? string.Empty).Replace("]", "]]") + "] SET OFFLINE WITH ROLLBACK IMMEDIATE \n GO\n";

                sqlCommand.ExecuteNonQueryWithGos();
            }
        }
    }
}
