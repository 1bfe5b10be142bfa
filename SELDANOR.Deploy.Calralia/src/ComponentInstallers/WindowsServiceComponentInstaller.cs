/*
 * Installs Windows service components. The deploy folder comes from the component or, failing
 * that, from the "Deploy.Services.RootPath" setting. The service name comes from the
 * "<Name>.ServiceName" setting or, failing that, from DeployName. InstallComponent stops a running
 * service, cleans and refills the folder, and registers the executable if the service did not
 * exist before. InstallConfig uses the same path and name steps but requires the service to exist
 * already. It copies only the stored configuration files, and nothing in it starts the service
 * again.
 */
using System;
using System.IO;
using System.ServiceProcess;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Platform.Entities.Deployment;
using SELDANOR.Platform.Entities.Deployment.Requests;
using SELDANOR.WindowsServices;
using Component = SELDANOR.Platform.Entities.Deployment.Component;

namespace SELDANOR.Deploy.Calralia.ComponentInstallers
{
    /// <summary>
    /// Represents a component installer of Windows Services.
    /// </summary>
    public class WindowsServiceComponentInstaller : BaseComponentInstaller
    {
        /// <summary>
        /// Initializes a new instance of the Windows Service component installer.
        /// </summary>
        /// <param name="request">The install request.</param>
        /// <param name="connectionData">The connection data.</param>
        public WindowsServiceComponentInstaller(InstallRequest request, ConnectionData connectionData)
            : base(request, connectionData)
        {
        }

        /// <summary>
        /// Installs the Windows Service component.
        /// </summary>
        /// <param name="installationComponentId">The installation component identifier.</param>
        /// <param name="component">The component.</param>
        /// <exception cref="HandledException">Setting Deploy.Services.RootPath was not found in database.</exception>
        public override void InstallComponent(Guid installationComponentId, Component component)
        {
            // The base class's handling runs before any path resolution or service control in this
            // method.
            base.InstallComponent(installationComponentId, component);

            string deployRootPath = null;

            // A root path on the component takes precedence over the setting, and a
            // whitespace-only value counts as absent.
            if (!string.IsNullOrWhiteSpace(component.DeployRootPath))
            {
                // deploy root path provided with the request
                deployRootPath = component.DeployRootPath;
            }
            else
            {
                // wasn't provided with the request, get from the settings
                deployRootPath = ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.Services.RootPath")
                    ? ComponentConfigurator.Instance.Settings["Deploy.Services.RootPath"]
                    : null;
                // A missing key and a blank value both stop the install here, before any service
                // is touched or any file is removed.
                if (string.IsNullOrWhiteSpace(deployRootPath))
                {
                    throw new HandledException("Setting 'Deploy.Services.RootPath' was not found in database.");
                }
            }

            string serviceName;
            // TryGetValue leaves serviceName null when the key is absent. For example, component
            // "Foo" with no "Foo.ServiceName" setting falls back to its DeployName.
            ComponentConfigurator.Instance.Settings.TryGetValue(
                component.Name + ".ServiceName",
                out serviceName);
            string name = serviceName ?? component.DeployName;

            // The installed state is read once, before files change, and it decides both whether
            // to stop the service and whether to register it at the end.
            bool isInstalled = ServiceCommunicator.IsServiceInstalled(name);

            ServiceCommunicator sc = new ServiceCommunicator(name);

            // stop service if exists
            if (isInstalled && sc.GetStatus() != ServiceControllerStatus.Stopped)
            {
                // The service is stopped so the folder is not cleaned and overwritten while it is
                // running.
                WindowsServicesHelper.StopService(name);
            }

            string deployPath = deployRootPath;
            if (!string.IsNullOrWhiteSpace(component.DeployRelativePath))
            {
                // For example, root "D:\Services" with relative path "Foo" gives
                // "D:\Services\Foo".
                deployPath = Path.Combine(deployPath, component.DeployRelativePath);
            }

            // The folder is cleaned before the package files are copied in, so this order must
            // hold.
            this.CleanFolder(deployPath, component);
            this.CopyComponentFiles(component.PackagePath, deployPath);

            // An existing service keeps its registration. Only a new one is registered and then
            // set through sc to delayed automatic start under LocalSystem, with quotes stripped
            // from the name.
            if (!isInstalled)
            {
                // The executable name is built from component.Name, not from the resolved service
                // name.
                string fileName = component.Name;
                // Example: Name "Foo" with DeployName "SELDANOR.Foo" gives "SELDANOR.Foo.exe".
                if (!component.Name.StartsWith("SELDANOR") && component.DeployName.StartsWith("SELDANOR"))
                {
                    fileName = "SELDANOR." + fileName;
                }

                // install service
                ServiceCommunicator.InstallService(Path.Combine(deployPath, fileName + ".exe"));

                // setting delayed start
                Shell.ExecuteShellCommand("sc", "config \"" + (name ?? string.Empty).Replace("\"", string.Empty) + "\" " + "start=delayed-auto obj=LocalSystem password= \"\"");
            }
        }


        /// <summary>
        /// Unlike InstallComponent, this method does not call the base install and does not clean
        /// or copy package files.
        /// </summary>
        public void  InstallConfig(Guid installationComponentId, Component component)
        {
            string deployRootPath = null;

            if (!string.IsNullOrWhiteSpace(component.DeployRootPath))
            {
                // deploy root path provided with the request
                deployRootPath = component.DeployRootPath;
            }
            else
            {
                // wasn't provided with the request, get from the settings
                deployRootPath = ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.Services.RootPath")
                    ? ComponentConfigurator.Instance.Settings["Deploy.Services.RootPath"]
                    : null;
                if (string.IsNullOrWhiteSpace(deployRootPath))
                {
                    throw new HandledException("Setting 'Deploy.Services.RootPath' was not found in database.");
                }
            }

            string serviceName;
            ComponentConfigurator.Instance.Settings.TryGetValue(
                component.Name + ".ServiceName",
                out serviceName);
            string name = serviceName ?? component.DeployName;

            bool isInstalled = ServiceCommunicator.IsServiceInstalled(name);

            ServiceCommunicator sc = new ServiceCommunicator(name);

            // stop service if exists
            if (isInstalled)
            {
                if (sc.GetStatus() != ServiceControllerStatus.Stopped)
                {
                    WindowsServicesHelper.StopService(name);
                }
            }else
            {
                // A missing service ends the call before any configuration file is copied.
                throw new HandledException($"The service '{name}' is not installed!");
            }
            
            string deployPath = deployRootPath;
            if (!string.IsNullOrWhiteSpace(component.DeployRelativePath))
            {
                deployPath = Path.Combine(deployPath, component.DeployRelativePath);
            }

            // The configuration files are looked up by installationComponentId in the database
            // reached through the inherited connection string.
            var configurationFiles = new InstallationRepository(this.ConnectionString).GetConfigurationFiles(installationComponentId);
            this.CopyConfigurationFiles(component.PackagePath, deployPath, configurationFiles);
        }
    }

}
