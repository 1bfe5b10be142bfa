/*
 * Receives deployment requests, switches offline pages for components, checks settings, and
 * restores a database from a backup fetched from the master service. The install, uninstall,
 * start, command and offline-page calls log any exception and return normally, so callers see
 * failures only in the log. CheckSetting lets exceptions through, and RestoreDatabase reports
 * failure as false. Backups go below Configuration.DownloadPath in a folder named after the
 * database, and IsInsideFolder keeps that path from leaving the download folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.SettingsVerification;
using SELDANOR.Logger;

namespace SELDANOR.Deploy.Calralia.Services
{
    public class DeploySlaveService : IDeploySlaveService
    {
        /// <summary>
        /// Failures raised by AddRequest are logged and not rethrown, so the caller cannot tell a
        /// rejected request from an accepted one; the three request methods below follow the same
        /// pattern.
        /// </summary>
        public void InstallComponent(InstallRequest request)
        {
            try
            {
                Engine.Instance.AddRequest(request);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public void InstallConfig(InstallConfigurationRequest request)
        {
            try
            {
                Engine.Instance.AddRequest(request);
            }
            catch (Exception ex)
            {
                SELDANOR.Logger.Log.Error(ex);
            }
        }

        public void UninstallComponent(UninstallRequest request)
        {
            try
            {
                Engine.Instance.AddRequest(request);
            }
            catch (Exception ex)
            {
                SELDANOR.Logger.Log.Error(ex);
            }
        }

        public void StartComponent(StartComponentRequest request)
        {
            try
            {
                Engine.Instance.AddRequest(request);
            }
            catch (Exception ex)
            {
                SELDANOR.Logger.Log.Error(ex);
            }
        }

        public void SendCommand(SendCommandRequest request)
        {
            try
            {
                Engine.Instance.SendCommand(request);
            }
            catch (Exception ex)
            {
                SELDANOR.Logger.Log.Error(ex);
            }
        }

        /// <summary>
        /// With toDelete true, the offline page for installationId is removed and componentIds is
        /// ignored; otherwise a page is set for the listed components.
        /// </summary>
        public void SetOfflineSite(ConnectionData connectionData, Guid installationId, List<Guid> componentIds, bool toDelete = false)
        {
            try
            {
                if (toDelete)
                    OfflinePageManager.DeleteOfflinePage(connectionData, installationId);
                else
                    OfflinePageManager.SetOfflinePage(connectionData, componentIds, installationId);
            }
            catch (Exception ex)
            {
                SELDANOR.Logger.Log.Error(ex);
            }
        }

        public VerificationMessage CheckSetting(VerifySettingsRequest setting)
        {
            return new SettingsVerificationManager().CheckSetting(setting);
        }

        public bool RestoreDatabase(ConnectionData connectionData, string databaseName, string fileName)
        {
            try
            {
                // Switches the connection to master, so it is not attached to the database being
                // restored.
                connectionData.Database = "master";
                string dbPath = Path.Combine(Configuration.DownloadPath, databaseName);
                string file = Path.Combine(dbPath, databaseName + ".bak");
                // A name such as ..\Other resolves outside DownloadPath, and a rooted name
                // replaces the whole path in Path.Combine, so both fail the first test before any
                // folder is created.
                if (!IsInsideFolder(Configuration.DownloadPath, dbPath) || !IsInsideFolder(dbPath, file))
                {
                    throw new HandledException("Invalid database name " + databaseName + ".");
                }
                if (!Directory.Exists(dbPath))
                {
                    Directory.CreateDirectory(dbPath);
                }
                Stream stream = DeployMasterServiceConsumer.DownloadFile(fileName);
                if (stream == null)
                {
                    throw new HandledException("Unable to get stream to download backup file.");
                }
                // FileMode.CreateNew below throws if the file already exists, so an earlier backup
                // with the same name is removed first.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                using (stream)
                using (FileStream fs = new FileStream(file, FileMode.CreateNew))
                {
                    stream.CopyTo(fs);
                }
                // True is returned only when the download, the copy and the restore all finish
                // without an exception; any failure along the way is logged and gives false.
                DatabasesManager.RestoreDatabase(connectionData, databaseName, file, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// The base folder gets exactly one trailing separator, so a sibling with a longer name
        /// does not match. With base C:\Dl, C:\Dl\x.bak is inside, but C:\Dlx\y.bak and C:\Dl
        /// itself are not. An empty base means the current directory, and letter case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? Directory.GetCurrentDirectory() : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
