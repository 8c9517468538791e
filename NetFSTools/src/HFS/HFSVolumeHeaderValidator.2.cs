/*
 * Scanner check that marks a Segment as a valid HFS structure when its signature and version pass
 * HFSVolumeHeader.IsHFSVolumeHeader. The context and tagValue are not read or changed.
 */
using System;
using Common;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    public class HFSVolumeHeaderValidator : FSStructureValidator
    {
        public override EStructureClass Class
        {
            get { return EStructureClass.HFS; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Hard; }
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            if (data == null)
                throw new ArgumentNullException("HFSVolumeHeaderValidator c-tor. Segment is null");
            // Reads the same offsets as HFSVolumeHeader, so the two accept exactly the same bytes.
            short signature = CustomMarshaler.ReadInt16(data.Data, 0);
            short version = CustomMarshaler.ReadInt16(data.Data, 2);
             
            if(HFSVolumeHeader.IsHFSVolumeHeader(signature, version))
                return EStructureValidationStatus.Valid;
            return EStructureValidationStatus.Invalid;
        }
    }
}
