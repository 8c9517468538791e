/*
 * Runs a delegate on the thread pool as a cancellable long operation, and hands the operation
 * itself to the delegate. The delegate can then report Progress and Description, which raise
 * property-change notifications, and poll IsAborted. Run builds the operation around a given or
 * new CancellationTokenSource and starts it. Wait and Result then block on the stored task. The
 * generic subclass keeps the delegate's return value in a Task<T>.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Threading
{
    public class TaskLongOperation : ObservableObject, ILongOperationThread
    {
        /// <summary>
        /// A caller can pass its own source to Run, so cancelling that source elsewhere also aborts
        /// this operation and ends a pending Wait(int, bool).
        /// </summary>
        protected readonly CancellationTokenSource __CancellationTokenSource;
        private string __Description;
        protected Task __RunningTask;
        int __Progress;

        protected TaskLongOperation(CancellationTokenSource cancellationTokenSource)
        {
            __CancellationTokenSource = cancellationTokenSource;
        }

        public string Description
        {
            get { return __Description; }
            set { __Description = value; OnPropertyChanged("Description"); }
        }
        public bool IsAborted
        {
            get
            {
                return __CancellationTokenSource.IsCancellationRequested;
            }
            set
            {
                // Cancellation cannot be undone, so only true is accepted and setting false
                // throws.
                if (value)
                {
                    // Request cancellation.
                    __CancellationTokenSource.Cancel();
                }
                else
                {
                    throw new ArgumentException("IsAborted");
                }
            }
        }

        public int Progress
        {
            get
            {
                return __Progress;
            }
            set
            {
                __Progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public void UpdateDescription(string newDescr)
        {
            Description = newDescr;
        }

        private void Start(Action<TaskLongOperation> function)
        {
            // If the token is already cancelled here, the task ends cancelled without invoking the
            // delegate; later cancellation only stops work if the delegate checks IsAborted.
            __RunningTask = Task.Run(() =>
            {
                function.Invoke(this);
            }, __CancellationTokenSource.Token);
        }

        public void Wait(int millisecondsTimeout, bool cancelOnTimeout = false)
        {
            // The boolean result is ignored and IsCompleted is checked instead; this throws
            // OperationCanceledException once the token is cancelled, or AggregateException if the
            // task faulted.
            __RunningTask.Wait(millisecondsTimeout, __CancellationTokenSource.Token);

            if (cancelOnTimeout && __RunningTask.IsCompleted == false)
            {
                __CancellationTokenSource.Cancel();
            }

        }
        public void Wait()
        {
            // Waits with no timeout; a faulted or cancelled task rethrows as AggregateException.
            __RunningTask.Wait();
        }

        public static TaskLongOperation Run(Action<TaskLongOperation> function, CancellationTokenSource cancellationTokenSource = null)
        {
            var result = new TaskLongOperation(cancellationTokenSource == null ? new CancellationTokenSource() : cancellationTokenSource);

            result.Start(function);

            return result;
        }
        public static TaskLongOperation<T> Run<T>(Func<TaskLongOperation<T>, T> function, CancellationTokenSource cancellationTokenSource = null)
        {
            var result = new TaskLongOperation<T>(cancellationTokenSource == null ? new CancellationTokenSource() : cancellationTokenSource);

            // This resolves to the generic Start, so the stored task is a Task<T> that Result can
            // read.
            result.Start(function);

            return result;
        }
    }
    public class TaskLongOperation<T> : TaskLongOperation
    {
        protected internal TaskLongOperation(CancellationTokenSource cancellationTokenSource) : base(cancellationTokenSource)
        {
        }

        public T Result
        {
            get
            {
                // Blocks until the task finishes; a faulted or cancelled task throws
                // AggregateException here.
                return (__RunningTask as Task<T>).Result;
            }
        }

        protected internal void Start(Func<TaskLongOperation<T>, T> function)
        {
            __RunningTask = Task.Run(() =>
            {
                return function.Invoke(this);
            }, __CancellationTokenSource.Token);
        }


    }
}
