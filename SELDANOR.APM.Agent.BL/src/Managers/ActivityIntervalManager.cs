/*
 * Routes start and send requests for activity tracking through two events that the constructor
 * wires to this class's own handlers. The start path hands the interval time to the tracker
 * manager's TrackActivities. The send path returns the first unsent interval from the tracker's
 * list and flags it as sent, so repeated calls walk the list in order.
 */
using SELDANOR.APM.Agent.BL.Managers;
using SELDANOR.Platform.Entities.ActivityTracker;
using System;
using System.Linq;

namespace SELDANOR.APM.Agent.BL.Managers
{
    public class ActivityIntervalManager
    {
        public delegate void StartEvent(object sender, ActivityIntervalEventsArgs arg);

        public event StartEvent OnStartEvent;

        public delegate ActivityInterval SendEvent(object sender, ActivityIntervalEventsArgs arg);

        public event SendEvent OnSendEvent;

        public ActivityIntervalManager()
        {
            // Without these subscriptions the raise methods would invoke null delegates and throw.
            this.OnStartEvent += ActivityIntervalEvents_OnStartEvent;
            this.OnSendEvent += ActivityIntervalEvents_OnSendEvent;
        }

        public void ActivityIntervalEvents_OnStartEvent(object sender, ActivityIntervalEventsArgs args)
        {
            (sender as ActivityTrackerManager).TrackActivities(args.ActivityIntervalTime);
        }
        public ActivityInterval ActivityIntervalEvents_OnSendEvent(object sender, ActivityIntervalEventsArgs args)
        {
            var activityTrackerManager = sender as ActivityTrackerManager;

            // When the list is empty or every entry is already sent, null is returned and nothing
            // is marked.
            var activityInterval = activityTrackerManager.ActivityIntervalList.FirstOrDefault(el => !el.IsSent);

            if (activityInterval != null)
            {
                // With two unsent entries, the first call returns the first entry, the second call
                // returns the second, and a third call returns null.
                activityTrackerManager.ActivityIntervalList.FirstOrDefault(el => !el.IsSent).IsSent = true;
            }

            return activityInterval;
        }



        public void RaiseStartEvent(ActivityTrackerManager activityTrackerManager, Int32 trackingIntervalTime)
        {
            ActivityIntervalEventsArgs args = new ActivityIntervalEventsArgs(trackingIntervalTime);
            OnStartEvent(activityTrackerManager, args);
        }

        public ActivityInterval RaiseSendEvent(ActivityTrackerManager activityTrackerManager)
        {
            // The caller receives whatever value the subscribed handler returns.
            return OnSendEvent(activityTrackerManager, EventArgs.Empty as ActivityIntervalEventsArgs);
        }

    }
}
