// Stand-in for the Deploy Master ("Raj"), the server that commands the deploy agents. It is not
// the real master: it hosts only the operations of IDeployMasterService that the agent calls,
// serves component packages and files from a folder, writes one line per reported call to a
// calls file, and can send one request to an agent's DeploySlaveService as the master does.
//
//   mono DeployMaster.exe serve <files folder> <calls file> [address]
//   mono DeployMaster.exe send <operation> <json file> [agent address]
//
// A component's package is <files folder>/<componentId>/<version>.zip (or the named file in that
// folder); other files are named relative to the files folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.Services;
using SELDANOR.Platform.Entities.Deployment.Requests;
using OperatingSystem = SELDANOR.Platform.Entities.Hardware.OperatingSystem;

namespace DeployMaster
{
    [ServiceContract(Name = "IDeployMasterService", Namespace = "http://services.example")]
    public interface IDeployMasterService
    {
        [OperationContract] Stream DownloadComponentFile(Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        [OperationContract] long GetComponentFileSize(Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName);
        [OperationContract] void SetComponentInstallationAsFinished(Guid agentInstallationComponentId, string version, bool succes);
        [OperationContract] void SetComponentAsStarted(Guid agentInstallationComponentId, bool succes);
        [OperationContract] int GetServerId(string name, string ip, string calraliaVersion, OperatingSystem operatingSystem);
        [OperationContract] Stream DownloadFile(string filename);
        [OperationContract] long GetFileSize(string filename);
        [OperationContract] void SendComponentInstalltionItemStatus(Guid installationComponentItemId, int status, string identifier, string version);
        [OperationContract] void AddInstallationLog(Guid installationId, string message, int logType);
        [OperationContract] void AddDatabaseUpdateLog(string database, string version, string message, int logType);
        [OperationContract] void SendSimpleMessage(string message, int logType);
        [OperationContract] void FinishReapplyConfiguration();
        [OperationContract] void SendReapplyConfigMessage(string message, int logType);
        [OperationContract] void DeleteLocalFile(string filePath);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DeployMasterService : IDeployMasterService
    {
        private readonly string folder;
        private readonly string callsFile;

        public DeployMasterService(string folder, string callsFile)
        {
            this.folder = folder;
            this.callsFile = callsFile;
        }

        private void Record(string operation, params object[] args)
        {
            string line = DateTime.Now.ToString("s") + " " + operation + " " + JsonConvert.SerializeObject(args);
            lock (this)
            {
                File.AppendAllText(callsFile, line + System.Environment.NewLine);
            }
            Console.WriteLine(line);
        }

        private string ComponentFile(Guid componentId, string version, string fileName)
        {
            return Path.Combine(folder, componentId.ToString(), string.IsNullOrWhiteSpace(fileName) ? version + ".zip" : fileName);
        }

        private string LocalFile(string filename)
        {
            return Path.Combine(folder, filename.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static long Size(string path)
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        public Stream DownloadComponentFile(Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName)
        {
            Record("DownloadComponentFile", componentId, version, fileName, isDatabase, stage, componentName);
            return File.OpenRead(ComponentFile(componentId, version, fileName));
        }

        public long GetComponentFileSize(Guid componentId, string version, string fileName, bool isDatabase, string stage, string componentName)
        {
            Record("GetComponentFileSize", componentId, version, fileName, isDatabase, stage, componentName);
            return Size(ComponentFile(componentId, version, fileName));
        }

        public void SetComponentInstallationAsFinished(Guid agentInstallationComponentId, string version, bool succes)
        {
            Record("SetComponentInstallationAsFinished", agentInstallationComponentId, version, succes);
        }

        public void SetComponentAsStarted(Guid agentInstallationComponentId, bool succes)
        {
            Record("SetComponentAsStarted", agentInstallationComponentId, succes);
        }

        /// <summary>
        /// A stable number per server name.
        /// </summary>
        public int GetServerId(string name, string ip, string calraliaVersion, OperatingSystem operatingSystem)
        {
            Record("GetServerId", name, ip, calraliaVersion, operatingSystem);
            int id = 17;
            foreach (char c in (name ?? string.Empty).ToUpperInvariant())
            {
                id = unchecked(id * 31 + c);
            }
            return (id & 0x7fffffff) % 1000000 + 1;
        }

        public Stream DownloadFile(string filename)
        {
            Record("DownloadFile", filename);
            return File.OpenRead(LocalFile(filename));
        }

        public long GetFileSize(string filename)
        {
            Record("GetFileSize", filename);
            return Size(LocalFile(filename));
        }

        public void SendComponentInstalltionItemStatus(Guid installationComponentItemId, int status, string identifier, string version)
        {
            Record("SendComponentInstalltionItemStatus", installationComponentItemId, status, identifier, version);
        }

        public void AddInstallationLog(Guid installationId, string message, int logType)
        {
            Record("AddInstallationLog", installationId, message, logType);
        }

        public void AddDatabaseUpdateLog(string database, string version, string message, int logType)
        {
            Record("AddDatabaseUpdateLog", database, version, message, logType);
        }

        public void SendSimpleMessage(string message, int logType)
        {
            Record("SendSimpleMessage", message, logType);
        }

        public void FinishReapplyConfiguration()
        {
            Record("FinishReapplyConfiguration");
        }

        public void SendReapplyConfigMessage(string message, int logType)
        {
            Record("SendReapplyConfigMessage", message, logType);
        }

        public void DeleteLocalFile(string filePath)
        {
            Record("DeleteLocalFile", filePath);
            if (File.Exists(LocalFile(filePath)))
                File.Delete(LocalFile(filePath));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "serve")
            {
                string address = args.Length > 3 ? args[3] : "http://127.0.0.1:8100/DeployMasterService";
                var host = new ServiceHost(new DeployMasterService(Path.GetFullPath(args[1]), Path.GetFullPath(args[2])));
                host.Description.Behaviors.Find<System.ServiceModel.Description.ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
                host.AddServiceEndpoint(typeof(IDeployMasterService), new BasicHttpBinding
                {
                    TransferMode = TransferMode.Streamed,
                    MaxReceivedMessageSize = 4294967296,
                    SendTimeout = TimeSpan.FromHours(1)
                }, address);
                host.Open();
                Console.WriteLine("Deploy Master stand-in listening on " + address);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                return 0;
            }

            if (args.Length >= 3 && args[0] == "send")
            {
                string address = args.Length > 3 ? args[3] : "http://127.0.0.1:8101/DeploySlaveService";
                var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, SendTimeout = TimeSpan.FromMinutes(30) };
                var factory = new ChannelFactory<IDeploySlaveService>(binding, address);
                IDeploySlaveService agent = factory.CreateChannel();
                string json = File.ReadAllText(args[2]);
                JObject p = JObject.Parse(json);
                object result = null;
                switch (args[1])
                {
                    case "InstallComponent": agent.InstallComponent(p.ToObject<InstallRequest>()); break;
                    case "InstallConfig": agent.InstallConfig(p.ToObject<InstallConfigurationRequest>()); break;
                    case "StartComponent": agent.StartComponent(p.ToObject<StartComponentRequest>()); break;
                    case "UninstallComponent": agent.UninstallComponent(p.ToObject<UninstallRequest>()); break;
                    case "SendCommand": agent.SendCommand(p.ToObject<SendCommandRequest>()); break;
                    case "CheckSetting": result = agent.CheckSetting(p.ToObject<VerifySettingsRequest>()); break;
                    case "SetOfflineSite":
                        agent.SetOfflineSite(p["connectionData"].ToObject<ConnectionData>(), p["installationId"].ToObject<Guid>(),
                            p["componentIds"].ToObject<List<Guid>>(), p["toDelete"] != null && p["toDelete"].ToObject<bool>());
                        break;
                    case "RestoreDatabase":
                        result = agent.RestoreDatabase(p["connectionData"].ToObject<ConnectionData>(), (string)p["databaseName"], (string)p["fileName"]);
                        break;
                    default:
                        Console.Error.WriteLine("Unknown operation " + args[1]);
                        return 2;
                }
                ((IClientChannel)agent).Close();
                Console.WriteLine(args[1] + " sent" + (result != null ? ": " + JsonConvert.SerializeObject(result) : "."));
                return 0;
            }

            Console.Error.WriteLine("Usage: DeployMaster.exe serve <files folder> <calls file> [address]");
            Console.Error.WriteLine("       DeployMaster.exe send <operation> <json file> [agent address]");
            return 2;
        }
    }
}
