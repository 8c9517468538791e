namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// Values shared by the tree categories (a class: net48 allows no constants in an interface).
/// </summary>
internal static class ITreeCategory
{
    /// <summary>
    /// Hash values of an entry whose hash is not set.
    /// </summary>
    public const string MD5_NOT_SET_CHECKSUM = "00000000000000000000000000000000";
    public const string SHA1_NOT_SET_CHECKSUM = "0000000000000000000000000000000000000000";
}
