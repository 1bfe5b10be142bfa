/*
 * Name/value setting that belongs to one AgentComponent; AgentComponentSettingsRepository reads
 * the row named SendCommandUrl from here.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class AgentComponentSetting
    {
        public System.Guid Id { get; set; }
        public System.Guid AgentComponentId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    
        public virtual AgentComponent AgentComponent { get; set; }
    }
}
