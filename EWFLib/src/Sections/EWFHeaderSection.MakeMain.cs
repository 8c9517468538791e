/*
 * Builds the main header's key line and value line: each Main field goes through PreprocessData
 * inside Try, the results are paired by position with short key codes, and both arrays are joined
 * with tabs. ImageType chooses between a sixteen-field layout and a ten-field, reordered L01
 * layout.
 */
using System;
using System.Dynamic;
using System.Linq;

using Common;

using EWFLib.Sections;

using Logger;

namespace EWFLib.Sections {
	internal partial class EWFHeaderSection : EWFSection {
		/// <summary>
		/// Type of the image written: an L01 gets the logical main header.
		/// </summary>
		public EWFType ImageType { get; set; } = EWFType.E01;

		/// <summary>
		/// Returns the key line as Item1 and the value line as Item2; the sixteen-field arrays are
		/// always built first and are replaced when ImageType is L01.
		/// </summary>
		private Tuple<string, string> MakeMain() {
			var keys =
				new[] { "a", "c", "n", "e", "t", "md", "sn", "l", "av", "ov", "m", "u", "p", "pid", "dc", "ext" };
			// Positional with keys: the nth value belongs to the nth code, so reordering
			// either array alone mislabels every field after that point.
			var values = new[] {
				Try<string>(() => PreprocessData(Main.Description)),
				Try<string>(() => PreprocessData(Main.CaseNumber)),
				Try<string>(() => PreprocessData(Main.EvidenceNumber)),
				Try<string>(() => PreprocessData(Main.ExaminerName)),
				Try<string>(() => PreprocessData(Main.Notes)),
				Try<string>(() => PreprocessData(Main.Model)),
				Try<string>(() => PreprocessData(Main.Serial)),
				Try<string>(() => PreprocessData(Main.Label)),
				Try<string>(() => PreprocessData(Main.Version)),
				Try<string>(() => PreprocessData(Main.AcquiryOs)),
				Try<string>(() => PreprocessData(Main.AcquiredDate)),
				Try<string>(() => PreprocessData(Main.SystemDate)),
				Try<string>(() => PreprocessData(Main.PasswordHash)),
				Try<string>(() => PreprocessData(Main.Pid)),
				Try<string>(() => PreprocessData(Main.Dc)),
				Try<string>(() => PreprocessData(Main.Extents))
			};

			// The L01 layout drops model, serial, label, pid, dc and extents and moves case and
			// evidence number ahead of description, so both arrays are replaced together to stay
			// aligned.
			if (ImageType == EWFType.L01) {
				keys = new[] { "c", "n", "a", "e", "t", "av", "ov", "m", "u", "p" };
				values = new[] {
					Try<string>(() => PreprocessData(Main.CaseNumber)),
					Try<string>(() => PreprocessData(Main.EvidenceNumber)),
					Try<string>(() => PreprocessData(Main.Description)),
					Try<string>(() => PreprocessData(Main.ExaminerName)),
					Try<string>(() => PreprocessData(Main.Notes)),
					Try<string>(() => PreprocessData(Main.Version)),
					Try<string>(() => PreprocessData(Main.AcquiryOs)),
					Try<string>(() => PreprocessData(Main.AcquiredDate)),
					Try<string>(() => PreprocessData(Main.SystemDate)),
					Try<string>(() => PreprocessData(Main.PasswordHash))
				};
			}

			// Null results become empty strings, so every key keeps a matching, possibly empty,
			// field; sixteen keys always give fifteen tabs, ten keys give nine.
			values = values.Select(x => x ?? "").ToArray();
			// Both lines use the same separator, so the nth key sits over the nth value when read
			// as columns.
			var keyLine = string.Join(__Tab.ToString(), keys);
			var valueLine = string.Join(__Tab.ToString(), values);
			return new Tuple<string, string>(keyLine, valueLine);
		}
	}
}
