using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SELDANOR.Platform.Entities.ActivityTracker
{
    /// <summary>
    /// What ran on the server during one tracking interval: the processor time each process
    /// (by name) used between <see cref="StartTime"/> and <see cref="EndTime"/>.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class ActivityInterval
    {
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public DateTime EndTime { get; set; }

        /// <summary>
        /// Milliseconds of processor time used in the interval, per process name; processes that
        /// used none are left out.
        /// </summary>
        [DataMember] public Dictionary<string, double> ProcessorTime { get; set; }

        /// <summary>
        /// Set by the agent once the interval has been handed out to be sent; not transmitted.
        /// </summary>
        public bool IsSent { get; set; }

        public ActivityInterval()
        {
        }

        public ActivityInterval(DateTime startTime, DateTime endTime, Dictionary<string, double> processorTime)
        {
            this.StartTime = startTime;
            this.EndTime = endTime;
            this.ProcessorTime = processorTime;
        }
    }
}
