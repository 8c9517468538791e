using Common;

namespace GUILib
{
    /// <summary>
    /// Class for running 1 thread jobs only. Does not ensure ISSET checks.
    /// Exceptions cannot be handled earlier, and stops the thread. Please ALWAYS handle the inner exception in the custom potential bubbling exception event.
    /// </summary>
    public abstract class ThreadWorker : ManagableThreadJob
    {
        /// <summary>
        /// The false flag is fixed here, so subclasses cannot pick the other mode.
        /// </summary>
        protected ThreadWorker() : base(false)
        {
        }
        /// <summary>
        /// Starts the new thread (or thread from pool).
        /// </summary>
        public void Start()
        {
            // No start argument is passed; subclasses needing input must hold it in their own
            // fields.
            base.Start(null);
        }
    }
}
