/*
 * Locates and loads the MFT itself. The constructor reads record 0 straight from the start
 * cluster, falling back to the mirror cluster, and lets the NtfsFile base assemble the file. It
 * then builds a cluster mapping from the MFT's default data stream, leaving __MftMappedSpace set
 * or throwing. Later, records are read by number in batches through __LinearMftSpace, parsed into
 * NtfsFileEntry objects and filtered. Records 0 to 3 go through the volume linearizer instead, so
 * they load before the mapping exists.
 */
using Common;
using NetFSTools.Space;
using System;
using System.Collections.Generic;
using System.Linq;


namespace NetFSTools.NTFS
{
    public sealed class NtfsMft : NtfsFile
    {
        /// <summary>
        /// Whole-volume cluster space; the MFT mapping and the direct base record reads both go
        /// through it.
        /// </summary>
        private readonly IClusterSpace __VolumeSpace;

        private readonly UInt32 __MftRecordSize;

        /// <summary>
        /// Maps MFT-relative clusters onto volume clusters; null until the default data stream's
        /// extents are known.
        /// </summary>
        private readonly MappedClusterSpace __MftMappedSpace;

        /// <summary>
        /// Reads the volume by absolute byte offset; only ReadMftBaseEntry uses it.
        /// </summary>
        private readonly ClusterLinearizer __LinearVolumeSpace;
        /// <summary>
        /// Reads the MFT's contents by byte offset within the MFT; rebuilt by CreateLinearMftSpace
        /// whenever the mapping is set.
        /// </summary>
        private ClusterLinearizer __LinearMftSpace;
        private readonly UInt32 __SectorSize;

        public NtfsMft(IClusterSpace volumeSpace, 
            UInt32 mftRecordSize, 
            UInt64 mftStartCluster,
            UInt64 mftMirrStartCluster,
            UInt32 sectorSize,
            bool faultTolerant)
        {
            this.__VolumeSpace = volumeSpace;
            this.__MftRecordSize = mftRecordSize;
            this.__MftMappedSpace = null;
            this.__LinearMftSpace = null;
            this.__LinearVolumeSpace = new ClusterLinearizer(volumeSpace);
            this.__SectorSize = sectorSize;
            this.StartCluster = mftStartCluster;

            NtfsFileEntry mftFileEntry;

            try
            {
                // Any failure at the primary location switches StartCluster to the mirror, so
                // later base record reads in the constructor use the same place; a second failure
                // is wrapped in NTFSException.
                mftFileEntry = this.ReadMftBaseEntry(0, mftStartCluster);
            }
            catch
            {
                this.StartCluster = mftMirrStartCluster;
                try
                {
                    mftFileEntry = this.ReadMftBaseEntry(0, mftMirrStartCluster);

                }
                catch(Exception ex)
                {
                    throw new NTFSException(Str.Get("NTFSException_MFT_InitDataDamaged", ex));
                }
            }

            // The default stream is checked right after record 0 so that the mapping is ready for
            // records above 3 read in the loop below.
            this.InitializeWithEntry(mftFileEntry, this.__VolumeSpace, faultTolerant);
            if (this.HasDefaultDataStream)
            {
                // A descriptor that is not NtfsBigDataStreamDescriptor has no extent list to map,
                // which is treated as an error.
                NtfsBigDataStreamDescriptor desc = this.DataDescriptorForName(String.Empty) as NtfsBigDataStreamDescriptor;
                if (desc is null)
                {
                    throw new NTFSException(Str.Get("NTFSException_MFT_DataStreamTooSmall"));
                }
                this.__MftMappedSpace = new MappedClusterSpace(this.__VolumeSpace, desc.ExtentList);
                this.CreateLinearMftSpace();
            }
            if (!this.IsCompletellyDefined)
            {
                //Файл не прочитался. Нужно читать типовые MFT индексы по одному.
                IEnumerable<ulong> mftRefsToRead = this.MftReferences.Where(mftRef => !this.Entries.ContainsKey(mftRef));

                // Only references listed by the file but not yet loaded are read; with
                // faultTolerant set, a failure on one record is ignored and the loop continues.
                foreach (ulong mftRefToRead in mftRefsToRead)
                {
                    try
                    {
                        NtfsFileEntry newFileEntry;
                        if (mftRefToRead < 4)    //Базовый блок MFT. В случае с Mirr может быть нарушено выравнивание.
                        {
                            newFileEntry = this.ReadMftBaseEntry(mftRefToRead, this.StartCluster);
                        }
                        else
                        {
                            // Records above 3 need the MFT mapping, which exists at this point
                            // only if record 0 itself carried the default data stream.
                            if (this.__MftMappedSpace == null)
                            {
                                throw new NTFSException(Str.Get("NTFSException_MFT_NotEnoughData"));
                            }
                            newFileEntry = this.ReadMftEntry(mftRefToRead);
                        }

                        this.InitializeWithEntry(newFileEntry, this.__VolumeSpace, faultTolerant);

                    }
                    catch (Exception ex)
                    {
                        if (!faultTolerant)
                            throw new NTFSException(Str.Get("NTFSException_MFT_CompleteInitalization", ex));
                    }
                }

            }

            if (!this.IsCompletellyDefined)
            {
                //Если файл иницализирован после чтения всех входящих записей - это все еще не значит,
                //что его получится прочитать.
                if (!faultTolerant)
                {
                    throw new NTFSException(Str.Get("NTFSException_MFT_NotEnoughDataToCompleteInit"));
                }
            }

            if(!HasDefaultDataStream)
            {
                throw new NTFSException(Str.Get("NTFSException_MFT_NoDefaultDataStream"));
            }

            // If the default stream became known only through later records, the mapping is built
            // here from the assembled descriptor.
            if(this.__MftMappedSpace == null)
            {
                //Лучше определять новый маппинг здесь, поскольку базовая запись может быть утеряна в MFT
                NtfsBigDataStreamDescriptor desc = this.DefaultDataStreamDescriptor as NtfsBigDataStreamDescriptor;
                if(desc == null)
                {
                    throw new NTFSException(Str.Get("NTFSException_MFT_DataStreamTooSmall_Stage2"));
                }

                this.__MftMappedSpace = new MappedClusterSpace(this.__VolumeSpace, desc.ExtentList);
                this.CreateLinearMftSpace();

            }

            
        }

