using System.Windows.Threading;

namespace Common
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action now on the dispatcher's thread, or hands it to the dispatcher from any other thread and waits.
        /// </summary>
        public static void InvokeIfRequired(this Dispatcher dispatcher, Action action, DispatcherPriority priority)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action, priority);
        }
    }
}
