namespace Common
{
    /// <summary>
    /// A long operation as its worker sees it: the progress it reports, the text it shows, and whether it was aborted.
    /// </summary>
    public interface ILongOperationThread
    {
        bool IsAborted { get; set; }

        int Progress { get; set; }

        void UpdateDescription(string description);
    }
}
