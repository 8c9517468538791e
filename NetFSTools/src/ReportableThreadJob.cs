/*
 * Extends the managed thread job with progress reporting: a fixed count of actions, the current
 * action's name and percent, and an optional timer that raises OnReportNotify every reportPeriod
 * milliseconds while the job runs. The timer is enabled on start and disabled on finish, after one
 * last notification. Each tick also adds the interval to MillisecondsPassed.
 */
using System;
using Common;
using System.Threading;
using System.Timers;

namespace NetFSTools
{
    public abstract class ReportableThreadJob : ManagableThreadJob
    {
        private string __CurrentActionName;
        private uint __CurrentAction;
        private uint __TotalActions;
        private uint __CurrentActionPercent;

        public delegate void OnReportNotifyProc(ReportableThreadJob sender);

        public event OnReportNotifyProc OnReportNotify;

        public ReportableThreadJob(uint totalActions, int reportPeriod)
            : base(false)
        {
            __CurrentActionName = Common.Str.Get("ReportableThreadJob_ActionName_Initialized");
            __TotalActions = totalActions;
            __CurrentAction = 0;
            __CurrentActionPercent = 0;

            // A period of zero or less creates no timer, leaves OnReportNotify unassigned and
            // makes ReportPeriod return -1.
            if (reportPeriod > 0)
            {
                __ReportTimer = new System.Timers.Timer();
                OnReportNotify = DoOnReportNotify;
                __ReportTimer.Interval = reportPeriod;
                __ReportTimer.Elapsed += __ReportTimer_Elapsed;
            }
        }

        void __ReportTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
           // The total is ticks times the interval, not measured time: four ticks at 500 ms give
           // 2000.
           __MillisecondsPassed += (long)__ReportTimer.Interval;
           if (OnReportNotify != null)
                SyncronizedCall(OnReportNotify, this);
        }

        private long __MillisecondsPassed = 0;

        public long MillisecondsPassed
        {
            get { return __MillisecondsPassed; }
        }



        System.Timers.Timer __ReportTimer;

        public int ReportPeriod
        {
            get 
            {
                if (__ReportTimer == null)
                    return -1;
                return (int)__ReportTimer.Interval;
            }
       
        }


        protected override void DoOnFinish(ManagableThreadJob job)
        {
            // The final notification is raised before the base finish handling and before the
            // timer is disabled.
            if (OnReportNotify != null)
                OnReportNotify(this);
            base.DoOnFinish(job);
            if (__ReportTimer != null)
                __ReportTimer.Enabled = false;
        }

        protected override void DoOnStart(ManagableThreadJob job)
        {
            base.DoOnStart(job);
            if (__ReportTimer != null)
                __ReportTimer.Enabled = true;

        }

        protected void DoOnReportNotify(ReportableThreadJob sender)
        {
            
        }

        public string CurrentActionName
        {
            get { return __CurrentActionName; }

        }

        public uint CurrentActionPercent
        {
            get { return __CurrentActionPercent; }
        }

        public uint TotalActions
        {
            get { return __TotalActions; }
            protected set { __TotalActions = value; }
        }

        public uint CurrentAction
        {
            get { return __CurrentAction; }
        }

        protected void SetupActionAndIncrement(string actionName)
        {
            // With 1 total action, the first call moves CurrentAction from 0 to 1 and a second
            // call throws.
            if(__CurrentAction == __TotalActions)
                throw new InvalidOperationException("Invalid total operations value or invalid action increment");

            __CurrentAction++;
            __CurrentActionName = actionName;
            // The percent restarts at 0 for each new action, and the change is reported at once
            // through a synchronized notify call.
            __CurrentActionPercent = 0;
            SyncronizedCall(OnReportNotify, this);

        }

        /// <summary>
        /// Only stores the value; listeners see it on the next notification.
        /// </summary>
        protected virtual void SetupPercent(uint percent)
        {
            __CurrentActionPercent = percent;
        }
    }
}
