/*
 * Describes a corrupted-sectors section only by its type and position; both reading and writing
 * throw NotSupportedException.
 */
using System;

namespace EWFLib.Sections
{
    internal class EWFCorruptedSectorsSection : EWFSection
    {
        /// <summary>
        /// Passes the fixed section type, along with the start, next-section offset and size, to
        /// the base class.
        /// </summary>
        public EWFCorruptedSectorsSection(ulong sectionStart, ulong nextOffset, ulong size)
            : base(SectionType.CorruptedSectors, sectionStart, nextOffset, size)
        {
        }

        public override void Write(EWFFileIo io)
        {
            throw new NotSupportedException("Writing corrupted sectors sections is not supported");
        }

        protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
        {
            throw new NotSupportedException("Reading corrupted sectors sections is not supported");
        }
    }
}
