/*
 * Forwards database package work to the shared DatabaseEngine.Instance: each method passes its
 * arguments through unchanged and returns the engine's result, with no checks or error handling of
 * its own. Generating a package yields a task id. That id then names the package for installing
 * it, deleting it, uploading it to FTP, installing it from an FTP file path, and asking for its
 * FTP path or whether it exists. GetTaskStatus reports the progress of such tasks.
 */
using System;
using SELDANOR.Automation.Sql;
using SELDANOR.Data;
using SELDANOR.Platform.Entities.Tasks;
using SELDANOR.Platform.Entities.CopyAction;

namespace SELDANOR.Deploy.Calralia.Services
{
    public class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Returns the id of the generation task, which every other package method takes back as
        /// packageGenerationTaskId.
        /// </summary>
        public Guid GenerateDatabasePackage(ConnectionData connectionData, DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData)
        {
            return DatabaseEngine.Instance.GenerateDatabasePackage(connectionData, strategy);
        }

        public Guid InstallDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string processorUrl, DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData, bool overwrite = false)
        {
            return DatabaseEngine.Instance.InstallDatabasePackage(packageGenerationTaskId, connectionData, processorUrl, strategy, overwrite);
        }

        public void DeleteDatabasePackage(Guid packageGenerationTaskId)
        {
            DatabaseEngine.Instance.DeleteDatabasePackage(packageGenerationTaskId);
        }

        public TaskProgress GetTaskStatus(Guid taskId, int logIndex = 0)
        {
            return DatabaseEngine.Instance.GetTaskStatus(taskId, logIndex);
        }

        public Guid UploadPackageToFtp(Guid packageGenerationTaskId, ClientFTP connectionInfo)
        {
            return DatabaseEngine.Instance.UploadPackageToFtp(packageGenerationTaskId, connectionInfo);
        }

        /// <summary>
        /// Unlike InstallDatabasePackage, the package is located by a file path, not a processor
        /// URL, with the same strategy and overwrite defaults.
        /// </summary>
        public Guid InstallFTPDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string filePath, DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData, bool overwrite = false)
        {
            return DatabaseEngine.Instance.InstallFTPDatabasePackage(packageGenerationTaskId, connectionData, filePath, strategy, overwrite);
        }
        public string GetFTPDatabaseRelativePath(Guid packageGenerationTaskId)
        {
            return DatabaseEngine.Instance.GetFTPDatabaseRelativePath(packageGenerationTaskId);
        }

        public bool HasFTPDatabasePackage(Guid packageGenerationTaskId)
        {
            return DatabaseEngine.Instance.HasFTPDatabasePackage(packageGenerationTaskId);
        }
    }
}
