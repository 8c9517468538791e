/*
 * Takes plain and error messages through two separate calls.
 */
namespace NetFSTools.SearchPartitions
{
    public interface IPartitionsFinderLog
    {
        void NewMessage(string message);
        void NewErrorMessage(string message);
    }
}
