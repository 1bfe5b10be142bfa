/*
 * Installs a database component by choosing which database or databases to update and running the
 * update for each while recording progress in the install log. InstallComponent picks one of three
 * routes. The HRPAdmin component updates a single admin database whose name comes from settings.
 * The old deploy mode loops over every database returned for the installation component. The new
 * mode updates only the component's own target connection. Each route calls UpdateDatabase, which
 * refuses to run after an earlier failure, selects a DACPAC, SqlCmd or no-op update, runs DML in
 * old mode and records the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Transactions;
using SELDANOR.Common;
using SELDANOR.Common.Extensions;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities;
using SELDANOR.Platform.Entities.Constants;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using Component = SELDANOR.Platform.Entities.Deployment.Component;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    public class DatabaseComponentInstaller : BaseComponentInstaller
    {
         public DatabaseComponentInstaller(InstallRequest request, ConnectionData connectionData) : base(request, connectionData)
        {
        }

        /// <summary>
        /// Install the component with the specified installation component id
        /// </summary>
        /// <param name="installationComponentId">Installation component id</param>
        /// <param name="component">Current component information</param>
        public override void InstallComponent(Guid installationComponentId, Component component)
        {            
            // The base install runs before any settings are read or any database is touched.
            base.InstallComponent (installationComponentId, component);
            
            // With SkipLogging the settings come straight from the request. Otherwise they are
            // loaded for installationComponentId through ComponentsManager.
            var settings = InstallRequest.SkipLogging ? InstallRequest.Settings : new ComponentsManager(ConnectionData).GetInstallationComponentSettings(installationComponentId);
            UpdateDatabaseResult result = null;
            // PackageName becomes null when there are no settings or the key is absent. In old
            // deploy mode that stops the install below, while new mode carries on with a null
            // name.
            component.PackageName = settings != null && settings.ContainsKey("PackageName") ? settings["PackageName"] : null;
            if (string.IsNullOrWhiteSpace(component.PackageName) && Configuration.UseOldDatabaseDeploy)
            {
                throw new HandledException("Cannot determine package name for component {0}.", component.Name);
            }


            // The HRPAdmin component updates exactly one database, named from settings. The
            // DatabaseName entry is passed to the updater as a variable.
            if (component.Id == Components.Ids.HRPAdmin)
            {
                string dbName = null;
                if (InstallRequest.SkipLogging)
                {
                    // With SkipLogging the name may end up null here. On the logged path the key
                    // is checked on the result of GetSettings, the value is read from
                    // ComponentConfigurator.Instance.Settings, and a missing key gives
                    // "HRP.Admin".
                    dbName = InstallRequest.Settings != null && InstallRequest.Settings.ContainsKey("SAASDatabaseName")
                        ? InstallRequest.Settings["SAASDatabaseName"]
                        : null;
                }
                else
                    dbName = ComponentConfigurator.Instance.GetSettings(DatabasesManager
                        .GetAdminConnectionString(ConnectionData)).ContainsKey("SAASDatabaseName")
                        ? ComponentConfigurator.Instance.Settings["SAASDatabaseName"]
                        : "HRP.Admin";

                // Covers both a null name from request settings and a blank stored value, so the
                // admin database always has a name.
                if (string.IsNullOrWhiteSpace(dbName))
                    dbName = "HRP.Admin";

                var dict= new Dictionary<string, string>();
                dict.Add("DatabaseName", dbName);

                // throwError is true, so exceptions raised inside UpdateDatabase are rethrown.
                // This check also surfaces failures the updater only reported in the result.
                result = UpdateDatabase(component, ConnectionData, dict,true);
                if (result.Exception != null)
                    throw result.Exception;

                //runDML
                if(result.CreatedNewDatabase)
                {
                    // Only when the update created the admin database is the HRPAdmin row in
                    // Deploy.AgentComponents set to the request version. That query runs on this
                    // installer's own ConnectionData.
                    new SqlConnector(ConnectionData).RunQuery("update Deploy.AgentComponents set Version = @Version where ComponentId = @ComponentId", new List<SqlParameter>
                    {
                        new SqlParameter("@Version", InstallRequest.Version.Version.ToString()),
                        new SqlParameter("@ComponentId", Components.Ids.HRPAdmin)
                    });
                }
            }
            else
            {
                var databasesManager = new DatabasesManager(ConnectionData);
                if (Configuration.UseOldDatabaseDeploy)
                {
                    // Each database is updated with throwError left false and its result
                    // discarded. A failure on one database is logged inside UpdateDatabase and the
                    // loop moves on, while result stays null so the final check below never fires
                    // on this route.
                    foreach (var db in databasesManager.GetDatabasesToInstallPackageOn(installationComponentId)
                    )
                    {
                        // Variables for the script update, defaulting to "SuperSal" and
                        // "HRP.Admin" when the configurator has no stored names.
                        var commonVariables = new Dictionary<string, string>
                    {
                        {"SuperSal", ComponentConfigurator.Instance.Settings.ContainsKey("SuperSalDatabaseName") ?  ComponentConfigurator.Instance.Settings["SuperSalDatabaseName"] : "SuperSal"},
                        {"HRPAdmin", ComponentConfigurator.Instance.Settings.ContainsKey("SAASDatabaseName") ?  ComponentConfigurator.Instance.Settings["SAASDatabaseName"] : "HRP.Admin"}
                    };

                        // The Sal variable is added only when the database's company has a
                        // non-blank sal database name.
                        var salDatabase = new DatabaseRepository(ConnectionString).GetSalDatabase(db.CompanyId);
                        if (!string.IsNullOrWhiteSpace(salDatabase))
                            commonVariables.Add("Sal", salDatabase);

                        UpdateDatabase(component,
                            new ConnectionData(db.Instance, db.Database, db.Username, db.Password), commonVariables);
                    }

                }
                else
                {
                    // Without a target connection the new mode has nothing to update and returns
                    // without logging anything.
                    if (component.DatabaseToRunConnectionData == null)
                        return;

                    // The admin connection string is passed through so the SqlCmd update can use
                    // it, and throwError makes failures propagate to the caller.
                    result = UpdateDatabase(component, new ConnectionData(component.DatabaseToRunConnectionData.Instance,
                            component.DatabaseToRunConnectionData.Database, component.DatabaseToRunConnectionData.Username, component.DatabaseToRunConnectionData.Password), throwError:true,adminConnectionString:ConnectionString);
                }
            }

            // Reached only on the HRPAdmin and new-mode routes. It throws the exception the
            // updater reported in an unsuccessful result.
            if (result != null && !result.IsSuccess)
            {
                throw result.Exception;
            }
        }

        /// <summary>
        /// Updates an agent database
        /// </summary>
        /// <param name="component"></param>
        /// <param name="connectionData">Database to connect to</param>
        /// <returns>Update result</returns>
        private UpdateDatabaseResult UpdateDatabase(Component component, ConnectionData connectionData, Dictionary<string, string> variables = null,bool throwError = false,string adminConnectionString = null)
        {
            // Stays null if an exception occurs before an updater runs. With throwError false that
            // null is what the caller receives.
            UpdateDatabaseResult result = null;
            try
            {
                // The request's AgentComponentInstallationId is replaced only when a non-empty id
                // is found for this item. Otherwise it keeps its existing value.
                var id = InstallLogger.Instance.GetAgentComponentInstallationIdForInstallationComponentItem(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId);
                if (id != Guid.Empty)
                {
                    InstallRequest.AgentComponentInstallationId = id;
                }
                
                // A version is not run on top of a failed earlier one. The HandledException lands
                // in the catch below, which logs it again and marks the item Failed.
                if (InstallLogger.Instance.GetComponentInstallationItemStatus(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId) == InstallationStatus.Failed)
                {
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, string.Format("Previous script version for {0} failed. Script version {1} will not run.", connectionData.Database, InstallRequest.Version.Version), InstallLogTypes.Error, connectionData.Database);
                    throw new HandledException(string.Format("Previous script version for {0} failed. Script version {1} will not run.", connectionData.Database, InstallRequest.Version.Version));
                }

                // The item is marked InProgress before any package work, so an interruption leaves
                // it in that state rather than in the previous one.
                InstallLogger.Instance.UpdateComponentInstallationItemLog(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId, InstallRequest.AgentComponentInstallationId, InstallationStatus.InProgress, component.VersionToInstall);

                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Updating database " + connectionData.Database + " to version " + component.VersionToInstall + "...", InstallLogTypes.Info, connectionData.Database);
                
               

                string packageName = null;
                // In old mode PackagePath is a folder and the file is named after the version. For
                // example, folder C:\pkg and version 5.2 give C:\pkg\5.2.pddl. In new mode
                // PackagePath is the package file itself.
                if (Configuration.UseOldDatabaseDeploy)
                {
                    packageName = Path.Combine(component.PackagePath, component.VersionToInstall + ".pddl");
                }
                else
                {
                    packageName = component.PackagePath;
                } 


                var useDacPac = InstallRequest.UseDacPac;
                // In old mode DACPAC is forced when logging is skipped or when no DACPAC has run
                // on the database yet. In new mode the request's UseDacPac flag decides on its
                // own.
                if (!(!InstallRequest.SkipLogging && PackagesRepository.HasRunDacPacOnDatabase()) && Configuration.UseOldDatabaseDeploy)
                {
                    useDacPac = true;
                }

                // DACPAC takes precedence. SqlCmd runs only if the package file exists, and
                // otherwise a warning is logged and a default result is used.
                if (useDacPac)
                {
                    result = new DacPacDatabaseUpdater(InstallRequest).UpdateDatabase(component, connectionData, variables,true);
                }else if (File.Exists(packageName))
                {
                    result = new SqlCmdDatabaseUpdater(InstallRequest).UpdateDatabase(component, connectionData,adminConnectionString:adminConnectionString);
                }
                else
                {
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, 
                        string.Format("No DDL was run for database. {0}.", connectionData.Database),InstallLogTypes.Warn,connectionData.Database);
                    result = new UpdateDatabaseResult();
                }

                // DML runs only in old mode and only after a successful update. A newly created
                // database gets the DML from the .cdml archive, while an existing one goes through
                // BaseDatabaseUpdater.ExecuteDML.
                if (result.IsSuccess && Configuration.UseOldDatabaseDeploy)
                {
                    //Run DML
                    if (result.CreatedNewDatabase)
                    {
                        // The archive is read from DownloadPath\componentId\version.cdml, for
                        // example Downloads\id\5.2.cdml.
                        var cdmlPath = Path.Combine(Configuration.DownloadPath, component.Id.ToString(), InstallRequest.Version.Version + ".cdml");
                        var extractionFolder = Path.Combine(component.PackagePath, "DML"); //intern folder
                        // Any earlier extraction is deleted first so that stale DML files are not
                        // applied along with the new ones.
                        if (Directory.Exists(extractionFolder))
                            Directory.Delete(extractionFolder, true);

                        Archiver.Instance.ExtractArchive(cdmlPath, extractionFolder);

                        // The DML is applied inside a ReadCommitted transaction scope, and each
                        // line of generator output is written to the install log.
                        using (var scope = TransactionHelper.CreateTransactionScope(IsolationLevel.ReadCommitted))
                        {
                            new Generator(new SqlConnection(connectionData.GenerateConnectionString())
                                ,
                                extractionFolder).ApplyDML(output => InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, output, InstallLogTypes.Info, connectionData.Database));
                            // Complete commits the scope. If ApplyDML throws, the scope is
                            // disposed without completing and the DML is rolled back.
                            scope.Complete();
                        }
                    }
                    else
                        new BaseDatabaseUpdater(InstallRequest).ExecuteDML(component, connectionData);

                }

                if (result.IsSuccess)
                {
                    // The version is recorded against the id looked up at the start of this
                    // method, through the admin connection string, before the item is marked
                    // Success.
                    new InstallationRepository(DatabasesManager.GetAdminConnectionString(ConnectionData)).UpdateInstallationComponentVersion(id,component.VersionToInstall);
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, 
                        string.Format("Successfully updated database {0} to version {1}.", 
                            connectionData.Database, component.VersionToInstall), 
                        InstallLogTypes.Success,connectionData.Database
                        );
                    InstallLogger.Instance.UpdateComponentInstallationItemLog(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId, InstallRequest.AgentComponentInstallationId, InstallationStatus.Success, component.VersionToInstall);
                }
                else
                {
                    // Failure logs the updater's message and the package file name, then marks the
                    // item Failed.
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, result.Exception.Message, InstallLogTypes.Error, connectionData.Database);
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, 
                        string.Format("Database {0} was not updated. Script {1} failed.", 
                            connectionData.Database, Path.GetFileName(component.PackagePath)), 
                        InstallLogTypes.Error,connectionData.Database);
                    InstallLogger.Instance.UpdateComponentInstallationItemLog(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId, InstallRequest.AgentComponentInstallationId, InstallationStatus.Failed, component.VersionToInstall);
                }

                // Every completed attempt is recorded with its version, whether DACPAC was used,
                // and all error messages on failure.
                PackagesRepository.AddDatabaseUpdate(InstallRequest.Version.Version.ToString(), useDacPac, result.IsSuccess ? null : result.Exception.GetAllMessages());
                
            }
            catch (Exception ex)
            {
                // Any exception, including the earlier-failure refusal, is logged and marks the
                // item Failed. It is then rethrown or only written to the general log, depending
                // on throwError.
                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, ex.GetAllMessages(), InstallLogTypes.Error, connectionData.Database);
                InstallLogger.Instance.UpdateComponentInstallationItemLog(InstallRequest.ConnectionData, InstallRequest.InstallationComponentItemId, InstallRequest.AgentComponentInstallationId, InstallationStatus.Failed, component.VersionToInstall);

                if (throwError)
                    throw ex;

                Log.Error(ex);
            }

            return result;
        }
    }
}
