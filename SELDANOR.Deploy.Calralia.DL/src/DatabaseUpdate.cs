/*
 * Record of one database update attempt: version, time applied, success flag, error text and
 * whether a DacPac was used.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class DatabaseUpdate
    {
        public System.Guid Id { get; set; }
        public string Version { get; set; }
        public System.DateTime DateApplied { get; set; }
        public bool IsSuccess { get; set; }
        public string Error { get; set; }
        public bool UsedDacPac { get; set; }
    }
}
