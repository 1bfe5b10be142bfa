using System;
using System.IO;
using Microsoft.SqlServer.Dac;
using SELDANOR.Data;
using SELDANOR.Logger;

namespace SELDANOR.Automation.Sql
{
    /// <summary>
    /// Packages a database into a dacpac and deploys such a package to a database, through
    /// DacFx.
    /// </summary>
    public class DatabaseUpdater
    {
        /// <summary>
        /// Extracts the database of the connection data, with the extraction options, into
        /// packagePath\Database.dacpac (the folder is created). The extraction is the same for
        /// every strategy; the strategy is only reported (it matters when the package is
        /// deployed).
        /// </summary>
        /// <returns>the path of the package file</returns>
        public string GenerateDatabasePackage(string packagePath, ConnectionData connectionData, Action<Progress> progress = null,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.Update, DacExtractOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(packagePath))
                throw new ArgumentNullException("packagePath");
            if (connectionData == null || string.IsNullOrWhiteSpace(connectionData.Database))
                throw new ArgumentException("The connection data names no database.", "connectionData");

            Directory.CreateDirectory(packagePath);
            string packageFilePath = Path.Combine(packagePath, connectionData.Database + ".dacpac");

            Report(progress, string.Format("Extracting database {0} from {1} ({2})...", connectionData.Database, connectionData.Instance, strategy));
            DacServices services = CreateServices(connectionData, progress);
            services.Extract(packageFilePath, connectionData.Database, connectionData.Database, new Version(1, 0, 0, 0), null, null,
                options ?? new DacExtractOptions());
            Report(progress, "Package created: " + packageFilePath);

            return packageFilePath;
        }

        /// <summary>
        /// Deploys the package to the database of the connection data, creating it when it does
        /// not exist, as the strategy says (see DatabaseDeploymentStrategy). With overwrite, an
        /// existing database is dropped and created again from the package instead of upgraded.
        /// </summary>
        public void UpdateDatabase(string packageFilePath, ConnectionData connectionData, Action<Progress> progress = null,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.Update, bool overwrite = false)
        {
            if (string.IsNullOrWhiteSpace(packageFilePath))
                throw new ArgumentNullException("packageFilePath");
            if (!File.Exists(packageFilePath))
                throw new FileNotFoundException("The database package does not exist.", packageFilePath);
            if (connectionData == null || string.IsNullOrWhiteSpace(connectionData.Database))
                throw new ArgumentException("The connection data names no database.", "connectionData");

            DacDeployOptions options = CreateDeployOptions(strategy);
            options.CreateNewDatabase = overwrite;

            DacServices services = CreateServices(connectionData, progress);
            using (DacPackage package = DacPackage.Load(packageFilePath))
            {
                Report(progress, string.Format("Deploying package {0} {1} to {2} on {3} ({4}{5})...", package.Name, package.Version,
                    connectionData.Database, connectionData.Instance, strategy, overwrite ? ", overwrite" : string.Empty));
                services.Deploy(package, connectionData.Database, true, options);
            }
            Report(progress, "Database " + connectionData.Database + " deployed.");
        }

        private static DacDeployOptions CreateDeployOptions(DatabaseDeploymentStrategy strategy)
        {
            var options = new DacDeployOptions
            {
                BlockOnPossibleDataLoss = true,
                DropObjectsNotInSource = false
            };

            switch (strategy)
            {
                case DatabaseDeploymentStrategy.SchemaCompare:
                    options.BlockOnPossibleDataLoss = false;
                    options.DropObjectsNotInSource = true;
                    break;
                case DatabaseDeploymentStrategy.PreserveAll:
                    options.IgnorePermissions = true;
                    options.IgnoreRoleMembership = true;
                    options.IgnoreUserSettingsObjects = true;
                    options.IgnoreLoginSids = true;
                    options.DropPermissionsNotInSource = false;
                    options.DropRoleMembersNotInSource = false;
                    options.ExcludeObjectTypes = new[] { ObjectType.Users, ObjectType.Logins, ObjectType.Permissions, ObjectType.RoleMembership };
                    break;
            }

            return options;
        }

        private static DacServices CreateServices(ConnectionData connectionData, Action<Progress> progress)
        {
            var services = new DacServices(connectionData.GenerateConnectionString(false));
            services.Message += (sender, e) =>
            {
                Log.Info(e.Message.ToString());
                Report(progress, e.Message.Message);
            };
            services.ProgressChanged += (sender, e) => Report(progress, string.Format("{0} ({1})", e.Message, e.Status));
            return services;
        }

        private static void Report(Action<Progress> progress, string message)
        {
            if (progress != null)
                progress(new Progress(message));
        }
    }
}
