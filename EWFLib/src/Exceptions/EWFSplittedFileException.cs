/*
 * Exception type with no extra data, deriving from EWFException.
 */
namespace EWFLib.Exceptions
{
    public class EWFSplittedFileException : EWFException
    {
        public EWFSplittedFileException()
        {
        }
    }
}
