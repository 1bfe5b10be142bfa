using SELDANOR.Platform.Entities.Deployment;

namespace SELDANOR.Deploy.Calralia.ComponentUninstallers
{
    /// <summary>
    /// Base Uninstaller for all different component types
    /// </summary>
    public abstract class BaseComponentUninstaller : BaseManager
    {
        /// <summary>
        /// Uninstalls the component
        /// </summary>
        /// <param name="component">The component to be uninstalled</param>
        public abstract void UninstallComponent(Component component);

        /// <summary>
        /// Creates a new BaseComponentUninstaller
        /// </summary>
        /// <param name="connectionData">current connection datta</param>
        public BaseComponentUninstaller(SELDANOR.Data.ConnectionData connectionData) : base(connectionData) { }
    }
}
