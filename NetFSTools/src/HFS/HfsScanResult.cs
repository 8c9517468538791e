/*
 * Holds the folders and id/name entities that HfsHelper filters scanned records against.
 * DistinctAndSort must run after the lists are filled so that BinarySearch on Entities works.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.HFS
{
    public class HfsScanResult
    {
        public List<DataStructures.HfsCatalogRecord> Folders { get; private set; }

        public List<HfsCompareEntity> Entities { get; private set; }

        public HfsScanResult()
        {
            Folders =  new List<DataStructures.HfsCatalogRecord>(); 
            Entities = new List<HfsCompareEntity>();
        }

        public void AddFolder(DataStructures.HfsCatalogRecord folder)
        {
            Folders.Add(folder);
        }

        public void AddEntity(UInt32 id, string name)
        {
            Entities.Add(new HfsCompareEntity(id, name));
        }

        /// <summary>
        /// Replaces both lists with new deduplicated ones, so earlier references go stale; only
        /// Entities is sorted.
        /// </summary>
        public void DistinctAndSort()
        {
            Entities = this.Entities.Distinct().ToList();
            Entities.Sort();

            Folders = Folders.Distinct().ToList();
        }
    }
}
