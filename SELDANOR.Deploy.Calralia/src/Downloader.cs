using SELDANOR.Common;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Security;
using System;
using System.IO;
using System.Linq;

namespace SELDANOR.Deploy.Calralia
{

    /// <summary>
    /// Use this class to download component packages or other dependecies needed for installation
    /// </summary>
    public class Downloader
    {
        #region ---------------------------------------- Singleton

        private static Downloader instance = null;
        public static Downloader Instance
        {
            get
            {
                return instance ?? (instance = new Downloader());
            }
        }

        private Downloader()
        {
        }

        #endregion

        /// <summary>
        /// Downlad the zip file for given component from Update Server
        /// </summary>
        /// <param name="request">Installation request the download belongs to</param>
        /// <param name="component">Component to download package for</param>
        /// <param name="version">Requested component version</param>
        public string DownloadComponent(InstallRequest request, Component component, ComponentVersion version)
        {
            // Validate
            if (version == null)
            {
                throw new HandledException("No version specified to download for component {0}.", component.Name);
            }

            // Fix directory for download component, create it if does not exist
            string directory = Path.Combine(Configuration.DownloadPath, component.Id.ToString());
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }


            // If component is a datbase then download its sql file as well
            if (component.Type == ComponentTypes.Database)
            {
                string dbPackageName = null;
                if (Configuration.UseOldDatabaseDeploy)
                {
                    dbPackageName = version.Version + ".cdml";
                }
                else
                {
                    dbPackageName = version.Version + ".sql";
                }
                
                string dbFilePath = Path.Combine(directory, dbPackageName);
                if (File.Exists(dbFilePath))
                {
                    File.Delete(dbFilePath);
                }
                DownloadFile(request, component, version, dbFilePath, dbPackageName, true);
                if (!Configuration.UseOldDatabaseDeploy)
                {
                    VerifyPackageHash(component, version, dbFilePath);
                }

            }

            string filePath = null;
            if (component.Type == ComponentTypes.Database)
            {
                // Under the old deploy the package path is the folder that holds the .cdml.
                filePath = Configuration.UseOldDatabaseDeploy ? directory : Path.Combine(directory, version.Version + ".sql");
            }
            else
            {
                filePath = Path.Combine(directory, version.Version + ".zip");
            }

            // If this component version was already downloaded then return its path
            if (File.Exists(filePath))
            {
                bool forceDownload = false;
                if (!String.IsNullOrWhiteSpace(version.PackageHash))
                {
                    string hash = Utils.GetFileHash(filePath);
                    if (String.IsNullOrWhiteSpace(hash) || (!version.PackageHash.Equals(hash)))
                    {
                        forceDownload = true;
                    }
                }
                if (!forceDownload)
                {
                    InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, String.Format("No need to download component {0} version {1}. File already exists.", component.Name, version.Version), InstallLogTypes.Info);

                    return filePath;
                }
            }


            if (component.Type != ComponentTypes.Database)
            {
                DownloadFile(request, component, version, filePath);
                VerifyPackageHash(component, version, filePath);
            }

            InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, String.Format("Successfully downloaded component {0} version {1}", component.Name, version.Version), InstallLogTypes.Info);

            return filePath;
        }

        private static void VerifyPackageHash(Component component, ComponentVersion version, string filePath)
        {
            if (String.IsNullOrWhiteSpace(version.PackageHash))
            {
                return;
            }

            string hash = Utils.GetFileHash(filePath);
            if (String.IsNullOrWhiteSpace(hash) || (!version.PackageHash.Equals(hash)))
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                throw new HandledException(String.Format("Downloaded package for component {0} version {1} does not match the expected hash.", component.Name, version.Version));
            }
        }

        private static void DownloadFile(InstallRequest request, Component component, ComponentVersion version, string fileDestinationPath, string fileName = null, bool isDatabase = false)
        {
            FileStream filestream = null;
            System.IO.Stream stream = null;

            try 
            {

                // Get size of file to download
                long fileSize = DeployMasterServiceConsumer.GetComponentFileSize(component.Id, version.Version.ToString(), fileName, isDatabase, version.Branch, component.Name);

                // If size is zero then component package or file size not found
                if (fileSize == 0)
                {
                    throw new HandledException("Unable to determine package download size for " + component.Name + ".");
                }


                // Stream file from Master
                stream = DeployMasterServiceConsumer.GetComponentFileStream(component.Id, version.Version.ToString(), fileName, isDatabase, version.Branch, component.Name);

                // If stream is null then something went wrong
                if (stream == null)
                {
                    throw new HandledException(String.Format("Unable download {0} with version {1}.", component.Name, version));
                }


                // Inform about success
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, String.Format("Downloading file component {0} version {1}", component.Name, version.Version), InstallLogTypes.Info);


                // And finally let's save the file
                filestream = new FileStream(fileDestinationPath, FileMode.Create);

                // Bytes array
                byte[] buffer = new byte[60 * 1024]; // 60KB
                int bytesRead = 0, totalBytesRead = 0;

                // Read until file is downloaded
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    filestream.Write(buffer, 0, bytesRead);

                    // Increment bytes downloaded so far
                    totalBytesRead = totalBytesRead + bytesRead;

                    // Show download progress
                    double progress = (100.0 * totalBytesRead) / fileSize;
                    Console.Write("\rDownloading: {0:F2}%", progress);
                }
            }
            catch (Exception e)
            {
                // Close write stream
                if (filestream != null)
                {
                    filestream.Close();
                }

                // Delete file if it was created
                if (File.Exists(fileDestinationPath))
                {
                    File.Delete(fileDestinationPath);
                }

                // We already know that exception could not be handled
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Error in downloading package: " + e.Message, InstallLogTypes.Error);

                // Log error
                Log.Error(e);

                // Rethrow to let the caller know
                throw;
            }
            finally 
            {
                // Close reading stream
                if (stream != null)
                {
                    stream.Close();
                }

                // Close writing stream
                if (filestream != null)
                {
                    filestream.Close();
                }

                Console.WriteLine();
            }
        }
    }
}
