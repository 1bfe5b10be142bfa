/*
 * Wraps calls to a remote deploy master service as static methods, each building a fresh client
 * from configuration and handing it, with one lambda, to UsingServiceClient.Do. Downloads, size
 * queries, status updates, log messages and file deletions all take this single path, so calls
 * share no client or other state and need no particular order. Results come back through the
 * lambda assigning a captured local, which keeps its default (null or 0) if the lambda never runs.
 * Only GetServerId catches and logs exceptions; every other method lets whatever Do raises reach
 * the caller.
 */
using SELDANOR.Platform.Entities.Hardware;
using SELDANOR.Web;
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using OperatingSystem = SELDANOR.Platform.Entities.Hardware.OperatingSystem;

namespace SELDANOR.Deploy.Calralia
{
    public class DeployMasterServiceConsumer
    {
        /// <summary>
        /// The optional arguments are passed on unchanged, so a null file name, stage or component
        /// name reaches the service as null.
        /// </summary>
        public static Stream GetComponentFileStream(Guid componentId, string version, string fileName = null, bool isDatabase = false, string stage = null, string componentName = null)
        {
            Stream fileStream = null;
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => fileStream = client.DownloadComponentFile(componentId, version, fileName, isDatabase, stage, componentName));
            return fileStream;
        }

        public static long GetComponentFileSize(Guid componentId, string version, string fileName = null, bool isDatabase = false, string stage = null, string componentName = null)
        {
            long fileSize = 0;
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => fileSize = client.GetComponentFileSize(componentId, version, fileName, isDatabase, stage,componentName));
            return fileSize;
        }

        public static void SetComponentInstallationAsFinished(Guid agentInstallationComponentId, string version, bool success)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.SetComponentInstallationAsFinished(agentInstallationComponentId, version, success));
        }

        public static void SetComponentAsStarted(Guid agentInstallationComponentId, bool success)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.SetComponentAsStarted(agentInstallationComponentId, success));
        }

        /// <summary>
        /// Building the client happens inside the try block, so a failure there is also logged and
        /// swallowed. A failed lookup therefore returns 0, which callers cannot tell apart from a
        /// server actually numbered 0.
        /// </summary>
        public static int GetServerId(string name, string ip, string calraliaVersion, OperatingSystem operatingSystem)
        {
            int serverId = 0;
            try
            {
                UsingServiceClient.Do(BuildMasterServiceConsumer(), client => serverId = client.GetServerId(name, ip, calraliaVersion, operatingSystem));
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
            return serverId;
        }

        /// <summary>
        /// Builds the address by joining the Scheme, IP and Path settings with nothing between
        /// them, so each value must carry its own separators, with the scheme ending in :// and the
        /// path starting with /. A missing key adds an empty string. The nested initializer sets
        /// Address on the client's existing Endpoint rather than replacing the Endpoint, so the
        /// binding and contract already on it are kept.
        /// </summary>
        private static DeployMasterServiceReference.DeployMasterServiceClient BuildMasterServiceConsumer()
        {
            return new DeployMasterServiceReference.DeployMasterServiceClient {
                Endpoint = {
                    Address = new EndpointAddress(ConfigurationManager.AppSettings["DeployMasterAddress:Scheme"] + ConfigurationManager.AppSettings["DeployMasterAddress:IP"] + ConfigurationManager.AppSettings["DeployMasterAddress:Path"])
                }
            };
        }

        /// <summary>
        /// A null, empty or whitespace name returns null without creating a client or contacting
        /// the service. GetFileSize and DeleteFile use the same guard, returning 0 and doing
        /// nothing respectively.
        /// </summary>
        public static Stream DownloadFile(string filename)
        {
            if (String.IsNullOrWhiteSpace(filename))
                return null;

            Stream fileStream = null;
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => fileStream = client.DownloadFile(filename));
            return fileStream;
        }

        public static long GetFileSize(string filename)
        {
            if (String.IsNullOrWhiteSpace(filename))
                return 0;

            long fileSize = 0;
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => fileSize = client.GetFileSize(filename));
            return fileSize;
        }

        public static void SendComponentInstalltionItemStatus(Guid installationComponentItemId, int status, string identifier, string version)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.SendComponentInstalltionItemStatus(installationComponentItemId, status, identifier, version));
        }

        public static void AddInstallationLog(Guid installationId, String message, int logType = 0)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.AddInstallationLog(installationId, message, logType));
        }

        public static void AddDatabaseUpdateLog(String database, String version, String message, int logType = 0)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.AddDatabaseUpdateLog(database, version, message, logType));
        }

        public static void SendSimpleMessage(String message, int logType = 1)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.SendSimpleMessage(message, logType));
        }

        public static void FinishReapplyConfiguration()
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.FinishReapplyConfiguration());
        }

        public static void SendReapplyConfigMessage(String message, int logType = 1)
        {
            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.SendReapplyConfigMessage(message, logType));
        }

        public static void DeleteFile(string filename)
        {
            if (String.IsNullOrWhiteSpace(filename))
                return;

            UsingServiceClient.Do(BuildMasterServiceConsumer(), client => client.DeleteLocalFile(filename));
        }
    }
}
