namespace SELDANOR.Deploy.Calralia.DeployMasterServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://services.example", ConfigurationName="DeployMasterServiceReference.IDeployMasterService")]
    public interface IDeployMasterService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadComponentFile", ReplyAction="http://services.example/IDeployMasterService/DownloadComponentFileResponse" +
            "")]
        System.IO.Stream DownloadComponentFile(System.Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadComponentFile", ReplyAction="http://services.example/IDeployMasterService/DownloadComponentFileResponse" +
            "")]
        System.Threading.Tasks.Task<System.IO.Stream> DownloadComponentFileAsync(System.Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetComponentFileSize", ReplyAction="http://services.example/IDeployMasterService/GetComponentFileSizeResponse" +
            "")]
        long GetComponentFileSize(System.Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetComponentFileSize", ReplyAction="http://services.example/IDeployMasterService/GetComponentFileSizeResponse" +
            "")]
        System.Threading.Tasks.Task<long> GetComponentFileSizeAsync(System.Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetComponentInstallationAsFinished", ReplyAction="http://services.example/IDeployMasterService/SetComponentInstallationAsFinishedResponse" +
            "")]
        void SetComponentInstallationAsFinished(System.Guid agentInstallationComponentId, string version, bool succes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetComponentInstallationAsFinished", ReplyAction="http://services.example/IDeployMasterService/SetComponentInstallationAsFinishedResponse" +
            "")]
        System.Threading.Tasks.Task SetComponentInstallationAsFinishedAsync(System.Guid agentInstallationComponentId, string version, bool succes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetComponentAsStarted", ReplyAction="http://services.example/IDeployMasterService/SetComponentAsStartedResponse" +
            "")]
        void SetComponentAsStarted(System.Guid agentInstallationComponentId, bool succes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetComponentAsStarted", ReplyAction="http://services.example/IDeployMasterService/SetComponentAsStartedResponse" +
            "")]
        System.Threading.Tasks.Task SetComponentAsStartedAsync(System.Guid agentInstallationComponentId, bool succes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetServerId", ReplyAction="http://services.example/IDeployMasterService/GetServerIdResponse")]
        int GetServerId(string name, string ip, string calraliaVersion, SELDANOR.Platform.Entities.Hardware.OperatingSystem operatingSystem);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetServerId", ReplyAction="http://services.example/IDeployMasterService/GetServerIdResponse")]
        System.Threading.Tasks.Task<int> GetServerIdAsync(string name, string ip, string calraliaVersion, SELDANOR.Platform.Entities.Hardware.OperatingSystem operatingSystem);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/QueueApplicationInstall", ReplyAction="http://services.example/IDeployMasterService/QueueApplicationInstallResponse" +
            "")]
        System.Guid QueueApplicationInstall(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest installRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/QueueApplicationInstall", ReplyAction="http://services.example/IDeployMasterService/QueueApplicationInstallResponse" +
            "")]
        System.Threading.Tasks.Task<System.Guid> QueueApplicationInstallAsync(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest installRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/QueueDatabaseUpdate", ReplyAction="http://services.example/IDeployMasterService/QueueDatabaseUpdateResponse" +
            "")]
        void QueueDatabaseUpdate(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest databaseUpdateRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/QueueDatabaseUpdate", ReplyAction="http://services.example/IDeployMasterService/QueueDatabaseUpdateResponse" +
            "")]
        System.Threading.Tasks.Task QueueDatabaseUpdateAsync(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest databaseUpdateRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/ApplicationInstallConfig", ReplyAction="http://services.example/IDeployMasterService/ApplicationInstallConfigResponse" +
            "")]
        void ApplicationInstallConfig(SELDANOR.Platform.Entities.Deployment.Requests.ApplyConfigurationRequest installRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/ApplicationInstallConfig", ReplyAction="http://services.example/IDeployMasterService/ApplicationInstallConfigResponse" +
            "")]
        System.Threading.Tasks.Task ApplicationInstallConfigAsync(SELDANOR.Platform.Entities.Deployment.Requests.ApplyConfigurationRequest installRequest);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetApplicationInstallResult", ReplyAction="http://services.example/IDeployMasterService/GetApplicationInstallResultResponse" +
            "")]
        SELDANOR.Platform.Entities.Deployment.InstallResult GetApplicationInstallResult(System.Guid installationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetApplicationInstallResult", ReplyAction="http://services.example/IDeployMasterService/GetApplicationInstallResultResponse" +
            "")]
        System.Threading.Tasks.Task<SELDANOR.Platform.Entities.Deployment.InstallResult> GetApplicationInstallResultAsync(System.Guid installationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetClientPackageInfo", ReplyAction="http://services.example/IDeployMasterService/GetClientPackageInfoResponse" +
            "")]
        SELDANOR.Platform.Entities.Deployment.ClientPackage GetClientPackageInfo(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetClientPackageInfo", ReplyAction="http://services.example/IDeployMasterService/GetClientPackageInfoResponse" +
            "")]
        System.Threading.Tasks.Task<SELDANOR.Platform.Entities.Deployment.ClientPackage> GetClientPackageInfoAsync(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendCommand", ReplyAction="http://services.example/IDeployMasterService/SendCommandResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.FTPServer))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Hardware.OperatingSystem))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ComponentVersion))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.Deployment.ComponentVersion>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ApplicationVersion))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.Deployment.Component>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Component))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.Deployment.ConfigurationFile>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ConfigurationFile))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.Deployment.DatabasesToRun>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.DatabasesToRun))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ComponentTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.DeployPackage))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.InstallResult))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ClientPackage))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.Deployment.ClientComponent>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.ClientComponent))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(byte[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, string>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.Dictionary<string, string>>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<System.Guid>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Logger.LogEntryTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Data.ConnectionData))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.SettingsVerification.ProfileSettingType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.List<SELDANOR.Platform.Entities.SettingsVerification.VerificationMessage>))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.SettingsVerification.VerificationMessage))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Requests.ApplicationInstallRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Requests.InstallRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Requests.AgentRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Requests.ApplyConfigurationRequest))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(SELDANOR.Platform.Entities.Deployment.Requests.VerifySettingsRequest))]
        void SendCommand(System.Guid environmentId, string command, object data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendCommand", ReplyAction="http://services.example/IDeployMasterService/SendCommandResponse")]
        System.Threading.Tasks.Task SendCommandAsync(System.Guid environmentId, string command, object data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadFile", ReplyAction="http://services.example/IDeployMasterService/DownloadFileResponse")]
        System.IO.Stream DownloadFile(string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadFile", ReplyAction="http://services.example/IDeployMasterService/DownloadFileResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> DownloadFileAsync(string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetFileSize", ReplyAction="http://services.example/IDeployMasterService/GetFileSizeResponse")]
        long GetFileSize(string filename);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetFileSize", ReplyAction="http://services.example/IDeployMasterService/GetFileSizeResponse")]
        System.Threading.Tasks.Task<long> GetFileSizeAsync(string filename);

        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/CheckSetting", ReplyAction="http://services.example/IDeployMasterService/CheckSettingResponse")]
        System.Collections.Generic.List<SELDANOR.Platform.Entities.SettingsVerification.VerificationMessage> CheckSetting(SELDANOR.Platform.Entities.Deployment.Requests.VerifySettingsRequest setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/CheckSetting", ReplyAction="http://services.example/IDeployMasterService/CheckSettingResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.List<SELDANOR.Platform.Entities.SettingsVerification.VerificationMessage>> CheckSettingAsync(SELDANOR.Platform.Entities.Deployment.Requests.VerifySettingsRequest setting);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/UpdateDatabases", ReplyAction="http://services.example/IDeployMasterService/UpdateDatabasesResponse")]
        void UpdateDatabases(SELDANOR.Data.ConnectionData connectionData, bool useInitialData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/UpdateDatabases", ReplyAction="http://services.example/IDeployMasterService/UpdateDatabasesResponse")]
        System.Threading.Tasks.Task UpdateDatabasesAsync(SELDANOR.Data.ConnectionData connectionData, bool useInitialData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/InitializeAdminData", ReplyAction="http://services.example/IDeployMasterService/InitializeAdminDataResponse")]
        void InitializeAdminData();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/InitializeAdminData", ReplyAction="http://services.example/IDeployMasterService/InitializeAdminDataResponse")]
        System.Threading.Tasks.Task InitializeAdminDataAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetAdminConnectionData", ReplyAction="http://services.example/IDeployMasterService/SetAdminConnectionDataResponse")]
        void SetAdminConnectionData(SELDANOR.Data.ConnectionData connectionData, SELDANOR.Data.ConnectionData logConnectionData, System.Guid clientId, bool sync);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SetAdminConnectionData", ReplyAction="http://services.example/IDeployMasterService/SetAdminConnectionDataResponse")]
        System.Threading.Tasks.Task SetAdminConnectionDataAsync(SELDANOR.Data.ConnectionData connectionData, SELDANOR.Data.ConnectionData logConnectionData, System.Guid clientId, bool sync);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendComponentInstalltionItemStatus", ReplyAction="http://services.example/IDeployMasterService/SendComponentInstalltionItemStatusResponse" +
            "")]
        void SendComponentInstalltionItemStatus(System.Guid installationComponentItemId, int status, string identifier, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendComponentInstalltionItemStatus", ReplyAction="http://services.example/IDeployMasterService/SendComponentInstalltionItemStatusResponse" +
            "")]
        System.Threading.Tasks.Task SendComponentInstalltionItemStatusAsync(System.Guid installationComponentItemId, int status, string identifier, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadScripts", ReplyAction="http://services.example/IDeployMasterService/DownloadScriptsResponse")]
        void DownloadScripts(System.Guid stage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DownloadScripts", ReplyAction="http://services.example/IDeployMasterService/DownloadScriptsResponse")]
        System.Threading.Tasks.Task DownloadScriptsAsync(System.Guid stage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetDeployWebUrl", ReplyAction="http://services.example/IDeployMasterService/GetDeployWebUrlResponse")]
        string GetDeployWebUrl();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/GetDeployWebUrl", ReplyAction="http://services.example/IDeployMasterService/GetDeployWebUrlResponse")]
        System.Threading.Tasks.Task<string> GetDeployWebUrlAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/AddInstallationLog", ReplyAction="http://services.example/IDeployMasterService/AddInstallationLogResponse")]
        void AddInstallationLog(System.Guid installationId, string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/AddInstallationLog", ReplyAction="http://services.example/IDeployMasterService/AddInstallationLogResponse")]
        System.Threading.Tasks.Task AddInstallationLogAsync(System.Guid installationId, string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/AddDatabaseUpdateLog", ReplyAction="http://services.example/IDeployMasterService/AddDatabaseUpdateLogResponse" +
            "")]
        void AddDatabaseUpdateLog(string database, string version, string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/AddDatabaseUpdateLog", ReplyAction="http://services.example/IDeployMasterService/AddDatabaseUpdateLogResponse" +
            "")]
        System.Threading.Tasks.Task AddDatabaseUpdateLogAsync(string database, string version, string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendSimpleMessage", ReplyAction="http://services.example/IDeployMasterService/SendSimpleMessageResponse")]
        void SendSimpleMessage(string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendSimpleMessage", ReplyAction="http://services.example/IDeployMasterService/SendSimpleMessageResponse")]
        System.Threading.Tasks.Task SendSimpleMessageAsync(string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/FinishReapplyConfiguration", ReplyAction="http://services.example/IDeployMasterService/FinishReapplyConfigurationResponse" +
            "")]
        void FinishReapplyConfiguration();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/FinishReapplyConfiguration", ReplyAction="http://services.example/IDeployMasterService/FinishReapplyConfigurationResponse" +
            "")]
        System.Threading.Tasks.Task FinishReapplyConfigurationAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/CheckForScheduledInstallations", ReplyAction="http://services.example/IDeployMasterService/CheckForScheduledInstallationsResponse" +
            "")]
        void CheckForScheduledInstallations();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/CheckForScheduledInstallations", ReplyAction="http://services.example/IDeployMasterService/CheckForScheduledInstallationsResponse" +
            "")]
        System.Threading.Tasks.Task CheckForScheduledInstallationsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/RemoveScheduledInstallation", ReplyAction="http://services.example/IDeployMasterService/RemoveScheduledInstallationResponse" +
            "")]
        void RemoveScheduledInstallation(System.Guid scheduledInstallationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/RemoveScheduledInstallation", ReplyAction="http://services.example/IDeployMasterService/RemoveScheduledInstallationResponse" +
            "")]
        System.Threading.Tasks.Task RemoveScheduledInstallationAsync(System.Guid scheduledInstallationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendReapplyConfigMessage", ReplyAction="http://services.example/IDeployMasterService/SendReapplyConfigMessageResponse" +
            "")]
        void SendReapplyConfigMessage(string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/SendReapplyConfigMessage", ReplyAction="http://services.example/IDeployMasterService/SendReapplyConfigMessageResponse" +
            "")]
        System.Threading.Tasks.Task SendReapplyConfigMessageAsync(string message, int logType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DeleteLocalFile", ReplyAction="http://services.example/IDeployMasterService/DeleteLocalFileResponse")]
        void DeleteLocalFile(string filePath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://services.example/IDeployMasterService/DeleteLocalFile", ReplyAction="http://services.example/IDeployMasterService/DeleteLocalFileResponse")]
        System.Threading.Tasks.Task DeleteLocalFileAsync(string filePath);
    }
}
