/*
 * Records one database update attempt: its version, time, success flag, error text and whether a
 * DacPac was used.
 */
using System;

namespace SELDANOR.Deploy.Calralia.DacPac.DL
{
    public class DatabaseUpdate
    {
        public Guid Id { get; set; }
        public string Version { get; set; }
        public DateTime DateApplied { get; set; }
        public bool IsSuccess { get; set; }
        public string Error { get; set; }
        public bool UsedDacPac { get; set; }
    }
}
