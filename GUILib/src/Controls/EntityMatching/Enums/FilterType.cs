namespace GUILib.Controls.EntityMatching.Enums
{
    /// <summary>
    /// Kinds of filter a FilterBox offers. ATime, CTime and MTime are the names DateFilterControl
    /// checks for the three date filters.
    /// </summary>
    public enum FilterType
    {
        Size,
        FirstBytes,
        AccessDate,
        CreateDate,
        ModifyDate,
        Hash,
        Hidden,
        AlternativeDataStream,
        BlackWhiteHashSet,
        ExistingFiles,
        ATime = AccessDate,
        CTime = CreateDate,
        MTime = ModifyDate
    }
}
