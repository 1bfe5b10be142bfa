using System;
using System.Collections.Generic;
using System.Linq;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using IISManager = SELDANOR.IIS.IISManager;
using DatabasesManager = SELDANOR.Deploy.Calralia.DatabasesManager;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DacPac.DL;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    /// <summary>
    /// Base Installer for all different component types
    /// </summary>
    public abstract class BaseComponentInstaller : BaseManager
    {
        /// <summary>
        /// Install request
        /// </summary>
        public InstallRequest InstallRequest { get; private set; }

        /// <summary>
        /// Current packages repository
        /// </summary>
        public PackagesRepository PackagesRepository
        {
            // Created lazily on first access, then reused for the lifetime of the installer.
            get
            {
                return packagesRepository ?? (packagesRepository = new PackagesRepository(DatabasesManager.GenerateConnectionString("DeployEntities", this.ConnectionData)));
            }
        }
        private PackagesRepository packagesRepository = null;

        /// <summary>
        /// Creates a new BaseComponentInstaller
        /// </summary>
        /// <param name="request">install request</param>
        /// <param name="connectionData">current connection datta</param>
        public BaseComponentInstaller(InstallRequest request, SELDANOR.Data.ConnectionData connectionData) : base(connectionData)
        {
            this.InstallRequest = request;
        }

        /// <summary>
        /// Verifies prerequisites for labels on the component
        /// </summary>
        /// <returns>true if prerequisites are met, false if they are not</returns>
        public virtual bool VerifyPrerequisites()
        {
            return true;
        }

        /// <summary>
        /// installs a component
        /// </summary>
        /// <param name="installationComponentId">Agent component installation id</param>
        /// <param name="component">component to be installed</param>
        public virtual void InstallComponent(Guid installationComponentId, Component component)
        {
            // Derived installers call this base method first, so failed prerequisites throw before
            // any work is done.
            if (!VerifyPrerequisites())
                throw new SELDANOR.Common.HandledException("Prerequisites are not met.");
        }

        /// <summary>
        /// Cleans the folder before install
        /// </summary>
        /// <param name="deployPath">deploy path</param>
        /// <param name="component">component object</param>
        public void CleanFolder(string deployPath, Component component)
        {
            // KeepFolders is a list split on ';' or ',', with empty entries dropped. For example,
            // "logs;App_Data/files," keeps "logs" and "App_Data\files".
            string keepFolders = component.Settings.ContainsKey("KeepFolders") ? component.Settings["KeepFolders"] : null;
            List<string> foldersToKeep = string.IsNullOrWhiteSpace(keepFolders) ? new List<string>() : keepFolders.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // app_offline.htm is always kept, so the list is never empty and the check below
            // always passes.
            foldersToKeep.Add("app_offline.htm");

            if (foldersToKeep != null && foldersToKeep.Any())
            {
                for (int i = 0; i < foldersToKeep.Count; i++)
                {
                    // Slashes are normalized to backslashes so the entries compare against Windows
                    // paths.
                    foldersToKeep[i] = foldersToKeep[i].Replace("/", "\\");
                }
            }

            // Everything under deployPath is deleted except the kept entries.
            DirectoryHelper.DeleteDirectory(deployPath, deployPath, foldersToKeep, true);
        }
    }
}
