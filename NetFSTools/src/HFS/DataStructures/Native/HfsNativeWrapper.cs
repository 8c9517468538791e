namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// Signature of the HFS master directory block ('BD').
/// </summary>
public static class HfsNativeWrapper
{
    public const int HFS_SIGNATURE = 0x4244;
}

/// <summary>
/// Signatures of the HFS+ ('H+') and HFSX ('HX') volume headers and the byte offset of finderInfo
/// in the header.
/// </summary>
public static class HfsPlusNativeWrapper
{
    public const int kHFSPlusSigWord = 0x482B;
    public const int kHFSXSigWord = 0x4858;
    public const int kOffsetOfFinderInfoField = 80;
}