        /// <summary>
        /// Counts records fitting in the mapped clusters: 64 clusters of 4096 bytes with 1024-byte
        /// records give 256.
        /// </summary>
        public UInt64 TotalMftRecords => (this.__MftMappedSpace.Mapping.MappingLength * this.__MftMappedSpace.ClusterSize) / this.__MftRecordSize;

        /// <summary>
        /// Начальный кластер файловой системы, куда
        /// указывает MFT.
        /// </summary>
        public UInt64 StartCluster { get; private set; }

        public UInt32 MftRecordSize => this.__MftRecordSize;

        void CreateLinearMftSpace()
        {
            this.__LinearMftSpace = new ClusterLinearizer(this.__MftMappedSpace);
        }

        /// <summary>
        /// Читает файловую запись для mftReference из смещения startCluster.
        /// Смещение должно быть совместимо с выравниванием MFT в файловой системе.
        /// Ошибка может быть критической для дальнейшей работу, поэтому метод возвращает конкретный класс.
        /// </summary>
        /// <param name="mftReference"></param>
        /// <param name="startCluster"></param>
        /// <returns></returns>
        /// <exception cref="NTFSException"></exception>
        /// <exception cref="Exception"></exception>
        private NtfsFileEntry ReadMftBaseEntry(UInt64 mftReference, UInt64 startCluster)
        {
            // The mask is applied before the range test, so only record numbers 0 to 3 pass.
            UInt64 mftMask = NetFSConstants.NTFS_MFT_REF_MASK;
            UInt64 mftIndex = mftReference & mftMask;
            if (mftIndex >= 4)
            {
                throw new Exception(Str.Get("NTFSException_MFT_AccessForBaseEntry", mftReference));
            }

            Segment seg = new Segment(this.__MftRecordSize);
            // Byte position is startCluster * cluster size + index * record size; start cluster 4,
            // 4096-byte clusters, index 1 and 1024-byte records give 16384 + 1024 = 17408.
            this.__LinearVolumeSpace.ReadData((startCluster * this.__VolumeSpace.ClusterSize) + (mftIndex * this.__MftRecordSize),
                this.__MftRecordSize, seg);

            return new NtfsFileEntry(seg, this.__SectorSize, false, mftIndex);
        }

