/*
 * Link entity placing one Component on one Agent, with the deployed version, the deploy root and
 * relative paths, and an active flag. It owns per-agent settings and the command batch steps
 * addressed to it.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class AgentComponent
    {
        public AgentComponent()
        {
            this.AgentComponentSettings = new HashSet<AgentComponentSetting>();
            this.CommandBatchesSteps = new HashSet<CommandBatchesStep>();
        }
    
        /// <summary>
        /// AgentComponentSettingsRepository and CommandBatchesStepsRepository both filter on this
        /// Id, through the AgentComponentId foreign key of their rows.
        /// </summary>
        public System.Guid Id { get; set; }
        public System.Guid AgentId { get; set; }
        public System.Guid ComponentId { get; set; }
        public string Version { get; set; }
        public string DeployRelativePath { get; set; }
        public bool IsActive { get; set; }
        public string DeployRootPath { get; set; }
    
        public virtual Agent Agent { get; set; }
        public virtual Component Component { get; set; }
        public virtual ICollection<AgentComponentSetting> AgentComponentSettings { get; set; }
        public virtual ICollection<CommandBatchesStep> CommandBatchesSteps { get; set; }
    }
}
