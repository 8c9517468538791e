using Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public class PartitionException : Exception
    {
        public PartitionException(string message) : base(Str.Get("PartitionException_MessageBase", message))
        {
        }
    }

    public class MBR
    {
        #region Constants

        public const byte PARTITION_ENTRY_UNUSED = 0x00;
        public const byte PARTITION_FAT12 = 0x01;
        public const byte PARTITION_XENIX_ROOT = 0x02;
        public const byte PARTITION_XENIX_USR = 0x03;
        public const byte PARTITION_FAT16 = 0x04;  // DOS 3.0+, 16-bit FAT (up to 32M)
        public const byte PARTITION_EXTENDED = 0x05;
        public const byte PARTITION_HUGE = 0x06;   // Huge partition MS Windows NT
        public const byte PARTITION_IFS = 0x07;    // Installable file system,NTFS, 07==PART_IFS OS/2 HPFS installable file system driver
        public const byte PARTITION_08 = 0x08;     // AIX boot partition or SplitDrive, Commodore DOS logical drive, DELL partition spanning multiple drives, QNX 1.x and 2.x ("qny")
        public const byte PARTITION_09 = 0x09;     // AIX data partition or Coherent file system, Coherent swap partition, QNX 1.x and 2.x ("qnz")
        public const byte PARTITION_0A = 0x0a;     // OS/2 Boot Manager, Coherent swap partition, OPUS
        public const byte PARTITION_FAT32 = 0x0b;  // [2] "DOS_BIG" - FAT32 partition --type=0x0b
        public const byte PARTITION_FAT32_XINT13 = 0x0c;   // [2] FAT32 partition, LBA-mapped
        public const byte PARTITION_XINT13 = 0xe;      // [4] "DOS_BIG" - FAT16 partition (partitions > 32MB), LBA-mapped --type=0x0e
        public const byte PARTITION_XINT13_EXTENDED = 0xf; // [4] extended partition (maximum 2TB) with LBA addressing

        // https://en.wikipedia.org/wiki/Partition_type
        public const byte PARTITION_10 = 0x10;     // OPUS (? - found by experiment)
        public const byte PARTITION_HIDDEN_FAT12 = 0x11;
        public const byte PARTITION_EISA = 0x12;       // Diagnostic or recovery partition of a Compaq, possibly a different file system.
        public const byte PARTITION_HIDDEN_FAT16 = 0x14;
        public const byte PARTITION_HIDDEN_FAT16_16 = 0x16;
        public const byte PARTITION_HIDDEN_IFS = 0x17;    // Hidden NTFS partition
        public const byte PARTITION_18 = 0x18;     // AST SmartSleep partition
        public const byte PARTITION_19 = 0x19;     // [8] Willowtech Partition.
        public const byte PARTITION_HIDDEN_FAT32 = 0x1b;
        public const byte PARTITION_HIDDEN_FAT32_LBA = 0x1c;
        public const byte PARTITION_HIDDEN_FAT16_LBA = 0x1e;
        public const byte PARTITION_20 = 0x20;     // Usually listed as Willowsoft Overture File System (OFS1),[9] Reported as "bad partition"
        public const byte PARTITION_21 = 0x21;     // Officially listed as reserved, FSo2 (FlexFS)
        public const byte PARTITION_23 = 0x23;     // Officially listed as reserved
        public const byte PARTITION_HIDDEN_FAT16_24 = 0x24;
        public const byte PARTITION_26 = 0x26;     // Officially listed as reserved
        public const byte WINDOWS_RECOVERY_ENVIRONMENT = 0x27;
        public const byte PARTITION_2B = 0x2b;     // OSEasy
        public const byte PARTITION_31 = 0x31;     // Officially listed as reserved, Unused
        public const byte PARTITION_32 = 0x32;     // NOS
        public const byte PARTITION_33 = 0x33;     // Officially listed as reserved
        public const byte PARTITION_34 = 0x34;     // Officially listed as reserved
        public const byte PARTITION_35 = 0x35;     // JFS on OS/2
        public const byte PARTITION_36 = 0x36;     // Officially listed as reserved
        public const byte PARTITION_38 = 0x38;     // THEOS v3.2 2gb partition
        public const byte PARTITION_39 = 0x39;     // Plan 9 edition 3 partition (spec: "multiple partitions per system" type), THEOS v4 spanned partition
        public const byte PARTITION_3A = 0x3a;     // THEOS v4 4gb partition
        public const byte PARTITION_3B = 0x3b;     // THEOS v4 extended partition
        public const byte PARTITION_3C = 0x3c;     // PartitionMagic recovery partition
        public const byte PARTITION_HIDDEN_NETWARE = 0x3d;    // Hidden NetWare
        public const byte PARTITION_40 = 0x40;     // VENIX 80286 or PICK or Minix 1.1 ... 1.4a
        public const byte PARTITION_41 = 0x41;     // Old Linux i386 RAID 1 or PPC PReP Boot or Old Linux/MINIX or Personal RISC Boot or Linux/MINIX (sharing disk with DRDOS)  https://en.wikipedia.org/wiki/Partition_type#cite_ref-21
        public const byte PARTITION_42 = 0x42;     // Windows 2000 dynamic partition
        public const byte PARTITION_LINUX_NATIVE_43 = 0x43;    // Old Linux ext2 on MINIX or Old Linux native
        public const byte PARTITION_44 = 0x44;     // GoBack partition (note that this was also the default type for Norton GoBack prior to GoBack 5 and will be regenerated if missing)[citation needed]
        public const byte PARTITION_45 = 0x45;     // Boot-US boot manager or Priam or EUMEL/Elan
        public const byte PARTITION_46 = 0x46;     // Reserved for Boot-US boot manager
        public const byte PARTITION_47 = 0x47;     // Reserved for Boot-US boot manager
        public const byte PARTITION_48 = 0x48;     // Reserved for Boot-US boot manager or EUMEL/Elan
        public const byte PARTITION_4A = 0x4a;     // ALFS/THIN lightweight filesystem for DOS or AdaOS Aquila (Withdrawn)
        public const byte PARTITION_4C = 0x4c;     //Aos_B00T
        public const byte PARTITION_QNX4 = 0x4d;
        public const byte PARTITION_QNX4_2 = 0x4e;
        public const byte PARTITION_QNX4_3 = 0x4f;
        public const byte PARTITION_4F = 0x4f;
        /// <summary>
        /// [9] Oberon partition or Read Only partition.
        /// </summary>
        public const byte PARTITION_50 = 0x50;
        public const byte PARTITION_51 = 0x51;
        public const byte PARTITION_52 = 0x52;
        public const byte PARTITION_53 = 0x53;
        public const byte PARTITION_54 = 0x54;
        public const byte PARTITION_55 = 0x55;
        public const byte PARTITION_56 = 0x56;
        public const byte PARTITION_57 = 0x57;
        public const byte PARTITION_5C = 0x5c;
        public const byte PARTITION_61 = 0x61;
        public const byte PARTITION_UNIX = 0x63;    // SysV/386 or IBM 370 or ISC UNIX, UnixWare, Mach, GNU Hurd
        public const byte PARTITION_64 = 0x64;
        public const byte PARTITION_NOVELL_65 = 0x65;
        public const byte PARTITION_NOVELL_66 = 0x66;
        public const byte PARTITION_NOVELL_67 = 0x67; // [9] Novell.
        public const byte PARTITION_NOVELL_68 = 0x68; // [9] Novell.
        public const byte PARTITION_NOVELL_69 = 0x69; // [9] Novell.
        public const byte PARTITION_70 = 0x70;
        public const byte PARTITION_71 = 0x71;
        public const byte PARTITION_73 = 0x73; // [9] Winchester.
        public const byte PARTITION_74 = 0x74;
        public const byte PARTITION_75 = 0x75;
        public const byte PARTITION_76 = 0x76;
        public const byte PARTITION_77 = 0x77;
        public const byte PARTITION_78 = 0x78; // [9] Novell (78h).
        /// <summary>
        /// Prototype software data formats.
        /// </summary>
        public const byte PARTITION_7E = 0x7e;
        /// <summary>
        /// Prototype software data formats.
        /// </summary>
        public const byte PARTITION_7F = 0x7f;
        public const byte PARTITION_MINIX_80 = 0x80;
        public const byte PARTITION_MINIX_81 = 0x81;
        public const byte PARTITION_LINUX_SWAP = 0x82;
        public const byte PARTITION_LINUX_NATIVE_83 = 0x83;
        public const byte PARTITION_OS2_84 = 0x84;
        public const byte PARTITION_LINUX_EXTENDED = 0x85;
        public const byte PARTITION_LEGACY_FT_FAT16 = 0x86;
        public const byte PARTITION_LEGACY_FT_NTFS = 0x87;
        /// <summary>
        /// Ancient Linux LVM or Assured Digital Inc BOOT-IT.
        /// </summary>
        public const byte PARTITION_88 = 0x88;
        public const byte PARTITION_8A = 0x8a;
        public const byte PARTITION_LEGACY_FT_FAT32 = 0x8b;
        public const byte PARTITION_LEGACY_FT_FAT3213H = 0x8c;
        /// <summary>
        /// Ancient Linux LVM, Encrypted DM partition.
        /// </summary>
        public const byte PARTITION_8D = 0x8d;
        /// <summary>
        /// Linux LVM.
        /// </summary>
        public const byte PARTITION_8E = 0x8e;
        /// <summary>
        /// [10] BIOS Parameter Block - Boot Sector
        /// </summary>
        public const byte PARTITION_HIDDEN_FAT16_90 = 0x90;
        public const byte PARTITION_HIDDEN_DOS_EXT_90 = 0x91;
        public const byte PARTITION_HIDDEN_FAT16_92 = 0x92;
        public const byte PARTITION_HIDDEN_LINUX_NATIVE = 0x93;
        /// <summary>
        /// Some Unix organizations Amoeba Bad Block Table, PartitionMagic hidden partition.
        /// </summary>
        public const byte PARTITION_94 = 0x94;
        /// <summary>
        /// EXOPC native or Linux extended Boot Partition (EEBP).
        /// </summary>
        public const byte PARTITION_95 = 0x95;
        public const byte PARTITION_HIDDEN_FAT32_97 = 0x97;
        public const byte PARTITION_HIDDEN_FAT32_98 = 0x98;
        /// <summary>
        /// Some Unix organizations Mylex EISA SCSI or is that Early Unix versions of Hybrid UNIX
        /// </summary>
        public const byte PARTITION_99 = 0x99;
        public const byte PARTITION_HIDDEN_FAT16_9A = 0x9a;
        public const byte PARTITION_HIDDEN_EXT_9B = 0x9b;
        public const byte PARTITION_BSD_9F = 0x9f;  // BSD OS
        public const byte PARTITION_A0 = 0xa0;
        public const byte PARTITION_A1 = 0xa1;
        public const byte PARTITION_A3 = 0xa3;
        public const byte PARTITION_A4 = 0xa4;
        public const byte PARTITION_BSD_A5 = 0xa5;
        public const byte PARTITION_BSD_A6 = 0xa6;
        public const byte PARTITION_A7 = 0xa7;
        public const byte PARTITION_MACOSX = 0xa8;
        public const byte PARTITION_NETBSD = 0xa9;
        /// <summary>
        /// [9] Prime.
        /// </summary>
        public const byte PARTITION_FAT12_AA = 0xaa;
        public const byte PARTITION_MACOS_BOOT = 0xab;
        public const byte PARTITION_AE = 0xae;
        public const byte PARTITION_MACOS_HFS = 0xaf;
        public const byte PARTITION_B0 = 0xb0; // NeXTStep partition
        public const byte PARTITION_B1 = 0xb1; // QNX6 partition
        public const byte PARTITION_B3 = 0xb3; // [9] Prime.
        public const byte PARTITION_B4 = 0xb4; // Hidden, crazy filesystem
        public const byte PARTITION_B6 = 0xb6; // [9] Corrupted data.
        public const byte PARTITION_B7 = 0xb7; // [9] Corrupted data.
        public const byte PARTITION_BSD_B8 = 0xb8;
        public const byte PARTITION_BB = 0xbb;
        public const byte PARTITION_SOLARIS8 = 0xbe;
        public const byte PARTITION_SOLARIS = 0xbf;
        public const byte PARTITION_NTFT = 0xc0;
        public const byte PARTITION_FAT12_C1 = 0xc1;
        public const byte PARTITION_C2 = 0xc2; // DR DOS auto-secured partition or Hidden Linux native partition
        public const byte PARTITION_HIDD_LINUX_SWAP_C3 = 0xc3;
        public const byte PARTITION_FAT16_C4 = 0xc4;
        public const byte PARTITION_EXTENDED_C5 = 0xc5;
        public const byte PARTITION_FAT16_C6 = 0xc6;
        public const byte PARTITION_NTFS_CORRUPTED = 0xc7;
        public const byte PARTITION_C8 = 0xc8;
        public const byte PARTITION_C9 = 0xc9;
        public const byte PARTITION_CA = 0xca;
        public const byte PARTITION_FAT32_CB = 0xcb;
        public const byte PARTITION_FAT32_CC = 0xcc;
        public const byte PARTITION_CD = 0xcd;
        public const byte PARTITION_FAT16_CE = 0xce;
        public const byte PARTITION_CF = 0xcf;
        /// <summary>
        /// [11] Used by Windows NT for dynamically-managed drives.
        /// </summary>
        public const byte PARTITION_FAT_D0 = 0xd0;
        public const byte PARTITION_FAT12_D1 = 0xd1;
        public const byte PARTITION_FAT16_D4 = 0xd4;
        /// <summary>
        /// [12] Hidden extended partition or hidden FAT16 partition
        /// </summary>
        public const byte PARTITION_EXTENDED_D5 = 0xd5;
        public const byte PARTITION_FAT16_D6 = 0xd6;
        public const byte PARTITION_D8 = 0xd8; // CP/M-86
        public const byte PARTITION_DA = 0xda;
        public const byte PARTITION_DB = 0xdb;
        public const byte PARTITION_DD = 0xdd;
        public const byte PARTITION_DE = 0xde;
        public const byte PARTITION_DF = 0xdf;
        public const byte PARTITION_E0 = 0xe0;
        public const byte PARTITION_FAT12_E1 = 0xe1;
        public const byte PARTITION_E3 = 0xe3;
        /// <summary>
        /// [9] Hidden FAT16.
        /// </summary>
        public const byte PARTITION_FAT16_E4 = 0xe4;
        public const byte PARTITION_FAT_E5 = 0xe5;
        /// <summary>
        /// [9] Hidden FAT32.
        /// </summary>
        public const byte PARTITION_E6 = 0xe6;
        public const byte PARTITION_BEOS_BFS = 0xeb;
        public const byte PARTITION_EC = 0xec;
        public const byte PARTITION_ED = 0xed; ///< [4] Hidden EXT3 (3.2 version).
        public const byte PARTITION_EE = 0xee;
        public const byte PARTITION_EF = 0xef;
        public const byte PARTITION_F0 = 0xf0;
        public const byte PARTITION_F1 = 0xf1;
        public const byte PARTITION_F2 = 0xf2;
        public const byte PARTITION_F3 = 0xf3;
        public const byte PARTITION_F4 = 0xf4;
        public const byte PARTITION_F5 = 0xf5;
        public const byte PARTITION_F6 = 0xf6; ///< [13] Reserved for SpeedStor
        public const byte PARTITION_F7 = 0xf7;
        public const byte PARTITION_F9 = 0xf9;
        public const byte PARTITION_FA = 0xfa;
        public const byte PARTITION_VMWARE_SWAP = 0xfc;
        public const byte PARTITION_FD = 0xfd; ///< [9] Xenix bad block table.
        public const byte PARTITION_FE = 0xfe;
        public const byte PARTITION_FF = 0xff;

        #endregion

        #region Private data

        private MBR.SMBR __MBR;

        #endregion

        #region Constructor
        /// <summary>
        /// The buffer must be exactly one 512-byte sector: 446 bytes of boot code, four 16-byte
        /// entries and a 2-byte signature.
        /// </summary>
        public MBR(Segment data)
        {
            if (data.Size != 512)
                throw new InvalidOperationException(Str.Get("MBRException_MBRBufferSize"));
            __MBR = Marshal.PtrToStructure<SMBR>(data.Data);
        }

        /// <summary>
        /// Pack = 1 keeps the layout byte-exact, so each entry is 16 bytes and the signature sits
        /// at offset 510.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SMBR
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
            public byte[] boot_code;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public SPartitionEntry[] Entries;
            public ushort Signature;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SPartitionEntry
        {
            public byte boot_state;
            public byte begin_head;
            public byte begin_sector;
            public byte begin_cylinder;
            public byte partition_type;
            public byte end_head;
            public byte end_sector;
            public byte end_cylinder;
            /// <summary>
            /// The start and count are in sectors as stored in the table. The CHS fields are copied
            /// but not used in validation.
            /// </summary>
            public UInt32 starting_sector;
            public UInt32 sectors_count;
        }

        #endregion

        #region Static

        /// <summary>
        /// Returns the result of ValidateMBR as a boolean instead of throwing.
        /// </summary>
        public bool IsValidMBR()
        {
            try
            {
                ValidateMBR();
                return true;
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both byte orders of the signature are accepted. Each boot flag must be 0x00 or 0x80, and
        /// at least one entry must have a type.
        /// </summary>
        public void ValidateMBR()
        {
            // Every one of these failures reports the same invalid-signature message.
            if ((__MBR.Signature != 0xAA55 && __MBR.Signature != 0x55AA) ||
                __MBR.Entries.Any(entry => entry.boot_state != 0x00 && entry.boot_state != 0x80) ||
                __MBR.Entries.All(entry => entry.partition_type == PARTITION_ENTRY_UNUSED))
            {
                throw new PartitionException(Str.Get("PartitionException_InvalidSignature"));
            }

            // At most one entry may be marked active; a second one throws.
            uint count = 0;
            for (uint i = 0; i < 4; i++)
            {
                if (__MBR.Entries[i].boot_state == 0x80)
                {
                    if (count == 0)
                        count++;
                    else
                        throw new PartitionException(Str.Get("PartitionException_TooManyActivePartitions"));

                }
            }
        }

        #endregion

        #region Properties

        public SPartitionEntry[] Entries
        {
            get
            {
                return __MBR.Entries;
            }
        }

        #endregion
    }
}
