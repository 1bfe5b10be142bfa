/*
 * Deploys a web component into IIS. It optionally stops IIS, ensures the root site and the
 * component's application pool exist, and stops the pool's worker processes. It then applies
 * AppPool-prefixed settings, replaces the folder content with the package files, converts the
 * folder into an application and starts the pool, restarting IIS in a finally block. The pool name
 * and runtime version come from the database first and fall back to component settings. A second
 * entry point copies only tokenized configuration files to the site path, leaving pools and IIS
 * state alone. One shared 30-second span bounds both stopping worker processes and starting the
 * pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Web.Administration;
using SELDANOR.Common;
using SELDANOR.Common.Extensions;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Platform.Entities.IIS;
using SELDANOR.IIS;
using WindowsServicesHelper = SELDANOR.Deploy.Calralia.WindowsServicesHelper;
using ApplicationPool = SELDANOR.Platform.Entities.IIS.ApplicationPool;
using Component = SELDANOR.Platform.Entities.Deployment.Component;
using Environment = System.Environment;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    public class WebComponentInstaller : BaseComponentInstaller
    {
        /// <summary>
        /// Applied per worker process when the pool is stopped, and as the total polling limit when
        /// the pool is started.
        /// </summary>
        private TimeSpan applicationPoolStopTimeSpan = new TimeSpan(0, 0, 30);

        public WebComponentInstaller(InstallRequest request, ConnectionData connectionData)
            : base(request, connectionData)
        {
        }

        public override bool VerifyPrerequisites()
        {
            return base.VerifyPrerequisites();
        }

        /// <summary>
        /// Exceptions from any step propagate to the caller only after the finally block has tried
        /// to restart IIS. The closing success log line is written only when no step threw.
        /// </summary>
        public override void InstallComponent(Guid installationComponentId, Component component)
        {
            base.InstallComponent(installationComponentId, component);

            if (Configuration.StopIIS)
            {//stop web server
                try
                {
                    // A failure to stop IIS is only logged and does not abort the install.
                    IISManager.StopIIS();
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "IIS process successfully stopped.", InstallLogTypes.Success);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.GetAllMessages());
                    InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Could not stop IIS process.", InstallLogTypes.Error);
                }
            }

            try
            {
                // A missing or blank root site setting aborts the install before any site, pool or
                // file is touched.
                string rootSiteName = ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.IIS.RootSite") ? ComponentConfigurator.Instance.Settings["Deploy.IIS.RootSite"] : null;
                if (String.IsNullOrWhiteSpace(rootSiteName))
                    throw new HandledException("Setting 'Deploy.IISManager.RootSite' was not found in database.");

                InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, String.Format("Installing {0}...", component.DeployName), InstallLogTypes.Message);

                string destinationPath = string.Empty;

                // Settings are reloaded from the database for this installation component and
                // overwrite component.Settings. They feed both the pool fallback and the AppPool
                // settings below.
                component.Settings = new ComponentsManager(ConnectionData).GetInstallationComponentSettings(installationComponentId);
                var webComponent = new WebApplicationComponent(component);
                webComponent.ApplicationPool = this.GetApplicationPoolInfo(component.Id, component.Settings);
                if (webComponent.ApplicationPool == null)
                    throw new HandledException("Unable to identify application pool.");

                bool directoryCreated;
                // Returns the site's physical path, which is the base for the component folder.
                // The 15-second pause happens only when a new directory was created.
                destinationPath = IISManager.AddSite(rootSiteName, out directoryCreated, 80);
                if (directoryCreated)
                {
                    Thread.CurrentThread.Join(new TimeSpan(0, 0, 15));//give a chance for IIS to initialize the site
                }

                //create application pool if it doesn't already exist
                var poolCreated = false;
                // Same 15-second pause, only when the pool did not exist before.
                IISManager.AddApplicationPool(webComponent.ApplicationPool.Name, webComponent.ApplicationPool.RuntimeVersion, out poolCreated);
                if (poolCreated)
                {
                    Thread.CurrentThread.Join(15 * 1000);//give a chance for IIS to initialize the app pool
                }

                // Only a pool that is not already stopped is stopped. The callback waits for each
                // worker process for up to 30 seconds via WaitForProcessToEndOrKill, one process
                // after another.
                if (IISManager.GetApplicationPoolState(webComponent.ApplicationPool.Name) != ObjectState.Stopped)
                {//stop its processes
                    IISManager.StopApplicationPool(webComponent.ApplicationPool.Name, pool => {

                        foreach (WorkerProcess process in pool.WorkerProcesses)
                        {
                            WindowsServicesHelper.WaitForProcessToEndOrKill(process.ProcessId, applicationPoolStopTimeSpan);
                        }

                    });
                }

                // The prefix match is case-sensitive. For example, from AppPoolIdleTimeout and
                // ApplicationPoolName, only AppPoolIdleTimeout is passed to SetSettings.
                Dictionary<string, string> settings = component.Settings.Where(x => x.Key.StartsWith("AppPool")).Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToDictionary(x => x.Key, x => x.Value);
                IISManager.SetSettings(webComponent.ApplicationPool.Name, settings);

                // For example, C:\inetpub\site with "api/v1" gives C:\inetpub\site\api\v1.
                // GetFullPath also resolves "..", so "../other" gives C:\inetpub\other.
                if (!string.IsNullOrWhiteSpace(webComponent.DeployRelativePath)) destinationPath = Path.GetFullPath(Path.Combine(destinationPath, webComponent.DeployRelativePath).Replace("/", "\\"));

                Log.Info("Installing " + webComponent.Name + " to path: " + destinationPath);

                //delete the content of the folder
                CleanFolder(destinationPath, component);

                //move files
                Directory.CreateDirectory(destinationPath);
                // The target was emptied by CleanFolder and recreated just above, so only the
                // package's files end up in it.
                CopyComponentFiles(component.PackagePath, destinationPath);

                // The virtual path is the relative path with ".." removed, so "../other" becomes
                // "/other". A null relative path maps to the site root "/".
                IISManager.ConvertToApplication(rootSiteName, webComponent.DeployRelativePath != null ? webComponent.DeployRelativePath.Replace("..", string.Empty) : "/", destinationPath, webComponent.ApplicationPool.Name);

                // The callback polls the pool state once per second and throws after 30 seconds
                // have elapsed without it reaching Started.
                IISManager.StartApplicationPool(webComponent.ApplicationPool.Name, pool => {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    while (pool.State != ObjectState.Started)
                    {
                        if (stopwatch.Elapsed > applicationPoolStopTimeSpan)
                        {
                            throw new HandledException("Unable to start application pool {0} in time.", webComponent.ApplicationPool.Name);
                        }
                        Thread.Sleep(1000);
                    }
                    stopwatch.Stop();
                });
            }
            finally
            {
                // The web server is restarted whether the install got through or not, so a failure
                // above does not leave IIS stopped.
                if (Configuration.StopIIS)
                {//start web server
                    try
                    {
                        // A failure to restart IIS is only logged, so it cannot replace an
                        // exception already propagating from the try block.
                        IISManager.StartIIS();
                        InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "IIS process successfully started.", InstallLogTypes.Success);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.GetAllMessages());
                        InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, "Could not start IIS process.", InstallLogTypes.Error);
                    }
                }
            }

            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, String.Format("Successfully installed {0}", component.DeployName), InstallLogTypes.Success);
        }

        /// <summary>
        /// Unlike InstallComponent, this neither stops IIS nor touches pools or files beyond the
        /// configuration files. It still throws when no application pool can be resolved.
        /// </summary>
        public void InstallConfig(Guid installationComponentId, Component component)
        {
            base.InstallComponent(installationComponentId, component);

            string rootSiteName = ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.IIS.RootSite") ? ComponentConfigurator.Instance.Settings["Deploy.IIS.RootSite"] : null;
            if (String.IsNullOrWhiteSpace(rootSiteName))
                throw new HandledException("Setting 'Deploy.IISManager.RootSite' was not found in database.");

            string destinationPath = string.Empty;

            component.Settings = new ComponentsManager(ConnectionData).GetInstallationComponentSettings(installationComponentId);
            var webComponent = new WebApplicationComponent(component);
            webComponent.ApplicationPool = this.GetApplicationPoolInfo(component.Id, component.Settings);
            if (webComponent.ApplicationPool == null)
                throw new HandledException("Unable to identify application pool.");

            // Environment variables in the site's configured path, such as %SystemDrive%, are
            // expanded. No GetFullPath is applied here, so ".." segments stay in the path.
            destinationPath = Environment.ExpandEnvironmentVariables(IISManager.GetSitePhysicalPath(rootSiteName));
            if (!string.IsNullOrWhiteSpace(webComponent.DeployRelativePath))
                destinationPath = Path.Combine(destinationPath, webComponent.DeployRelativePath).Replace("/", "\\");

            // The configuration file list is read per installation component through the
            // connection string, then copied from the package path to the destination.
            var tokenConfigFiles = new InstallationRepository(this.ConnectionString).GetConfigurationFiles(installationComponentId);
            CopyConfigurationFiles(component.PackagePath, destinationPath, tokenConfigFiles);
            
            InstallLogger.Instance.AddComponentInstallationLog(InstallRequest.AgentComponentInstallationId, String.Format("Successfully installed configuration for {0}", component.DeployName), InstallLogTypes.Success);
        }

        /// <summary>
        /// A database record is used only when both its Name and RuntimeVersion are non-blank.
        /// Otherwise a pool is built from the ApplicationPoolName and ManagedRuntimeVersion
        /// settings. The method returns null if settings are null or either key is missing, and it
        /// does not check those setting values for blanks.
        /// </summary>
        private ApplicationPool GetApplicationPoolInfo(Guid componentId, Dictionary<string, string> settings)
        {
            //get the component info from DB
            WebComponentsManager wcm = new WebComponentsManager(this.ConnectionData);
            ApplicationPool pool = wcm.GetWebComponentApplicationPoolInfo(componentId);

            //if no component info, use default settings from the component itself
            if (pool != null && !string.IsNullOrWhiteSpace(pool.Name) && !string.IsNullOrWhiteSpace(pool.RuntimeVersion)) return pool;

            if (settings == null) return null;
            
            pool = new ApplicationPool();

            if (!settings.ContainsKey("ApplicationPoolName")) return null;
            pool.Name = settings["ApplicationPoolName"];

            if (!settings.ContainsKey("ManagedRuntimeVersion")) return null;
            pool.RuntimeVersion = settings["ManagedRuntimeVersion"];

            return pool;
        }
    }
}
