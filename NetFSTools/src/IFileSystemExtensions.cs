/*
 * Extension helpers that translate between file-system views: they give per-type cluster-space
 * offsets and a bitmap block limit, turn a file's cluster extents into absolute sector extents,
 * and resolve slash-separated paths and symbolic-link targets into entries. GetUsedSectors sends
 * each kept extent through PutExtent, which either rebuilds an APFS extent or splits a plain one
 * with GetAbsoluteExtents. Path lookups go through GetFilePathParts or GetPartsOfAbsolutePath and
 * then a walk down from the root in the private GetFileSystemEntryByPath. Failures to resolve a
 * link surface as SymbolicLinkFileMissedOriginalException.
 */
using NetFSTools.FAT;
using NetFSTools.Ext;
using NetFSTools.HFS;
using NetFSTools.exFAT;
using NetFSTools.LVM;
using NetFSTools.NTFS;
using NetFSTools.APFS;
using NetFSTools.XFS.FileSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using System.IO;
using NetFSTools;

namespace NetFSTools
{
    public static class IFileSystemExtensions
    {
        /// <summary>
        /// Caps the result at 65536. The first term only wins when SectorsPerCluster exceeds 1024:
        /// 8 gives 8388608, so 65536 is returned, while 2048 gives 32768.
        /// </summary>
        public static int GetBitmapMaxBlockSize(this IFileSystem fileSystem)
        {
            return (int)Math.Min((ulong)64 * 1024 * 1024 / fileSystem.SectorsPerCluster, (ulong)(1 << 16));
        }

        /// <summary>
        /// FAT, HFS, exFAT and XFS report their own FirstClusterSector. Ext returns 2 only with two
        /// sectors per cluster and the boot record space not skipped. Every other case, including
        /// other ext layouts, returns 0.
        /// </summary>
        public static long ClusterSpaceStartSector(this IFileSystem fs)
        {
            FATFileSystem fats = fs as FATFileSystem;
            ExtFileSystem exts = fs as ExtFileSystem;
            HfsFileSystem hfss = fs as HfsFileSystem;
            exFATFileSystem exfs = fs as exFATFileSystem;
            XFSFileSystem xfss = fs as XFSFileSystem;
            if (fats != null)
            {
                return (long)fats.FirstClusterSector;
            }
            else if (exts != null && exts.SectorsPerCluster == 2 && !exts.SpaceForBootRecordDataSkipped)
            {
                return 2;
            }
            else if (hfss != null)
            {
                return (long)hfss.FirstClusterSector;
            }
            else if (exfs != null)
            {
                return (long)exfs.FirstClusterSector;
            }
            else if (xfss != null)
            {
                return (long)xfss.FirstClusterSector;
            }
            return 0;
        }

        /// <summary>
        /// Returns an empty list instead of throwing when extent retrieval fails, when the token
        /// reports an incomplete or aborted run, or when no clusters are used. Otherwise the result
        /// is in sectors and sorted by Vcn.
        /// </summary>
        public static ExtentList GetUsedSectors(this IFsFile file, IFileSystem fileSystem, FSFileAbortToken abortHelper, string dataStreamName = "")
        {
            ExtentList mmSectors = new ExtentList();
            ExtentList usedClusters;
            try
            {
                // NTFS files are queried for the named stream; for other file systems
                // dataStreamName is not used.
                NtfsFile ntfsFile = file as NtfsFile;
                if (ntfsFile != null)
                {
                    usedClusters = ntfsFile.GetUsedSectorsForStream(abortHelper, dataStreamName);
                }
                else
                {
                    usedClusters = file.GetUsedClusters(abortHelper);
                }
            } catch
            {
                return mmSectors;
            }
            
            if (abortHelper.Incomplete)
            {
                return mmSectors;
            }
            if (usedClusters == null || usedClusters.Count == 0)
                return mmSectors;
            Extent cur = null;
            ulong length = 0;
            if (abortHelper.IsAborted)
                return new ExtentList();
            foreach (Extent extent in usedClusters)
            {
                if (abortHelper.IsAborted)
                    return new ExtentList();
                // Extents tagged with the unknown MFT reference value, or the value just below it,
                // are dropped before any conversion.
                if (extent.Tag == NetFSConstants.NTFS_MFT_REF_UNKNOWN || extent.Tag == (NetFSConstants.NTFS_MFT_REF_UNKNOWN - 1))
                    continue;
                // Each kept extent waits in cur until the next one arrives and is then converted
                // with its own length, so no two extents are merged here. The last one is flushed
                // after the loop.
                if (cur == null)
                {
                    cur = extent;
                    length = extent.Length;
                }
                else
                {
                    PutExtent(cur, mmSectors, fileSystem, length);
                    cur = extent;
                    length = extent.Length;
                }
            }
            if (cur != null)
            {
                PutExtent(cur, mmSectors, fileSystem, length);
            }
            if (abortHelper.IsAborted)
                return new ExtentList();
            // The sort puts the mappings in Vcn order, whatever order the source extents came in.
            mmSectors.SortByVcn();
            return mmSectors;
        }

