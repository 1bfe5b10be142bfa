using System.Collections.Generic;
using System.Data;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using System.Data.SqlClient;
using System.IO;
using SELDANOR.Data;
using SELDANOR.Data.Extensions;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    /// <summary>
    /// Base database updater component
    /// </summary>
    public class BaseDatabaseUpdater
    {
        /// <summary>
        /// Current installation request
        /// </summary>
        public InstallRequest InstallRequest { get; private set; }

        /// <summary>
        /// Creates a new BaseDatabaseUpdater
        /// </summary>
        /// <param name="installRequest">Install request</param>
        public BaseDatabaseUpdater(InstallRequest installRequest)
        {
            this.InstallRequest = installRequest;
        }

        /// <summary>
        /// Updates a database
        /// </summary>
        /// <param name="component">Database component</param>
        /// <param name="connectionData">Database connection data</param>
        /// <param name="variables">Desired variables to update in the database (when using dacpac)</param>
        /// <returns>the result of the update</returns>
        public virtual UpdateDatabaseResult UpdateDatabase(Component component, ConnectionData connectionData, Dictionary<string, string> variables = null, bool setNoCountOn = true, string adminConnectionString = null, bool isDacPac = false)
        {
            // The base implementation does nothing and returns an empty result. Real updates come
            // from subclasses.
            return new UpdateDatabaseResult();
        }


        /// <summary>
        /// Executes DML statements for a certain database
        /// </summary>
        /// <param name="component">Database component</param>
        /// <param name="connectionData">Database connection data</param>
        public void ExecuteDML(Component component, ConnectionData connectionData)
        {
            // The DML file is named after the version being installed. For example, version 2.3.1
            // reads "2.3.1.pdml" from the package path.
            string dmlFilePath = Path.Combine(component.PackagePath, component.VersionToInstall.ToString() + ".pdml");
            if (!File.Exists(dmlFilePath))
            {
                // A missing DML file is logged as a warning and skipped, not treated as an error.
                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "DML file not found.", InstallLogTypes.Warning, connectionData.Database);
                return;
            }
            string script = File.ReadAllText(dmlFilePath);

            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Executing DML...", InstallLogTypes.Information, connectionData.Database);
            // This connection uses GenerateConnectionString(true), while the uninstaller uses
            // false with no second argument.
            using (SqlConnection sqlConnection = new SqlConnection(connectionData.GenerateConnectionString(true)))
            {
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    sqlConnection.Open();
                }
                SqlCommand sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandText = script;

                // The script is split and run batch by batch on GO separators, because ADO.NET
                // cannot run GO itself.
                sqlCommand.ExecuteNonQueryWithGos();
            }
            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Successfully executed DML.", InstallLogTypes.Information, connectionData.Database);
        }
    }
}
