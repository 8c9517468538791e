using System.Collections.Generic;
using Common;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// MFT enumerator that uses file system scan context.
    /// </summary>
    public class ScannerMFTEnumerator:IMFTEntryEnumerator
        {
        private FSScannerContext __Context;
        private uint __SectorSize;

        /// <summary>
        /// Builds a NTFS MFT enumeration in the context of a file system scanner.
        /// </summary>
        /// <param name="context">File system context.</param>
        /// <param name="sectorSize">File system sector size.</param>
        public ScannerMFTEnumerator(FSScannerContext context,uint sectorSize)
            {
            __SectorSize=sectorSize;
            __Context=context;
            }


        /// <summary>
        /// Enumerates NTFS $MFT entries found by scanner.
        /// </summary>
        /// <returns>NTFS $MFT entries (file or directory).</returns>
        public IEnumerable<NtfsFileEntry> EnumEntries()
            {
            // One buffer of the default MFT entry size is refilled for every structure found.
            Segment data=new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
            foreach (FSStructure entry in __Context.EnumStructures(EStructureClass.NTFS))
                {
                // Only structures accepted by the MFT record validator are read; other NTFS
                // structures found by the scan are skipped.
                if (entry.GetValidator(__Context) is MFTRecordValidator)
                    {
                    ulong offset=entry.Sector;
                    // The multiply is done in 64 bits: sector 10,000,000 × 512 is 5,120,000,000,
                    // which is beyond the uint range.
                    offset*=__SectorSize;
                    __Context.Space.ReadData(offset,(uint)data.Size,data);
                    NtfsFileEntry fileEntry=null;
                    try
                        {
                        // Tag keeps the sector where the record was found, because the real MFT
                        // reference is unknown to a scan.
                        fileEntry=new NtfsFileEntry(data,__SectorSize,true, NetFSConstants.NTFS_MFT_REF_UNKNOWN) { Tag=entry.Sector };
                        }
                    catch
                        {
                        }
                    // A record that fails to parse is dropped silently, so a malformed record
                    // never stops the enumeration.
                    if (fileEntry!=null)
                        {
                        yield return fileEntry;
                        }
                    }
                }
            }
        }
    }
