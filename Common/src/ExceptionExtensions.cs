/*
 * Recognises disk-full I/O failures by their HRESULT.
 */
using System.IO;

namespace Common
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The unchecked casts turn these values above int.MaxValue into the negative ints HResult
        /// reports.
        /// </summary>
        private const int HR_ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027L);
        private const int HR_ERROR_DISK_FULL = unchecked((int)0x80070070L);

        public static bool IsDeviceFull(this IOException exception)
        {
            return exception.HResult == HR_ERROR_HANDLE_DISK_FULL || exception.HResult == HR_ERROR_DISK_FULL;
        }
    }
}
