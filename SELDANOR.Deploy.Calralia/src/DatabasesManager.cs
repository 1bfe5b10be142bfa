/*
 * Works out which company databases a package update should touch, builds connection strings from
 * configured templates, restores a backup and then resets the restored database's trust flag and
 * owner, and extracts a deployment package. Most members work from the ConnectionData given to the
 * constructor or passed in. The static GetAdminConnectionString builds the admin connection that
 * GetDatabasesToInstallPackageOn hands to a SecurityManager, which decodes stored passwords.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dac;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Data;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment;

namespace SELDANOR.Deploy.Calralia
{
    public class DatabasesManager : BaseManager
    {
        #region Constructors

        public DatabasesManager(ConnectionData connectionData) : base(connectionData)
        {
            // Null is rejected with ArgumentNullException, so instance members never see a null
            // ConnectionData.
            if (connectionData == null)
                throw new ArgumentNullException("connectionData");
        }

        #endregion


        /// <summary>
        /// Returns each distinct Instance/Database pair once, with its password decoded. A
        /// non-empty id limits the result to databases of that component's platform applications; a
        /// null or empty id includes every automatically updated database.
        /// </summary>
        public List<CompanyDatabase> GetDatabasesToInstallPackageOn(Guid? installationComponentId = null)
        {
            // GetValueOrDefault turns null into Guid.Empty, so both null and Guid.Empty skip the
            // repository and leave the application list null.
            var installationComponentPlatformApplications = installationComponentId.GetValueOrDefault() != Guid.Empty ? 
                new InstallationRepository(ConnectionString).GetInstallationComponentPlatformApplications(installationComponentId.Value) :   null;

            Log.Info("Will update databases for {0} applications.", installationComponentPlatformApplications != null ? installationComponentPlatformApplications.Count() : 0);

            Log.Info("Getting databases to update...");
            // Passwords are stored encoded; this SecurityManager, built on the admin connection
            // string, decodes each one as its entry is copied.
            var securityManager = new SecurityManager(GetAdminConnectionString(ConnectionData));

            var result = new List<CompanyDatabase>();

            if (installationComponentPlatformApplications != null)
            {
                foreach (var installationComponentPlatformApplication in installationComponentPlatformApplications)
                {
                    foreach (var db in new DatabaseRepository(ConnectionString).GetDatabasesToAutomaticallyUpdate(installationComponentPlatformApplication.PlatformApplicationId))
                    {
                        // Two applications can share a database. The first entry found for an
                        // Instance/Database pair wins, so its Username and Password are kept and
                        // later ones are dropped; apps A and B both listing INST1/DB1 give one
                        // entry.
                        if (result.Any(el => el.Instance == db.Instance && el.Database == db.Database))
                            continue; // skip duplicates

                        result.Add(new CompanyDatabase()
                        {
                            Database = db.Database,
                            Instance = db.Instance,
                            Username = db.Username,
                            Password = securityManager.Decode(db.Password)
                        });
                    }
                }
            }
            else if (installationComponentId.GetValueOrDefault() == Guid.Empty)
            {
                // Reached only for a null or empty id. A non-empty id whose application list came
                // back null falls through both branches and yields an empty list.
                foreach (var db in new DatabaseRepository(ConnectionString).GetDatabasesToAutomaticallyUpdate())
                {
                    if (result.Any(el => el.Instance == db.Instance && el.Database == db.Database))
                        continue; // skip duplicates

                    result.Add(new CompanyDatabase()
                    {
                        Database = db.Database,
                        Instance = db.Instance,
                        Username = db.Username,
                        Password = securityManager.Decode(db.Password)
                    });
                }
            }

            Log.Info("Got {0} databases to update.", result.Count);

            return result;
        }

        public static string GenerateConnectionString(string templateName, ConnectionData connectionData)
        {
            // The template's {0} to {3} placeholders receive Instance, Database, Username and
            // Password in that order. An unknown templateName makes the indexer return null, and
            // reading its ConnectionString then throws.
            return string.Format(ConfigurationManager.ConnectionStrings[templateName].ConnectionString,
                                 connectionData.Instance,
                                 connectionData.Database,
                                 connectionData.Username,
                                 connectionData.Password);
        }

        public static string GetAdminConnectionString(ConnectionData connectionData)
        {
            // Returns null instead of throwing, unlike the constructor.
            if (connectionData == null)
                return null;

            return GenerateConnectionString("AdminEntitiesTemplate", connectionData);
        }
     

        public static void RestoreDatabase(ConnectionData connectionData, string restoreDatabaseName, string backupFilePath, bool overwrite = false)
        {
            new BackupManager(connectionData).Restore(restoreDatabaseName, backupFilePath, overwrite);

            //Fixing ownership problem.
            var connector = new SqlConnector(connectionData);
            // Closing brackets are doubled so the name stays inside the bracketed identifier; a
            // null name becomes an empty one.
            var quotedDatabaseName = (restoreDatabaseName ?? string.Empty).Replace("]", "]]");

            // Runs after the restore has finished. The USE switches to the restored database, so
            // the owner change applies to it rather than to the connection's default database.
            connector.RunQuery("ALTER DATABASE [" + quotedDatabaseName + "] SET TRUSTWORTHY ON\r\n" +
                                       "\r\n"+
		                               "USE [" + quotedDatabaseName + "]\r\n"+
		                               "EXEC sp_changedbowner 'sa'" );
        }

        public string GenerateDatabasePackage(Action<SELDANOR.Automation.Progress> progress = null,
                                               SELDANOR.Automation.Sql.DatabaseDeploymentStrategy strategy = SELDANOR.Automation.Sql.DatabaseDeploymentStrategy.Update)
        {
            // A fresh GUID folder under DatabasePath and the database name keeps each package
            // apart from earlier ones for the same database.
            string packagePath = Path.Combine(Configuration.DatabasePath, ConnectionData.Database, Guid.NewGuid().ToString());

            // Table data is extracted with the schema, while permissions, login mappings,
            // server-scoped elements and extended properties are left out.
            return new SELDANOR.Automation.Sql.DatabaseUpdater().GenerateDatabasePackage(
                packagePath, ConnectionData, progress, strategy,
                new DacExtractOptions
                {
                    ExtractAllTableData = true,
                    IgnorePermissions = true,
                    IgnoreUserLoginMappings = true,
                    //Only database scoped objects and tables data
                    //https://msdn.microsoft.com/en-us/library/hh243717.aspx
                    ExtractApplicationScopedObjectsOnly = true,
                    ExtractReferencedServerScopedElements = false,
                    //https://msdn.microsoft.com/en-us/library/microsoft.sqlserver.dac.dacextractoptions(v=vs.111).aspx
                    IgnoreExtendedProperties = true,
                }); 
        }
    }
}
