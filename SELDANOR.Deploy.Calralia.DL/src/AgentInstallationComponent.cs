/*
 * Record of one agent running one installation component, with the version it had, a start time,
 * an optional end time, a success flag and its log lines.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class AgentInstallationComponent
    {
        public AgentInstallationComponent()
        {
            this.AgentInstallationComponentsLogs = new HashSet<AgentInstallationComponentsLog>();
        }
    
        /// <summary>
        /// AgentsRepository.GetAgentId and ComponentsRepository.GetSettings both look rows up by
        /// this Id.
        /// </summary>
        public System.Guid Id { get; set; }
        public System.Guid AgentId { get; set; }
        public System.Guid InstallationComponentId { get; set; }
        public string CurrentVersion { get; set; }
        public System.DateTime StartDate { get; set; }
        public Nullable<System.DateTime> EndDate { get; set; }
        public bool Success { get; set; }
    
        public virtual Agent Agent { get; set; }
        public virtual ICollection<AgentInstallationComponentsLog> AgentInstallationComponentsLogs { get; set; }
        public virtual InstallationComponent InstallationComponent { get; set; }
    }
}
