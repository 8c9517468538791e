/*
 * Decides whether a 512-byte sector is a FAT boot sector and, if so, whether it is FAT12, FAT16 or
 * FAT32. It also declares packed layouts of the common, FAT16 and FAT32 boot sectors.
 * DetermineFatType calls __GetFatClusters, which reads BIOS parameter block fields at fixed
 * offsets and counts the clusters in the data area. The type then follows from that count plus the
 * extended boot signature at the offset its layout uses.
 */
using System.Runtime.InteropServices;
using NetFSTools.NTFS;
using Common;

namespace NetFSTools.FAT;

public static class FATStruc{

    /// <summary>
    /// Returns 0 for any sector that fails a sanity check, which DetermineFatType reads as not FAT.
    /// </summary>
    private static uint __GetFatClusters(Segment sector){
    	ushort isBootSector = (ushort)Marshal.ReadInt16(sector.Data, 510);
        if(isBootSector != 0xAA55) {
        	return 0;
        }

    	byte numberOfFat = Marshal.ReadByte(sector.Data, 16);
    	if (numberOfFat == 0) {
    		return 0;
    	}

    	uint bytesPerSec = (ushort)Marshal.ReadInt16(sector.Data, 11);
    	// x & (x-1) is zero only for powers of two and for zero; zero is rejected a few lines
    	// below.
    	if ((bytesPerSec & (bytesPerSec-1)) != 0) {
    		return 0;
    	}

    	byte sectPerClust = Marshal.ReadByte(sector.Data, 13);
    	if ((sectPerClust & (sectPerClust-1)) != 0) {
    		return 0;
    	}

    	if (bytesPerSec*sectPerClust > 65536u || bytesPerSec == 0 || sectPerClust == 0) {
    		return 0;
    	}

    	// Root directory entries are 32 bytes each, rounded up to whole sectors: 512 entries at
    	// 512 bytes per sector give (16384+511)/512 = 32 sectors.
    	uint rootDirSectors = (uint)((ushort)Marshal.ReadInt16(sector.Data, 17) * 32 + bytesPerSec - 1) / bytesPerSec;

    	uint reserved = (ushort) Marshal.ReadInt16(sector.Data, 14);
    	uint totalSecShort = (ushort)Marshal.ReadInt16(sector.Data, 19);
    	uint fatSecShort = (ushort)Marshal.ReadInt16(sector.Data, 22);

    	uint fatSec = 0;

    	// A zero 16-bit count means the real value is in the 32-bit field: offset 36 for FAT
    	// sectors, offset 32 for total sectors.
    	if (fatSecShort == 0) {
    		fatSec = (uint) Marshal.ReadInt32(sector.Data, 36);
    	} else {
    		fatSec = fatSecShort;
    	}

    	uint totalSec = 0;

    	if (totalSecShort == 0) {
    		totalSec = (uint)(Marshal.ReadInt32(sector.Data, 32));
    	} else {
    		totalSec = totalSecShort;
    	}

    	// Data sectors are what remains after the reserved area, every FAT copy and the root
    	// directory. For example, 1000000 total minus 32 reserved, 2 FATs of 1000 and a 32-sector
    	// root leaves 997936, or 124742 clusters at 8 sectors each.
    	uint dataSec = totalSec - (reserved + numberOfFat * fatSec + rootDirSectors);
    	uint totalClusters = dataSec / sectPerClust;

    	return totalClusters;
    }

    public static bool DetermineFatType(Segment sector, ref FATType fatType){
    	if(sector.Size == 512ul){
    		uint totalClusters = FATStruc.__GetFatClusters(sector);
    		if(totalClusters == 0){
    			return false;
    		}

    		// 4085 and 65525 are the FAT specification's cluster-count boundaries. FAT16 and FAT32
    		// also need the 0x29 extended boot signature, while FAT12 is accepted on its count
    		// alone.
    		if (totalClusters < 4085u){
    			fatType = FATType.FAT12;
    		} else if(totalClusters >= 4085u &&
    		 		   totalClusters < 65525u &&
    		 		   (Marshal.ReadByte(sector.Data, 38) == 0x29)){
    			fatType = FATType.FAT16;
    		} else if(totalClusters >= 65525u &&
    				  (Marshal.ReadByte(sector.Data, 66) == 0x29)){
    			fatType =FATType.FAT32;
    		} else {
    			return false;
    		}
    		return true;
    	}
    	return false;
    }

    /// <summary>
    /// Pack=1 keeps each field at its on-disk byte offset, and boot_code fills the space up to the
    /// 0xAA55 signature at offset 510.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct SCommonBootSector{
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public char[] jump_code;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public char[] oem_id;
        public BIOS_PARAMETER_BLOCK bpb;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=474/*510-36*/)]
        public char[] boot_code;
        public ushort signature;

    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct Sfat16BootSector{
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public char[] jump_code;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public char[] oem_id;
        public BIOS_PARAMETER_BLOCK bpb;
        public Sfat16Ebpb ebpb;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=448/*510-62*/)]
        public char[] boot_code;
        public ushort signature;
    }
    /// <summary>
    /// Placed after the 36-byte common prefix, boot_signature lands at offset 38, the byte
    /// DetermineFatType checks for FAT16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct Sfat16Ebpb{
        public byte drive_number;
        public byte reserved_1;
        public byte boot_signature;
        public uint volume_id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=11)]
        public char[] volume_label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public char[] file_system_type;
    }

    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct Sfat32BootSector{
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
        public char[] jump_code;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public char[] oem_id;
        public BIOS_PARAMETER_BLOCK bpb;
        public Sfat32Ebpb ebpb;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=420/*510-90*/)]
        public char[] boot_code;
        public ushort signature;
    }

    /// <summary>
    /// Starting at offset 36, boot_signature falls at 36+4+2+2+4+2+2+12+1+1 = 66, the byte checked
    /// for FAT32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct Sfat32Ebpb{
        public uint fat_size_in_sectors;
        public ushort extended_flags;
        public ushort version;
        public uint root_cluster;
        public ushort fs_info_sector;
        public ushort boot_record_copy;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=12)]
        public char[] reserved0;
        public byte drive_number;
        public byte reserved1;
        public byte boot_signature;
        public uint volume_id;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=11)]
        public char[] volume_label;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public char[] file_system_type;
    }
}
