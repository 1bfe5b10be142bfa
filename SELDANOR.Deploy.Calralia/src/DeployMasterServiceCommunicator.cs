/*
 * Forwards deployment status, log messages, configuration-reapply notices and file downloads or
 * deletions to DeployMasterServiceConsumer through static methods that keep no state. Every call
 * is wrapped so that any exception is written to the local log and swallowed, and a failed report
 * never stops the deployment that made it. Callers get no sign of failure except the null that
 * DownloadFile returns.
 */
using System;
using System.IO;
using SELDANOR.Logger;

namespace SELDANOR.Deploy.Calralia
{
    public class DeployMasterServiceCommunicator
    {
        /// <summary>
        /// Reports the end of one component's installation with the version reached and whether it
        /// succeeded; if the call fails, only a local log entry remains.
        /// </summary>
        public static void SetComponentInstallationAsFinished(Guid agentInstallationComponentId, string version, bool success)
        {
            try
            {
                DeployMasterServiceConsumer.SetComponentInstallationAsFinished(agentInstallationComponentId, version, success);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void SetComponentAsStarted(Guid agentInstallationComponentId, bool success)
        {
            try
            {
                DeployMasterServiceConsumer.SetComponentAsStarted(agentInstallationComponentId, success);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// logType is passed through unchanged; the receiving service decides what each value
        /// means.
        /// </summary>
        public static void AddInstallationLog(Guid installationId, string message, int logType)
        {
            try
            {
                DeployMasterServiceConsumer.AddInstallationLog(installationId, message, logType);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void AddDatabaseUpdateLog(string database, string version, string message, int logType)
        {
            try
            {
                DeployMasterServiceConsumer.AddDatabaseUpdateLog(database, version, message, logType);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// logType defaults to 1 when not given.
        /// </summary>
        public static void SendSimpleMessage(string message, int logType = 1)
        {
            try
            {
                DeployMasterServiceConsumer.SendSimpleMessage(message, logType);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void SendReapplyConfigMessage(string message, int logType = 1)
        {
            try
            {
                DeployMasterServiceConsumer.SendReapplyConfigMessage(message, logType);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void FinishReapplyConfiguration()
        {
            try
            {
                DeployMasterServiceConsumer.FinishReapplyConfiguration();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Callers must check the returned stream for null before reading it.
        /// </summary>
        public static Stream DownloadFile(string filePath)
        {
            try
            {
                return DeployMasterServiceConsumer.DownloadFile(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            // Reached only when the download threw, so null means failure, not an empty file.
            return null;
        }

        public static void DeleteFile(string filePath)
        {
            try
            {
                DeployMasterServiceConsumer.DeleteFile(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
