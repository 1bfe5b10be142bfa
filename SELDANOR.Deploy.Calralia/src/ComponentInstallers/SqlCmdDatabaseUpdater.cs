/*
 * Runs a database component's SQL script through SqlCmd and, when it exits with code 0, records
 * the installed version by running a formatted insert script. The script comes either from a
 * version-named DDL file in the package or from the package path itself. It can be listed after
 * the SetNoCountOn.sql script from the Scripts folder. Non-dacpac runs execute inside a
 * ReadCommitted transaction scope that is completed only on exit code 0, with Running, Failed or
 * Succeeded status posted to the deploy master service. Failures are stored in the returned result
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Transactions;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using Component = SELDANOR.Platform.Entities.Deployment.Component;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    public class SqlCmdDatabaseUpdater : BaseDatabaseUpdater
    {
        public SqlCmdDatabaseUpdater(InstallRequest request) : base(request)
        {
        }
        /// <summary>
        /// Callers must check result.Exception, because every exception raised in the body,
        /// including the HandledExceptions thrown here, is caught at the bottom and stored there. A
        /// null Exception means the script ran and the version row was inserted.
        /// </summary>
        public override UpdateDatabaseResult UpdateDatabase(Component component, ConnectionData connectionData, Dictionary<string, string> variables = null, bool setNoCountOn = true, string adminConnectionString = null, bool isDacPac = false)
        {
            UpdateDatabaseResult result = new UpdateDatabaseResult();
            try
            {
                string scriptPath = null;
                // The Scripts folder sits next to the executing assembly, and both
                // SetNoCountOn.sql and InsertVersion.txt are read from it.
                string scriptsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Scripts");
                if (Configuration.UseOldDatabaseDeploy) //deprecated configuration. used to deploy old style database
                {
                    // For example, a package path of C:\pkg and a version whose ToString gives 2.1
                    // produce C:\pkg\2.1.DDL.sql.
                    scriptPath = Path.Combine(component.PackagePath, component.VersionToInstall.ToString() + ".DDL.sql");
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, String.Format("Executing DDL {0}...", Path.GetFileName(scriptPath)), InstallLogTypes.Message, connectionData.Database);
                }
                else
                {
                    // In this mode the package path must point at the script file itself, not at a
                    // folder.
                    scriptPath = component.PackagePath;
                    if (scriptPath == null)
                        throw new HandledException("Script file path is null!");
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, String.Format("Executing script {0}...", Path.GetFileName(scriptPath)), InstallLogTypes.Message, connectionData.Database);
                }
                // The bare file path is kept here because scriptPath may be rewritten below into a
                // quoted list, while the empty-content check needs a real file.
                string scriptFilePath = scriptPath;
                var noCountOnScriptPath = string.Empty;
                if (setNoCountOn)
                {
                    noCountOnScriptPath = Path.Combine(scriptsPath, "SetNoCountOn.sql");
                    // For example, C:\pkg\a.sql becomes
                    // "<Scripts>\SetNoCountOn.sql","C:\pkg\a.sql", with the no-count script listed
                    // first. This combined string is what RunScript receives.
                    scriptPath = "\"" + noCountOnScriptPath + "\",\"" + scriptPath + "\"";
                }

                // Starts as a failure code: if RunScript throws in the transacted branch, exitCode
                // keeps this 1, so the version row is skipped and the result gets an exception.
                int exitCode = 1;
                if (isDacPac)
                {
                    try
                    {
                        Log.InfoSerialized("connectionData: ", connectionData.Database);
                        // The dacpac path has no empty-content check, no transaction scope and no
                        // status posts to the master service. Output lines go straight to the
                        // install log, with error lines flagged.
                        exitCode = (new SqlCmd()).RunScript(scriptPath, connectionData,
                            (output) =>
                            {
                                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, output.Message, output.IsError ? InstallLogTypes.Error : InstallLogTypes.Message, connectionData.Database);
                            });
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        // The exception is turned into a non-zero code so it reaches the common
                        // failure handling below instead of escaping.
                        exitCode = 1;
                    }

                }
                else
                {
                    //RAD-2843 Check if script content is empty
                    if (String.IsNullOrWhiteSpace(File.ReadAllText(scriptFilePath)))
                        throw new HandledException("Script content is null or empty!");

                    // The Running status is posted before the transaction scope exists, so this
                    // post is not part of that transaction.
                    DeployMasterServiceCommunicator.AddDatabaseUpdateLog(connectionData.Database, component.VersionToInstall, null, (int)DatabaseUpdateStatusCodes.Running);

                    // Raised before the scope is created, whose timeout is capped by the maximum.
                    if (TransactionManager.MaximumTimeout.TotalMinutes < Constants.TransactionTimeoutMinutes)
                    {
                        Configuration.SetTransactionTimeout(new TimeSpan(0, Constants.TransactionTimeoutMinutes, 0));
                    }

                    // If the scope is disposed without Complete, the ambient transaction is
                    // aborted, which is how both a non-zero exit and an exception end the
                    // transaction.
                    using (TransactionScope transactionScope = TransactionHelper.CreateTransactionScope(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            //run the SQL script
                            exitCode = (new SqlCmd()).RunScript(scriptPath, connectionData,
                                (output) =>
                                {
                                    // Because the ambient transaction is suppressed, each log
                                    // entry is written independently of the script's transaction
                                    // and is not rolled back with it.
                                    using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Suppress))
                                    {//suppress transaction ambient to avoid deadlock when running SQLCMD
                                        InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, output.Message, output.IsError ? InstallLogTypes.Error : InstallLogTypes.Message, connectionData.Database);
                                        ts.Complete();
                                    }
                                });

                            // On a non-zero code the scope is left incomplete, so the transaction
                            // aborts on dispose.
                            if (exitCode != 0)
                            {
                                DeployMasterServiceCommunicator.AddDatabaseUpdateLog(connectionData.Database, component.VersionToInstall, "See logs for more detail", (int)DatabaseUpdateStatusCodes.Failed);
                            }
                            else
                            {
                                transactionScope.Complete();
                                DeployMasterServiceCommunicator.AddDatabaseUpdateLog(connectionData.Database, component.VersionToInstall, null, (int)DatabaseUpdateStatusCodes.Succeeded);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is swallowed here after being logged and posted as
                            // Failed. exitCode then decides the outcome below.
                            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, ex.Message, InstallLogTypes.Error, connectionData.Database);
                            DeployMasterServiceCommunicator.AddDatabaseUpdateLog(connectionData.Database, component.VersionToInstall, ex.Message, (int)DatabaseUpdateStatusCodes.Failed);
                        }
                    }
                }


                //update VERSIONS table
                if (exitCode == 0)
                {

                    if (Configuration.UseOldDatabaseDeploy)
                    {
                        InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Successfully executed DDL.", InstallLogTypes.Success, connectionData.Database);
                    }
                    else
                    {
                        InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Successfully executed script.", InstallLogTypes.Success, connectionData.Database);
                    }
                    //load InsertVersionScript and add record to VERSIONS table
                    var companyId = new Guid();
                    // The company id is looked up only when an admin connection string is given.
                    // Otherwise the default-constructed Guid is formatted into the insert.
                    if (!string.IsNullOrWhiteSpace(adminConnectionString))
                        companyId = new DatabaseRepository(adminConnectionString).GetCompanyIdByDatabase(connectionData.Database);
                    // InsertVersion.txt is a format template whose placeholders {0} to {3} receive
                    // the version, the local time in sortable "s" form, the company id and the
                    // database name, all spliced into the SQL text.
                    var insertVersionScript = string.Format(File.ReadAllText(Path.Combine(scriptsPath, "InsertVersion.txt")), component.VersionToInstall, DateTime.Now.ToString("s"), companyId.ToString(), connectionData.Database);
                    SqlConnector sc = new SqlConnector(connectionData);
                    // This runs after the script's scope has been disposed. If it throws, the
                    // outer catch stores the exception even though the script itself succeeded.
                    sc.RunQuery(insertVersionScript);
                }
                else
                {
                    // Reached for any non-zero code, including the 1 left after a caught
                    // exception.
                    result.Exception = new HandledException("SQLCMD did not return 0.");
                }
            }
            catch (Exception ex)
            {
                result.Exception = ex;
                Log.Error(ex);
            }
            
            return result;
        }
    }
}
