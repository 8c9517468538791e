/*
 * Models file-system and partition kinds as a closed set of singletons: each kind is a private
 * sealed subclass whose only instance sits in a static readonly field, and the nested abstract
 * classes group the utility partition, FAT, EXT and HFS families. ToString gives the identifier
 * that the lookup tables use as a key, while ToUIString gives the display text, often a localized
 * Str.Get entry. ValueOf turns a name back into the matching instance by trying the main table and
 * then the utility partition table. ValueOfLegacy does the same for integer codes. Because the
 * lookups hand back the stored instances, callers can compare results by reference against the
 * static fields.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Optional FileSystem helper type. Can be used by <see cref="INetFileSystemFactory"/> and <see cref="INetFileSystem"/>.
    /// </summary>
    public abstract class FileSystemType
    {
        /// <summary>
        /// Never assigned, so it reads 0 for every kind except the EXT and HFS families, which
        /// override it with their own constants.
        /// </summary>
        public virtual int BootSectorOffset { get; }

        /// <summary>
        /// Kinds that don't override this show their raw identifier. Here that means APFS, NTFS,
        /// exFAT, XFS, BTRFS, LVM and the whole HFS family, so their display text is not localized.
        /// </summary>
        public virtual string ToUIString() => ToString();

        #region Other file types

        /// <summary>
        /// Other file types
        /// </summary>
        public static readonly FileSystemType Unknown = new UnknownFileSystem();
        /// <summary>
        /// Other file types
        /// </summary>
        public static readonly FileSystemType ExtendedPartition = new ExtendedPartitionFileSystem();

        /// <summary>
        /// This instance is also what ValueOf and ValueOfLegacy return for anything they don't
        /// recognise. A caller therefore can't tell an explicit "Unknown" from a failed lookup.
        /// </summary>
        private sealed class UnknownFileSystem : FileSystemType
        {
            /// <summary>
            /// The ToString results double as lookup keys, so renaming one changes which strings
            /// ValueOf accepts for that kind.
            /// </summary>
            public override string ToString() => "Unknown";
            public override string ToUIString() => Str.Get("FileSystemType_Unknown");
        }

        private sealed class ExtendedPartitionFileSystem : FileSystemType
        {
            public override string ToString() => "ExtendedPartition";
            public override string ToUIString() => Str.Get("FileSystemType_ExtendedPartition");
        }

        #endregion


        #region New file systems

        /// <summary>
        /// APFS / ApFs
        /// </summary>
        public static readonly FileSystemType APFS = new APFSFileSystem();

        /// <summary>
        /// This and the following top-level kinds override only ToString, and its value is both the
        /// key and the display text.
        /// </summary>
        private sealed class APFSFileSystem : FileSystemType
        {
            public override string ToString() => "APFS";
        }

        /// <summary>
        /// NTFS
        /// </summary>
        public static readonly FileSystemType NTFS = new NTFSFileSystem();

        private sealed class NTFSFileSystem : FileSystemType
        {
            public override string ToString() => "NTFS";
        }

        /// <summary>
        /// exFAT / exFat
        /// </summary>
        public static readonly FileSystemType ExFAT = new ExFATFileSystem();

        private sealed class ExFATFileSystem : FileSystemType
        {
            public override string ToString() => "exFAT";
        }

        /// <summary>
        /// XFS / Xfs
        /// </summary>
        public static readonly FileSystemType XFS = new XFSFileSystem();

        private sealed class XFSFileSystem : FileSystemType
        {
            public override string ToString() => "XFS";
        }

        /// <summary>
        /// BTRFS / Btrfs
        /// </summary>
        public static readonly FileSystemType BTRFS = new BTRFSFileSystem();

        private sealed class BTRFSFileSystem : FileSystemType
        {
            public override string ToString() => "BTRFS";
        }

        /// <summary>
        /// LVM2
        /// </summary>
        public static readonly FileSystemType LVM = new LVMFileSystem();

        private sealed class LVMFileSystem : FileSystemType
        {
            public override string ToString() => "LVM";
        }

        #endregion


        #region Utility Partitions

        /// <summary>
        /// Utility Partition / Bootable partition types
        /// </summary>
        public abstract class UtilityPartition : FileSystemType
        {
            /// <summary>
            /// These singletons must stay above __UtilityPartitions, because static initializers
            /// run in textual order. Otherwise the dictionary initializer would call ToString on a
            /// null field and the type initializer would fail.
            /// </summary>
            public static readonly UtilityPartition MicrosoftReserved = new MicrosoftReservedFS();
            public static readonly UtilityPartition SolarisReserved = new SolarisReservedFS();
            public static readonly UtilityPartition BIOSBoot = new BIOSBootFS();
            public static readonly UtilityPartition FreeBSDBoot = new FreeBSDBootFS();
            public static readonly UtilityPartition MacOSBoot = new MacOSBootFS();
            public static readonly UtilityPartition SolarisBoot = new SolarisBootFS();
            public static readonly UtilityPartition SonyBoot = new SonyBootFS();
            public static readonly UtilityPartition LenovoBoot = new LenovoBootFS();
            public static readonly UtilityPartition MacOSCoreStorage = new MacOSCoreStorageFS();
            public static readonly UtilityPartition FreeBSDSwap = new FreeBSDSwapFS();
            public static readonly UtilityPartition LinuxSwap = new LinuxSwapFS();
            public static readonly UtilityPartition SolarisSwap = new SolarisSwapFS();
            public static readonly UtilityPartition LDMMetadata = new LDMMetadataFS();
            public static readonly UtilityPartition LDMData = new LDMDataFS();
            public static readonly UtilityPartition DynamicExtended = new DynamicExtendedFS();

            /// <summary>
            /// Keys are lowercased and the comparer also ignores case, so a lookup matches
            /// regardless of how the caller capitalises the name. Two kinds with the same ToString
            /// text would throw ArgumentException while the type initializes.
            /// </summary>
            private static readonly Dictionary<string, UtilityPartition> __UtilityPartitions = new Dictionary<string, UtilityPartition>(StringComparer.OrdinalIgnoreCase)
            {
                {MicrosoftReserved.ToString().ToLower(), MicrosoftReserved},
                {SolarisReserved.ToString().ToLower(), SolarisReserved},
                {BIOSBoot.ToString().ToLower(), BIOSBoot},
                {FreeBSDBoot.ToString().ToLower(), FreeBSDBoot},
                {MacOSBoot.ToString().ToLower(), MacOSBoot},
                {SolarisBoot.ToString().ToLower(), SolarisBoot},
                {SonyBoot.ToString().ToLower(), SonyBoot},
                {LenovoBoot.ToString().ToLower(), LenovoBoot},
                {MacOSCoreStorage.ToString().ToLower(), MacOSCoreStorage},
                {FreeBSDSwap.ToString().ToLower(), FreeBSDSwap},
                {LinuxSwap.ToString().ToLower(), LinuxSwap},
                {SolarisSwap.ToString().ToLower(), SolarisSwap},
                {LDMMetadata.ToString().ToLower(), LDMMetadata},
                {LDMData.ToString().ToLower(), LDMData},
                {DynamicExtended.ToString().ToLower(), DynamicExtended}
            };

            /// <summary>
            /// A name with no entry yields null, because TryGetValue leaves the out value at its
            /// default. For example, "linuxswap" gives LinuxSwap and "swap" gives null. A null
            /// argument throws at the ToLower call.
            /// </summary>
            public static UtilityPartition FromString(string s)
            {
                __UtilityPartitions.TryGetValue(s.ToLower(), out var result);
                return result;
            }

            #region File Systems

            private sealed class MicrosoftReservedFS : UtilityPartition
            {
                /// <summary>
                /// The ToString text is the lookup key and the Str.Get argument is the localization
                /// key. Each utility partition keeps the two in step by prefixing the identifier
                /// with "FileSystemType_".
                /// </summary>
                public override string ToString() => "MicrosoftReserved";
                public override string ToUIString() => Str.Get("FileSystemType_MicrosoftReserved");
            }

            private sealed class SolarisReservedFS : UtilityPartition
            {
                public override string ToString() => "SolarisReserved";
                public override string ToUIString() => Str.Get("FileSystemType_SolarisReserved");
            }

            private sealed class BIOSBootFS : UtilityPartition
            {
                public override string ToString() => "BIOSBoot";
                public override string ToUIString() => Str.Get("FileSystemType_BIOSBoot");
            }

            private sealed class FreeBSDBootFS : UtilityPartition
            {
                public override string ToString() => "FreeBSDBoot";
                public override string ToUIString() => Str.Get("FileSystemType_FreeBSDBoot");
            }

            private sealed class MacOSBootFS : UtilityPartition
            {
                public override string ToString() => "MacOSBoot";
                public override string ToUIString() => Str.Get("FileSystemType_MacOSBoot");
            }

            private sealed class SolarisBootFS : UtilityPartition
            {
                public override string ToString() => "SolarisBoot";
                public override string ToUIString() => Str.Get("FileSystemType_SolarisBoot");
            }

            private sealed class SonyBootFS : UtilityPartition
            {
                public override string ToString() => "SonyBoot";
                public override string ToUIString() => Str.Get("FileSystemType_SonyBoot");
            }

            private sealed class LenovoBootFS : UtilityPartition
            {
                public override string ToString() => "LenovoBoot";
                public override string ToUIString() => Str.Get("FileSystemType_LenovoBoot");
            }

            private sealed class MacOSCoreStorageFS : UtilityPartition
            {
                public override string ToString() => "MacOSCoreStorage";
                public override string ToUIString() => Str.Get("FileSystemType_MacOSCoreStorage");
            }

            private sealed class FreeBSDSwapFS : UtilityPartition
            {
                public override string ToString() => "FreeBSDSwap";
                public override string ToUIString() => Str.Get("FileSystemType_FreeBSDSwap");
            }

            private sealed class LinuxSwapFS : UtilityPartition
            {
                public override string ToString() => "LinuxSwap";
                public override string ToUIString() => Str.Get("FileSystemType_LinuxSwap");
            }

            private sealed class SolarisSwapFS : UtilityPartition
            {
                public override string ToString() => "SolarisSwap";
                public override string ToUIString() => Str.Get("FileSystemType_SolarisSwap");
            }

            private sealed class LDMMetadataFS : UtilityPartition
            {
                public override string ToString() => "LDMMetadata";
                public override string ToUIString() => Str.Get("FileSystemType_LDMMetadata");
            }

            private sealed class LDMDataFS : UtilityPartition
            {
                public override string ToString() => "LDMData";
                public override string ToUIString() => Str.Get("FileSystemType_LDMData");
            }

            private sealed class DynamicExtendedFS : UtilityPartition
            {
                public override string ToString() => "DynamicExtended";
                public override string ToUIString() => Str.Get("FileSystemType_DynamicExtended");
            }

            #endregion
        }

        #endregion


        #region FAT

        /// <summary>
        /// In the FAT family, the display text contains a space but the key does not. So
        /// ValueOf("FAT32") resolves to FAT32, while ValueOf("FAT 32") finds no key and falls back
        /// to Unknown.
        /// </summary>
        public abstract class FAT : FileSystemType
        {
            public static readonly FAT FAT12 = new FAT12FS();
            public static readonly FAT FAT16 = new FAT16FS();
            public static readonly FAT FAT32 = new FAT32FS();

            #region File systems

            private sealed class FAT12FS : FAT
            {
                public override string ToUIString() => "FAT 12";
                public override string ToString() => "FAT12";
            }

            private sealed class FAT16FS : FAT
            {
                public override string ToUIString() => "FAT 16";
                public override string ToString() => "FAT16";
            }

            private sealed class FAT32FS : FAT
            {
                public override string ToUIString() => "FAT 32";
                public override string ToString() => "FAT32";
            }

            #endregion
        }

        #endregion


        #region EXT

        /// <summary>
        /// The display text here is lowercase while the key is uppercase. Since lookups ignore
        /// case, ValueOf resolves both "ext4" and "EXT4" to EXT4.
        /// </summary>
        public abstract class EXT : FileSystemType
        {
            public static readonly EXT EXT2 = new EXT2FS();
            public static readonly EXT EXT3 = new EXT3FS();
            public static readonly EXT EXT4 = new EXT4FS();

            /// <summary>
            /// Returned by BootSectorOffset for all three EXT kinds through the override below.
            /// </summary>
            public const int EXT_BOOT_SECTOR_OFFSET = 2;

            #region File systems

            private sealed class EXT2FS : EXT
            {
                public override string ToUIString() => "ext2";
                public override string ToString() => "EXT2";
            }

            private sealed class EXT3FS : EXT
            {
                public override string ToUIString() => "ext3";
                public override string ToString() => "EXT3";
            }

            private sealed class EXT4FS : EXT
            {
                public override string ToUIString() => "ext4";
                public override string ToString() => "EXT4";
            }

            #endregion

            /// <summary>
            /// Declared on the abstract family class, so EXT2, EXT3 and EXT4 all share this value
            /// without overriding it themselves.
            /// </summary>
            public override int BootSectorOffset => EXT_BOOT_SECTOR_OFFSET;
        }

        #endregion


        #region HFS

        /// <summary>
        /// HFSOld's identifier is plain "HFS", so ValueOf("hfs") gives HFSOld. HFS+ is keyed as
        /// "hfs+", including the plus sign.
        /// </summary>
        public abstract class HFS : FileSystemType
        {
            public static readonly HFS HFSOld = new HFSOldFS();
            public static readonly HFS HFSPlus = new HFSPlusFS();
            public static readonly HFS HFSX = new HFSXFS();

            /// <summary>
            /// Returned by BootSectorOffset for all three HFS kinds through the override below.
            /// </summary>
            public const int HFS_BOOT_SECTOR_OFFSET = 2;

            #region File systems

            private sealed class HFSOldFS : HFS
            {
                public override string ToString() => "HFS";
            }

            private sealed class HFSPlusFS : HFS
            {
                public override string ToString() => "HFS+";
            }

            private sealed class HFSXFS : HFS
            {
                public override string ToString() => "HFSX";
            }

            #endregion

            /// <summary>
            /// Declared on the abstract family class, so every HFS kind reports
            /// HFS_BOOT_SECTOR_OFFSET without its own override.
            /// </summary>
            public override int BootSectorOffset => HFS_BOOT_SECTOR_OFFSET;
        }

        #endregion


        /// <summary>
        /// Holds the 17 top-level, FAT, EXT and HFS kinds but no utility partitions, which ValueOf
        /// consults separately after this table. The table is declared after every top-level
        /// singleton field because of the textual initialization order. Accessing FAT, EXT and HFS
        /// here triggers those nested classes' own static initialization, so their fields are
        /// already set when read.
        /// </summary>
        private static readonly Dictionary<string, FileSystemType> RealPartitions = new Dictionary<string, FileSystemType>(StringComparer.OrdinalIgnoreCase)
        {
            {Unknown.ToString().ToLower(), Unknown},
            {ExtendedPartition.ToString().ToLower(), ExtendedPartition},
            {APFS.ToString().ToLower(), APFS},
            {FAT.FAT12.ToString().ToLower(), FAT.FAT12},
            {FAT.FAT16.ToString().ToLower(), FAT.FAT16},
            {FAT.FAT32.ToString().ToLower(), FAT.FAT32},
            {NTFS.ToString().ToLower(), NTFS},
            {EXT.EXT2.ToString().ToLower(), EXT.EXT2},
            {EXT.EXT3.ToString().ToLower(), EXT.EXT3},
            {EXT.EXT4.ToString().ToLower(), EXT.EXT4},
            {HFS.HFSOld.ToString().ToLower(), HFS.HFSOld},
            {HFS.HFSPlus.ToString().ToLower(), HFS.HFSPlus},
            {HFS.HFSX.ToString().ToLower(), HFS.HFSX},
            {ExFAT.ToString().ToLower(), ExFAT},
            {XFS.ToString().ToLower(), XFS},
            {BTRFS.ToString().ToLower(), BTRFS},
            {LVM.ToString().ToLower(), LVM}
        };

        /// <summary>
        /// Never returns null. For example, "NTFS" is found in RealPartitions, "LinuxSwap" misses
        /// there but is found by UtilityPartition.FromString, and "zfs" misses both and yields
        /// Unknown. A null value throws at ToLower before any lookup.
        /// </summary>
        public static FileSystemType ValueOf(string value)
        {
            var sVal = value.ToLower();

            // Real partition names are checked first, so a name present in both tables would
            // resolve to the RealPartitions entry.
            if( RealPartitions.TryGetValue(sVal, out FileSystemType value_ ) )
                return value_;

            var part = FileSystemType.UtilityPartition.FromString(sVal);
            // FromString signals a miss with null, which is turned into Unknown here so the
            // method's result is always a usable instance.
            if (part != null)
                return part;
            return Unknown;
        }

        /// <summary>
        /// Fixed integer codes 0 through 16 map to kinds in an order unrelated to the dictionaries.
        /// Code 4 and any value outside 0–16, negative ones included, give Unknown. Utility
        /// partitions have no code here, and renumbering a case changes what an existing integer
        /// decodes to.
        /// </summary>
        public static FileSystemType ValueOfLegacy(int value)
        {
            switch (value)
            {
                case 0:   return NTFS;
                case 1:   return FAT.FAT12;
                case 2:   return FAT.FAT16;
                case 3:   return FAT.FAT32;
                case 4:   return Unknown;
                case 5:   return ExtendedPartition;
                case 6:   return EXT.EXT2;
                case 7:   return EXT.EXT3;
                case 8:   return EXT.EXT4;
                case 9:   return HFS.HFSOld;
                case 10:  return HFS.HFSPlus;
                case 11:  return HFS.HFSX;
                case 12:  return APFS;
                case 13:  return ExFAT;
                case 14:  return XFS;
                case 15:  return BTRFS;
                case 16:  return LVM;
                default:  return Unknown;
            }
        }
    }
}
