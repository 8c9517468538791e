/*
 * Lets a sub-operation report progress from 0 to 100 while the parent's progress moves only
 * between from and to; abort state and description updates go straight to the parent.
 */
using System;

namespace Common
{
    public class LongOperationSlice : ILongOperationThread
    {
        readonly ILongOperationThread __Parent;
        readonly int __From;
        readonly int __To;

        public LongOperationSlice(ILongOperationThread parent, int from, int to)
        {
            __Parent = parent;
            __From = from;
            __To = to;
        }

        public bool IsAborted
        {
            get => __Parent.IsAborted;
            set => __Parent.IsAborted = value;
        }

        public int Progress
        {
            // With from 20 and to 60, a parent progress of 40 reads here as 50.
            get => (__Parent.Progress - __From) * 100 / (__To - __From);
            // With the same range, setting 50 stores 20 + round(40 * 50 / 100.0) = 40 in the
            // parent.
            set => __Parent.Progress = __From + (int)Math.Round((__To - __From) * value / 100.0);
        }

        public void UpdateDescription(string newDescr)
        {
            __Parent.UpdateDescription(newDescr);
        }
    }
}
