/*
 * One component taken into an Installation at a given version. It ties the agents' runs,
 * configuration files, items, platform applications and settings to that component and
 * installation.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class InstallationComponent
    {
        /// <summary>
        /// All five collections start empty, so related rows can be attached before the first save.
        /// </summary>
        public InstallationComponent()
        {
            this.AgentInstallationComponents = new HashSet<AgentInstallationComponent>();
            this.InstallationComponentConfigurationFiles = new HashSet<InstallationComponentConfigurationFile>();
            this.InstallationComponentItems = new HashSet<InstallationComponentItem>();
            this.InstallationComponentPlatformApplications = new HashSet<InstallationComponentPlatformApplication>();
            this.InstallationComponentSettings = new HashSet<InstallationComponentSetting>();
        }
    
        public System.Guid Id { get; set; }
        public System.Guid InstallationId { get; set; }
        public System.Guid ComponentId { get; set; }
        public string Version { get; set; }
    
        public virtual ICollection<AgentInstallationComponent> AgentInstallationComponents { get; set; }
        public virtual Component Component { get; set; }
        public virtual ICollection<InstallationComponentConfigurationFile> InstallationComponentConfigurationFiles { get; set; }
        public virtual ICollection<InstallationComponentItem> InstallationComponentItems { get; set; }
        public virtual ICollection<InstallationComponentPlatformApplication> InstallationComponentPlatformApplications { get; set; }
        public virtual Installation Installation { get; set; }
        /// <summary>
        /// These settings, keyed by Code, are the overrides that ComponentsRepository.GetSettings
        /// applies over the component's defaults when it is given an agent installation run id.
        /// </summary>
        public virtual ICollection<InstallationComponentSetting> InstallationComponentSettings { get; set; }
    }
}
