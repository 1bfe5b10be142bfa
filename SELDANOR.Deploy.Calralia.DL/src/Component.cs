/*
 * Definition of a deployable component, with name, numeric Type, deploy name and relative path,
 * and active flag. It also holds its default settings and every place it is used: agent
 * assignments, installed applications, web components and installation components.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class Component
    {
        /// <summary>
        /// All five collections start empty, so a new component can be related to other rows before
        /// saving.
        /// </summary>
        public Component()
        {
            this.AgentComponents = new HashSet<AgentComponent>();
            this.ComponentSettings = new HashSet<ComponentSetting>();
            this.InstalledApplicationComponents = new HashSet<InstalledApplicationComponent>();
            this.WebComponents = new HashSet<WebComponent>();
            this.InstallationComponents = new HashSet<InstallationComponent>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public short Type { get; set; }
        public string DeployName { get; set; }
        public string DeployRelativePath { get; set; }
        public bool IsActive { get; set; }
    
        public virtual ICollection<AgentComponent> AgentComponents { get; set; }
        /// <summary>
        /// These are the defaults that ComponentsRepository.GetSettings loads before any
        /// installation overrides.
        /// </summary>
        public virtual ICollection<ComponentSetting> ComponentSettings { get; set; }
        public virtual ICollection<InstalledApplicationComponent> InstalledApplicationComponents { get; set; }
        public virtual ICollection<WebComponent> WebComponents { get; set; }
        public virtual ICollection<InstallationComponent> InstallationComponents { get; set; }
    }
}
