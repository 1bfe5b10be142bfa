/*
 * A static logging front over log4net. The static constructor configures log4net from XML
 * configuration once and takes one logger named "SELDANOR". Every level method writes to that
 * logger and then echoes the same text to the console when OutputToConsole is set. The formatted
 * and JSON overloads build a string and end in the plain Info call. LogEntry and LogEntriesKeeper
 * are a separate in-memory list of timestamped messages that Log itself never fills.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using log4net;
using log4net.Config;
using Newtonsoft.Json;

namespace SELDANOR.Logger
{
    /// <summary>
    /// Info is an alias of Information, both 0, so the two compare equal.
    /// </summary>
    public enum LogEntryTypes
    {
        Information = 0,
        Info = Information,
        Warning = 1,
        Error = 2
    }

    /// <summary>
    /// The program's log, over log4net configured from the application's configuration file.
    /// </summary>
    public static class Log
    {
        private static readonly ILog log;

        /// <summary>
        /// Runs once, on the first use of any member of Log, including setting OutputToConsole.
        /// </summary>
        static Log()
        {
            XmlConfigurator.Configure();
            log = LogManager.GetLogger("SELDANOR");
        }

        /// <summary>
        /// When set, every entry is also written to the console.
        /// </summary>
        public static bool OutputToConsole { get; set; }

        public static void SetProperty(string name, object value)
        {
            // Global context is process-wide, so the value shows in entries from every thread from
            // now on. A second call with the same name replaces it.
            GlobalContext.Properties[name] = value;
        }

        public static void Debug(string message)
        {
            // The console echo does not depend on log4net's level filter, so a Debug message that
            // log4net drops still reaches the console.
            log.Debug(message);
            ToConsole(message);
        }

        public static void Info(string message)
        {
            log.Info(message);
            ToConsole(message);
        }

        public static void Info(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        /// <summary>
        /// Logs the format with each argument serialised to JSON.
        /// </summary>
        public static void InfoSerialized(string format, params object[] args)
        {
            var serialized = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is serialised on its own, so a string "ab" is logged with its
                // quotes and a null argument becomes null.
                serialized[i] = JsonConvert.SerializeObject(args[i]);
            }
            Info(format, serialized);
        }

        public static void Warn(string message)
        {
            log.Warn(message);
            ToConsole(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
            ToConsole(message);
        }

        public static void Error(Exception ex)
        {
            log.Error(ex.Message, ex);
            ToConsole(ex.ToString());
        }

        private static void ToConsole(string message)
        {
            if (OutputToConsole)
            {
                Console.WriteLine(message);
            }
        }
    }

    [DataContract(Namespace = "http://services.example")]
    public class LogEntry
    {
        [DataMember] public DateTime Date { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public LogEntryTypes Type { get; set; }
    }

    /// <summary>
    /// Keeps the log entries of one task in the order they were added.
    /// </summary>
    public class LogEntriesKeeper
    {
        public List<LogEntry> Entries { get; private set; } = new List<LogEntry>();

        public void AddLog(string message, LogEntryTypes type)
        {
            Entries.Add(new LogEntry { Date = DateTime.Now, Message = message, Type = type });
        }
    }
}
