/*
 * Byte values for exFAT directory entry types, file attributes and stream flags.
 */
using System;

namespace NetFSTools.exFAT
{
    public static class ExFATConstants
    {
        /// <summary>
        /// ENTRY_VALID is a bit inside the type codes: BITMAP, UPCASE, LABEL and FILE all include
        /// 0x80, and FILE_INFO and FILE_NAME combine it with ENTRY_CONTINUED.
        /// </summary>
        public const Byte ENTRY_VALID = 0x80;
        public const Byte ENTRY_CONTINUED = 0x40;
        public const Byte ENTRY_EOD = 0x00;
        public const Byte ENTRY_BITMAP = 0x81;
        public const Byte ENTRY_UPCASE = 0x82;
        public const Byte ENTRY_LABEL = 0x83;
        public const Byte ENTRY_FILE = 0x85;
        public const Byte ENTRY_FILE_INFO = 0xC0;
        public const Byte ENTRY_FILE_NAME = 0xC1;

        /// <summary>
        /// Attributes are single bits that combine, so ATTRIB_DIR | ATTRIB_HIDDEN is 0x12.
        /// </summary>
        public const Byte ATTRIB_RO = 0x01;
        public const Byte ATTRIB_HIDDEN = 0x02;
        public const Byte ATTRIB_SYSTEM = 0x04;
        public const Byte ATTRIB_VOLUME = 0x08;
        public const Byte ATTRIB_DIR = 0x10;
        public const Byte ATTRIB_ARCH = 0x20;

        public const Byte FLAG_ALLOCATION_POSSIBLE = 0x01;
        public const Byte FLAG_FAT_CHAIN_INVALID = 0x02;
    }
}
