using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SELDANOR.Logger;

namespace SELDANOR.Platform.Entities.Tasks
{
    public enum TaskStatus
    {
        Pending = 0,
        Running = 1,
        Completed = 2,
        Failed = 3
    }

    /// <summary>
    /// A long-running job of the database service, with its parameters and its log (kept from
    /// the start, so that the job and a status poll never each make one).
    /// </summary>
    public class Task
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public Guid Id { get; set; }
        public TaskStatus Status { get; set; }
        public LogEntriesKeeper LogEntries { get; set; } = new LogEntriesKeeper();

        public void SetParameter(string name, string value)
        {
            lock (parameters)
            {
                parameters[name] = value;
            }
        }

        public string GetParameter(string name)
        {
            lock (parameters)
            {
                string value;
                return parameters.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    /// <summary>
    /// A task's status and its log entries from a given index on.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class TaskProgress
    {
        [DataMember] public Guid TaskId { get; set; }
        [DataMember] public TaskStatus Status { get; set; }
        [DataMember] public List<LogEntry> Logs { get; set; }
    }
}
