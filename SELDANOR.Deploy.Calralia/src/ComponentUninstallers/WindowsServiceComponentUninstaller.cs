/*
 * Stops, unregisters and deletes a Windows service component. The install folder is the
 * component's DeployRootPath, or the Deploy.Services.RootPath setting when that is blank, with
 * DeployRelativePath appended when it is set. The executable path is built from the component name
 * and passed to ServiceCommunicator.UninstallService, and the folder is deleted afterwards. When
 * no service with the component's DeployName is installed, nothing is stopped, unregistered or
 * deleted.
 */
using SELDANOR.Platform.Entities.Deployment;
using System.IO;
using Log = SELDANOR.Logger.Log;
using System.ServiceProcess;
using System.Configuration;
using SELDANOR.WindowsServices;
using System;
using SELDANOR.Common;
using SELDANOR.Data;

namespace SELDANOR.Deploy.Calralia.ComponentUninstallers
{
    public class WindowsServiceComponentUninstaller : BaseComponentUninstaller
    {
        public WindowsServiceComponentUninstaller(SELDANOR.Data.ConnectionData connectionData) : base(connectionData)
        {

        }

        public override void UninstallComponent(Component component)
        {
            string rootPath = null;
            if (!string.IsNullOrWhiteSpace(component.DeployRootPath))
                rootPath = component.DeployRootPath;
            else
            {
                rootPath =
                    ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.Services.RootPath")
                        ? ComponentConfigurator.Instance.Settings["Deploy.Services.RootPath"]
                        : null;
                // The setting is needed only when the component has no root path of its own, and a
                // blank value throws before any service is touched.
                if (string.IsNullOrWhiteSpace(rootPath))
                {
                    throw new HandledException("Setting 'Deploy.Services.RootPath' was not found in database.");
                }
            }
            Log.Info("Uninstalling {0}...", component.Name);

            if (ServiceCommunicator.IsServiceInstalled(component.DeployName))
            {
                // StopService is called only when the service is not already stopped.
                if (new ServiceCommunicator(component.DeployName).GetStatus() != ServiceControllerStatus.Stopped)
                {
                    WindowsServicesHelper.StopService(component.DeployName);
                }

                string serviceFolderPath = rootPath;
                if (!string.IsNullOrWhiteSpace(component.DeployRelativePath))
                {
                    // For example, root D:\Services with relative path "Mailer" gives
                    // D:\Services\Mailer.
                    serviceFolderPath = Path.Combine(serviceFolderPath, component.DeployRelativePath);
                }
                string fileName = component.Name;
                // The executable name gets the "SELDANOR." prefix only when DeployName has it and
                // Name does not. For example, Name "Mailer" with DeployName "SELDANOR.Mailer" gives
                // "SELDANOR.Mailer.exe".
                if (!component.Name.StartsWith("SELDANOR") && component.DeployName.StartsWith("SELDANOR"))
                {
                    fileName = "SELDANOR." + fileName;
                }
                // Continuing the example, this gives D:\Services\Mailer\SELDANOR.Mailer.exe.
                string path = Path.Combine(serviceFolderPath, fileName + ".exe");
                ServiceCommunicator.UninstallService(path);

                // This runs only after UninstallService has been handed the executable path, so
                // the file still exists when the service is unregistered.
                if (Directory.Exists(serviceFolderPath))
                {
                    Log.Info("Deleting files...");
                    Directory.Delete(serviceFolderPath, true);
                    Log.Info("Files deleted.");
                }
            }
            else
            {
                Log.Info("Windows service '{0}' is not installed.", component.DeployName);
            }

            Log.Info("Uninstall finished.");
        }
    }
}
