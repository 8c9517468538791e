/*
 * Reads and writes the text body of an EWF header section. ReadSection decodes the body as UTF-16
 * when __IsUtf is set, otherwise as ASCII, then splits it into lines. Each "main", "srce" or "sub"
 * block goes to its parse helper, which reports how many lines it consumed, and the unknown-format
 * flags are ORed together. Write builds the same line layout from MakeMain, MakeSources and
 * MakeSubjects, encoding Header2 as little-endian UTF-16 with a byte-order mark and other types as
 * ASCII. Fill sets Main's fields and the Sources and Subjects GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common;

namespace EWFLib.Sections;

/// <summory>This class defines the Header section structure.</summory>
internal partial class EWFHeaderSection : EWFSection
{
    /// <summary>Reads the section from an image file.</summary>
    /// <param name="io">The stream to read from.</param>
    /// <param name="isUnknownFormat">Output parameter to indicate if the version was not known.</param>
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io, nameof(io));
        isUnknownFormat = false;

        byte[] data = ReadBody(io, true);

        string body;
        if (__IsUtf)
        {
            // A leading FF FE byte-order mark selects little-endian UTF-16; any other start,
            // including FE FF, is decoded as big-endian.
            if (data[0] == 0xFF && data[1] == 0xFE)
            {
                body = Encoding.Unicode.GetString(data);
            }
            else
            {
                body = Encoding.BigEndianUnicode.GetString(data);
            }
        }
        else
        {
            body = Encoding.ASCII.GetString(data);
        }

        var lines = body.Split(new[] {__Eol}, StringSplitOptions.None);
        // A single element equal to the whole body means __Eol never occurred, so the split is
        // retried with the other convention: HEADER_EOL when __Eol is "\n", otherwise "\n".
        if (lines.Length == 1 && lines[0] == body)
        {
            lines = body.Split(new[] {__Eol == "\n" ? HEADER_EOL : "\n"}, StringSplitOptions.None);
        }

        // Seeds the flag from the body text; the parse helpers and unrecognised lines below
        // can only raise it, so any unknown section marks the whole header as unknown.
        isUnknownFormat = Regex.IsMatch(body, @"\b(XWF)[\d.]+\b");
        bool sectionUnknown;

        // Starts at 1 to skip the first line, which Write fills with the category count ("3" or
        // "1"). Every branch must advance i, so each parse helper's return value has to be at
        // least one or the loop never ends.
        for (var i = 1; i < lines.Length;)
        {
            var line = lines[i];

            switch (line)
            {
                case "":
                    i++;
                    break;
                case "main":
                    i += ParseMain(lines, i, out sectionUnknown);
                    isUnknownFormat |= sectionUnknown;
                    break;
                case "srce":
                    i += ParseSources(lines, i, out sectionUnknown);
                    isUnknownFormat |= sectionUnknown;
                    break;
                case "sub":
                    i += ParseSubjects(lines, i, out sectionUnknown);
                    isUnknownFormat |= sectionUnknown;
                    break;
                // Whitespace-only lines are skipped silently; any other unrecognised text marks
                // the format as unknown.
                default:
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        isUnknownFormat = true;
                    }

                    i++;
                    break;
            }
        }
    }

    /// <summory>Writes the section to an image file.</summory>
    /// <param name="io">The stream to write to.</param>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io, nameof(io));

        SetPosAfterSectionDescriptor(io);

        // Header2 declares three categories, other types one, and "main" always comes first.
        var lines = new List<string> {Type == SectionType.Header2 ? "3" : "1", "main"};

        var category = MakeMain();
        lines.Add(category.Item1);
        lines.Add(category.Item2);

        // Each extra block is framed by its tag, a "0 1" line before the first Make line and a "0
        // 0" line before the second, then an empty separator.
        if (Type == SectionType.Header2)
        {
            lines.Add("");
            lines.Add("srce");
            lines.Add("0 1");
            category   =  MakeSources();
            lines.Add(category.Item1);
            lines.Add("0 0");
            lines.Add(category.Item2);
            lines.Add("");
            lines.Add("sub");
            lines.Add("0 1");
            category = MakeSubjects();
            lines.Add(category.Item1);
            lines.Add("0 0");
            lines.Add(category.Item2);
            lines.Add("");
        }

        byte[] data;
        if (Type == SectionType.Header2)
        {
            // The preamble is the FF FE mark, so reading the section back takes the little-endian
            // branch.
            data = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(string.Join(__Eol, lines))).ToArray();
        }
        else
        {
            data = Encoding.ASCII.GetBytes(string.Join(__Eol, lines));
        }

        // The position set by SetPosAfterSectionDescriptor leaves room for the descriptor, which
        // is finalised only once WriteBody returns the section size.
        var sectionSize = WriteBody(data, io, true);

        WriteFinalizeSectionDescriptor(sectionSize, io);
    }

    public void Fill(string caseNumber, string description, string evidenceNumber, string examinerName, string notes,
                     string acquiryOs, string version, string model, string serial)
    {
        // Version is the only argument that is not checked for null.
        Check.Requires(caseNumber != null, nameof(caseNumber));
        Check.Requires(description != null, nameof(description));
        Check.Requires(evidenceNumber != null, nameof(evidenceNumber));
        Check.Requires(examinerName != null, nameof(examinerName));
        Check.Requires(notes != null, nameof(notes));
        Check.Requires(acquiryOs != null, nameof(acquiryOs));
        Check.Requires(model != null, nameof(model));
        Check.Requires(serial != null, nameof(serial));

        Main.Description    = description;
        Main.CaseNumber     = caseNumber;
        Main.EvidenceNumber = evidenceNumber;
        Main.ExaminerName   = examinerName;
        Main.Notes          = notes;
        Main.AcquiryOs      = acquiryOs;
        Main.Model          = model;
        Main.Serial         = serial;
        Main.Version        = version;
        // Unix seconds formatted with the invariant culture, so no culture-specific characters
        // such as group separators appear; SystemDate reuses the same value.
        Main.AcquiredDate   = Helper.ToUnixTime(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture);
        Main.SystemDate     = Main.AcquiredDate;
        Main.PasswordHash   = '0';

        // A 32-character string of NUL characters, assigned to both Sources and Subjects.
        Subjects.GUID = Sources.GUID = new string(new char[32]);
    }
}
