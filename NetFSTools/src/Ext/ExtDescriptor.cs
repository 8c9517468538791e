/*
 * Struct holding the file name information of one ext item.
 */
namespace NetFSTools.Ext;

public struct ExtDescriptor
{
    public ExtFileNameInfo FileNameInfo;
}
