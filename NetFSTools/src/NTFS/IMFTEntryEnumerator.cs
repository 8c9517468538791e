/*
 * Contract for sources that yield NTFS file entries as an enumerable sequence.
 */
#region Using Directives

using System.Collections.Generic;

#endregion

namespace NetFSTools.NTFS;

public interface IMFTEntryEnumerator
{
    IEnumerable<NtfsFileEntry> EnumEntries ();
}
