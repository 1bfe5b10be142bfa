/*
 * Puts a site into offline mode by downloading an offline archive from the deploy master service,
 * saving it under the local download path, and extracting it into the root site folder and into
 * each listed component's folder. It takes the site back out of offline mode by deleting the
 * extracted files. SetOfflinePage records the local archive path in Configuration and logs its
 * steps to the installation log. DeleteOfflinePage needs no state from it, because it finds the
 * files by name pattern under the same site root.
 */
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Security;
using System;
using System.Collections.Generic;
using System.IO;

namespace SELDANOR.Deploy.Calralia
{
    public class OfflinePageManager
    {
        /// <summary>
        /// A failure to locate, size or fetch the archive throws a HandledException before anything
        /// is written. A failed copy deletes the partial file and rethrows without extracting.
        /// </summary>
        public static void SetOfflinePage(ConnectionData connectionData, List<Guid> componentIds, Guid installationId)
        {
            string ipAddress = Networking.GetLocalIPAddress(true);
            InstallLogger.Instance.AddInstallationLog(installationId, connectionData, string.Concat("Setting offline page on ", ipAddress), InstallLogTypes.Info);
            string zipFileName = "app_offline.zip";
            string offlineZipRootLocation = ComponentConfigurator.Instance.GetSetting("Deployment.Offline.ZipLocation");

            if (offlineZipRootLocation == null)
            {
                throw new HandledException("Unable to determine offline zip location");
            }

            // The size is used only as the divisor of the progress percentage, but a size of zero
            // still stops the install before any download.
            long fileSize = DeployMasterServiceConsumer.GetFileSize(Path.Combine(offlineZipRootLocation, zipFileName));

            if (fileSize == 0)
            {
                throw new HandledException("Unable to determine offline zip file size");
            }

            var sr = DeployMasterServiceConsumer.DownloadFile(Path.Combine(offlineZipRootLocation, zipFileName));

            if (sr == null)
            {
                throw new HandledException("Unable to get stream to download offline zip");
            }

            FileStream fs = null;

            // The remote location is reused as a subfolder of the local download path;
            // Path.Combine returns the second part alone if it is an absolute path.
            var offlineZipFilePath = Path.Combine(Configuration.DownloadPath, offlineZipRootLocation);

            if (!Directory.Exists(offlineZipFilePath))
            {
                Directory.CreateDirectory(offlineZipFilePath);
            }

            var offlineZipFileName = Path.Combine(offlineZipFilePath, zipFileName);

            // This is recorded before the download starts, so the path is set even if the copy
            // then fails.
            Configuration.SetOfflineZipLocalPath(offlineZipFileName);

            bool error = false;

            try
            {
                fs = new FileStream(offlineZipFileName, FileMode.Create);
                byte[] buffer = new byte[60 * 1024];

                int read;
                int all = 0;

                // Copies in 60 KB chunks until Read returns 0; for a 204800-byte file the first
                // pass writes 61440 bytes and prints 30.00%.
                while ((read = sr.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, read);
                    all += read;

                    double percent = 100.0 * all / fileSize;
                    Console.Write("\rDownloading: {0:F2}%", percent);
                }
            }
            catch
            {
                // Closing the file first releases it so it can be deleted; setting error keeps the
                // finally block from extracting an archive that was just removed.
                if (fs != null)
                {
                    fs.Close();
                }

                if (File.Exists(offlineZipFileName))
                {
                    File.Delete(offlineZipFileName);
                }

                error = true;

                throw;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }

                if (fs != null)
                {
                    fs.Close();
                }

                // Extraction runs in finally only on success, after fs has been closed, so the
                // archive is fully flushed and no longer held open.
                if (!error)
                {
                    string sitePhysicalPath = Engine.Instance.GetRootSitePhysicalPath(connectionData);

                    Archiver.Instance.ExtractArchive(offlineZipFileName, sitePhysicalPath);

                    // A null or empty list means the archive is extracted only at the site root.
                    if (componentIds != null && componentIds.Count > 0)
                    {
                        foreach (Guid componentId in componentIds)
                        {
                            // A new manager is built for each id, and DeployRelativePath is
                            // combined with the root, so each component folder gets its own copy
                            // of the archive contents.
                            var component = new ComponentsManager(connectionData).GetComponent(componentId);

                            InstallLogger.Instance.AddInstallationLog(installationId, connectionData, "Setting offline file for "+ component.DeployName, InstallLogTypes.Info);

                            string componentPath = Path.Combine(sitePhysicalPath, component.DeployRelativePath);
                            Archiver.Instance.ExtractArchive(offlineZipFileName, componentPath);
                        }
                    }
                }

                Console.WriteLine();
            }
        }

        public static void DeleteOfflinePage(ConnectionData connectionData, Guid installationId)
        {
            string ipAddress = Networking.GetLocalIPAddress(true);
            InstallLogger.Instance.AddInstallationLog(installationId, connectionData, "Deleting offline pages on " + ipAddress, InstallLogTypes.Info);

            string sitePhysicalPath = Engine.Instance.GetRootSitePhysicalPath(connectionData);

            // Without a site root there is nothing to search, so the call returns without error.
            if (string.IsNullOrWhiteSpace(sitePhysicalPath))
            {
                return;
            }

            // Matches by name prefix at every depth, so it removes the root copy, the component
            // copies and any other file whose name begins with app_offline.
            var deletedFiles = Directory.GetFiles(sitePhysicalPath, "app_offline*", SearchOption.AllDirectories);

            if (deletedFiles != null && deletedFiles.Length > 0)
            {
                foreach (var deletedFile in deletedFiles)
                {
                     File.Delete(deletedFile);
                }
            }
        }
    }
}
