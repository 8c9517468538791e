/*
 * Decides whether a raw sector holds an exFAT boot sector by checking the eight-byte name field, a
 * FAT count of 1 or 2, the drive number and the 0xAA55 boot signature. The first failed check
 * returns Invalid, and only a sector that passes all four is Valid. The context and tagValue
 * arguments are not used.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.exFAT
{
    public class ExFATBootSectorValidator : FSStructureValidator
    {
        public override EStructureClass        Class      => EStructureClass.ExFAT;
        public override EStructureComplexity   Complexity => EStructureComplexity.Hard;

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            var bootSector = (ExFATBootSector) Marshal.PtrToStructure(data.Data, typeof(ExFATBootSector));
            byte[] pattern = new byte[]
            {
                0x45, 0x58, 0x46, 0x41, 0x54, 0x20, 0x20, 0x20
            };

            // The name field must match all eight pattern bytes exactly, including the trailing
            // spaces.
            if (!bootSector.oemName.SequenceEqual(pattern))
            {
                return EStructureValidationStatus.Invalid;
            }

            if (bootSector.FATCount != 1 && bootSector.FATCount != 2)
            {
                return EStructureValidationStatus.Invalid;
            }

            // According to information check constant value
            if (bootSector.driveNo != 0x80)
            {
                return EStructureValidationStatus.Invalid;
            }

            if (bootSector.bootSignature != 0xaa55)
            {
                return EStructureValidationStatus.Invalid;
            }
            
            return EStructureValidationStatus.Valid;
        }
    }
}
