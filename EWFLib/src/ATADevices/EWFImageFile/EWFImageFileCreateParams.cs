/*
 * Holds the settings for creating an EWF image file. The target path, sector count and version are
 * fixed at construction, while the chunk, segment, compression and media options and a set of text
 * header fields can be changed. Header values are always read back as strings, never null, and
 * Clone copies every setting into a new instance.
 */
using EWFLib;
using System;

namespace ATADevices.EWFImageFile
{
	public class EWFImageFileCreateParams : ICloneable
	{
		public string Filepath { get; }

		public uint SectorsPerChunk { get; set; } = 4096u;

		public ulong SectorsCount { get; }

		/// <summary>
		/// Left null unless set; Clone carries a null value over as it is.
		/// </summary>
		public uint? MaxPortionMediaDataSize { get; set; }

		public ulong SegmentSize { get; set; }

		public EWFCompressionLevel CompressionLevel { get; set; }

		public EWFMediaType MediaType { get; set; } = EWFMediaType.Fixed;

		public EWFMediaFlags MediaFlags { get; set; } = EWFMediaFlags.Physical;

		public Version InsightVersion { get; }

		#region Headers

		/// <summary>
		/// Backing fields for the header properties below; each may hold null, which the getters
		/// turn into an empty string.
		/// </summary>
		private string	__CaseNumber;
		private string	__Description;
		private string	__EvidenceNumber;
		private string	__ExaminerName;
		private string	__Notes;
		private string	__AcquiryOs;
		private string	__Model;
		private string	__Serial;

		public string CaseNumber
		{
			get => __CaseNumber ?? "";
			set => __CaseNumber = value;
		}

		public string Description
		{
			get => __Description ?? "";
			set => __Description = value;
		}

		public string EvidenceNumber
		{
			get => __EvidenceNumber ?? "";
			set => __EvidenceNumber = value;
		}

		public string ExaminerName
		{
			get => __ExaminerName ?? "";
			set => __ExaminerName = value;
		}

		public string Notes
		{
			get => __Notes ?? "";
			set => __Notes = value;
		}

		public string AcquiryOS
		{
			get => __AcquiryOs ?? "";
			set => __AcquiryOs = value;
		}

		public string Model
		{
			get => __Model ?? "";
			set => __Model = value;
		}

		public string Serial
		{
			get => __Serial ?? "";
			set => __Serial = value;
		}

		public EWFImageFileCreateParams(string filepath, ulong sectorsCount, Version insightVersion)
		{
			Filepath = filepath;
			SectorsCount = sectorsCount;
			InsightVersion = insightVersion;
		}

		/// <summary>
		/// Headers are copied through their getters, so a header that was null in the source
		/// becomes an empty string in the clone.
		/// </summary>
		public object Clone()
		{
			return new EWFImageFileCreateParams(Filepath, SectorsCount, InsightVersion)
			{
				SectorsPerChunk = SectorsPerChunk,
				MaxPortionMediaDataSize = MaxPortionMediaDataSize,
				SegmentSize = SegmentSize,
				CompressionLevel = CompressionLevel,
				MediaType = MediaType,
				MediaFlags = MediaFlags,
				CaseNumber = CaseNumber,
				Description = Description,
				EvidenceNumber = EvidenceNumber,
				ExaminerName = ExaminerName,
				Notes = Notes,
				AcquiryOS = AcquiryOS,
				Model = Model,
				Serial = Serial
			};
		}

		#endregion
	}
}
