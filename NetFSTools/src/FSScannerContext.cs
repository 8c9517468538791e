using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// What a scan of a space collects: the validators in the order they are tried, the structures
    /// found by class, the file and directory signature and placement sectors by validator index,
    /// and the partitions the finders report.
    /// </summary>
    public class FSScannerContext
    {
        private const uint POOL_BLOCK_SIZE = 4096;

        private readonly object __Lock = new object();
        private readonly List<FSStructureValidator> __Validators = new List<FSStructureValidator>();
        private readonly List<PartitionInfo> __Partitions = new List<PartitionInfo>();

        public FSScannerContext(ILinearSpace space, uint sectorSize)
        {
            Space = space;
            SectorSize = sectorSize;
        }

        public ILinearSpace Space { get; }

        public uint SectorSize { get; }

        public IList<FSStructureValidator> Validators => __Validators;

        public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass { get; } = new Dictionary<EStructureClass, PooledStorage<FSStructure>>();

        public Dictionary<int, PooledStorage<uint>> FileSignatureSectors { get; } = new Dictionary<int, PooledStorage<uint>>();

        public Dictionary<int, PooledStorage<uint>> FilePlacementSectors { get; } = new Dictionary<int, PooledStorage<uint>>();

        public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatures { get; } = new Dictionary<int, PooledStorage<FSDirectorySignatureInfo>>();

        public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors { get; } = new Dictionary<int, PooledStorage<uint>>();

        public IList<PartitionInfo> Partitions => __Partitions;

        public void AddStructureValidator(FSStructureValidator validator)
        {
            __Validators.Add(validator);
        }

        /// <summary>
        /// The structure is filed under the class of the validator that found it.
        /// </summary>
        public void AddStructure(FSStructure structure)
        {
            lock (__Lock)
                __Add(StructuresByClass, structure.GetValidator(this).Class, structure);
        }

        public IEnumerable<FSStructure> EnumStructures(EStructureClass structureClass)
        {
            PooledStorage<FSStructure> structures;
            lock (__Lock)
            {
                if (!StructuresByClass.TryGetValue(structureClass, out structures))
                    yield break;
            }
            foreach (FSStructure structure in structures.EnumItems())
                yield return structure;
        }

        public void AddFileSignatureSector(int validatorIndex, uint sector)
        {
            lock (__Lock)
                __Add(FileSignatureSectors, validatorIndex, sector);
        }

        public void AddFilePlacement(int validatorIndex, uint sector)
        {
            lock (__Lock)
                __Add(FilePlacementSectors, validatorIndex, sector);
        }

        public void AddDirectorySignature(int validatorIndex, uint sector, uint tag)
        {
            lock (__Lock)
                __Add(DirectorySignatures, validatorIndex, new FSDirectorySignatureInfo { Sector = sector, Tag = tag });
        }

        public void AddDirectoryPlacement(int validatorIndex, uint sector)
        {
            lock (__Lock)
                __Add(DirectoryPlacementSectors, validatorIndex, sector);
        }

        public void AddPartitionInfo(PartitionInfo info)
        {
            lock (__Lock)
                __Partitions.Add(info);
        }

        private static void __Add<TKey, TItem>(Dictionary<TKey, PooledStorage<TItem>> map, TKey key, TItem item)
        {
            PooledStorage<TItem> storage;
            if (!map.TryGetValue(key, out storage))
            {
                storage = new PooledStorage<TItem>(POOL_BLOCK_SIZE);
                map.Add(key, storage);
            }
            storage.AddItem(item);
        }
    }
}
