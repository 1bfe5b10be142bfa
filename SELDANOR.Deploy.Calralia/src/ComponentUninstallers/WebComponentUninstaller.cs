/*
 * Removes a web component from the IIS root site named by a configuration setting.
 * UninstallComponent throws when that setting is blank and returns early when the site no longer
 * exists. Otherwise it removes the IIS application at the component's relative path if there is
 * one, then deletes the matching folder under the site's physical path.
 */
using System.IO;
using SELDANOR.Platform.Entities.Deployment;
using Log = SELDANOR.Logger.Log;
using IIS = SELDANOR.IIS.IISManager;
using System.Configuration;
using SELDANOR.IIS;
using SELDANOR.Common;
using SELDANOR.Data;

namespace SELDANOR.Deploy.Calralia.ComponentUninstallers
{
    public class WebComponentUninstaller : BaseComponentUninstaller
    {
        public WebComponentUninstaller(SELDANOR.Data.ConnectionData connectionData) : base(connectionData)
        {
        }

        public override void UninstallComponent(Component component)
        {
            // The root site name must come from the Deploy.IIS.RootSite setting. A blank
            // value stops the uninstall before anything is removed.
            string siteName =
                ComponentConfigurator.Instance.Settings.ContainsKey("Deploy.IIS.RootSite")
                    ? ComponentConfigurator.Instance.Settings["Deploy.IIS.RootSite"]
                    : null;
            if (string.IsNullOrWhiteSpace(siteName))
            {
                throw new HandledException("Setting 'Deploy.IISManager.RootSite' was not found in database.");
            }
            Log.Info("Uninstalling {0}...", component.Name);

            // When the site itself is gone, the method returns here, so neither the IIS
            // application nor any leftover folder is touched.
            if (!IISManager.ExistsSite(siteName))
            {
                Log.Info("Site '{0}' no longer exists.", siteName);
                return;
            }

            if (IISManager.ExistsApplication(siteName, component.DeployRelativePath))
            {
                Log.Info("Removing IIS application...");
                IISManager.RemoveApplication(siteName, component.DeployRelativePath);
                Log.Info("IIS application removed.");
            }
            else
            {
                Log.Info("IIS application does not exist.");
            }

            // Forward slashes become backslashes after combining, so a site path of D:\Sites\Root
            // with "apps/hr" gives D:\Sites\Root\apps\hr.
            string siteDirectory = Path.Combine(IISManager.GetSitePhysicalPath(siteName), component.DeployRelativePath).Replace("/", "\\");
            if (System.IO.Directory.Exists(siteDirectory))
            {
                Log.Info("Deleting files...");
                // The recursive delete removes the folder and everything in it, and it runs even
                // when no IIS application existed for that path.
                System.IO.Directory.Delete(siteDirectory, true);
                Log.Info("Files deleted.");
            }

            Log.Info("Uninstall finished.");
        }
    }
}
