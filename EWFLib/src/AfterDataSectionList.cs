/*
 * A list of sections taken from the end of a segment, with one method that reorders it so
 * volume-data and ltree sections lead and digest, hash and done sections trail.
 */
using EWFLib.L01.Sections;
using EWFLib.Sections;

namespace EWFLib;

internal class AfterDataSectionList : SectionList
{
    /// <summary>
    /// Raises sections to the beginning and moves digest or hash at the end
    /// </summary>
    public void AdjustOrder() {
        // Only the first section of each type is moved, and later sections of the same type keep
        // their places.
        var sectionVolumeData = this.FirstSectionOfType<EWFVolumeDataSection>();
        var sectionLtree = this.FirstSectionOfType<EWFLtreeSection>();
        var sectionDone = this.FirstSectionOfType<EWFDoneSection>();
        var sectionDigest = this.FirstSectionOfType<EWFDigestSection>();
        var sectionHash = this.FirstSectionOfType<EWFHashSection>();
        if (sectionVolumeData is not null) {
            this.Remove(sectionVolumeData);
            this.Insert(0, sectionVolumeData);
        }
        // This section is inserted at index 0 after volume data, so it ends up first. For example,
        // [X, VolumeData, Ltree] becomes [Ltree, VolumeData, X].
        if (sectionLtree is not null) {
            this.Remove(sectionLtree);
            this.Insert(0, sectionLtree);
        }
        if (sectionDigest is not null) {
            this.Remove(sectionDigest);
            this.Add(sectionDigest);
        }
        if (sectionHash is not null) {
            this.Remove(sectionHash);
            this.Add(sectionHash);
        }

        // Done is appended after digest and hash, so a list holding all three ends with digest,
        // hash, done.
        if (sectionDone is not null) {
            this.Remove(sectionDone);
            this.Add(sectionDone);
        }
    }
}
