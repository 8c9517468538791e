using System;
using Common;

namespace NetFSTools
{
    // This is a base class for space checkers. It is supposed to be used by
    // checkers that explore cluster space rather than do something useful.
    // Space checkers are simple enough to get started without knowing
    // anything about NetFS.

    // * Inherit from this class.
    // * Provide a mandatory contructor that calls the BaseSpaceCheckerJob contructor,
    //   Notice, that the base class' contructor accepts the number of steps (clusters or whatever)
    //   your class is going to carry out before finishing the job.
    // * Call Emit to emit log messages.
    //
    // When you manually create an instance of your class, don't execute it directly,
    // rather call Start() instead.
    public abstract class BaseSpaceCheckerJob : ReportableThreadJob
    {
        // Log messages
        public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType messageType, String message);
        public enum ESpaceCheckerMessageType : int
        {
            FscmtNotify = 0, FscmtError, FscmtWarning
        }
        // Event to be fired when emitting a message
        public event EmitSpaceCheckerMessageProc OnEmit;
        /// <summary>
        /// Default handler attached to OnEmit by the constructor, so the event always has at least
        /// one subscriber; it does nothing with the message.
        /// </summary>
        protected void DoEmitCheckerMessage(ESpaceCheckerMessageType messageType, String message)
        {
        } //-- DoEmitCheckerMessage
        public delegate void UpdateProgressSpaceChecker(int percent);
        public event UpdateProgressSpaceChecker OnUpdateProgress;
        protected IClusterSpace Space
        {
            get;
        }//-- Space
        /// <summary>
        /// totalActions is the number of steps the job will carry out and is handed to the base job
        /// together with reportPeriod for progress accounting.
        /// </summary>
        protected BaseSpaceCheckerJob(IClusterSpace space, uint totalActions, int reportPeriod) : base(totalActions, reportPeriod)
        {
            // Assigning rather than adding replaces any handler, which is harmless here because
            // nobody can subscribe before the constructor runs.
            OnEmit = DoEmitCheckerMessage;
            Space = space;
        } //-- BaseSpaceCheckerJob
        // This is used normally by derived class to emit log messages
        protected void Emit(ESpaceCheckerMessageType messageType, String message)
        {
            // Raised through SyncronizedCall rather than invoked directly, so handlers are called
            // the way the base job arranges instead of straight from the worker thread.
            SyncronizedCall(OnEmit, messageType, message);
        } //-- Emit
        protected void UpdateProgress(int percent)
        {
            SyncronizedCall(OnUpdateProgress, percent);
        } //-- UpdateProgress
        /// <summary>
        /// Progress is forwarded as an int percentage and only when someone listens, so a job with
        /// no progress subscriber pays nothing beyond the base bookkeeping.
        /// </summary>
        protected override void SetupPercent(uint percent)
        {
            base.SetupPercent(percent);
            if (OnUpdateProgress != null)
            {
                UpdateProgress((int)percent);
            }
        } //-- SetupPercent

        /// <summary>
        /// Entry point for callers; runs the job through the base Start with a null argument
        /// instead of executing it directly.
        /// </summary>
        public void Start()
        {
            Start(null);
        }
    }
}
