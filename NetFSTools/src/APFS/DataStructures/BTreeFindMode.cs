/*
 * Search modes for B-tree lookups: equal, less-or-equal, less, greater-or-equal and greater.
 */
namespace NetFSTools.APFS.DataStructures;

public enum BTreeFindMode
{
    Eq,
    Le,
    Lt,
    Ge,
    Gt
}
