/*
 * Lets the structure scanner classify a segment as an HFS-family volume header.
 */
using Common;
using System;

namespace NetFSTools.HFS
{
    public class HfsVolumeHeaderValidator : FSStructureValidator
    {
        public override EStructureClass Class
        {
            get { return EStructureClass.Hfs; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Hard; }
        }

        /// <summary>
        /// Returns Valid when either the classic check or the HFS+/HFSX check passes, with the
        /// classic check run first; a null segment throws.
        /// </summary>
        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            if (data == null)
            {
                throw new ArgumentNullException("HFSVolumeHeaderValidator c-tor. data segment is null");
            }

            if (!HfsVolumeHeader.IsHFSVolumeHeader(data) && !HfsVolumeHeader.IsHFSPlusVolumeHeader(data))
            {
                return EStructureValidationStatus.Invalid;
            }
            return EStructureValidationStatus.Valid;
        }
    }
}