        /// <summary>
        /// Converts one cluster extent to sectors. An APFS extent stays a single extent that keeps
        /// its CryptoId; its Vcn and length are multiplied by SectorsPerCluster and only the start
        /// tag is mapped, so 8 sectors per cluster, Vcn 3 and length 4 give Vcn 24 and 32 sectors.
        /// Any other extent is split wherever its absolute mapping breaks.
        /// </summary>
        private static void PutExtent(Extent startExtent, ExtentList resultList, IFileSystem fileSystem, ulong computedLength)
        {
            ApfsExtent apfsExtent = startExtent as ApfsExtent;
            if (apfsExtent != null)
            {
                var absTag = GetAbsoluteTag(startExtent, fileSystem);
                var lengthInSectors = computedLength * fileSystem.SectorsPerCluster;
                var ae = new ApfsExtent(apfsExtent.CryptoId, startExtent.Vcn * fileSystem.SectorsPerCluster, absTag, lengthInSectors);
                resultList.AddMapping(ae);
            }
            else
            {
                var elements = GetAbsoluteExtents(startExtent, fileSystem);
                foreach (var item in elements)
                    resultList.AddMapping(item);
            }
        }

        /// <summary>
        /// Maps the extent's starting cluster through the data space to an absolute sector.
        /// </summary>
        private static ulong GetAbsoluteTag(Extent extent, IFileSystem fileSystem)
        {
            return (ulong)fileSystem.DataSpace.GetAbsoluteSector((long)extent.Tag);
        }

        /// <summary>
        /// First tries a single extent: if the absolute positions of Tag and Tag + Length are
        /// exactly Length * SectorsPerCluster apart, the run is treated as contiguous. Otherwise
        /// each cluster is compared with the one before it, and a new extent starts wherever the
        /// gap is not one cluster's worth of sectors.
        /// </summary>
        private static List<Extent> GetAbsoluteExtents(Extent extent, IFileSystem fileSystem)
        {
            List<Extent> resultList = new List<Extent>();
            ulong prevLcn = (ulong)fileSystem.DataSpace.GetAbsoluteSector((long)extent.Tag);
            ulong diffLcn = (ulong)fileSystem.DataSpace.GetAbsoluteSector((long)(extent.Tag + extent.Length)) - prevLcn;
            if (diffLcn == (extent.Length * fileSystem.SectorsPerCluster))
            {
                resultList.Add(new Extent(extent.Vcn * fileSystem.SectorsPerCluster, prevLcn, diffLcn));
            }
            else
            {
                // With 8 sectors per cluster, Vcn 0, Tag 100, Length 3 and clusters mapping to
                // 800, 808 and 4000, the loop emits (0, 800, 16) at the break and (16, 4000, 8)
                // after it.
                ulong lcn = prevLcn;
                ulong vcn = extent.Vcn;
                ulong length = 1;
                for (ulong i = 1; i < extent.Length; i++)
                {
                    var prevItemLcn = (ulong)fileSystem.DataSpace.GetAbsoluteSector((long)(extent.Tag + i) - 1);
                    var itemLcn = (ulong)fileSystem.DataSpace.GetAbsoluteSector((long)(extent.Tag + i)); ;
                    if (itemLcn == (prevItemLcn + fileSystem.SectorsPerCluster))
                        length++;
                    else
                    {
                        resultList.Add(new Extent(vcn * fileSystem.SectorsPerCluster, lcn, length * fileSystem.SectorsPerCluster));
                        lcn = itemLcn;
                        vcn = extent.Vcn + i;
                        length = 1;
                    }
                }
                resultList.Add(new Extent(vcn * fileSystem.SectorsPerCluster, lcn, length * fileSystem.SectorsPerCluster));
            }
            return resultList;
        }


        /// <summary>
        /// Unwraps a file system hosted in a logical volume to its inner file system; any other
        /// instance is returned unchanged.
        /// </summary>
        public static IFileSystem TryGetRealFileSystem(this IFileSystem fileSystem)
        {
            FileSystemInLogicalVolume containerFileSystem = fileSystem as FileSystemInLogicalVolume;
            if (containerFileSystem != null)
            {
                return containerFileSystem.FileSystem;
            }
            return fileSystem;
        }

        /// <summary>
        /// Splits on both slash kinds and drops empty pieces, so repeated or leading separators
        /// vanish. It then removes a leading element equal to the localized root-directory name.
        /// </summary>
        private static string[] GetPartsOfAbsolutePath(string path)
        {
            var pathParts = path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathParts.Length > 0 && pathParts[0] == Str.Get("FileRecovery_FSEntry_RootDirectory"))
            {
                pathParts = pathParts.Skip(1).ToArray();
            }

