using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Web.Administration;
using Shell = SELDANOR.Common.Shell;
using SELDANOR.Logger;

namespace SELDANOR.IIS
{
    /// <summary>
    /// Sites, applications and application pools of the local IIS, through
    /// Microsoft.Web.Administration. Every call opens its own ServerManager and commits its change.
    /// </summary>
    public static class IISManager
    {
        /// <summary>Where new sites get their folder: IIS_SITES_ROOT when set, otherwise
        /// %SystemDrive%\inetpub on Windows and an "inetpub" folder in the base directory elsewhere.</summary>
        private static string SitesRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("IIS_SITES_ROOT");
                if (!string.IsNullOrWhiteSpace(root)) return root;
                return Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? @"%SystemDrive%\inetpub"
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inetpub");
            }
        }

        /// <summary>
        /// Makes sure the site exists (http on the port, when it has to be created) and that its
        /// folder exists. Returns the folder, with environment variables expanded.
        /// </summary>
        public static string AddSite(string name, out bool directoryCreated, int port)
        {
            using (var manager = new ServerManager())
            {
                Site site = manager.Sites[name];
                string physicalPath = site != null ? RootPhysicalPath(site) : null;
                if (site == null)
                {
                    physicalPath = Path.Combine(SitesRoot, name);
                    Log.Info("Creating IIS site '{0}' on port {1} at {2}.", name, port, physicalPath);
                    manager.Sites.Add(name, physicalPath, port);
                }
                if (string.IsNullOrWhiteSpace(physicalPath))
                    throw new InvalidOperationException("IIS site '" + name + "' has no physical path.");

                string directory = Environment.ExpandEnvironmentVariables(physicalPath);
                directoryCreated = !Directory.Exists(directory);
                if (directoryCreated)
                {
                    Log.Info("Creating folder {0} for IIS site '{1}'.", directory, name);
                    Directory.CreateDirectory(directory);
                }

                if (site == null) manager.CommitChanges();
                return directory;
            }
        }

        /// <summary>The physical path of the site's root, as IIS stores it (it may hold
        /// %variables%), or null when there is no such site.</summary>
        public static string GetSitePhysicalPath(string site)
        {
            using (var manager = new ServerManager())
            {
                Site found = manager.Sites[site];
                return found == null ? null : RootPhysicalPath(found);
            }
        }

        public static bool ExistsSite(string name)
        {
            using (var manager = new ServerManager())
            {
                return manager.Sites[name] != null;
            }
        }

        /// <summary>Creates the pool with that .NET runtime (e.g. "v4.0") when missing; an
        /// existing pool is left as it is.</summary>
        public static void AddApplicationPool(string name, string runtimeVersion, out bool created)
        {
            using (var manager = new ServerManager())
            {
                created = manager.ApplicationPools[name] == null;
                if (!created) return;

                Log.Info("Creating application pool '{0}' ({1}).", name, runtimeVersion);
                ApplicationPool pool = manager.ApplicationPools.Add(name);
                pool.ManagedRuntimeVersion = runtimeVersion;
                manager.CommitChanges();
            }
        }

        /// <summary>The pool's state; Unknown when there is no such pool.</summary>
        public static ObjectState GetApplicationPoolState(string name)
        {
            using (var manager = new ServerManager())
            {
                ApplicationPool pool = manager.ApplicationPools[name];
                return pool == null ? ObjectState.Unknown : pool.State;
            }
        }

        /// <summary>Stops the pool (unless already stopping or stopped), then hands it to
        /// <paramref name="action"/>, e.g. to wait for its worker processes.</summary>
        public static void StopApplicationPool(string name, Action<ApplicationPool> action)
        {
            using (var manager = new ServerManager())
            {
                ApplicationPool pool = GetPool(manager, name);
                if (pool.State != ObjectState.Stopped && pool.State != ObjectState.Stopping)
                {
                    Log.Info("Stopping application pool '{0}'.", name);
                    pool.Stop();
                    manager.CommitChanges();
                }
                if (action != null) action(pool);
            }
        }

        /// <summary>Starts the pool (unless already starting or started), then hands it to
        /// <paramref name="action"/>, e.g. to wait until it reports Started.</summary>
        public static void StartApplicationPool(string name, Action<ApplicationPool> action)
        {
            using (var manager = new ServerManager())
            {
                ApplicationPool pool = GetPool(manager, name);
                if (pool.State != ObjectState.Started && pool.State != ObjectState.Starting)
                {
                    Log.Info("Starting application pool '{0}'.", name);
                    pool.Start();
                    manager.CommitChanges();
                }
                if (action != null) action(pool);
            }
        }

        /// <summary>
        /// Applies the component's "AppPool..." settings to the pool. Known keys:
        /// AppPoolIdentity (LocalSystem, LocalService, NetworkService, SpecificUser,
        /// ApplicationPoolIdentity), AppPoolUser, AppPoolPassword (a user makes the identity
        /// SpecificUser), AppPoolEnable32Bit, AppPoolPipelineMode (Integrated, Classic),
        /// AppPoolIdleTimeout (minutes). Other keys, blank values and values that do not parse are
        /// logged and skipped.
        /// </summary>
        public static void SetSettings(string poolName, Dictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0) return;

            using (var manager = new ServerManager())
            {
                ApplicationPool pool = GetPool(manager, poolName);
                string user = null;
                foreach (KeyValuePair<string, string> setting in settings)
                {
                    string value = setting.Value == null ? null : setting.Value.Trim();
                    if (string.IsNullOrEmpty(value))
                    {
                        Log.Info("Application pool setting {0} is empty; skipped.", setting.Key);
                        continue;
                    }
                    if (!Apply(pool, setting.Key, value, ref user))
                        Log.Info("Application pool setting {0}={1} is not applied.", setting.Key, setting.Key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : value);
                }
                if (user != null && !settings.ContainsKey("AppPoolIdentity"))
                    pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                manager.CommitChanges();
            }
        }

        private static bool Apply(ApplicationPool pool, string key, string value, ref string user)
        {
            bool flag;
            int minutes;
            switch (key)
            {
                case "AppPoolIdentity":
                    ProcessModelIdentityType identity;
                    if (!Enum.TryParse(value, true, out identity) || !Enum.IsDefined(typeof(ProcessModelIdentityType), identity)) return false;
                    pool.ProcessModel.IdentityType = identity;
                    return true;
                case "AppPoolUser":
                    user = value;
                    pool.ProcessModel.UserName = value;
                    return true;
                case "AppPoolPassword":
                    pool.ProcessModel.Password = value;
                    return true;
                case "AppPoolEnable32Bit":
                    if (!bool.TryParse(value, out flag)) return false;
                    pool.Enable32BitAppOnWin64 = flag;
                    return true;
                case "AppPoolPipelineMode":
                    ManagedPipelineMode mode;
                    if (!Enum.TryParse(value, true, out mode) || !Enum.IsDefined(typeof(ManagedPipelineMode), mode)) return false;
                    pool.ManagedPipelineMode = mode;
                    return true;
                case "AppPoolIdleTimeout":
                    if (!int.TryParse(value, out minutes) || minutes < 0) return false;
                    pool.ProcessModel.IdleTimeout = TimeSpan.FromMinutes(minutes);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Makes the virtual path of the site an application in the pool, with its root at the
        /// physical path; an existing application at that path is repointed.
        /// </summary>
        public static void ConvertToApplication(string site, string virtualPath, string physicalPath, string poolName)
        {
            string path = NormalizePath(virtualPath);
            using (var manager = new ServerManager())
            {
                Site found = GetSite(manager, site);
                Application application = found.Applications[path];
                if (application == null)
                {
                    Log.Info("Creating application {0} in site '{1}' at {2} (pool '{3}').", path, site, physicalPath, poolName);
                    application = found.Applications.Add(path, physicalPath);
                }
                else
                {
                    Log.Info("Pointing application {0} of site '{1}' to {2} (pool '{3}').", path, site, physicalPath, poolName);
                    VirtualDirectory root = application.VirtualDirectories["/"];
                    if (root == null)
                        application.VirtualDirectories.Add("/", physicalPath);
                    else
                        root.PhysicalPath = physicalPath;
                }
                application.ApplicationPoolName = poolName;
                manager.CommitChanges();
            }
        }

        public static bool ExistsApplication(string site, string path)
        {
            using (var manager = new ServerManager())
            {
                Site found = manager.Sites[site];
                return found != null && found.Applications[NormalizePath(path)] != null;
            }
        }

        /// <summary>Removes the application (not its files). The site's root application is
        /// never removed.</summary>
        public static void RemoveApplication(string site, string path)
        {
            string normalized = NormalizePath(path);
            if (normalized == "/")
                throw new InvalidOperationException("The root application of site '" + site + "' cannot be removed.");

            using (var manager = new ServerManager())
            {
                Site found = GetSite(manager, site);
                Application application = found.Applications[normalized];
                if (application == null) return;
                found.Applications.Remove(application);
                manager.CommitChanges();
            }
        }

        /// <summary>Stops the web server: "iisreset /stop". Throws when it cannot be run or fails
        /// (e.g. on a machine without IIS, where there is no iisreset).</summary>
        public static void StopIIS()
        {
            RunIisReset("/stop");
        }

        /// <summary>Starts the web server: "iisreset /start".</summary>
        public static void StartIIS()
        {
            RunIisReset("/start");
        }

        private static void RunIisReset(string argument)
        {
            Log.Info("Running iisreset {0}.", argument);
            int exitCode = Shell.ExecuteShellCommand("iisreset", argument, output => Log.Info(output.Message), includeErrorOut: true);
            if (exitCode != 0)
                throw new InvalidOperationException(string.Format("iisreset {0} failed with exit code {1}.", argument, exitCode));
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "/";
            return "/" + path.Trim().Replace('\\', '/').Trim('/');
        }

        private static string RootPhysicalPath(Site site)
        {
            Application root = site.Applications["/"];
            VirtualDirectory directory = root == null ? null : root.VirtualDirectories["/"];
            return directory == null ? null : directory.PhysicalPath;
        }

        private static Site GetSite(ServerManager manager, string name)
        {
            Site site = manager.Sites[name];
            if (site == null) throw new InvalidOperationException("IIS site '" + name + "' does not exist.");
            return site;
        }

        private static ApplicationPool GetPool(ServerManager manager, string name)
        {
            ApplicationPool pool = manager.ApplicationPools[name];
            if (pool == null) throw new InvalidOperationException("Application pool '" + name + "' does not exist.");
            return pool;
        }
    }
}
