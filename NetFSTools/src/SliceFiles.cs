/*
 * Presents a set of slice files as one cluster-addressed space. The constructor opens the first
 * file once through the native helper, only to learn whether it opens; it then sizes the slice
 * table and closes that handle. Cluster reads and writes go through DoClusters, which splits each
 * request across slices. Each SliceSpace is opened on first use through GetSliceSpace and stays
 * open in __Slices until Dispose. Byte-offset reads are passed to a ClusterLinearizer built over
 * this object.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// Carries a Win32 error code together with the name of the source that failed; DoClusters
	/// rewraps it as a SpaceIOException that keeps NativeErrorCode.
	/// </summary>
	public class OsFileSpaceException : System.ComponentModel.Win32Exception {
		public OsFileSpaceException(int error, string errorMessage, string sourceName) : base(error, errorMessage) {
			this.SourceName = sourceName;
		}
		
		public string SourceName { get; set; }
	}

	// FileSpace chunked into sequentually named (.001, .002) slices
	public partial class OsSlicedFileSpace: IFileSpace
	{
		/// <summary>
		/// When the base file has this extension, later slices are named with numbered extensions
		/// instead of a .partNNN suffix.
		/// </summary>
		public const string MULTI_FILE_EXTENSION = ".001";
		
		private readonly ClusterLinearizer           __Linear;
		private readonly long                        __FileSliceSize;
		/// <summary>
		/// Has one slot per slice, filled lazily; it stays null when construction did not
		/// initialise, which Dispose tolerates by catching NullReferenceException.
		/// </summary>
		private readonly SliceSpace[]                __Slices;
		
		[DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr OpenDeviceWRO(String name);
		[DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr OpenDeviceWRW(String name);
		[DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool CloseDevice(IntPtr handle);
		[DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool ReadDevice(IntPtr handle, UInt64 startSector, UInt32 sectorCount, UInt32 sectorSize, IntPtr dstBuf);
		[DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool WriteDevice(IntPtr handle, UInt64 startSector, UInt32 sectorCount, UInt32 sectorSize, IntPtr dataBuf);
		
		public event Action FileDisappeared;

		public OsSlicedFileSpace(string fileName, long sliceSize, long fullSize, uint clusterSize)
		{
			IntPtr hSource = OsSlicedFileSpace.OpenDeviceWRW(fileName);
			this.__FileSliceSize = sliceSize;
			this.Size = (ulong)fullSize;
			this.ClusterSize = clusterSize;
			// The remainder is dropped; for example, a size of 10000 with 4096-byte clusters gives
			// 2 clusters.
			this.ClusterCount = Size / clusterSize;
			
			this.__Linear = new ClusterLinearizer(this, CacheMethod.NoOverlap);
			
			this.FileName = fileName;
			
			// The code treats a handle value of -1 as a failed open.
			this.IsInitialized = sliceSize != 0 && hSource.ToInt32() != -1;

			if(IsInitialized) {
				// For example, a full size of 2500 with a slice size of 1000 gives 2500 / 1000 + 1
				// = 3 slots.
				this.__Slices = new SliceSpace[fullSize / sliceSize + 1];
			}
			// Closes the probe handle and suppresses finalization, so the finalizer never runs
			// Dispose for this object.
			Dispose(hSource);
		}

		~OsSlicedFileSpace() { Dispose(); }

		#region checks
		
		private void OnFileDissapeared() {
			FileDisappeared?.Invoke();
		}
		
		private void OnFileSpaceClosed() {
			FileSpaceClosed?.Invoke();
		}
		
		#endregion
		
		#region Properties
		
		public bool IsInitialized { get; }
		
		public uint ClusterSize { get; }

		public ulong ClusterCount { get; }

		#endregion
				

		#region Write

		public void WriteClusters(UInt64 startCluster, UInt32 clusterCount, Segment dataToWrite)
		{
			DoClusters(startCluster, clusterCount, dataToWrite, WriteData);
		}
		
		private static void WriteData(SliceSpace slice, UInt64 realPositionInFile, UInt32 dataToOperate, Segment data)
		{
			slice.Space.WriteClusters(realPositionInFile, dataToOperate, data);
		}
		
		private static void ReadData(SliceSpace slice, UInt64 realPositionInFile, UInt32 dataToOperate, Segment data)
		{
			// Always passes true for the cache flag, whatever useCache the caller gave to
			// ReadClusters.
			slice.Space.ReadClusters(realPositionInFile, dataToOperate, data, true);
		}
		
		public bool CheckIfFileSparse()
		{
			return false;
		}
		
		/// <summary>
		/// Splits one request across consecutive slice files. The position and amount are counted
		/// as ClusterSize per cluster and compared with slice bounds in slice-size units. For example, with
		/// a slice size of 1000, a cluster size of 512, cluster 1 and a count of 2 give position 512 and amount 1024.
		/// Slice 0 takes 488 at offset 512, and slice 1 takes the remaining 536 at offset 0.
		/// </summary>
		private void DoClusters(UInt64 startCluster, UInt32 clusterCount, Segment data, DoClustersDelegate clustersProcessAction)
		{
			int currentSliceId = (int)((long)startCluster / __FileSliceSize);
			long currentSliceStartSector = currentSliceId * __FileSliceSize;
			long currentSliceMaxSector = currentSliceId * __FileSliceSize + __FileSliceSize - 1;
			
			long realSectorPositionInFile = (long)startCluster * ClusterSize;
			long dataToOperate = (long)clusterCount * ClusterSize;
			
			bool isComplete = false;
			// The loop ends only through the break after the final piece; when the position moves
			// past the current slice, the else branch retargets the slice.
			while (!isComplete || dataToOperate > 0) {
				if (realSectorPositionInFile >= currentSliceStartSector && realSectorPositionInFile <= currentSliceMaxSector) {
					// This is the offset inside the current slice; for example, 1512 % 1000 gives
					// 512.
					long realPositionInFile = (realSectorPositionInFile % __FileSliceSize);
					try
					{
						SliceSpace hCurrentSlice = GetSliceSpace(currentSliceId, currentSliceStartSector, currentSliceMaxSector);
						
						// A missing slice file raises FileDisappeared and then fails the operation
						// with an IO error.
						if(hCurrentSlice.Space == null) {
							OnFileDissapeared();
							throw new FileNotFoundException("Slice file is missing.", GetFileName(FileName, currentSliceId));
						}

						// fits everything in 1 slice
						if (realSectorPositionInFile + dataToOperate <= currentSliceMaxSector + 1)
						{
							clustersProcessAction((hCurrentSlice), (ulong)realPositionInFile, (uint)dataToOperate, data);
							isComplete = true;
							break;
						}
						
						
						// writes the part of block limited by slice
						long clustersCountInSlice = currentSliceMaxSector + 1 - realSectorPositionInFile;
						clustersProcessAction((hCurrentSlice), (ulong)realPositionInFile, (uint)clustersCountInSlice, data);
						data = data.Slice((uint)clustersCountInSlice);
						dataToOperate -= clustersCountInSlice;
						realSectorPositionInFile += clustersCountInSlice;
					}
					catch (OsFileSpaceException e)
					{
						// Each failure is reported with the start of the current slice and the
						// amount still left to process.
						throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToOperate, e.NativeErrorCode, e);
					}
					catch (SpaceAccessViolationException e)
					{
						throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToOperate, 0, e);
					}
					catch (IOException e)
					{
						throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToOperate, 0, e);
					}
				}
				else
				{
					// Recomputes the slice and its bounds from the current position.
					currentSliceId = (int)(realSectorPositionInFile / __FileSliceSize);
					currentSliceMaxSector = currentSliceId * __FileSliceSize + __FileSliceSize - 1;
					currentSliceStartSector = currentSliceId * __FileSliceSize;
					
				}
				
			}
		}
		#endregion


		public void ReadClusters(UInt64 startCluster, UInt32 clusterCount, Segment destination, bool useCache)
		{
			DoClusters(startCluster, clusterCount, destination, ReadData);
		}
		
		/// <summary>
		/// Creates the SliceSpace on first request and stores it, so later calls for the same slice
		/// reuse the open instance.
		/// </summary>
		private SliceSpace GetSliceSpace(int currentSliceId, long currentSliceStartSector, long currentSliceMaxSector)
		{
			var slice = __Slices[currentSliceId];
			return slice == null ? (__Slices[currentSliceId] = new SliceSpace(GetFileName(FileName, currentSliceId), 1u, currentSliceStartSector, currentSliceMaxSector)) : slice;
		}
		
		/// <summary>
		/// Slice 0 keeps the base name. For example, slice 2 of "disk.img" becomes
		/// "disk.img.part002", while a base name ending in .001 uses numbered extensions instead.
		/// </summary>
		private static string GetFileName(string fileName, int currentSliceId) {
			if(currentSliceId <= 0) {
				return fileName;
			}
			
			if(Path.GetExtension(fileName) != MULTI_FILE_EXTENSION) {
				return string.Format("{0}.part{1:000}", fileName, currentSliceId);
			}
			
			return GetMultiExtensionSliceFile(fileName, currentSliceId);
		}


		public void ReadData(UInt64 startPos, UInt32 byteCount, Segment destination)
		{
			__Linear.ReadData(startPos, byteCount, destination);
		}
		
		#region IDispose
		
		public ulong Size { get; }
		
		public event Action FileSpaceClosed;

		public string FileName { get; }

		/// <summary>
		/// Each slot is cleared after it is disposed, so a second call skips those slices;
		/// FileSpaceClosed is raised on every call.
		/// </summary>
		public void Dispose()
		{
			try {
				for(int i = 0; i < __Slices.Length; i++) {
					if(__Slices[i] != null) {
						__Slices[i].Dispose();
						__Slices[i] = null;
					}
				}
			} catch (NullReferenceException) {
			    // ignored
			}

			OnFileSpaceClosed();
		}

		public void Dispose(IntPtr handle)
		{
			CloseHandle(handle);
			GC.SuppressFinalize(this);
			return;
		}
		
		#endregion

		private delegate void DoClustersDelegate(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data);

		
		public static string GetMultiExtensionSliceFile(string baseFileName, long sliceId) {
			// The extension number is the slice id plus one; for example, "images\disk.001" with
			// slice 2 gives "images\disk.003".
			return Path.Combine(Path.GetDirectoryName(baseFileName), Path.GetFileNameWithoutExtension(baseFileName)) + string.Format(".{0:000}", (sliceId + 1));
		}
	}
}
