using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.ActivityTracker;

namespace SELDANOR.APM.Agent.BL.Managers
{
    /// <summary>
    /// Arguments of the activity interval events: the length of a tracking interval, in seconds.
    /// </summary>
    public class ActivityIntervalEventsArgs : EventArgs
    {
        public int ActivityIntervalTime { get; private set; }

        public ActivityIntervalEventsArgs(int activityIntervalTime)
        {
            this.ActivityIntervalTime = activityIntervalTime;
        }
    }

    /// <summary>
    /// Records, interval after interval, how much processor time each process on the server
    /// used. Closed intervals are queued in <see cref="ActivityIntervalList"/> in time order
    /// until they have been marked sent.
    /// </summary>
    public class ActivityTrackerManager
    {
        /// <summary>
        /// A process as seen at one sampling: the start time tells a reused process id apart.
        /// </summary>
        private class ProcessSample
        {
            public string Name;
            public DateTime StartTime;
            public TimeSpan ProcessorTime;
        }

        private readonly ConcurrentQueue<ActivityInterval> activityIntervals = new ConcurrentQueue<ActivityInterval>();
        private readonly object trackingLock = new object();
        private Timer timer;
        private int generation;
        private DateTime intervalStart;
        private Dictionary<int, ProcessSample> lastSample;

        /// <summary>
        /// The closed intervals, oldest first. Enumerating gives a snapshot, so it is safe while
        /// tracking adds intervals; intervals already marked sent are dropped from the front
        /// when the next interval closes.
        /// </summary>
        public IReadOnlyCollection<ActivityInterval> ActivityIntervalList
        {
            get { return this.activityIntervals; }
        }

        /// <summary>
        /// Starts tracking in the background: from now on an interval is closed and queued every
        /// <paramref name="activityIntervalTime"/> seconds. Calling it again restarts tracking
        /// with the new length; intervals already queued are kept.
        /// </summary>
        public void TrackActivities(int activityIntervalTime)
        {
            if (activityIntervalTime <= 0)
                throw new ArgumentOutOfRangeException("activityIntervalTime", activityIntervalTime, "The activity interval must be at least one second.");

            var period = TimeSpan.FromSeconds(activityIntervalTime);
            lock (this.trackingLock)
            {
                if (this.timer != null)
                    this.timer.Dispose();
                // A callback of the replaced timer that is already under way sees a stale
                // generation and does nothing.
                this.generation++;
                this.intervalStart = DateTime.Now;
                this.lastSample = TakeSample();
                this.timer = new Timer(CloseInterval, this.generation, period, period);
            }
        }

        private void CloseInterval(object state)
        {
            try
            {
                lock (this.trackingLock)
                {
                    if ((int)state != this.generation)
                        return;

                    var end = DateTime.Now;
                    var sample = TakeSample();
                    var processorTime = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var current in sample)
                    {
                        // A process started during the interval counts all of its processor time.
                        ProcessSample previous;
                        var before = this.lastSample.TryGetValue(current.Key, out previous) && previous.StartTime == current.Value.StartTime
                            ? previous.ProcessorTime
                            : TimeSpan.Zero;
                        var used = (current.Value.ProcessorTime - before).TotalMilliseconds;
                        if (used <= 0)
                            continue;
                        double total;
                        processorTime.TryGetValue(current.Value.Name, out total);
                        processorTime[current.Value.Name] = total + used;
                    }

                    ActivityInterval head;
                    while (this.activityIntervals.TryPeek(out head) && head.IsSent)
                        this.activityIntervals.TryDequeue(out head);
                    this.activityIntervals.Enqueue(new ActivityInterval(this.intervalStart, end, processorTime));

                    this.intervalStart = end;
                    this.lastSample = sample;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Processor time used so far by every process that can be read; processes that cannot
        /// (access denied, or exited meanwhile) are left out.
        /// </summary>
        private static Dictionary<int, ProcessSample> TakeSample()
        {
            var sample = new Dictionary<int, ProcessSample>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        sample[process.Id] = new ProcessSample
                        {
                            Name = process.ProcessName,
                            StartTime = process.StartTime,
                            ProcessorTime = process.TotalProcessorTime
                        };
                    }
                    catch (Exception)
                    {
                        // Not readable by this account, or gone: it is not tracked.
                    }
                }
            }
            return sample;
        }
    }
}
