using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;

namespace Common
{
    /// <summary>
    /// executes method in the background and shows waiting cursor in runtime
    /// </summary>
    public static class MethodRunner
    {
        /// <summary>
        /// Milliseconds to wait before showing the wait cursor, so short calls do not flicker it.
        /// </summary>
        const int WAIT_CURSOR_DELAY = 300;
        /// <summary>
        /// Polling interval in milliseconds while the background task runs.
        /// </summary>
        const int TICK = 10;
        /// <summary>
        /// Total attempts, including the first, for the retry helpers.
        /// </summary>
        const int METHOD_RETRY_COUNT = 5;

        /// <summary>
        /// main dispatcher
        /// </summary>
        public static Dispatcher MainDispatcher { get; set; }


        /// <summary>
        /// set waiting cursor
        /// </summary>
        public static void SetWaitingCursor()
        {
            // set waiting cursor
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }

        /// <summary>
        /// clear waiting cursor if it is set
        /// </summary>
        /// <returns>result of operation</returns>
        public static bool ClearWaitingCursorIfNeeded()
        {
            if (System.Windows.Input.Mouse.OverrideCursor != System.Windows.Input.Cursors.Wait)
            {
                return false;
            }

            System.Windows.Input.Mouse.OverrideCursor = null;
            return true;
        }


        /// <summary>
        /// set default cursor
        /// </summary>
        public static void RestoreDefaultCursor()
        {
            // directly clear waiting cursor
            System.Windows.Input.Mouse.OverrideCursor = null;
        }


        /// <summary>
        /// run method and show waiting cursor while it takes long
        /// </summary>
        public static void Run(System.Windows.Forms.MethodInvoker method)
        {
            Check.Requires(method != null, "method");

            Check.Requires(MainDispatcher != null, "MainDispatcher");

            try
            {
                Task invocation = Task.Run(() => method());

                // The counter adds a fixed tick per loop, so the delay is approximate. The cursor
                // is set again on every tick after the delay.
                for (int i = 0; !invocation.IsCompleted; i += TICK)
                {
                    if (i > WAIT_CURSOR_DELAY)
                    {
                        MainDispatcher.Invoke((System.Windows.Forms.MethodInvoker)
                            (() => SetWaitingCursor()));
                    }

                    // sleep some delta
                    Thread.Sleep(TICK);
                }

                // Rethrows the method's original exception rather than an AggregateException.
                invocation.GetAwaiter().GetResult();
            }
            finally
            {
                // restore the cursor on the main thread
                MainDispatcher.Invoke((System.Windows.Forms.MethodInvoker)
                    (() => RestoreDefaultCursor()));
            }
        }

        /// <summary>
        /// run method. the call is asynchronous
        /// </summary>
        /// <param name="method">action to run</param>
        public static void RunAsync(MethodInvoker method)
        {
            Check.Requires(method != null, "method");
            Check.Requires(MainDispatcher != null, "MainDispatcher");

            // Fire and forget. An exception in the method is not seen by the caller.
            Task.Run(() => method());
        }

        /// <summary>
        /// run action. the call is asynchronous
        /// </summary>
        /// <param name="action">action to run</param>
        public static void RunActionAsync(Action action)
        {
            Check.Requires(action != null, "method");
            Task.Run(action);
        }

        /// <summary>
        /// retry call that fails on exception
        /// </summary>
        /// <typeparam name="TRes">result type</typeparam>
        /// <param name="action">action to run</param>
        /// <returns>result</returns>
        public static TRes RetryRunOnException<TRes>(Func<TRes> action)
        {
            Check.Requires(action != null, "");
            TRes result;
            for (int i = 0; i < METHOD_RETRY_COUNT; ++i)
            {
                try
                {
                    result = action.Invoke();
                }
                catch (Exception)
                {
                    if (i >= METHOD_RETRY_COUNT - 1)
                    {
                        throw;
                    }

                    continue;
                }
                return result;
            }

            // Not reached, because every pass either returns or rethrows.
            return default(TRes);
        }

        /// <summary>
        /// retry call until the condition holds
        /// </summary>
        /// <typeparam name="TRes">result type</typeparam>
        /// <param name="action">action to run</param>
        /// <param name="condition">condition to check</param>
        /// <returns>result</returns>
        public static TRes RetryRunOnCondition<TRes>(Func<TRes> action, Predicate<TRes> condition)
        {
            Check.Requires(action != null, "");
            Check.Requires(condition != null, "");

            for (int i = 0; i < METHOD_RETRY_COUNT; ++i)
            {
                TRes result = action.Invoke();

                if (condition.Invoke(result))
                {
                    return result;
                }

                System.Threading.Thread.Sleep(50);
            }

            return default(TRes);
        }
    }
}
