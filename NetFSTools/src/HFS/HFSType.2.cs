/*
 * Names the three volume formats: HFS, HFS Plus and HFSX.
 */
namespace NetFSTools.HFS
{
    public enum HFSType { HFS, HFSPlus, HFSX }
}
