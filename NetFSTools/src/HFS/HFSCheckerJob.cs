/*
 * Checks a volume from the HFS family for suspicious header values and reports each finding as a
 * warning. JobProc first opens the volume as an HfsFileSystem. If that throws, the exception
 * message becomes the only warning and no other check runs. Otherwise progress is set to 50. The
 * volume header is then checked according to whether it is HFS or HFS+/HFSX, and the first two
 * clusters are checked for data. Progress ends at 100.
 */
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using NetFSTools.Space;
using System;
using System.Linq;
using System.Text;

namespace NetFSTools.HFS;

public class HFSCheckerJob : BaseSpaceCheckerJob
{
	/// <summary>
	/// Only decides whether the check of the first two clusters runs; a value of zero or less skips
	/// it.
	/// </summary>
	private readonly long __StartSector;
	public HFSCheckerJob(Common.IClusterSpace space, int reportPeriod, long startSector) : base(space, 1U, reportPeriod)
	{
		__StartSector = startSector;
	}

	protected override void JobProc(object? context)
	{
		HfsFileSystem fs;
		try
		{
			// Constructed only to prove the volume opens; a failure here ends the job early with a
			// warning.
			fs = new HfsFileSystem(Space, 0, Space.ClusterCount);
		}
		catch (Exception e)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, e.Message);
			return;
		}
		SetupPercent(50);

		CheckVolumeHeader();
		CheckSpaceBeforeBoot(fs);

		SetupPercent(100);
	}

	private void CheckVolumeHeader()
	{
		var volumeHeader = HfsHelper.GetVolumeHeaderSegment(Space);
		var hfsType = HfsHelper.GetHfsType(volumeHeader);

		if (hfsType is HfsType.Hfsx or HfsType.HfsPlus)
		{
			Emit(ESpaceCheckerMessageType.FscmtNotify, Common.Str.Get("Diagnostics_FileSystems_HFS_CheckingVolumeHeader"));
			var hfsPlusVh = (HfsPlusVolumeHeaderFields)CustomMarshaler.PtrToStructure(volumeHeader, typeof(HfsPlusVolumeHeaderFields));
			if (hfsPlusVh.createDate == 0)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_CreateTimeUnset"));
			if (hfsPlusVh.modifyDate == 0)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_ModifyTimeUnset"));
			// Any value outside these four is reported, with its bytes reversed before UTF-8
			// decoding so the text appears most-significant byte first on a little-endian host.
			if (hfsPlusVh.lastMountedVersion is not (0x31302E30U or 0x382E3130U or 0x4846534AU or 0x6673636BU))
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_UnusualLastMountedVersion", Encoding.UTF8.GetString(BitConverter.GetBytes(hfsPlusVh.lastMountedVersion).Reverse().ToArray())));
			// Warns when attribute bit 13 is set but journalInfoBlock is zero.
			if (hfsPlusVh.journalInfoBlock == 0 && Common.Helper.GetBit(hfsPlusVh.attributes, 13))
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_JournalBlockEmpty"));
		}
		else if (hfsType == HfsType.Hfs)
		{
			Emit(ESpaceCheckerMessageType.FscmtNotify, Common.Str.Get("Diagnostics_FileSystems_HFS_CheckingMasterDirectoryBlock"));
			var hfsVh = (HfsVolumeHeaderFields)CustomMarshaler.PtrToStructure(volumeHeader, typeof(HfsVolumeHeaderFields));
			if (hfsVh.createDate == 0)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_CreateTimeUnset"));
			if (hfsVh.modDate == 0)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_ModifyTimeUnset"));
			if (hfsVh.modDate < hfsVh.createDate)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_ModifyBeforeCreate"));
			if (hfsVh.volumeBitmapFirstBlock != 3)
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_HFS_UnusualBitmapStart", hfsVh.volumeBitmapFirstBlock));
		}
	}

	private void CheckSpaceBeforeBoot(HfsFileSystem fs)
	{
		if (__StartSector <= 0)
			return;

		// Two clusters are read from cluster 0, and a warning is emitted if any byte is nonzero.
		var boot = new Common.Segment(2 * Space.ClusterSize);
		try
		{
			Space.ReadClusters(0, 2, boot);
			if (Common.Helper.GetByteArray(boot).Any(b => b != 0))
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_Ext_First1024bytesContainsSomeData"));
		}
		catch { }
		finally
		{
			boot.Dispose();
		}
	}
}
