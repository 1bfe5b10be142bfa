using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using SELDANOR.Common;
using SELDANOR.Common.Extensions;
using SELDANOR.Logger;

namespace SELDANOR.WindowsServices
{
    /// <summary>
    /// One Windows service of the local machine, through the service control manager
    /// (System.ServiceProcess.ServiceController), plus the static helpers that install, uninstall
    /// and look up services. Every status read refreshes the controller first, so it is current.
    /// </summary>
    public class ServiceCommunicator
    {
        public ServiceCommunicator(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("The service name is empty.", nameof(serviceName));
            }

            ServiceName = serviceName;
            Controller = new ServiceController(serviceName);
        }

        /// <summary>The name the service is registered under.</summary>
        public string ServiceName { get; private set; }

        /// <summary>
        /// The controller of the service, for what this class does not wrap (e.g. WaitForStatus).
        /// </summary>
        public ServiceController Controller { get; private set; }

        /// <summary>
        /// The current status of the service. Throws InvalidOperationException when the service
        /// does not exist.
        /// </summary>
        public ServiceControllerStatus GetStatus()
        {
            Controller.Refresh();
            return Controller.Status;
        }

        /// <summary>
        /// Asks the service to start and returns without waiting for it; nothing is done when it
        /// is already running or starting. A paused service is continued instead.
        /// </summary>
        public void StartService()
        {
            ServiceControllerStatus status = GetStatus();

            if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending)
            {
                return;
            }

            if (status == ServiceControllerStatus.Paused || status == ServiceControllerStatus.ContinuePending)
            {
                Controller.Continue();
                return;
            }

            Controller.Start();
        }

        /// <summary>
        /// Asks the service (and the services that depend on it) to stop and returns without
        /// waiting for it; nothing is done when it is already stopped or stopping.
        /// </summary>
        public void StopService()
        {
            ServiceControllerStatus status = GetStatus();

            if (status == ServiceControllerStatus.Stopped || status == ServiceControllerStatus.StopPending)
            {
                return;
            }

            Controller.Stop();
        }

        /// <summary>
        /// Whether a service with this name (case-insensitive, as the service control manager
        /// compares them) is registered on the local machine.
        /// </summary>
        public static bool IsServiceInstalled(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            try
            {
                return services.Any(el => string.Equals(el.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                foreach (ServiceController service in services)
                {
                    service.Dispose();
                }
            }
        }

        /// <summary>
        /// Registers the services of the executable by running its installers (the classes marked
        /// [RunInstaller(true)]), as installutil does. Throws InvalidOperationException when the
        /// installation fails; it is then rolled back.
        /// </summary>
        public static void InstallService(string executablePath)
        {
            Log.Info("Installing service {0}...", executablePath);
            RunInstallers(executablePath);
            Log.Info("Service installed.");
        }

        /// <summary>
        /// Removes the services of the executable by running its installers' uninstall, as
        /// installutil /u does. Throws InvalidOperationException when the uninstall fails.
        /// </summary>
        public static void UninstallService(string executablePath)
        {
            Log.Info("Uninstalling service {0}...", executablePath);
            RunInstallers("/u", executablePath);
            Log.Info("Service uninstalled.");
        }

        /// <summary>
        /// The id of the process the service runs in, as the PID line of "sc queryex" gives it:
        /// "0" when the service is not running, is not installed or sc could not be run.
        /// </summary>
        public static string GetProcessIdByServiceName(string serviceName)
        {
            string processId = null;

            // The full path, so that no other "sc" on the PATH is run.
            string command = Path.Combine(Environment.SystemDirectory, "sc.exe");
            string arguments = "queryex \"" + (serviceName ?? string.Empty).Replace("\"", string.Empty) + "\"";

            try
            {
                int exitCode = Shell.ExecuteShellCommand(command, arguments, output =>
                {
                    // "        PID                : 1234"
                    string line = output.Message.Trim();
                    int separator = line.IndexOf(':');
                    if (separator > 0 && line.Substring(0, separator).Trim().Equals("PID", StringComparison.OrdinalIgnoreCase))
                    {
                        processId = line.Substring(separator + 1).Trim();
                    }
                });

                if (exitCode != 0)
                {
                    Log.Warn(string.Format("sc queryex {0} ended with code {1}.", serviceName, exitCode));
                }
            }
            catch (Win32Exception ex)
            {
                Log.Warn(string.Format("Unable to run sc to get the process of service {0}: {1}", serviceName, ex.Message));
            }

            int id;
            return processId != null && int.TryParse(processId, out id) ? id.ToString() : "0";
        }

        /// <summary>
        /// Runs ManagedInstallerClass.InstallHelper in an application domain of its own, which is
        /// unloaded afterwards: the executable (and what it loads) is not left loaded, and so locked,
        /// in this process, and its folder can be deleted or overwritten later.
        /// </summary>
        private static void RunInstallers(params string[] arguments)
        {
            Type runnerType = typeof(InstallerRunner);
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(runnerType.Assembly.Location),
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };

            AppDomain domain = AppDomain.CreateDomain("ServiceInstaller", AppDomain.CurrentDomain.Evidence, setup);
            try
            {
                InstallerRunner runner = (InstallerRunner)domain.CreateInstanceAndUnwrap(runnerType.Assembly.FullName, runnerType.FullName);
                runner.Run(arguments);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Created in the installer's application domain. Errors come back as a plain
        /// InvalidOperationException with all the messages, since the original exception types
        /// may belong to the installed executable, which this domain cannot load.
        /// </summary>
        internal sealed class InstallerRunner : MarshalByRefObject
        {
            public void Run(string[] arguments)
            {
                try
                {
                    ManagedInstallerClass.InstallHelper(arguments);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(ex.GetAllMessages().TrimEnd());
                }
            }
        }
    }
}
