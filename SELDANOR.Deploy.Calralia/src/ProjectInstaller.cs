/*
 * Registers the deployment agent as a Windows service for installer tools. The constructor adds a
 * service installer whose name comes from configuration, plus a process installer that runs the
 * service as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using SELDANOR.WindowsServices;

namespace SELDANOR.Deploy.Calralia
{
    /// <summary>
    /// RunInstaller(true) lets installation utilities discover and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Constructors (1) 

        public ProjectInstaller()
        {
            InitializeComponent();
            // The name is read through ServicesManager, with this type as the lookup context for
            // its configuration.
            string serviceName = ServicesManager.GetConfigurationValue("ServiceName", typeof(ProjectInstaller));
            this.Installers.Add(ServicesManager.GetServiceInstaller(typeof(ProjectInstaller), serviceName));
            this.Installers.Add(ServicesManager.GetServiceProcessInstaller(ServiceAccount.LocalSystem));
        }

        #endregion Constructors 

        #region Fields (1) 

        private IContainer components;

        #endregion Fields 

        #region Methods (2) 

        // Protected Methods (1) 

        protected override void Dispose(bool disposing)
        {
            // Disposes the container only on explicit disposal, not when called from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        // Private Methods (1) 

        private void InitializeComponent()
        {
            this.components = new Container();
        }

        #endregion Methods 
    }
}