            return pathParts;
        }
        /// <summary>
        /// Resolves relativePath against the directory that holds basePath: the last base element
        /// is dropped, '..' removes one element but never goes past the root, and '.' is ignored.
        /// For example, base /a/b/link with ../c gives [a, c].
        /// </summary>
        private static string[] GetPartsOfRelativePath(string basePath, string relativePath)
        {
            var basePathParts = GetPartsOfAbsolutePath(basePath);
            var baseDirectoryParts = basePathParts.Take(basePathParts.Length - 1).ToList();

            var pathParts = relativePath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in pathParts)
            {
                if (part == "..")
                {
                    if (baseDirectoryParts.Count > 0)
                        baseDirectoryParts.RemoveAt(baseDirectoryParts.Count - 1);
                }
                else if (part == ".")
                {
                    continue;
                }
                else
                {
                    baseDirectoryParts.Add(part);
                }
            }
            return baseDirectoryParts.ToArray();
        }

        /// <summary>
        /// Picks the path to walk: basePath when there is no link, a relative resolution when the
        /// link has a dot prefix or doesn't start with '/', and an absolute split otherwise. A link
        /// rooted with a backslash therefore counts as relative.
        /// </summary>
        public static string[] GetFilePathParts(string basePath, string symbolicLink, bool tryFindForce)
        {
            // Matches a drive-style prefix: a run of letters, a colon and one or more slashes.
            // With tryFindForce the prefix is replaced by a single '/', so the rest resolves from
            // this file system's root.
            var regex = new Regex(@"^[a-zA-Z]+:[\\/]+",
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);
            if (tryFindForce && !string.IsNullOrEmpty(symbolicLink) && regex.IsMatch(symbolicLink))
            {
                var follow = symbolicLink;
                var ml = regex.Match(symbolicLink).Length;
                symbolicLink = "/" + follow.Substring(ml, follow.Length - ml);
            }
            string[] pathParts;
            if (string.IsNullOrEmpty(symbolicLink))
                pathParts = GetPartsOfAbsolutePath(basePath);
            else if (symbolicLink.StartsWith("./") || symbolicLink.StartsWith(".\\")
                || symbolicLink.StartsWith("../") || symbolicLink.StartsWith("..\\")
                || !symbolicLink.StartsWith("/"))
            {
                // Failures while splitting are rethrown as
                // SymbolicLinkFileMissedOriginalException; in the relative case the message names
                // basePath, not the link.
                try
                {
                    pathParts = GetPartsOfRelativePath(basePath, symbolicLink);
                }
                catch
                {
                    throw new SymbolicLinkFileMissedOriginalException(@"Symbolic link '" + basePath + "' not found.");
                }
            }
            else
            {
                try
                {
                    pathParts = GetPartsOfAbsolutePath(symbolicLink);
                }
                catch
                {
                    throw new SymbolicLinkFileMissedOriginalException(@"Symbolic link '" + symbolicLink + "' not found.");
                }
            }
            return pathParts;
        }
        /// <summary>
        /// Wraps every failure from path splitting or the directory walk, including a missing part,
        /// into SymbolicLinkFileMissedOriginalException naming the link.
        /// </summary>
        public static IFsFile GetFileSystemEntryBySymbolicLink(this IFileSystem fileSystem, string basePath, string symbolicLink, bool tryFindForce)
        {
            try
            {
                return fileSystem.GetFileSystemEntryByPath(GetFilePathParts(basePath, symbolicLink, tryFindForce));
            }
            catch
            {
                throw new SymbolicLinkFileMissedOriginalException(@"Symbolic link '" + symbolicLink + "' not found.");

            }
        }

        public static IFsFile GetFileSystemEntryByPath(this IFileSystem fileSystem, string path)
        {
            var pathParts = GetPartsOfAbsolutePath(path);
            return fileSystem.GetFileSystemEntryByPath(pathParts);
        }

        /// <summary>
        /// Walks from the root one part at a time, matching names with case-sensitive ordinal
        /// equality. Parts before the last must match a directory, which keeps the IFSDirectory
        /// cast valid, while the last may be a file or a directory. An empty part list returns the
        /// root, and a missing part throws.
        /// </summary>
        private static IFsFile GetFileSystemEntryByPath(this IFileSystem fileSystem, string[] pathParts)
        {
            IFsFile result = fileSystem.RootDirectory;
            int pathIndex = 0;
            foreach (var partName in pathParts)
            {
                var fileInfo = ((IFSDirectory)result).EnumDirContents(fileSystem, false)
                        .FirstOrDefault(f => f.FileName == partName && (f.IsDirectory || pathIndex == (pathParts.Length - 1)));
                if (fileInfo == null)
                {
                    throw new Exception($"Path part '{partName}' not found.");
                }
                else
                {
                    // The matched entry's descriptor is opened again as a full directory or file
                    // object for the next step or for the caller.
                    result = fileInfo.IsDirectory ? fileSystem.DirectoryForDescriptor(fileInfo.Descriptor) : fileSystem.FileForDescriptor(fileInfo.Descriptor);
                }
                pathIndex++;
            }
            return result;
        }
    }

    /// <summary>
    /// Raised when a symbolic link or the path it points to cannot be resolved; it carries only a
    /// message.
    /// </summary>
    public class SymbolicLinkFileMissedOriginalException : Exception {
            public SymbolicLinkFileMissedOriginalException(string message) : base(message)
            {
            }
        }
    
}
