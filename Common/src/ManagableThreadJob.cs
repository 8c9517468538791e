using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Common
{
    public enum ManageableThreadJobState
    {
        New,
        Running,
        Paused,
        Finished
    }

    /// <summary>
    /// How the job ended; None while it runs. Stop is set as soon as a stop is asked.
    /// </summary>
    public enum JobCompleteonStatus
    {
        None,
        Complete,
        Stop,
        Error
    }

    /// <summary>
    /// A job whose JobProc runs once on its own thread (or a pool thread). Stop and Pause act only on
    /// classes marked [ManageableJobStopable] / [ManageableJobPausable]; others ignore them. A pause
    /// holds the job at its next EnterPausableSection until Resume or Stop. An exception leaving
    /// JobProc ends the job with status Error and goes to OnUnhandledException.
    /// </summary>
    public abstract class ManagableThreadJob
    {
        public delegate void JobNotifyProc(ManagableThreadJob job);
        public delegate void UnhandledExceptionProc(ManagableThreadJob job, Exception e);

        public static event UnhandledExceptionProc OnUnhandledException;

        public event JobNotifyProc OnStart;
        public event JobNotifyProc OnFinish;

        /// <summary>
        /// The job's thread: made by the constructor, or the pool thread once JobProc runs there.
        /// </summary>
        protected Thread __TargetThread;

        private readonly bool __UseThreadPool;
        private readonly SynchronizationContext __CreatorContext;
        private readonly object __StateLock = new object();
        private readonly object __CallLock = new object();
        private readonly ManualResetEvent __ResumeEvent = new ManualResetEvent(true);
        private readonly ManualResetEvent __FinishedEvent = new ManualResetEvent(false);
        private volatile ManageableThreadJobState __State = ManageableThreadJobState.New;
        private volatile JobCompleteonStatus __CompleteonStatus = JobCompleteonStatus.None;
        private volatile bool __IsStopping;

        /// <param name="useThreadPool">False: JobProc gets a new background thread; true: a pool thread.</param>
        protected ManagableThreadJob(bool useThreadPool)
        {
            __UseThreadPool = useThreadPool;
            // SyncronizedCall hands calls to the creator's thread (a UI thread) when it has a context.
            __CreatorContext = SynchronizationContext.Current;
            if (!useThreadPool)
            {
                __TargetThread = new Thread(ThreadProc) { IsBackground = true, Name = GetType().Name };
            }
        }

        public ManageableThreadJobState State => __State;

        public JobCompleteonStatus CompleteonStatus => __CompleteonStatus;

        protected bool IsStopping => __IsStopping;

        protected abstract void JobProc(object context);

        /// <summary>
        /// Runs JobProc(context) once; a job cannot be started twice.
        /// </summary>
        public void Start(object context)
        {
            lock (__StateLock)
            {
                if (__State != ManageableThreadJobState.New)
                    throw new InvalidOperationException("The job has already been started");
                __State = ManageableThreadJobState.Running;
            }

            if (__UseThreadPool)
                ThreadPool.QueueUserWorkItem(ThreadProc, context);
            else
                __TargetThread.Start(context);
        }

        /// <summary>
        /// Asks a running job to stop: IsStopping turns true, the status becomes Stop and a paused job
        /// goes on, so it can see IsStopping. Does not wait; see WaitCompletion.
        /// </summary>
        public virtual void Stop()
        {
            if (!GetType().IsDefined(typeof(ManageableJobStopableAttribute), true))
                return;

            lock (__StateLock)
            {
                if (__IsStopping || __State == ManageableThreadJobState.New || __State == ManageableThreadJobState.Finished)
                    return;
                __IsStopping = true;
                __CompleteonStatus = JobCompleteonStatus.Stop;
                __ResumeEvent.Set();
            }
            DoOnStopQuery(this);
        }

        public void Pause()
        {
            if (!GetType().IsDefined(typeof(ManageableJobPausableAttribute), true))
                return;

            lock (__StateLock)
            {
                if (__IsStopping || __State != ManageableThreadJobState.Running)
                    return;
                __State = ManageableThreadJobState.Paused;
                __ResumeEvent.Reset();
            }
            DoOnPause(this);
        }

        public void Resume()
        {
            lock (__StateLock)
            {
                if (__State != ManageableThreadJobState.Paused)
                    return;
                __State = ManageableThreadJobState.Running;
                __ResumeEvent.Set();
            }
            DoOnResume(this);
        }

        /// <summary>
        /// Waits until the job has finished and its OnFinish handlers have run.
        /// </summary>
        public void WaitCompletion()
        {
            __FinishedEvent.WaitOne();
        }

        /// <summary>
        /// The job's pause point: while the job is paused (and not stopping) it waits here.
        /// </summary>
        protected void EnterPausableSection()
        {
            if (!__IsStopping)
                __ResumeEvent.WaitOne();
        }

        /// <summary>
        /// Ends the work unit begun by EnterPausableSection. A pause asked meanwhile takes effect at
        /// the next EnterPausableSection, so nothing is to be done here.
        /// </summary>
        protected void LeavePausableSection()
        {
        }

        /// <summary>
        /// Calls the delegate (if any) on the creator's context when it had one, else under a lock
        /// so that calls from the job and from timers never overlap.
        /// </summary>
        protected void SyncronizedCall(Delegate method, params object[] args)
        {
            if (method == null)
                return;

            if (__CreatorContext != null)
            {
                __CreatorContext.Send(_ => Invoke(method, args), null);
                return;
            }
            lock (__CallLock)
            {
                Invoke(method, args);
            }
        }

        private static void Invoke(Delegate method, object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        protected virtual void DoOnStart(ManagableThreadJob job)
        {
            OnStart?.Invoke(job);
        }

        protected virtual void DoOnFinish(ManagableThreadJob job)
        {
            OnFinish?.Invoke(job);
        }

        protected virtual void DoOnPause(ManagableThreadJob job) { }

        protected virtual void DoOnResume(ManagableThreadJob job) { }

        protected virtual void DoOnStopQuery(ManagableThreadJob job) { }

        private void ThreadProc(object context)
        {
            if (__UseThreadPool)
                __TargetThread = Thread.CurrentThread;
            try
            {
                DoOnStart(this);
                JobProc(context);
            }
            catch (ThreadAbortException)
            {
                // An aborted thread (ConnectionThread.Stop) ends as stopped, not as failed.
                __CompleteonStatus = JobCompleteonStatus.Stop;
            }
            catch (Exception e)
            {
                __CompleteonStatus = JobCompleteonStatus.Error;
                RaiseUnhandledException(e);
            }
            finally
            {
                lock (__StateLock)
                {
                    if (__CompleteonStatus == JobCompleteonStatus.None)
                        __CompleteonStatus = JobCompleteonStatus.Complete;
                    __State = ManageableThreadJobState.Finished;
                }
                try
                {
                    DoOnFinish(this);
                }
                catch (Exception e)
                {
                    RaiseUnhandledException(e);
                }
                __FinishedEvent.Set();
            }
        }

        private void RaiseUnhandledException(Exception e)
        {
            Logger.FileLogger.Write(e);
            OnUnhandledException?.Invoke(this, e);
        }
    }
}
