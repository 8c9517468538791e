/*
 * Tells classic HFS, HFS Plus and the HFSX variant apart.
 */
namespace NetFSTools.HFS;

public enum HfsType
{
    Hfs,
    HfsPlus,
    Hfsx
}
