/*
 * Exception that carries a message plus a flag, fixed at construction, telling handlers whether
 * the failed target write was out-of-memory.
 */
using System;

namespace Common.Logical
{
    public class LogicalImagingWriteToTargetException : Exception
    {
        public bool IsOutOfMemory { get; }

        public LogicalImagingWriteToTargetException(string message, bool isOutOfMemory) : base(message)
        {
            this.IsOutOfMemory = isOutOfMemory;
        }
    }
}
