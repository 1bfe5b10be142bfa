using SELDANOR.Automation.Sql;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.CopyAction;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.Tasks;
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Serialization;

namespace SELDANOR.Deploy.Calralia.Services
{
    /// <summary>
    /// The same namespace is used by the other contracts in this program, so clients built against
    /// one of them share the same XML names. Operations here start long-running work and return a
    /// task id instead of blocking. That id is what GetTaskStatus, InstallDatabasePackage,
    /// DeleteDatabasePackage and the FTP operations take. A package has to be generated first, and
    /// its task id passed on, before it can be installed, uploaded or deleted. Callers that omit
    /// the optional arguments get UseSourceControlData and no overwrite. The default values are
    /// part of the contract, so changing them changes what existing callers get.
    /// </summary>
    [ServiceContract(Namespace = "http://services.example")]
    public interface IDatabaseService
    {
        /// <summary>
        /// Creates the Database package.
        /// </summary>
        /// <returns>the Task Id used to generate the package</returns>
        [OperationContract]
        Guid GenerateDatabasePackage(ConnectionData connectionData,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData);

        /// <summary>
        /// Gets the progress of a database task;
        /// </summary>
        [OperationContract]
        TaskProgress GetTaskStatus(Guid taskId, int logIndex = 0);

        /// <summary>
        /// Installs the database package.
        /// </summary>
        /// <returns>the Task Id used to install the package</returns>
        [OperationContract]
        Guid InstallDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string processorUrl,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData,
            bool overwrite = false);

        /// <summary>
        /// Deletes the database package.
        /// </summary>
        [OperationContract]
        void DeleteDatabasePackage(Guid packageGenerationTaskId);

        #region FTP

        /// <summary>
        /// Uploads the Database package to FTP.
        /// </summary>
        [OperationContract]
        Guid UploadPackageToFtp(Guid packageGenerationTaskId, ClientFTP connectionInfo);

        /// <summary>
        /// Installs the database package using th FTP server.
        /// </summary>
        [OperationContract]
        Guid InstallFTPDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string filePath,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.UseSourceControlData,
bool overwrite = false);

        /// <summary>
        /// Returns the relative path of teh Database Generation package for the specified task.
        /// </summary>
        /// <param name="packageGenerationTaskId">The package generation task id.</param>
        [OperationContract]
        string GetFTPDatabaseRelativePath(Guid packageGenerationTaskId);

        /// <summary>
        /// Checks if the FTP package is stored on the server.
        /// </summary>
        /// <param name="packageGenerationTaskId">The package generation task id.</param>
        /// <returns>True if the package exists on the server, False otherwise</returns>
        [OperationContract]
        bool HasFTPDatabasePackage(Guid packageGenerationTaskId);

        #endregion 
    }
}
