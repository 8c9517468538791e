/*
 * Base for background jobs that check an IClusterSpace and report to listeners. Derived jobs call
 * Emit to send notify or warning messages. Progress from ReportableThreadJob's SetupPercent is
 * forwarded to OnUpdateProgress. Both events are dispatched through SyncronizedCall.
 */
using Common;

namespace NetFSTools.Space
{
    public abstract class BaseSpaceCheckerJob : ReportableThreadJob
    {
        public enum ESpaceCheckerMessageType
        {
            FscmtNotify,
            FscmtWarning
        }

        public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType messageType, string message);
        public delegate void UpdateProgressSpaceChecker(int percent);

        public event EmitSpaceCheckerMessageProc OnEmit;
        public event UpdateProgressSpaceChecker OnUpdateProgress;
        protected IClusterSpace Space { get; }

        protected void DoEmitCheckerMessage(ESpaceCheckerMessageType messageType, string message)
        {
        }

        protected BaseSpaceCheckerJob(IClusterSpace space, uint totalActions, int reportPeriod)
            : base(totalActions, reportPeriod)
        {
            // Subscribing this empty handler gives OnEmit a target before any listener attaches,
            // so Emit can hand it to SyncronizedCall; OnUpdateProgress has no such default and is
            // null-checked in SetupPercent.
            OnEmit = DoEmitCheckerMessage;
            Space = space;
        }
        protected virtual void Emit(ESpaceCheckerMessageType messageType, string message)
        {
            SyncronizedCall(OnEmit, messageType, message);
        }

        protected void UpdateProgress(int percent)
        {
            SyncronizedCall(OnUpdateProgress, percent);
        }

        protected override void SetupPercent(uint percent)
        {
            base.SetupPercent(percent);
            // Progress is dispatched only when someone listens, and the percent is cast to int to
            // match the delegate.
            if (OnUpdateProgress != null)
            {
                UpdateProgress((int)percent);
            }
        }

        public void Start()
        {
            Start(null);
        }
    }
}
