/*
 * Publishes a DacPac package to a target database and writes its progress into the component
 * installation log. UpdateDatabase loads the package from the component's file path and, unless
 * logging is skipped, registers it in the packages repository to obtain its Id. It then configures
 * a Publisher to exclude User objects, add a drop-filter deployment contributor and create the
 * database when ExistsDatabase finds none on the server. While Deploy runs, publisher messages are
 * forwarded to the install log. Exceptions raised during the update are stored in the returned
 * result and logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using SELDANOR.DacPac;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Data;
using SELDANOR.Logger;
using System.Data.SqlClient;
using SELDANOR.Data.Extensions;
using SELDANOR.Deploy.Calralia.DacPac.DL;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    /// <summary>
    /// Database updater using DacPac
    /// </summary>
    public class DacPacDatabaseUpdater : BaseDatabaseUpdater
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="request">install request</param>
        public DacPacDatabaseUpdater(InstallRequest request) : base(request) { }

        /// <summary>
        /// Updates a database
        /// </summary>
        /// <param name="component">Database component</param>
        /// <param name="connectionData">Database connection data</param>
        /// <param name="variables">Desired variables to update in the database (when using dacpac)</param>
        /// <returns>the result of the update</returns>
        public override UpdateDatabaseResult UpdateDatabase(SELDANOR.Platform.Entities.Deployment.Component component, ConnectionData connectionData, Dictionary<string, string> variables = null, bool setNoCountOn = true, string adminConnectionString = null, bool isDacPac = false)
        {
            UpdateDatabaseResult updateResult = new UpdateDatabaseResult();
            try
            {
                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, string.Format("Updating database {0} using DacPac...", connectionData.Database), InstallLogTypes.Information);
                Package package = Publisher.GetPackage(component.PackageFilePath);
                // With SkipLogging set, the package is not registered and package.Id keeps the
                // value GetPackage gave it.
                if (!InstallRequest.SkipLogging)
                {
                    // The repository connection string is built from the target's connection data
                    // under the "DeployEntities" name.
                    PackagesRepository packagesRepo = new PackagesRepository(DatabasesManager.GenerateConnectionString("DeployEntities", connectionData));
                    package.Id = packagesRepo.RegisterPackage(package.Name, package.Version.ToString());
                }
                Publisher publisher = new Publisher(connectionData);
                // The handler is attached before Deploy so its messages reach the install log, and
                // the finally block detaches it even when Deploy throws.
                publisher.Message += this.publisher_Message;
                try
                {
                    // This is passed to Deploy as the ignore list, and its single entry keeps User
                    // objects out of the deployment.
                    var ignores = new Dictionary<string, string>();
                    ignores.Add("ExcludeObjectType", "User");

                    // Options the publisher already holds are kept and only missing options are
                    // replaced with defaults, so the two settings below are applied on top of
                    // them.
                    publisher.Options = (publisher.Options ?? new Microsoft.SqlServer.Dac.DacDeployOptions());
                    publisher.Options.AdditionalDeploymentContributors = "SELDANOR.DacPac.Filters.DropFilterer";
                    // ExistsDatabase asks the server, so if no database with the request's name is
                    // found, CreateNewDatabase becomes true.
                    publisher.Options.CreateNewDatabase = !ExistsDatabase();

                    publisher.Deploy(package, SqlPackageActions.Publish, false, ignores, variables, false);
                    // This is reached only after Deploy returns, so CreatedNewDatabase is true
                    // only when a creating deploy completed.
                    updateResult.CreatedNewDatabase = publisher.Options.CreateNewDatabase;
                }
                finally
                {
                    publisher.Message -= this.publisher_Message;
                }
                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Successfully updated database using DacPac.", InstallLogTypes.Information);
            }
            catch (Exception ex)
            {
                // The caller detects failure through updateResult.Exception, and the success log
                // entry above is skipped.
                updateResult.Exception = ex;
                Log.Error(ex);
            }
            return updateResult;
        }
        void publisher_ProgressChanged(object sender, Microsoft.SqlServer.Dac.DacProgressEventArgs e)
        {
            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, e.Message, InstallLogTypes.Information);
        }
        void publisher_Message(object sender, Microsoft.SqlServer.Dac.DacMessageEventArgs e)
        {
            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, e.Message.Message, InstallLogTypes.Information);
        }

        /// <summary>
        /// The name looked up is the one in InstallRequest.ConnectionData, not the connectionData
        /// passed to UpdateDatabase.
        /// </summary>
        private bool ExistsDatabase()
        {
            var adminConnectionData = this.InstallRequest.ConnectionData.Clone();
            // Database is cleared on the clone so that the query connects without naming the
            // target database, which may not exist yet.
            adminConnectionData.Database = null;
            SqlConnector sqlConnector = new SqlConnector(adminConnectionData);

            var parameters = new List<SqlParameter> { new SqlParameter("@name", (object)InstallRequest.ConnectionData.Database ?? DBNull.Value) };
            // Through `as`, any non-string first value becomes null, and null never equals a
            // non-null name, so a missing row yields false.
            string exists = sqlConnector.RunQueryFirstValue("SELECT name FROM master.dbo.sysdatabases where name = @name", parameters) as string;

            // Compared ignoring case, as the server does, so a name that differs only in case
            // counts as existing.
            return string.Equals(exists, InstallRequest.ConnectionData.Database, StringComparison.OrdinalIgnoreCase);
        }
    }
}
