/*
 * File attributes plus an untyped Descriptor object.
 */
namespace NetFSTools;

public interface IFileNameInfo : IFileAttributes
{
    object Descriptor { get; }
}
