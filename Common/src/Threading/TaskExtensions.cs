/*
 * Blocks until the task finishes and swallows any exception that its fault or cancellation raises.
 */
using System.Threading.Tasks;

namespace Common.Threading
{
    public static class TaskExtensions
    {
        public static void WaitIgnoreExceptions(this Task task)
        {
            try
            {
                task.Wait();
            }
            catch
            {
                //Exceptions ignored
            }
        }
    }
}
