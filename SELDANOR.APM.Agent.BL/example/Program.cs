// Example of the APM library: prints each reading of the retrievers and runs one activity
// interval through ActivityIntervalManager's start and send events.
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using SELDANOR.APM.Agent.BL.InfoRetrievers;
using SELDANOR.APM.Agent.BL.Managers;

namespace SELDANOR.APM.Agent.BL.Example
{
    internal static class Program
    {
        private static void Main()
        {
            var info = new HardwareInfoRetriever();
            Show("OperatingSystem", info.GetOperatingSystem());
            Show("ComputerSystem", info.GetComputerSystem());
            Show("Bios", info.GetBios());
            Show("Processors", info.GetProcessors());
            Show("MotherBoard", info.GetMotherBoard());
            Show("RAM (MB)", info.GetRAM());
            Show("PageFile (MB)", info.GetPageFile());
            Show("HardDisks (GB)", info.GetHardDisk());
            Show("VideoCard", info.GetVideoCard());
            Show("NetworkAdapters", info.GetNetworkAdapter());

            var metrics = new HardwareMetricsRetriever();
            Show("CPU % (first sample)", metrics.GetCPU());
            // The CPU counter is kept between calls, so this pause gives the second reading a one
            // second window to measure; the first has no earlier sample to compare with.
            Thread.Sleep(1000);
            Show("CPU % (after 1 s)", metrics.GetCPU());
            Show("RAM used %", metrics.GetRAM());
            Show("HardDisk", metrics.GetHardDisk());
            Show("LogicalDisks", metrics.GetLogicalDisk());
            Show("Network (KB since last call)", metrics.GetNetwork());
            Show("UpTime", metrics.GetUpTime());
            Show("CPUTemperature (C)", metrics.GetCPUTemperature());
            Show("HardDiskTemperatures", metrics.GetHardDiskTemperature());
            Show("HardwareTemperatures", metrics.GetHardwareTemperatures());

            var software = new SoftwareMetricsRetriever();
            var variables = software.GetEnvironmentVariables();
            // The list is null when the environment is empty; with no HOME variable, Describe
            // prints "null".
            Console.WriteLine("EnvironmentVariables: " + (variables == null ? "null" : variables.Count + ", e.g. " + Describe(variables.FirstOrDefault(v => v.Name == "HOME"))));
            Show("StartupPrograms", software.GetStartupPrograms());
            Show("WindowsEvents", software.GetWindowsEvents());
            Show("WindowsTasks", software.GetWindowsTasks());

            var tracker = new ActivityTrackerManager();
            var intervals = new ActivityIntervalManager();
            intervals.RaiseStartEvent(tracker, 1);
            Console.WriteLine("Start event raised: tracking 1 s intervals");
            // With 1 s intervals, waiting 2.5 s lets the timer close two intervals, at about 1 s
            // and 2 s, before the send.
            Thread.Sleep(2500);
            // Sending marks only the oldest unsent interval, so with two queued the counts below
            // usually read 1 of 2.
            var sent = intervals.RaiseSendEvent(tracker);
            if (sent == null)
                Console.WriteLine("Send event: no interval");
            else
                Console.WriteLine("Send event: {0:HH:mm:ss.fff}-{1:HH:mm:ss.fff}, busiest {2}; {3} of {4} intervals sent",
                    sent.StartTime, sent.EndTime,
                    string.Join(", ", sent.ProcessorTime.OrderByDescending(p => p.Value).Take(3).Select(p => p.Key + " " + p.Value + " ms")),
                    tracker.ActivityIntervalList.Count(i => i.IsSent), tracker.ActivityIntervalList.Count);
        }

        private static void Show(string title, object value)
        {
            var list = value as IEnumerable;
            // Strings are enumerable as characters, so they are excluded here and printed whole.
            if (list != null && !(value is string))
            {
                var items = list.Cast<object>().ToList();
                Console.WriteLine(title + ": " + items.Count);
                foreach (var item in items)
                    Console.WriteLine("  " + Describe(item));
            }
            else
                Console.WriteLine(title + ": " + Describe(value));
        }

        private static string Describe(object value)
        {
            // Strings are not reflected, because GetValue cannot read their Chars indexer without
            // an index. TimeSpan prints as its text instead of every component.
            if (value == null || value is string || value is TimeSpan)
                return value == null ? "null" : value.ToString();
            // Only one level deep: nested objects print through their own ToString.
            return string.Join(", ", value.GetType().GetProperties().Select(p =>
            {
                var v = p.GetValue(value);
                var list = v as IEnumerable;
                return p.Name + "=" + (v == null ? "null" : list != null && !(v is string) ? "[" + string.Join(" ", list.Cast<object>()) + "]" : v.ToString());
            }));
        }
    }
}
