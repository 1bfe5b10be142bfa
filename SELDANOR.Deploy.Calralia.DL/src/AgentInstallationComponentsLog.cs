/*
 * Log line written for one agent installation run, with time, message, numeric Type and a Tags
 * string, under a long key instead of a Guid.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class AgentInstallationComponentsLog
    {
        public long Id { get; set; }
        public System.Guid AgentInstallationComponentId { get; set; }
        public System.DateTime Date { get; set; }
        public string Message { get; set; }
        public int Type { get; set; }
        public string Tags { get; set; }
    
        public virtual AgentInstallationComponent AgentInstallationComponent { get; set; }
    }
}
