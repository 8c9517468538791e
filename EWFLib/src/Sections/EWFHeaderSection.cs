using System;
using System.Dynamic;
using System.Linq;
using Common;

namespace EWFLib.Sections
{
	/// <summary>
	/// Header section in EWF/SMART format. Contains information about image acquisition time, source OS and examiner. Is appropriate to
	/// both the image and smart formats. This section may be located after every compressed data block. The table section in this case
	/// may point to it.
	/// </summary>
	internal partial class EWFHeaderSection : EWFSection
	{
		private const string HEADER_EOL = "\r\n";
		private const string HEADER2_EOL = "\n";

		/// <summary>
		/// Header lines are separated with \r\n
		/// </summary>
		private readonly string __Eol;
		/// <summary>
		/// Tab character
		/// </summary>
		private readonly char __Tab;
		/// <summary>
		/// True if data in headers is UTF based
		/// </summary>
		private readonly bool __IsUtf;

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="EWFHeaderSection"/> class. This instance represents EWF File Format Section
		/// with metadata describing the target (acquired) media.
		/// </summary>
		/// <param name="header2"><see langword="true"/> if this section is header2, otherwise it's <see cref="SectionType.Header"/></param>
		/// <param name="sectionStart">The offset of the current section within the file.</param>
		/// <param name="nextOffset">Contains the offset of the next section from the start of the file.</param>
		/// <param name="size">The size of the section (including type and next offsets).</param>
		public EWFHeaderSection(bool header2, ulong sectionStart, ulong nextOffset, ulong size)
			: base(header2 ? SectionType.Header2 : SectionType.Header, sectionStart, nextOffset, size)
		{
			__Eol = header2 ? HEADER2_EOL : HEADER_EOL;
			__Tab = '\t';
			__IsUtf = header2;

			Main = new ExpandoObject();
			Sources = new ExpandoObject();
			Subjects = new ExpandoObject();
		}

		#endregion

		/// <summary>
		/// Gets the case number associated with the current acquisition.
		/// </summary>
		public string CaseNumber => Try<string>(() => Main.CaseNumber); // this and below are all defined in main header stub

		/// <summary>
		/// Gets the description of the physical evidence (drive, partition, ...) being acquired.
		/// </summary>
		public string Description => Try<string>(() => Main.Description);

		/// <summary>
		/// Gets the evidence number associated with the current acquisition.
		/// </summary>
		public string EvidenceNumber => Try<string>(() => Main.EvidenceNumber);

		/// <summary>
		/// Gets the examiner name associated with the current acquisition.
		/// </summary>
		public string ExaminerName => Try<string>(() => Main.ExaminerName);

		/// <summary>
		/// Gets the notes associated with the current acquisition.
		/// </summary>
		public string Notes => Try<string>(() => Main.Notes);

		/// <summary>
		/// Gets the source operating system associated with the current acquisition.
		/// </summary>
		public string AcquiryOs => Try<string>(() => Main.AcquiryOs);

		/// <summary>
		/// Gets the model of the storage device being acquired.
		/// </summary>
		public string Model => Try<string>(() => Main.Model);

		/// <summary>
		/// Gets the serial number of the storage device being acquired.
		/// </summary>
		public string Serial => Try<string>(() => Main.Serial);

		/// <summary>
		/// Gets the version of the acquisition software used.
		/// </summary>
		public string Version => Try<string>(() => Main.Version);

		/// <summary>
		/// First header section
		/// </summary>
		private dynamic? Main { get; set; }
		/// <summary>
		/// Second header section
		/// </summary>
		private dynamic Sources { get; set; }
		/// <summary>
		/// Third header section
		/// </summary>
		private dynamic? Subjects { get; set; }

		/// <summary>
		/// Replaces tabs with empty space or added EOL character again with empty space
		/// </summary>
		private string? PreprocessData(string? value) =>
			value?.Replace(__Tab, ' ').Replace(__Eol, " ") ?? "";

		/// <summary>
		/// Not sure what this is but EnCase requires this
		/// </summary>
		/// <param name="lines">All of the lines in the acquisition file.</param>
		/// <param name="i">Including lines against which to check.</param>
		/// <param name="isForeignFormat">True if we encounter this format</param>
		/// <returns>Count of parsed lines</returns>
		private int ParseSubjects(string[] lines, int i, out bool isForeignFormat)
		{
#if !XScriptOn
			Check.Requires(lines is not null, nameof(lines));
#endif

			// get value names
			isForeignFormat = false;
			var cnt = 2;
			var headerNames = lines[i + cnt].Split(__Tab);
			cnt += 2;
			var headerValues = lines[i + cnt].Split(__Tab);
			cnt += 2;

			// parse file content
			var values = headerNames.Zip(headerValues, (x, y) => new Tuple<string, string>(x, y));
			foreach (var pair in values)
			{
				switch (pair.Item1)
				{
					case "p":
						continue;
					case "n":
						continue;
					case "id":
						Subjects.Identifier = pair.Item2;
						continue;
					case "nu":
						Subjects.Number = pair.Item2;
						continue;
					case "co":
						Subjects.Comment = pair.Item2;
						continue;
					case "gu":
						Subjects.GUID = pair.Item2;
						continue;
					default:
						isForeignFormat = true;
						continue;
				}
			}

			return cnt;
		}
	}
}
