/*
 * Log line for an Installation, with time, message, numeric Type and Tags under a long key, shaped
 * like AgentInstallationComponentsLog but at installation level.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class InstallationLog
    {
        public long Id { get; set; }
        public System.Guid InstallationId { get; set; }
        public System.DateTime Date { get; set; }
        public string Message { get; set; }
        public int Type { get; set; }
        public string Tags { get; set; }
    
        public virtual Installation Installation { get; set; }
    }
}