        private void AddNtfsEntries(ICollection<NtfsFileEntry> resultEntries, bool onlyDeletedEntries, UInt32 entriesCountToAdd, UInt64 currentEntry)
        {
            // One read covers all requested records, so entriesCountToAdd * record size bytes are
            // allocated at once.
            UInt32 allSegmentSize = entriesCountToAdd * this.__MftRecordSize;

            //Получаем маску для отсеивания заметок.
            UInt64 mftMask = NetFSConstants.NTFS_MFT_REF_MASK;
            //Выделяем саму референцию заметки.
            UInt64 currentMftReference = currentEntry & mftMask;
            Segment readEntriesSeg = new Segment(allSegmentSize);

            try
            {
                // A read failure propagates unchanged during a deleted-record scan and is
                // otherwise wrapped with the first record's number.
                this.__LinearMftSpace.ReadData(currentMftReference * this.__MftRecordSize, allSegmentSize, readEntriesSeg);

            }catch(Exception ex)
            {
                if (onlyDeletedEntries)
                    throw;
                throw new InitializeMftReferenceException(currentMftReference, ex.Message);
            }
            for (UInt32 i = 0; i < entriesCountToAdd; i++)
            {
                // A single record uses the whole buffer; otherwise record i is the slice at i *
                // record size.
                Segment seg = (entriesCountToAdd == 1) ? readEntriesSeg :
                    readEntriesSeg.Slice(i * this.__MftRecordSize, this.__MftRecordSize);

                try
                {
                    NtfsFileEntry entry = new NtfsFileEntry(seg, this.__SectorSize, false, currentMftReference + i, onlyDeletedEntries);

                    // With onlyDeletedEntries, records still in use are skipped. Records flagged
                    // invalid are skipped in either mode, and an NTFSException while parsing is
                    // rethrown with that record's number.
                    if (onlyDeletedEntries && !entry.IsDeleted)
                    {
                        //Пропускаем добавление не удаленных записей
                        continue;
                    }

                    if (entry.IsInvalidRecord)
                    {
                        //Пропускаем невалидные записи. Из них все равно ничего не прочитать.
                        continue;
                    }

                    resultEntries.Add(entry);

                }
                catch (NTFSException ex)
                {
                    throw new InitializeMftReferenceException(currentMftReference + i, ex.Message);
                }
            }

        }

        /// <summary>
        /// Возвращает кластер тома, в
        /// котором находится кластер vcn данных MFT
        /// </summary>
        /// <param name="vcn"></param>
        /// <returns></returns>
        public ulong GetClusterForMftReference(ulong vcn)
        {
            // Looks up the tag the MFT mapping holds for the given MFT cluster number; the mapping
            // must already exist.
            return this.__MftMappedSpace.Mapping.TagForVcn(vcn);
        }


        /// <summary>
        /// Читает файловую запись MFT, которая расположена по индексу mftRef
        /// </summary>
        /// <param name="mftRef"></param>
        /// <returns></returns>
        public NtfsFileEntry ReadMftEntry(UInt64 mftRef)
        {
            // Reads one record through the batch path; if that record is skipped as invalid, the
            // list stays empty and res[0] throws.
            List<NtfsFileEntry> res = new List<NtfsFileEntry>();
            this.ReadMftEntries(mftRef, 1, res);
            return res[0];
        }

        public void ReadMftEntries(UInt64 startMftReference, UInt64 entriesCount, 
            List<NtfsFileEntry> resultEntries, bool onlyDeletedEntries = false)
        {
            UInt64 mftMask = NetFSConstants.NTFS_MFT_REF_MASK;
            // Only the record number kept by NTFS_MFT_REF_MASK is compared with TotalMftRecords.
            if((startMftReference & mftMask) > this.TotalMftRecords)
            {
                throw new NTFSException(Str.Get("NTFSException_MFT_InvalidReference", startMftReference));
            }

            // The count is capped at TotalMftRecords - (start + 1): with 256 records and start
            // 250, at most 5 records, 250 to 254, are read.
            UInt64 maxRecords = this.TotalMftRecords - (startMftReference + 1);
            entriesCount = (maxRecords < entriesCount) ? maxRecords : entriesCount;

            //Сколько NTFS записей вмещается в один 0x1000 кластер?
            UInt32 ntfsEntiesInOneSegment = (1024 * 4) / (this.__MftRecordSize / 512);
            UInt64 curIndex = startMftReference;
            UInt64 endIndex = startMftReference + entriesCount - 1;
            // With a count of 0, endIndex is start - 1 and the unsigned (endIndex - curIndex) + 1
            // wraps to 0, so nothing is read.
            UInt64 remained = (endIndex - curIndex) + 1;

            // Batch size is 4096 divided by the record size in 512-byte units, so 1024-byte
            // records give 2048 per read; 5000 records then take reads of 2048, 2048 and 904.
            while (remained > 0)
            {
                //Выделяем новую записть.
                UInt32 readCount = (remained < ntfsEntiesInOneSegment) ? (UInt32)remained : ntfsEntiesInOneSegment;

                this.AddNtfsEntries(resultEntries, onlyDeletedEntries, readCount, curIndex);

                curIndex += readCount;
                remained = (endIndex - curIndex) + 1;
            }
        }
        public static bool IsRootDirEntry(UInt64 mftRef)
        {
            UInt64 mftMask = NetFSConstants.NTFS_MFT_REF_MASK;
            // Compares only the bits kept by NTFS_MFT_REF_MASK with 5, the root directory's record
            // number.
            return (mftRef & mftMask) == 5;
        }
    }
}
