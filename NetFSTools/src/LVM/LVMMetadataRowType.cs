namespace NetFSTools.LVM;

/// <summary>
/// The values 0 and 1 are explicit. RegularRow is the default.
/// </summary>
public enum LVMMetadataRowType
{
    RegularRow = 0,    // A regular type of metadata row.
    Title = 1          // A special row type for labeling other rows.
}
