namespace Common.Logical
{
    /// <summary>
    /// A file known by its path.
    /// </summary>
    public interface IBaseFile
    {
        string FilePath { get; }
    }
}
