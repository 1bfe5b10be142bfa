/*
 * Checks the APM agent's hardware, software and activity readers against the machine the tests run
 * on. Expected values come from Linux /proc and /sys files, from System.Management and from the
 * process environment. The network test depends on the retriever keeping the previous byte count
 * between calls; it shifts that private field through reflection to simulate a large jump. The
 * activity test starts tracking, waits until two intervals exist, and then checks that sending
 * hands them out one at a time, oldest first.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using SELDANOR.APM.Agent.BL;
using SELDANOR.APM.Agent.BL.InfoRetrievers;
using SELDANOR.APM.Agent.BL.Managers;
using Xunit;

namespace SELDANOR.Deploy.Calralia.Tests
{
    public class ApmTests
    {
        [Fact]
        public void GetServerHardware_reads_this_machine()
        {
            var hardware = new AgentManager().GetServerHardware();

            // The reported OS version has to match the kernel release string in /proc, trimmed of
            // its newline.
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), hardware.OperatingSystem.Version);
            // Summing logical processors over all processors must equal the runtime's
            // ProcessorCount.
            Assert.Equal(Environment.ProcessorCount, (int)hardware.Processors.Sum(p => p.NumberOfLogicalProcessors));
        }

        [Fact]
        public void RAM_is_given_in_MB_and_disks_in_whole_GB()
        {
            var retriever = new HardwareInfoRetriever();
            // Each Win32_PhysicalMemory capacity is in bytes.
            var bytes = new ManagementObjectSearcher("Select * from Win32_PhysicalMemory").Get().Cast<ManagementObject>().Select(m => (ulong)m["Capacity"]);
            // Dividing by 1048576 converts bytes to MB, so 8589934592 bytes becomes 8192.
            Assert.Equal(bytes.Select(b => b / 1048576), retriever.GetRAM().Select(r => r.Capacity));

            var disks = retriever.GetHardDisk();
            Assert.NotNull(disks);
            foreach (var disk in disks)
                Assert.Equal(ulong.Parse(File.ReadAllText("/sys/block/" + Path.GetFileName(disk.Name) + "/size")) * 512 / (1UL << 30), disk.Size);
        }

        [Fact]
        public void GetNetwork_reads_the_first_interface_up_in_KB_since_the_previous_call()
        {
            var metrics = new HardwareMetricsRetriever();
            // The first interface that is up is the one GetNetwork is expected to report.
            string name = NetworkInterface.GetAllNetworkInterfaces().First(i => i.OperationalStatus == OperationalStatus.Up).Name;
            // rx_bytes is divided by 1024 to give the same kilobyte unit as KilobytesReceived.
            Func<long> received = () => long.Parse(File.ReadAllText("/sys/class/net/" + name + "/statistics/rx_bytes")) / 1024;

            long before = received();
            // The first call sets the baseline that the next call measures from.
            Assert.Equal(name, metrics.GetNetwork().Name);
            var second = metrics.GetNetwork();
            // The second reading can only cover traffic since the first call, so it lies between 0
            // and the growth seen since before. The +1 allows for integer division rounding.
            Assert.InRange(second.KilobytesReceived, 0, received() - before + 1);

            // More than 2 GB since the previous call.
            var previous = typeof(HardwareMetricsRetriever).GetField("BytesReceived", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Lowering the stored count by 3 GiB makes the next delta grow by 3 × 1024 × 1024 =
            // 3145728 KB.
            previous.SetValue(metrics, (long)previous.GetValue(metrics) - 3L * 1024 * 1024 * 1024);
            // The range starts at 3145728 KB and adds any real traffic plus 1 for rounding, so a
            // result truncated to 32 bits would fall outside it.
            Assert.InRange(metrics.GetNetwork().KilobytesReceived, 3 * 1024 * 1024, 3 * 1024 * 1024 + received() - before + 1);
        }

        [Fact]
        public void GetEnvironmentVariables_gives_the_process_environment()
        {
            // The variable is set on the process, so the retriever has to read the live
            // environment to find it with value "42".
            Environment.SetEnvironmentVariable("APM_TEST_VARIABLE", "42");
            var variable = new SoftwareMetricsRetriever().GetEnvironmentVariables().Single(v => v.Name == "APM_TEST_VARIABLE");
            Assert.Equal("42", variable.Value);
        }

        [Fact]
        public void Send_event_hands_out_the_oldest_unsent_interval_and_marks_only_it_sent()
        {
            var tracker = new ActivityTrackerManager();
            var manager = new ActivityIntervalManager();
            // Before any tracking has started there is no interval, so sending returns null.
            Assert.Null(manager.RaiseSendEvent(tracker));

            manager.RaiseStartEvent(tracker, 1);
            // This polls for up to 100 × 100 ms (10 s) until the tracker holds two intervals.
            for (int i = 0; i < 100 && tracker.ActivityIntervalList.Count < 2; i++)
                Thread.Sleep(100);
            var intervals = tracker.ActivityIntervalList.ToList();

            var sent = manager.RaiseSendEvent(tracker);
            // The oldest interval is handed out first and marked sent, while the second stays
            // unsent.
            Assert.Same(intervals[0], sent);
            Assert.True(sent.IsSent);
            Assert.False(intervals[1].IsSent);
            // Consecutive intervals are contiguous: the first one's end is the second one's start.
            Assert.Equal(sent.EndTime, intervals[1].StartTime);
            // Because the first is already sent, the next send returns the second.
            Assert.Same(intervals[1], manager.RaiseSendEvent(tracker));
        }
    }
}
