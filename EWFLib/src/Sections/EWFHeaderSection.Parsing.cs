/*
 * Reads header metadata stored as tab-separated key lines paired with value lines, copying
 * recognised keys into the Sources and Main objects. Each method reads its lines at fixed offsets
 * from the start index i and pairs keys with values by position. Any key it does not recognise
 * sets isForeignFormat. Each returns an offset relative to i that lies past the lines it read.
 */
using System;
using System.Linq;

namespace EWFLib.Sections
{
    internal partial class EWFHeaderSection : EWFSection
    {
        private int ParseSources(string[] lines, int i, out bool isForeignFormat)
        {
            Common.Check.Requires(lines != null, nameof(lines));

            // Assume valid format by default
            isForeignFormat = false;

            int index = 2;
            string[] keys = lines[i + index].Split(__Tab);
            index += 2;
            string[] values = lines[i + index].Split(__Tab);
            index += 2;

            // Zip pairs keys and values by position and stops at the shorter array, so unmatched
            // trailing keys or values are ignored. A repeated key overwrites the value stored
            // earlier.
            foreach ((string key, string value) in keys.Zip(values, (x, y) => new Tuple<string, string>(x, y)))
            {
                switch (key)
                {
                    case "id":
                        Sources.Identifier = value;
                        break;
                    case "ev":
                        Sources.EvidenceNumber = value;
                        break;
                    case "tb":
                        Sources.TotalBytes = value;
                        break;
                    case "lo":
                        Sources.LogicalOffset = value;
                        break;
                    case "po":
                        Sources.PhysicalOffset = value;
                        break;
                    case "ah":
                        Sources.AcquireHash = value;
                        break;
                    case "gu":
                        Sources.GUID = value;
                        break;
                    case "aq":
                        Sources.AcquiredDate = value;
                        break;
                    case "sh":
                    case "pgu":
                    case "n":
                    case "p":
                        // Known key that is not stored, do nothing
                        break;
                    default:
                        // An unknown key only sets the flag; the loop still stores any known keys
                        // that follow it.
                        isForeignFormat = true;
                        break;
                }
            }

            return index;
        }

        private int ParseMain(string[] lines, int i, out bool isForeignFormat)
        {
            Common.Check.Requires(lines != null, nameof(lines));

            // Assume valid format by default
            isForeignFormat = false;

            int index = 1;
            string[] keys = lines[i + index++].Split(__Tab);
            string[] values = lines[i + index].Split(__Tab);
            index += 2;

            // Keys here are matched against a different key set than ParseSources uses, so "n" and
            // "p" are stored in Main, while ParseSources ignores them.
            foreach ((string key, string value) in keys.Zip(values, (x, y) => new Tuple<string, string>(x, y)))
            {
                switch (key)
                {
                    case "a":
                        Main.Description = value;
                        break;
                    case "c":
                        Main.CaseNumber = value;
                        break;
                    case "n":
                        Main.EvidenceNumber = value;
                        break;
                    case "e":
                        Main.ExaminerName = value;
                        break;
                    case "t":
                        Main.Notes = value;
                        break;
                    case "md":
                        Main.Model = value;
                        break;
                    case "sn":
                        Main.Serial = value;
                        break;
                    case "l":
                        Main.Label = value;
                        break;
                    case "av":
                        Main.Version = value;
                        break;
                    case "ov":
                        Main.AcquiryOs = value;
                        break;
                    case "m":
                        Main.AcquiredDate = value;
                        break;
                    case "u":
                        Main.SystemDate = value;
                        break;
                    case "p":
                        Main.PasswordHash = value;
                        break;
                    case "pid":
                        Main.Pid = value;
                        break;
                    case "dc":
                    case "ext":
                        // Known key that is not stored, do nothing
                        break;
                    default:
                        // Any key outside the set recognised here, including keys that only
                        // ParseSources stores such as "id", marks the main block as foreign.
                        isForeignFormat = true;
                        break;
                }
            }

            return index;
        }
    }
}
