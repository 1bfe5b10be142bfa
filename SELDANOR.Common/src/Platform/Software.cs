/*
 * Describes a Windows machine's software state for transfer as WCF data contracts: environment
 * variables, commands run at logon, event log entries and scheduled jobs. Each class is a bag of
 * DataMember properties with no logic. Each has a parameterless constructor and a second one that
 * sets every property in declared order. The serializer calls neither constructor when it reads
 * data, so the full constructor serves only code that builds these objects, and any setup placed
 * in a constructor would be skipped for received instances.
 */
using System;
using System.Runtime.Serialization;

namespace SELDANOR.Platform.Entities.Software
{
    [DataContract(Namespace = "http://services.example")]
    public class EnvironmentVariable
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Value { get; set; }

        /// <summary>
        /// Left empty for code that fills the properties by name; both properties stay null until
        /// set.
        /// </summary>
        public EnvironmentVariable()
        {
        }

        public EnvironmentVariable(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }
    }

    /// <summary>
    /// Win32_StartupCommand: a command run when a user logs on.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class StartupProgram
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Command { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Location { get; set; }
        [DataMember] public string User { get; set; }

        public StartupProgram()
        {
        }

        /// <summary>
        /// Arguments are matched by position and all five are strings, so swapping two still
        /// compiles and silently stores each value in the wrong property.
        /// </summary>
        public StartupProgram(string name, string command, string description, string location, string user)
        {
            this.Name = name;
            this.Command = command;
            this.Description = description;
            this.Location = location;
            this.User = user;
        }
    }

    /// <summary>
    /// One entry of a Windows event log.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class WindowsEvent
    {
        [DataMember] public long InstanceId { get; set; }
        [DataMember] public string EntryType { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string Source { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public DateTime TimeWritten { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public string Category { get; set; }

        /// <summary>
        /// When this constructor is used and nothing else is set, TimeWritten stays
        /// DateTime.MinValue and InstanceId stays zero.
        /// </summary>
        public WindowsEvent()
        {
        }

        public WindowsEvent(long instanceId, string entryType, string message, string source, string userName, DateTime timeWritten, string machineName, string category)
        {
            this.InstanceId = instanceId;
            this.EntryType = entryType;
            this.Message = message;
            this.Source = source;
            this.UserName = userName;
            this.TimeWritten = timeWritten;
            this.MachineName = machineName;
            this.Category = category;
        }
    }

    /// <summary>
    /// Win32_ScheduledJob: a job scheduled with the AT command.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class WindowsTask
    {
        [DataMember] public int JobId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Command { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string JobStatus { get; set; }
        [DataMember] public DateTime ElapsedTime { get; set; }
        [DataMember] public DateTime InstallDate { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public string Notify { get; set; }
        [DataMember] public string Owner { get; set; }

        public WindowsTask()
        {
        }

        /// <summary>
        /// Seven of the ten parameters are strings and three are DateTimes, so a call must keep
        /// this order exactly; the compiler cannot catch two arguments of the same type swapped.
        /// </summary>
        public WindowsTask(int jobId, string name, string command, string description, string jobStatus, DateTime elapsedTime, DateTime installDate, DateTime startTime, string notify, string owner)
        {
            this.JobId = jobId;
            this.Name = name;
            this.Command = command;
            this.Description = description;
            this.JobStatus = jobStatus;
            this.ElapsedTime = elapsedTime;
            this.InstallDate = installDate;
            this.StartTime = startTime;
            this.Notify = notify;
            this.Owner = owner;
        }
    }
}
