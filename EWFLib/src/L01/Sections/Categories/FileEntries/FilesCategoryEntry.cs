/*
 * One node of the file-entry tree; its typed properties read and write fields in the base entry's
 * map under short keys. The constructor fills defaults, including a fresh identifier, unset
 * checksums and the current Unix seconds as acquisition time. CreateChild walks to the parent with
 * FindChild and adds the last path segment through CreateOrOpenEntry. Collect turns the subtree
 * back into full paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Logical;

namespace EWFLib.L01.Sections.Categories.FileEntries
{
    /// <summary>
    /// File Entry for File Category.
    /// </summary>
    internal class FilesCategoryEntry : TreeEntry<FilesCategoryEntry>
    {
        protected override string FirstLineUnknown => "26";

        public FilesCategoryEntry(IReadOnlyList<string> types)
            : base(types, t => new FilesCategoryEntry(t))
        {
            Name = string.Empty;
            ID = EWFHelper.EwfUuid();
            Flags = string.Empty;
            Size = 0;
            MD5 = ITreeCategory.MD5_NOT_SET_CHECKSUM;
            SHA1 = ITreeCategory.SHA1_NOT_SET_CHECKSUM;
            CreationTimestamp = string.Empty;
            AccessTimestamp = string.Empty;
            WrittenTimestamp = string.Empty;
            AcquisitionDateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            PermissionsGroupIndex = -1;
            SourceIdentifier = 2;
            SubjectIdentifier = -1;
            BinaryExtents = new List<BinaryExtent>();
        }

        public string Name
        {
            get => GetString("n", "");
            set => SetString("n", value);
        }

        public string ID
        {
            get => GetString("mid", "");
            set => SetString("mid", value);
        }

        public string Flags
        {
            get => GetString("opr", "");
            set => SetString("opr", value);
        }

        public long? Size
        {
            get => GetLong("ls");
            set => SetLong("ls", value);
        }

        public string MD5
        {
            get => GetString("ha", "");
            set => SetString("ha", value);
        }

        public string SHA1
        {
            get => GetString("sha", "");
            set => SetString("sha", value);
        }

        public string CreationTimestamp
        {
            get => GetString("cr", "");
            set => SetString("cr", value);
        }

        public string AccessTimestamp
        {
            get => GetString("ac", "");
            set => SetString("ac", value);
        }

        public string WrittenTimestamp
        {
            get => GetString("wr", "");
            set => SetString("wr", value);
        }

        public string AcquisitionDateTime
        {
            get => GetString("aq", "");
            set => SetString("aq", value);
        }
        
        public long? PermissionsGroupIndex
        {
            get => GetLong("pm");
            set => SetLong("pm", value);
        }

        public long? SourceIdentifier
        {
            get => GetLong("src");
            set => SetLong("src", value);
        }

        public long? SubjectIdentifier
        {
            get => GetLong("sub");
            set => SetLong("sub", value);
        }

        public IReadOnlyList<BinaryExtent> BinaryExtents
        {
            get => GetExtents("be");
            set => SetExtents("be", value);
        }
        
        public FilesCategoryEntry CreateChild(string absolutePath, EntryInfo entryInfo)
        {
            // For "a/b/c" the index is 3 and the parent path "a/b"; the parent is then asked to
            // create "c", which has no slash and is created directly. For "/x" the index is 0, so
            // the whole string goes to CreateOrOpenEntry, which strips the slash.
            int index = absolutePath.LastIndexOf('/');

            string path = "";
            if (index > 0)
            {
                path = absolutePath[..absolutePath.LastIndexOf('/')];
            }

            if (string.IsNullOrEmpty(path))
            {
                return CreateOrOpenEntry(absolutePath, entryInfo);
            }

            FilesCategoryEntry? parent = FindChild(path);
            if (parent == null)
            {
                // Intermediate directories are not created; they must already exist.
                throw new InvalidOperationException("Some entries missing on path: " + path);
            }

            return parent.CreateChild(absolutePath[(absolutePath.LastIndexOf('/') + 1)..], entryInfo);
        }

        public FilesCategoryEntry? FindChild(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return this;
            }

            // Empty segments are dropped, so "a//b/" and "/a/b" resolve like "a/b".
            string[] segments = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            FilesCategoryEntry? result = this;
            foreach (string segment in segments)
            {
                if (result?.Entries == null)
                {
                    return null;
                }

                result = result.Entries.FindBy(e => e.Name == segment);
                if (result == null)
                {
                    return null;
                }
            }

            return result;
        }
        
        private FilesCategoryEntry CreateOrOpenEntry(string path, EntryInfo entryInfo)
        {
            string entryName = path[(path.LastIndexOf('/') + 1)..];

            // Directories are reused by name; files are always added, so a file name can appear
            // twice.
            if (entryInfo.IsDirectory)
            {
                var existing = Entries.FindBy(it => it.Name == entryName);
                if (existing != null)
                {
                    return existing;
                }
            }

            // The times are marked UTC without conversion before turning into Unix seconds. Flags
            // get the File value even for directories; IsParent tells them apart, "1" for a
            // directory and empty for a file.
            var entry = new FilesCategoryEntry(__Types)
            {
                Name = entryName,
                CreationTimestamp = new DateTimeOffset(DateTime.SpecifyKind(entryInfo.CreateTime, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(),
                AccessTimestamp = new DateTimeOffset(DateTime.SpecifyKind(entryInfo.AccessTime, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(),
                WrittenTimestamp = new DateTimeOffset(DateTime.SpecifyKind(entryInfo.ModifyTime, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(),
                Flags = FilesEntryFlag.File.ToStringValue(),
                IsParent = entryInfo.IsDirectory ? FilesCategoryEntryType.Directory.GetIsParent() : FilesCategoryEntryType.File.GetIsParent()
            };
            
            Entries.Add(entry);

            return entry;
        }

        public IEnumerable<(string, FilesCategoryEntry)> Collect(string parent)
        {
            // Pre-order walk: this node first, then each child's subtree, paths built from the
            // parent's path.
            var thisName = parent + "/" + Name;
            yield return (thisName, this);
            foreach (var e in Entries.All)
            foreach (var it in e.Collect(thisName))
            {
                yield return it;
            }
        }

        public void RemoveChild(FilesCategoryEntry entry)
        {
            if (entry == null)
            {
                // A null entry is ignored.
                return;
            }

            Entries.Remove(entry);
        }

        public void OptimizeEntryData()
        {
            Entries.OptimizeEntries();
        }
    }

    internal static class FilesCategoryEntryTypeExtensions
    {
        public static string GetIsParent(this FilesCategoryEntryType type)
        {
            return type switch
            {
                FilesCategoryEntryType.File => "",
                FilesCategoryEntryType.Directory => "1",
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
    }

    internal static class FilesEntryFlagExtensions
    {
        public static string ToStringValue(this FilesEntryFlag flag)
        {
            // The enum's numeric value as a decimal string.
            return ((int)flag).ToString();
        }
    }
}
