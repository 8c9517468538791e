/*
 * Name info with two paths: one on the partition and one on the source.
 */
namespace NetFSTools;

public interface IFileNameInfoWithPath : IFileNameInfo, IFileAttributes
{
    string PathOnPartition { get; }
    string PathOnSource { get; }
}
