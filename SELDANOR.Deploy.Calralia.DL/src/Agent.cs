/*
 * Entity for a registered agent, with its IP, creation time, active flag and reported version,
 * plus the components assigned to it and the installation runs it performed.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class Agent
    {
        /// <summary>
        /// Both collections start empty, so a new agent can be given children before its first
        /// save.
        /// </summary>
        public Agent()
        {
            this.AgentComponents = new HashSet<AgentComponent>();
            this.AgentInstallationComponents = new HashSet<AgentInstallationComponent>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string IP { get; set; }
        public System.DateTime DateCreated { get; set; }
        public bool IsActive { get; set; }
        public string CalraliaVersion { get; set; }
    
        public virtual ICollection<AgentComponent> AgentComponents { get; set; }
        public virtual ICollection<AgentInstallationComponent> AgentInstallationComponents { get; set; }
    }
}
