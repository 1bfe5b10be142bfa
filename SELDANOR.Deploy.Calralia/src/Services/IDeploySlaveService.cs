using SELDANOR.Data;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using SELDANOR.Common;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.SettingsVerification;

namespace SELDANOR.Deploy.Calralia.Services
{
    /// <summary>
    /// Deployment slave service interface.
    /// </summary>
    [ServiceContract(Namespace = "http://services.example")]
    public interface IDeploySlaveService
    {
        /// <summary>
        /// Used to install the specified component.
        /// </summary>
        /// <param name="request">The installation request.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        void InstallComponent(InstallRequest request);

        /// <summary>
        /// Installs the specified configuration.
        /// </summary>
        /// <param name="request">The configuration installation request.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        void InstallConfig(InstallConfigurationRequest request);

        /// <summary>
        /// Uninstalls the specified component.
        /// </summary>
        /// <param name="request">The uninstall request.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        void UninstallComponent(UninstallRequest request);

        /// <summary>
        /// Starts the specified component.
        /// </summary>
        /// <param name="request">The start component request.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        void StartComponent(StartComponentRequest request);

        /// <summary>
        /// Sends the specified commnad to the slave.
        /// </summary>
        /// <param name="request">The request.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        void SendCommand(SendCommandRequest request);

        /// <summary>
        /// Checks the specified setting.
        /// </summary>
        /// <param name="request">The setting that will be checked.</param>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        VerificationMessage CheckSetting(VerifySettingsRequest request);

        /// <summary>
        /// Sets the offline site.
        /// </summary>
        /// <param name="connectionData">The connected data.</param>
        /// <param name="installationId">The installation id.</param>
        /// <param name="componentIds">The componentIds.</param>
        /// <param name="toDelete">if set to <c>true</c> [to delete].</param>
        [OperationContract]
        void SetOfflineSite(ConnectionData connectionData, Guid installationId, List<Guid> componentIds, bool toDelete = false);

        /// <summary>
        /// Restores the database.
        /// </summary>
        /// <param name="connectionData">The connection data.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="fileName">Name of the file.</param>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        bool RestoreDatabase(ConnectionData connectionData, string databaseName, string fileName);
    }
}
