/*
 * Gathers software snapshots of the local machine: environment variables, startup commands, event
 * log entries and scheduled jobs, each turned into a list of platform entities. The WMI readers
 * dispose their searcher and result collection through using blocks. The scheduled-job reader
 * converts WMI datetime strings through ToDateTime. No method here catches exceptions, so errors
 * reach the caller, and an empty source gives null instead of an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Software;

namespace SELDANOR.APM.Agent.BL.InfoRetrievers
{
	public class SoftwareMetricsRetriever	: BaseInfoRetriever
	{
		public SoftwareMetricsRetriever()
		{
		}
		public List<EnvironmentVariable> GetEnvironmentVariables()
		{
			List<EnvironmentVariable> environmentvariables = new List<EnvironmentVariable>();
			IDictionary environmentvars = Environment.GetEnvironmentVariables();
			if(environmentvars == null || environmentvars.Count == 0) return null;							
			foreach (DictionaryEntry env in environmentvars)
			{
				// Keys and values are both turned into strings with ToString.
				EnvironmentVariable environmentvariable = new EnvironmentVariable(env.Key.ToString(), env.Value.ToString());
				environmentvariables.Add(environmentvariable);
			}
			return environmentvariables;
		}
		public List<StartupProgram> GetStartupPrograms()
        {
            List<StartupProgram> startupprograms = new List<StartupProgram>();
            using (ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_StartupCommand"))
            using (ManagementObjectCollection queryCollection = query.Get())
            {
                // Returning from inside the using blocks still disposes the searcher and the
                // collection.
                if(queryCollection == null || queryCollection.Count == 0) return null;
                foreach (ManagementObject mo in queryCollection)
                {
                    StartupProgram startupprogram = new StartupProgram(mo["Name"] as string, mo["Command"] as string, mo["Description"] as string, mo["Location"] as string, mo["User"] as string);
                    startupprograms.Add(startupprogram);
                }
            }
			return startupprograms;
		}
		public List<WindowsEvent> GetWindowsEvents()
		{
			List<WindowsEvent> windowsevents = new List<WindowsEvent>();
			EventLog[] logs = EventLog.GetEventLogs();
			if(logs == null || logs.Length == 0) return null;
			foreach(var log in logs)
			{
				// Each log is disposed once its entries have been read.
				using (log)
				{
					// Every entry of every log is copied, so the list grows with the combined size
					// of all event logs on the machine.
					foreach(EventLogEntry entry in log.Entries)
					{
						WindowsEvent windowsevent = new WindowsEvent(entry.InstanceId, entry.EntryType.ToString(), entry.Message, entry.Source, entry.UserName, entry.TimeWritten, entry.MachineName, entry.Category);
						windowsevents.Add(windowsevent);
					}
				}
			}
			return windowsevents;			
		}
		public List<WindowsTask> GetWindowsTasks()
		{
			List<WindowsTask> windowstasks = new List<WindowsTask>();
			using (ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_ScheduledJob"))
			using (ManagementObjectCollection queryCollection = query.Get())
			{
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					// Missing fields default to 0 or DateTime.MinValue rather than null. JobId is a
					// uint32 and the times are WMI datetime strings.
					WindowsTask windowstask = new WindowsTask((int)(mo["JobId"] as uint? ?? 0),
															  mo["Name"] as string,
															  mo["Command"] as string,
															  mo["Description"] as string,
															  mo["JobStatus"] as string,
															  ToDateTime(mo["ElapsedTime"]),
															  ToDateTime(mo["InstallDate"]),
															  ToDateTime(mo["StartTime"]),
															  mo["Notify"] as string,
															  mo["Owner"] as string);
					windowstasks.Add(windowstask);
				}
			}
			return windowstasks;
		}
		/// <summary>
		/// A WMI datetime is "yyyyMMddHHmmss.ffffff" and the UTC offset in minutes, e.g.
		/// "20240101120000.000000+120"; a value that does not read so (StartTime's "********" date,
		/// an interval) gives DateTime.MinValue.
		/// </summary>
		private static DateTime ToDateTime(object value)
		{
			var text = value as string;
			DateTime date;
			int offset;
			// A valid value needs 21 characters of date and time plus at least one character for
			// the offset. The date part is parsed with the invariant culture, and the rest is
			// parsed as a signed integer.
			if (text == null || text.Length < 22 || !DateTime.TryParseExact(text.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
				|| !int.TryParse(text.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset))
				return default(DateTime);
			// Subtracting the offset reaches UTC, so 12:00 with +120 becomes 10:00 UTC, which is
			// then converted to the machine's local time.
			return DateTime.SpecifyKind(date.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
		}
	}
}
