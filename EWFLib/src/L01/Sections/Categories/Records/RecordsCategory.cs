/*
 * Records category kept as one flat row rather than a tree, each property a field in the base map
 * keyed by a TYPES column name. Initialize reads one tab-separated line of values. Serialize
 * writes the category id, the tab-joined column names and the tab-joined values.
 */
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.L01.Sections.Categories.Records
{
    internal class RecordsCategory : MapBackedObject, ICategory, IStringSequenceSerializable
    {
        private static readonly string[] TYPES = ["tb", "cl", "n", "fp", "pg", "lg", "ig", "cd", "wd", "md", "ad"];
        public const string ID = "rec";

        public RecordsCategory(IReadOnlyList<string> types)
            : base(types)
        {
            Cl = string.Empty;
            N = string.Empty;
            Fp = string.Empty;
            Pg = string.Empty;
            Lg = string.Empty;
            Ig = string.Empty;
            TotalBytes = 0;
        }

        public static RecordsCategory Create()
        {
            return new RecordsCategory(TYPES);
        }

        public string CategoryId => ID;

        public long TotalBytes
        {
            // Reads 0 when no value is stored.
            get => GetLong("tb").GetValueOrDefault();
            set => SetLong("tb", value);
        }

        public string Cl
        {
            get => GetString("cl", "");
            set => SetString("cl", value);
        }

        public string N
        {
            get => GetString("n", "");
            set => SetString("n", value);
        }

        public string Fp
        {
            get => GetString("fp", "");
            set => SetString("fp", value);
        }

        public string Pg
        {
            get => GetString("pg", "");
            set => SetString("pg", value);
        }

        public string Lg
        {
            get => GetString("lg", "");
            set => SetString("lg", value);
        }

        public string Ig
        {
            get => GetString("ig", "");
            set => SetString("ig", value);
        }

        public override void Initialize(IEnumerator<string> lines)
        {
            // One line is consumed and values match columns by position: extra tokens are dropped,
            // and missing ones leave the constructor defaults.
            lines.MoveNext();
            string[] tokens = lines.Current.Split('\t');

            for (int i = 0; i < tokens.Length; i++)
            {
                if (i < __Types.Count)
                {
                    __Data[__Types[i]] = tokens[i];
                }
            }
        }

        public IEnumerable<string> Serialize()
        {
            yield return CategoryId;
            yield return string.Join("\t", __Types);
            // A column with no stored value becomes an empty field, keeping the row aligned with
            // the header.
            yield return string.Join("\t", __Types.Select(t => __Data.TryGetValue(t, out string? value) ? value : ""));
        }
    }
}
