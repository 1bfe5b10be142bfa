/*
 * Runs a background loop that takes agent requests off an in-memory queue one at a time and
 * installs, reconfigures, starts or uninstalls the matching deployment component. Callers add work
 * with AddRequest and later poll GetRequestResult, which returns the AgentRequestResult that
 * HandleNextInstallRequest fills with an exception and a finished flag. While a request is
 * handled, ConnectionData, the cached connection string and InstallLogger's current request all
 * point at that request's database, and all three are cleared afterwards. SendCommand runs outside
 * the queue: it either swaps a data-access DLL in a site's bin folder through a PowerShell script
 * or posts a command to each active component's configured URL. The requestHandling lock keeps
 * GetRootSitePhysicalPath from resetting the shared ComponentConfigurator while a queued request
 * is being handled.
 */
using SELDANOR.APM.Agent.BL;
using SELDANOR.Common;
using SELDANOR.Common.Extensions;
using SELDANOR.Deploy.Calralia.ComponentInstallers;
using SELDANOR.Deploy.Calralia.ComponentUninstallers;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.Web;
using SELDANOR.WindowsServices;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using SELDANOR.Data;
using System.Security.Policy;
using SELDANOR.IIS;
using System.Threading.Tasks;
using Component = SELDANOR.Platform.Entities.Deployment.Component;
using Environment = System.Environment;

namespace SELDANOR.Deploy.Calralia
{
    /// <summary>
    /// One engine per process, reached through Instance. Initialize sets the log properties and
    /// prepares the working folders, and Start begins polling the queue.
    /// </summary>
    public class Engine : Application
    {
        #region Singleton Implementation

        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static Engine instance;
        public static Engine Instance => instance ?? (instance = new Engine());

        #endregion Singleton Implementation

        /// <summary>
        /// Engine constructor.
        /// Can be constructed from the Engine.Instance only.
        /// </summary>
        private Engine()
        {
        }

        /// <summary>
        /// Sets the server and application log properties, then empties the installation folder and
        /// makes sure the download folder exists.
        /// </summary>
        public void Initialize()
        {
            Log.SetProperty("server", Environment.MachineName);
            Log.SetProperty("application", GetName());
            InitializeFolders();
        }

        /// <summary>
        /// Starts one background task that handles at most one queued request, waits ten seconds,
        /// and repeats until Stop clears isRunning. A second call starts a second loop, but both
        /// take the same lock, so requests are still handled one at a time.
        /// </summary>
        public void Start()
        {
            isRunning = true;
            var task = new Task(() =>
            {
                while (isRunning)
                {
                    // Holding requestHandling here makes GetRootSitePhysicalPath wait until the
                    // current request is done before it resets the configurator.
                    lock (requestHandling)
                    {
                        HandleNextInstallRequest();
                    }
                    // Joining the current thread with a timeout blocks it for the full ten
                    // seconds, so draining n queued requests takes about n times ten seconds plus
                    // the work itself.
                    System.Threading.Thread.CurrentThread.Join(new TimeSpan(0, 0, 10));
                }
            });

            task.Start();
        }

        /// <summary>
        /// Only clears the flag. The loop exits after its current wait, so a request that is
        /// already being handled runs to completion.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
        }

        #region Install Configurations

        /// <summary>
        /// Pending work in arrival order. It is guarded by locking the queue object itself.
        /// </summary>
        private Queue<AgentRequest> requests = new Queue<AgentRequest>();
        /// <summary>
        /// Holds a result for every request id ever added and keeps it after the request finishes,
        /// so GetRequestResult can still report it. It is guarded by locking the dictionary.
        /// </summary>
        private Dictionary<Guid, AgentRequestResult> allRequests = new Dictionary<Guid, AgentRequestResult>();
        // Held while a request is handled, so that a command from another thread does not switch
        // the shared configurator under it.
        private readonly object requestHandling = new object();
        /// <summary>
        /// Database of the request now being handled. HandleNextInstallRequest sets and clears it,
        /// and it is null while the queue is idle.
        /// </summary>
        public ConnectionData ConnectionData { get; private set; }
        private string connectionString;
        private bool isRunning = false;

        /// <summary>
        /// Builds the admin connection string from ConnectionData on first use and caches it.
        /// HandleNextInstallRequest sets the cache back to null for each request, so the string
        /// follows that request's database.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    return connectionString;
                }

                connectionString = DatabasesManager.GetAdminConnectionString(ConnectionData);
                return connectionString;
            }
        }

        /// <summary>
        /// Downloaded packages in the download folder are kept across runs. The installation folder
        /// is deleted recursively with everything in it and then recreated empty.
        /// </summary>
        private void InitializeFolders()
        {
            if (!Directory.Exists(Configuration.DownloadPath))
            {
                Directory.CreateDirectory(Configuration.DownloadPath);
            }

            //Delete everything in the installation folder.
            if (Directory.Exists(Configuration.InstallationPath))
            {
                Directory.Delete(Configuration.InstallationPath, true);
            }

            Directory.CreateDirectory(Configuration.InstallationPath);
        }

        /// <summary>
        /// A null request is ignored, and a request without an agent id throws. Adding a request
        /// whose id is already known queues it again and replaces its earlier result with a fresh
        /// unfinished one.
        /// </summary>
        public void AddRequest(AgentRequest request)
        {
            if (request == null)
            {
                return;
            }

            if (request.AgentId == Guid.Empty)
                throw new HandledException("Cannot add an install request with no agent id.");

            // The result entry is written while the queue lock is still held, so the loop cannot
            // dequeue the request and index its result before the entry exists.
            lock (requests)
            {
                requests.Enqueue(request);
                lock (allRequests)
                {
                    if (!allRequests.ContainsKey(request.Id))
                    {
                        allRequests.Add(request.Id, new AgentRequestResult(request));
                    }
                    else
                    {
                        allRequests[request.Id] = new AgentRequestResult(request);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise it returns the shared result object, which the
        /// loop keeps updating until IsFinished is set.
        /// </summary>
        public AgentRequestResult GetRequestResult(Guid requestId)
        {
            lock (allRequests)
            {
                if (!allRequests.ContainsKey(requestId))
                {
                    return null;
                }

                return allRequests[requestId];
            }
        }

        string GetFileFromRaj(string relativePath, string fileName)
        {
            var downloadDirectory = Path.Combine(Configuration.DownloadPath, relativePath);

            if (!Directory.Exists(downloadDirectory))
            {
                Directory.CreateDirectory(downloadDirectory);
            }
            var serverPath = Path.Combine(relativePath, fileName);
            var outputPath = Path.Combine(downloadDirectory, fileName);

            if (DeployMasterServiceConsumer.GetFileSize(serverPath) == 0)
            {
                throw new HandledException("Unable to determine new dll file size.");
            }

            var dllStream = DeployMasterServiceConsumer.DownloadFile(serverPath);
            if (dllStream == null)
            {
                throw new HandledException("Unable to get stream to download new dll file.");
            }

            if (File.Exists(outputPath))
                File.Delete(outputPath);

            // Both streams are disposed when the copy ends, including the downloaded one.
            using (dllStream)
            using (var stream = new FileStream(outputPath, FileMode.CreateNew))
            {
                dllStream.CopyTo(stream);
            }

            return outputPath;
        }

        /// <summary>
        /// UpdateEdmxCommand is handled here on the agent itself. Any other command is forwarded to
        /// every active component of the agent unless that component's IgnoreClearCache setting
        /// converts to true, with false as the fallback.
        /// </summary>
        public void SendCommand(SendCommandRequest request)
        {
            Log.Warn("SendComand: " + request.Command);
            if (request.Command == "UpdateEdmxCommand")
            {
                Log.Info("Updating EDMX");

                // The DLL is downloaded before the site path and component are looked up, so a
                // download failure throws even when nothing would be replaced.
                string filePath = GetFileFromRaj("updatededmx", "SELDANOR.PM.DAL.Entities.dll");
                string rootSitePath = GetRootSitePhysicalPath(request.ConnectionData);

                // Each lookup that comes back empty ends the command quietly, without an error.
                if (string.IsNullOrWhiteSpace(rootSitePath))
                {
                    return;
                }

                string connectionString = DatabasesManager.GetAdminConnectionString(request.ConnectionData);
                ComponentsRepository componentsRepository = new ComponentsRepository(connectionString);
                var components = componentsRepository.GetComponents(request.AgentId);

                if (components == null || components.Count == 0)
                {
                    return;
                }

                // Only the component whose id equals Constants.PMComponentId gets the new DLL.
                var selectedComponent = components.FirstOrDefault(el => el.ComponentId == Constants.PMComponentId);

                if (selectedComponent == null)
                {
                    return;
                }
                // The site path and DeployRelativePath are joined and normalised to backslashes.
                // For example, C:\sites\root with "apps/pm" gives
                // C:\sites\root\apps\pm\bin\SELDANOR.PM.DAL.Entities.dll.
                var destPath = Path.Combine(Path.Combine(Path.GetFullPath(Path.Combine(rootSitePath, selectedComponent.DeployRelativePath).Replace("/", "\\")), "bin"), "SELDANOR.PM.DAL.Entities.dll");
                Log.Info("Destination: " + destPath);
                // The script path is the application base directory, plus the folder named in the
                // APP:PowershellScriptsFolder app setting, plus backupedmx.ps1.
                var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["APP:PowershellScriptsFolder"], "backupedmx.ps1");
                // The script path, the installed DLL path and the downloaded DLL path are each
                // quoted so spaces survive.
                var cmd = "\"" + script + "\" \"" + destPath + "\" \"" + filePath + "\"";
                // The script receives the installed DLL path and then the downloaded DLL path as
                // its arguments. Profile loading is skipped, the execution policy is bypassed for
                // this one process, and its output, including error output, is logged through the
                // callback.
                Shell.ExecuteShellCommand("powershell",
                            @"-noprofile -executionpolicy bypass -file " + cmd,
                            (output) => { Log.Info(output.Message); },
                            includeErrorOut: true);

               return;
            }

            // Each call builds its own repository from the request's connection data. It does not
            // use the queued request's ConnectionData.
            ComponentsRepository compRepo = new ComponentsRepository(DatabasesManager.GetAdminConnectionString(request.ConnectionData));
            var comps = compRepo.GetComponents(request.AgentId);
            if (comps == null || comps.Count == 0)
            {
                return;
            }

            foreach (var item in comps)
            {
                if (item.IsActive && !DataConverter.ToBoolean(compRepo.GetComponentSetting(item.ComponentId, "IgnoreClearCache"), false))
                {
                    SendCommand(request, item);
                }
            }
        }

        /// <summary>
        /// Posts the command and its data as form fields to the component's SendCommand endpoint.
        /// It records in the command batch when the command was sent and what error, if any, came
        /// back. Any missing input makes it return before anything is recorded.
        /// </summary>
        public void SendCommand(SendCommandRequest request, AgentComponent agentComponent)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Command) || request.Data == null || agentComponent == null || agentComponent.Component == null)
            {
                return;
            }

            string errorMessage = null;
            string connectionString = DatabasesManager.GetAdminConnectionString(request.ConnectionData);
            CommandBatchesStepsRepository batchRepo = new CommandBatchesStepsRepository(connectionString);
            // Exceptions are caught so that one failing component does not stop the caller's loop
            // over the others. The message is kept for the batch record.
            try
            {
                // Normal, Web and WindowsService components share one path. The SendCommandUrl
                // setting of this agent component gives the endpoint.
                switch ((ComponentTypes)agentComponent.Component.Type)
                {
                    case ComponentTypes.Normal:
                    case ComponentTypes.Web:
                    case ComponentTypes.WindowsService:

                        AgentComponentSettingsRepository repo = new AgentComponentSettingsRepository(connectionString);
                        string url = repo.GetSendCommandUrl(agentComponent.Id);

                        if (string.IsNullOrWhiteSpace(url))
                        {
                            throw new HandledException("No command url configured for component " + agentComponent.Component.Name);
                        }

                        ServiceConsumer serviceConsumer = new ServiceConsumer(url);
                        Dictionary<string, string> dataDict = new Dictionary<string, string>();
                        dataDict.Add("command", request.Command);
                        // The data is sent as its ToString() text.
                        dataDict.Add("data", request.Data.ToString());
                        // The sent date is stored before the call, so a component that fails still
                        // shows as sent, and its error is stored afterwards.
                        batchRepo.SetDateSent(request.BatchId, agentComponent.Id);
                        Log.Debug($"URL: {url}, Data: {request.Data}");
                        Response<object> result = serviceConsumer.SendPostCommand<object>(null, "SendCommand", dataDict);
                        // A failure reported inside the response is rethrown so that it follows
                        // the same catch path as a transport error.
                        if (result.Exception != null)
                            throw result.Exception;
                        break;
                    // Other component types, such as Database, are skipped without touching the
                    // batch record.
                    default:
                        //Leave here to not throw error.
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the message goes to the batch. The full exception goes to the log.
                errorMessage = ex.Message;
                Log.Error(agentComponent.Component.Name + ": " + ex);
            }
            finally
            {
                // Runs whether or not sending failed. On success the batch row gets a received
                // date and a null error; on failure it gets the exception message. If no URL was
                // configured, the sent date was never set, but the received date and the error are
                // still stored.
                switch ((ComponentTypes)agentComponent.Component.Type)
                {
                    case ComponentTypes.Normal:
                    case ComponentTypes.Web:
                    case ComponentTypes.WindowsService:
                        batchRepo.SetErrorMessageAndDateReceived(request.BatchId, agentComponent.Id, errorMessage);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Handles at most one queued request per call and picks the handler from the request's
        /// runtime type. An exception is stored on the request's result. It is then written to the
        /// install log for install and start requests, or reported to the deploy master as a
        /// reapply error for configuration requests. The finally block marks the result finished
        /// and clears the per-request database state in every case.
        /// </summary>
        private void HandleNextInstallRequest()
        {
            AgentRequest request = null;
            try
            {
                lock (requests)
                {
                    // When the queue is idle, the per-request state is cleared and nothing else
                    // happens. The finally block clears it again.
                    if (requests.Count == 0)
                    {
                        ConnectionData = null;
                        InstallLogger.Instance.Request = null;
                        this.connectionString = null;
                        return;
                    }

                    request = requests.Dequeue();
                }

                if (request == null)
                    return;

                // ConnectionData is switched and the cached connection string dropped before the
                // handler runs, so ConnectionString is rebuilt for this request's database.
                ConnectionData = request.ConnectionData; //Update to the correct database.
                InstallLogger.Instance.Request = request;
                this.connectionString = null;

                if (request is InstallRequest)
                    InstallComponent(request as InstallRequest);
                else if (request is InstallConfigurationRequest)
                    InstallConfiguration(request as InstallConfigurationRequest);
                else if (request is StartComponentRequest)
                    StartComponent(request as StartComponentRequest);
                else if (request is UninstallRequest)
                    UninstallComponent(request as UninstallRequest);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (request != null)
                {
                    // AddRequest records the entry before releasing the queue lock, so the entry
                    // exists by the time the request is dequeued.
                    lock (allRequests)
                        allRequests[request.Id].Exception = ex;
                    if (request is InstallRequest)
                    {
                        var r = request as InstallRequest;
                        InstallLogger.Instance.AddComponentInstallationLog(r.AgentComponentInstallationId, ex.Message, InstallLogTypes.Error);
                    }
                    else if (request is StartComponentRequest)
                    {
                        var r = request as StartComponentRequest;
                        InstallLogger.Instance.AddComponentInstallationLog(r.AgentComponentInstallationId, ex.Message, InstallLogTypes.Error);
                    }
                    else if (request is InstallConfigurationRequest)
                    {
                        DeployMasterServiceCommunicator.SendReapplyConfigMessage("Error with component: " + ex.Message, 3);
                        DeployMasterServiceCommunicator.FinishReapplyConfiguration();
                    }
                }
            }
            finally
            {
                // IsFinished is set last, after the handler and any error reporting, so a caller
                // that sees it true also sees the final Exception value.
                if (request != null)
                    lock (allRequests)
                        allRequests[request.Id].IsFinished = true;
                ConnectionData = null;
                InstallLogger.Instance.Request = null;
                connectionString = null;
            }
        }

        /// <summary>
        /// Reapplies configuration files to an installed version without a full install. It copies
        /// the request's fields into an InstallRequest so the shared downloader, configurator and
        /// installers can take it. It reuses the package zip in the download folder when present
        /// and extracts only the configuration files. It then writes them, reports success and
        /// calls StartComponent for the same installation.
        /// </summary>
        private void InstallConfiguration(InstallConfigurationRequest request)
        {
            if (request == null)
            {
                return;
            }

            InstallRequest fake = new InstallRequest()
            {
                Id = request.Id,
                AgentId = request.AgentId,
                ConnectionData = request.ConnectionData,
                Settings = request.Settings,
                SkipLogging = request.SkipLogging,
                AgentComponentInstallationId = request.AgentComponentInstallationId,
                ComponentId = request.ComponentId,
                Version = request.Version
            };

            Component component = null;
            if (!request.SkipLogging)
            {
                component = new ComponentsManager(ConnectionData).GetComponent(request.AgentId, request.ComponentId, request.AgentComponentInstallationId);
                if (component == null)
                {
                    DeployMasterServiceCommunicator.SendReapplyConfigMessage($"Unable to get component {request.ComponentId} from database.", 3);
                    throw new HandledException("Unable to get component {0} from database.", request.ComponentId);
                }
            }
            else
            {
                //Fake object to be able to apply configurations to database.
                component = new Component()
                {
                    Id = request.ComponentId,
                    Type = ComponentTypes.Database
                };
            }

            DeployMasterServiceCommunicator.SendReapplyConfigMessage("Updating configuration of " + component.Name + "...", 1);
            // The path checked is DownloadPath\<component id>\<version>.zip. For component X and
            // version 2.1 that is DownloadPath\X\2.1.zip, and the package is downloaded again only
            // when that file is missing.
            var destination = Path.Combine(Configuration.DownloadPath, component.Id.ToString(), request.Version.Version + ".zip");
            if (!File.Exists(destination))
            {
                destination = Downloader.Instance.DownloadComponent(fake, component, request.Version);
            }

            var installationComponentId = request.SkipLogging ? Guid.NewGuid() : new InstallationRepository(ConnectionString).GetInstallationComponentId(request.AgentComponentInstallationId);
            // The configuration files listed for the installation decide what Archiver extracts.
            // PackagePath then points at the extracted content that ApplyConfigurations and the
            // installers read.
            var configFiles = new InstallationRepository(ConnectionString).GetConfigurationFiles(installationComponentId);
            component.PackagePath = Archiver.Instance.ExtractConfigurationForComponent(request.ComponentId, request.Version, destination, configFiles);

            if (!request.SkipLogging)
            {
                // The configurator is shared, so it is reset before each apply. This is why
                // GetRootSitePhysicalPath waits on requestHandling.
                ComponentConfigurator.Instance.ResetInstance();
                // ApplyConfigurations returns false when no configuration files are registered.
                // The reapply then finishes early with a message, and the component is not
                // restarted.
                if (!this.ApplyConfigurations(fake, installationComponentId, component))
                {
                    DeployMasterServiceCommunicator.SendReapplyConfigMessage("Skipping component configuration because the configuration file does not exists.", 2);
                    DeployMasterServiceCommunicator.FinishReapplyConfiguration();
                    return;
                }
            }

            // With fake install enabled, the files are still configured but no installer is
            // called, and success is reported either way.
            if (!Configuration.IsFakeInstallEnabled)
            {
                switch (component.Type)
                {
                    case ComponentTypes.Normal:
                    case ComponentTypes.Web:
                        new WebComponentInstaller(fake, ConnectionData).InstallConfig(installationComponentId, component);
                        break;

                    case ComponentTypes.Database:
                        //There is no configuration done for database anymore.
                        break;

                    case ComponentTypes.WindowsService:
                        new WindowsServiceComponentInstaller(fake, ConnectionData).InstallConfig(installationComponentId, component);
                        break;
                }
            }

            DeployMasterServiceCommunicator.SendReapplyConfigMessage("Successfully updated configuration of " + component.Name + ".", 4);
            InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Successfully installed component config.", InstallLogTypes.Success);
            DeployMasterServiceCommunicator.FinishReapplyConfiguration();
            // It is called directly rather than queued, so it has no entry in the results
            // dictionary, and StartComponent reports its own outcome.
            StartComponentRequest startRequest = new StartComponentRequest()
            {
                AgentId = request.AgentId,
                ConnectionData = request.ConnectionData,
                SkipLogging = request.SkipLogging,
                AgentComponentInstallationId = request.AgentComponentInstallationId,
                ComponentId = request.ComponentId
            };

            StartComponent(startRequest);
        }

        /// <summary>
        /// Returns false only for a null component. Every other component returns true, whatever
        /// its CurrentVersion.
        /// </summary>
        private bool ShouldInstallComponent(Component component)
        {
            if (component == null)
            {
                return false;
            }

            if (component.CurrentVersion == "0")
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Loads the component for the agent and hands it to the uninstaller for its type; other
        /// types do nothing. The uninstallers receive the request's connection data, which during
        /// queued handling is the same value as ConnectionData.
        /// </summary>
        private void UninstallComponent(UninstallRequest request)
        {
            if (request == null)
            {
                return;
            }

            try
            {
                Component component = new ComponentsManager(ConnectionData).GetComponent(request.AgentId, request.ComponentId);
                if (component == null)
                {
                    throw new HandledException("Unable to get component {0} from database.", request.ComponentId);
                }

                switch (component.Type)
                {
                    case ComponentTypes.Normal:
                    case ComponentTypes.Web:
                        new WebComponentUninstaller(request.ConnectionData).UninstallComponent(component);
                        break;

                    case ComponentTypes.WindowsService:
                        new WindowsServiceComponentUninstaller(request.ConnectionData).UninstallComponent(component);
                        break;

                    case ComponentTypes.Database:
                        new DatabaseComponentUninstaller(request.ConnectionData).UninstallComponent(component);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Uninstall errors are logged and passed on, so the request result records the
                // exception.
                Log.Error(ex);
                Log.Warn("Uninstall failed.");
                throw;
            }
        }

        /// <summary>
        /// Installs each entry of VersionsToInstall in list order, so one request can step a
        /// component through several versions. request.Version is reassigned on each pass so the
        /// downloader, configurator and installers see the current step. An early exit for an
        /// installed version or a skipped configuration marks the installation finished at that
        /// point, and later versions in the list are not installed. If the list is empty, success
        /// is reported with an empty version. Exceptions are reported as a failed finish for the
        /// version being processed and are not rethrown.
        /// </summary>
        private void InstallComponent(InstallRequest request)
        {
            if (request == null)
            {
                return;
            }

            Log.InfoSerialized("InstallComponent request: {0}", request);

            String version = String.Empty;
            try
            {
                foreach (var item in request.VersionsToInstall)
                {
                    version = item.Version;
                    request.Version = item;

                    Component component = null;

                    if (!request.SkipLogging)
                    {
                        component = new ComponentsManager(ConnectionData).GetComponent(request.AgentId, request.ComponentId, request.AgentComponentInstallationId);
                        if (component == null)
                        {
                            throw new HandledException("Unable to get component {0} from database.", request.ComponentId);
                        }

                        component.VersionToInstall = request.Version.Version;

                        InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, $"Starting to install component {component.Name} version {request.Version.Version}", InstallLogTypes.Info);

                        if (!request.SkipVersionTest)
                        {
                            // The already-installed shortcut applies only when
                            // UseOldDatabaseDeploy is on. Otherwise the same version is installed
                            // again.
                            if (component.CurrentVersion == request.Version.Version && Configuration.UseOldDatabaseDeploy)
                            {
                                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "This version is already installed.", InstallLogTypes.Info);
                                DeployMasterServiceCommunicator.SetComponentInstallationAsFinished(request.AgentComponentInstallationId, version, true);
                                return;
                            }
                            else
                            {
                                //Check if version to install is smaller than current version.
                                if (!ShouldInstallComponent(component))
                                {
                                    InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "A newer version is already installed.", InstallLogTypes.Info);
                                    DeployMasterServiceCommunicator.SetComponentInstallationAsFinished(request.AgentComponentInstallationId, version, false);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        //Fake object to be able to apply configurations to database.
                        component = new Component()
                        {
                            Id = request.ComponentId,
                            Type = ComponentTypes.Database
                        };
                    }

                    // Database packages, and any package under the old database deploy, keep
                    // PackagePath pointing at the downloaded file. Other types point at the
                    // extracted folder.
                    var destination = Downloader.Instance.DownloadComponent(request, component, request.Version);
                    if (component.Type != ComponentTypes.Database && !Configuration.UseOldDatabaseDeploy)
                        component.PackagePath = Archiver.Instance.ExtractPackage(request.ComponentId, request.Version, destination);
                    else
                        component.PackagePath = destination;

                    var installationComponentId = request.SkipLogging ? Guid.NewGuid() : new InstallationRepository(ConnectionString).GetInstallationComponentId(request.AgentComponentInstallationId);

                    // Database components skip configuration here. ApplyConfigurations returns
                    // false for them, which would otherwise cause an early exit.
                    if (!request.SkipLogging && component.Type != ComponentTypes.Database)
                    {
                        ComponentConfigurator.Instance.ResetInstance();
                        if (!this.ApplyConfigurations(request, installationComponentId, component))
                        {
                            InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Skipping component installation.", InstallLogTypes.Info);
                            DeployMasterServiceCommunicator.SetComponentInstallationAsFinished(request.AgentComponentInstallationId, version, true);
                            return;
                        }
                    }

                    if (!Configuration.IsFakeInstallEnabled)
                    {
                        switch (component.Type)
                        {
                            case ComponentTypes.Normal:
                            case ComponentTypes.Web:
                                new WebComponentInstaller(request, ConnectionData).InstallComponent(installationComponentId, component);
                                break;

                            case ComponentTypes.WindowsService:
                                new WindowsServiceComponentInstaller(request, ConnectionData).InstallComponent(installationComponentId, component);
                                break;

                            case ComponentTypes.Database:
                                // Only database installs receive the target database from the
                                // request.
                                component.DatabaseToRunConnectionData = request.DatabaseToRunConnectionData;
                                new DatabaseComponentInstaller(request, ConnectionData).InstallComponent(installationComponentId, component);
                                break;
                        }
                    }
                }

                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Successfully installed component.", InstallLogTypes.Success);
                DeployMasterServiceCommunicator.SetComponentInstallationAsFinished(request.AgentComponentInstallationId, version, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, ex.Message, InstallLogTypes.Error);
                DeployMasterServiceCommunicator.SetComponentInstallationAsFinished(request.AgentComponentInstallationId, version, false);
            }
        }

        /// <summary>
        /// For each configuration file registered for the installation, the target path is
        /// PackagePath, then RelativePath when set, then Name. For PackagePath C:\p, RelativePath
        /// web and Name app.config, the target is C:\p\web\app.config. Returns false for database
        /// components or when no files are registered, and true once every file is processed.
        /// </summary>
        private bool ApplyConfigurations(InstallRequest request, Guid installationComponentId, Component component)
        {
            if (component.Type == ComponentTypes.Database)
            {
                return false;
            }

            InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, $"Started applying configurations to component {component.Name}.", InstallLogTypes.Info);

            List<InstallationComponentConfigurationFile> files = new InstallationRepository(ConnectionString).GetConfigurationFiles(installationComponentId);

            if (files.Count == 0)
            {
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "No configuration files found to configure.", InstallLogTypes.Info);
                return false;
            }

            foreach (var file in files)
            {
                string destinationFilePath = component.PackagePath;
                if (!string.IsNullOrWhiteSpace(file.RelativePath))
                {
                    destinationFilePath = Path.Combine(destinationFilePath, file.RelativePath);
                }

                destinationFilePath = Path.Combine(destinationFilePath, file.Name);
                // ReplaceFile runs first, so the configurator edits the replacement content and
                // not the packaged file.
                ReplaceFile(destinationFilePath, file, component);

                ComponentConfigurator.Instance.ApplyConfigurations(destinationFilePath, request, component);
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, $"Successfully applied configurations to {component.Name}", InstallLogTypes.Success);
            }

            return true;
        }

        /// <summary>
        /// Overwrites the target with another file from the package when the component has a
        /// setting whose key matches the configuration file name, ignoring case. The setting's
        /// value names the source relative to PackagePath and the file's RelativePath. For Name
        /// app.config, RelativePath web and a setting app.config = app.prod.config,
        /// C:\p\web\app.prod.config replaces C:\p\web\app.config. Any missing input, or a missing
        /// source or target file, leaves the target untouched.
        /// </summary>
        private void ReplaceFile(string destinationFilePath, InstallationComponentConfigurationFile configFile, Component component)
        {
            if (string.IsNullOrWhiteSpace(destinationFilePath) || !File.Exists(destinationFilePath) || configFile == null || component == null || component.Settings == null)
            {
                return;
            }

            if (!component.Settings.Any(el => el.Key.Equals(configFile.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                return;
            }

            // When several setting keys match ignoring case, the first one's value is used.
            var filepath = component.Settings.Where(el => el.Key.Equals(configFile.Name, StringComparison.InvariantCultureIgnoreCase)).Select(el => el.Value).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(filepath))
            {
                return;
            }

            string sourceFilePath = component.PackagePath;
            if (!string.IsNullOrWhiteSpace(configFile.RelativePath))
            {
                sourceFilePath = Path.Combine(sourceFilePath, configFile.RelativePath);
            }

            sourceFilePath = Path.Combine(sourceFilePath, filepath);
            if (!File.Exists(sourceFilePath))
            {
                return;
            }

            var content = File.ReadAllText(sourceFilePath);
            File.WriteAllText(destinationFilePath, content);
        }

        /// <summary>
        /// Only Windows service components are actually started; every other type is reported as
        /// started straight away. The service name is the configurator's &lt;component
        /// name&gt;.ServiceName setting when present, otherwise DeployName, read from the
        /// configurator as it was last reset. A stopped service gets two minutes to reach Running.
        /// Any failure, including a request with SkipLogging, is logged and reported as not
        /// started, and is not rethrown.
        /// </summary>
        private void StartComponent(StartComponentRequest request)
        {
            ServiceCommunicator controller = null;
            try
            {
                if (request.SkipLogging)
                {
                    throw new HandledException("Component not designed to start.");
                }

                var component = new ComponentsManager(ConnectionData).GetComponent(request.AgentId, request.ComponentId);
                if (component == null)
                {
                    throw new HandledException("Unable to get component {0} from database.", request.ComponentId);
                }

                if (component.Type != ComponentTypes.WindowsService)
                {
                    if (component.Type != ComponentTypes.Database)
                    {
                        if (!Configuration.UseOldDatabaseDeploy)
                        {
                            //If old database, it is already logged.
                            InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Component " + component.Name + " successfully started.", InstallLogTypes.Success);
                        }
                    }

                    DeployMasterServiceCommunicator.SetComponentAsStarted(request.AgentComponentInstallationId, true);
                    return;
                }

                if (!Configuration.IsFakeInstallEnabled)
                {
                    string serviceName = null;
                    ComponentConfigurator.Instance.Settings.TryGetValue(component.Name + ".ServiceName", out serviceName);
                    controller = new ServiceCommunicator(serviceName ?? component.DeployName);
                    if (controller.GetStatus() != ServiceControllerStatus.Running)
                    {
                        InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Starting service " + component.Name + "...", InstallLogTypes.Info);
                        controller.StartService();
                        // WaitForStatus throws if the two minutes pass first. The status is also
                        // checked again after it returns.
                        controller.Controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 2, 0));
                        if (controller.GetStatus() != ServiceControllerStatus.Running)
                        {
                            throw new HandledException("Unable to start service {0}.", component.DeployName);
                        }

                        InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Successfully started service " + component.Name, InstallLogTypes.Success);
                    }
                    else
                    {
                        InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Service " + component.Name + " already started.", InstallLogTypes.Success);
                    }
                }

                DeployMasterServiceCommunicator.SetComponentAsStarted(request.AgentComponentInstallationId, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                controller = null;
                InstallLogger.Instance.AddComponentInstallationLog(request.AgentComponentInstallationId, "Unable to start service. Error: " + ex.GetAllMessages(), InstallLogTypes.Error);
                DeployMasterServiceCommunicator.SetComponentAsStarted(request.AgentComponentInstallationId, false);
            }
        }

        #endregion Install Configurations

        /// <summary>
        /// Reads the Deploy.IIS.RootSite setting for the given database and asks IIS for that
        /// site's physical path. It returns null when the setting or the path is empty. A path
        /// containing a percent sign has its environment variables expanded; for example,
        /// %SystemDrive%\inetpub\wwwroot becomes C:\inetpub\wwwroot when the system drive is C:.
        /// </summary>
        public string GetRootSitePhysicalPath(ConnectionData connectionData = null)
        {
            string conn = DatabasesManager.GetAdminConnectionString(connectionData);
            string rootSiteName;
            // This reloads the configurator against the given database, which changes the settings
            // seen by later callers such as StartComponent; never while a request is handled.
            lock (requestHandling)
            {
                ComponentConfigurator.Instance.ResetInstance(connectionData);
                rootSiteName = ComponentConfigurator.Instance.GetSetting("Deploy.IIS.RootSite", conn);
            }
            string sitePhysicalPath = null;
            if (!string.IsNullOrWhiteSpace(rootSiteName))
            {
                sitePhysicalPath = IISManager.GetSitePhysicalPath(rootSiteName);
            }

            if (string.IsNullOrWhiteSpace(sitePhysicalPath))
            {
                return null;
            }

            if (sitePhysicalPath.Contains("%"))
            {
                sitePhysicalPath = Environment.ExpandEnvironmentVariables(sitePhysicalPath);
            }

            return sitePhysicalPath;
        }
    }
}
