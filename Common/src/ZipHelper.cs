/*
 * Wraps one DotNetZip archive, both for building zips from disk files and for extracting existing
 * ones. A new instance starts an empty UTF-8, Zip64 archive, which AddFile and AddDirectory fill
 * and SaveZipFile writes out. Entries whose names collide are stored under a numeric suffix.
 * OpenZipFile replaces that archive with one read from disk. The extract methods then write
 * entries out, and each one refuses or skips entries whose path resolves outside the destination
 * through IsWithinFolder. The methods returning IEnumerable are lazy, so nothing is written until
 * the caller enumerates them.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Common
{
    public class ZipHelper : IDisposable
    {
        public ZipHelper()
        {
            // Names are stored in UTF-8 only when they need it (AsNecessary). Zip64 is always
            // used, so plain ZIP size limits never stop a save.
            __ZipFile = new ZipFile(Encoding.UTF8) { AlternateEncodingUsage = ZipOption.AsNecessary };
            // Disable parallel file deflating.
            __ZipFile.ParallelDeflateThreshold = -1;
            __ZipFile.UseZip64WhenSaving = Zip64Option.Always;
        }

        /// <summary>
        /// Adds one disk file under PathInArchieve and returns true on success. On a name clash it
        /// stores the file under a suffixed name and writes that name back into
        /// entryData.EntryName. Any exception, including running out of suffixes, makes it return
        /// false.
        /// </summary>
        public bool AddFile(ZipEntryData entryData)
        {
            try
            {
                // Path.Combine can produce backslashes, while entry names use '/', so "docs" and
                // "a.txt" become "docs/a.txt".
                string fullPathInArchieve = Path.Combine(entryData.PathInArchieve, entryData.EntryName).Replace("\\", "/");

                if (!__ZipFile.ContainsEntry(fullPathInArchieve))
                {
                    // This DotNetZip overload takes the target directory, and the entry's own name
                    // comes from FullPath.
                    __ZipFile.AddFile(entryData.FullPath, entryData.PathInArchieve);
                }
                else
                {
                    string extention = Path.GetExtension(entryData.EntryName);
                    string filename = Path.GetFileName(entryData.EntryName);

                    if (string.IsNullOrEmpty(filename))
                    {
                        return false;
                    }

                    // "report.txt" gives the extension ".txt" and the base "report"; a name
                    // without an extension uses the whole name as its base.
                    string fileWithoutExtention = string.IsNullOrEmpty(extention) ? filename : filename.Replace(extention, "");

                    int i = 0;
                    while (true)
                    {
                        // Suffixes 1 through 10000 are tried; the next attempt throws, and the
                        // catch turns that into false.
                        if (++i > 10000)
                        {
                            throw new Exception("Cannot generate unique file name for zip entry");
                        }

                        string newEntryName;
                        if (string.IsNullOrEmpty(entryData.PathInArchieve))
                        { 
                            // PadLeft makes the suffix at least three digits without cutting
                            // longer numbers: 7 gives "report_007.txt", and 1234 gives
                            // "report_1234.txt".
                            newEntryName = string.Format("{0}_{1}{2}", fileWithoutExtention, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'), extention);
                        }
                        else
                        {
                            newEntryName = string.Format("{0}/{1}_{2}{3}", entryData.PathInArchieve, fileWithoutExtention, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'), extention);
                        }

                        if (__ZipFile.ContainsEntry(newEntryName))
                            continue;

                        // The file is first added under the scratch directory ziptmp so that its
                        // default name cannot clash; the FileName setter then moves the entry to
                        // the unique name.
                        __ZipFile.AddFile(entryData.FullPath, string.Format(@"ziptmp\{0}", entryData.PathInArchieve)).FileName = newEntryName;

                        // Only the bare name, such as "report_001.txt", is written back, without
                        // PathInArchieve.
                        entryData.EntryName = string.Format("{0}_{1}{2}", fileWithoutExtention, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'), extention);
                        break;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same collision scheme as AddFile for a whole folder. The suffix goes straight
        /// onto the folder name, so "logs" becomes "logs_001".
        /// </summary>
        public bool AddDirectory(ZipEntryData entryData)
        {
            try
            {
                var fullPathInArchieve = Path.Combine(entryData.PathInArchieve, entryData.EntryName).Replace("\\", "/");

                if (!__ZipFile.ContainsEntry(fullPathInArchieve))
                {
                    __ZipFile.AddDirectory(entryData.FullPath, fullPathInArchieve);
                }
                else
                {
                    int i = 0;
                    while (true)
                    {
                        // Here the limit is checked before the increment, so suffixes 1 through
                        // 10001 are tried.
                        if (i > 10000)
                        {
                            throw new Exception("Cannot generate unique directory name for zip entry");
                        }
                        i++;

                        string newEntryName;
                        if (string.IsNullOrEmpty(entryData.PathInArchieve))
                        { 
                            newEntryName = string.Format("{0}_{1}", entryData.EntryName, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'));
                        }
                        else
                        { 
                            newEntryName = string.Format("{0}/{1}_{2}", entryData.PathInArchieve, entryData.EntryName, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'));
                        }

                        if (__ZipFile.ContainsEntry(newEntryName))
                            continue;

                        __ZipFile.AddDirectory(entryData.FullPath, newEntryName);

                        entryData.EntryName = string.Format("{0}_{1}", entryData.EntryName, i.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0'));
                        break;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Has no collision handling, and exceptions reach the caller.
        /// </summary>
        public void AddDirectory(string directoryPath, string directoryPathInArchieve)
        {
            __ZipFile.AddDirectory(directoryPath, directoryPathInArchieve);
        }

        public void SaveZipFile(string zipFilePath)
        {
            __ZipFile.Save(zipFilePath);
        }

        /// <summary>
        /// Every later SaveProgress event is cancelled, so a running save stops at its next
        /// progress report and any later save is cancelled as well. Each call attaches another
        /// handler, and none is ever removed.
        /// </summary>
        public void OnAbort()
        {
            __ZipFile.SaveProgress += delegate(object _, SaveProgressEventArgs e)
            {
                e.Cancel = true;
            };
        }

        /// <summary>
        /// On success the archive built so far in this instance is replaced. Only ZipException
        /// becomes false; other exceptions reach the caller.
        /// </summary>
        public bool OpenZipFile(string zipFilePath)
        {
            try
            {
                __ZipFile = new ZipFile(zipFilePath);
                return true;
            }
            catch (ZipException)
            {
                return false;
            }
        }

        public bool ExtractFile(string fileName, string destination)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentNullException("fileName", @"File name is empty");

            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentNullException("destination", @"Destination path name is empty");

            if (!Directory.Exists(destination))
                throw new DirectoryNotFoundException(string.Format("Directory {0} is not found", destination));

            // Lookup needs an exact, case-sensitive match on the slash form, so "dir\a.txt" finds
            // the entry "dir/a.txt".
            string pathInArchieve = fileName.Replace("\\", "/");

            ZipEntry entry = __ZipFile.Entries.FirstOrDefault(entry => entry.FileName == pathInArchieve);
            if (entry == null)
            {
                return false;
            }

            // An entry whose name resolves outside destination, for example through "..", gives
            // false instead of being written.
            if (!IsWithinFolder(destination, Path.Combine(destination, entry.FileName)))
            {
                return false;
            }

            entry.Extract(destination);
            return true;
        }

        public bool ExtractDirectory(string directoryName, string destination)
        {
            Check.Requires(!string.IsNullOrWhiteSpace(directoryName), @"directoryName: Directory name is empty");

            Check.Requires(!string.IsNullOrWhiteSpace(destination), @"destination: Destination name is empty");

            Check.Requires<DirectoryNotFoundException>(Directory.Exists(destination), @"destination: Directory is not found");

            // The trailing slash limits the prefix match to the folder's contents: "logs" becomes
            // "logs/", so "logs2/x" is not matched.
            string pathInArchieve = GetDirectoryNameInArchieve(directoryName);

            var entries = __ZipFile.Entries.Where(entry => entry.FileName.StartsWith(pathInArchieve));

            // Returns false only when nothing matches; it returns true even if every match was
            // skipped for lying outside destination.
            if (!entries.Any())
                return false;

            foreach (var entry in entries)
            {
                if (!IsWithinFolder(destination, Path.Combine(destination, entry.FileName)))
                    continue;

                entry.Extract(destination);
            }
            return true;
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            // The separator is appended so that a sibling folder with the same prefix fails:
            // "C:\out" accepts "C:\out\a.txt" but not "C:\output\a.txt". The comparison ignores
            // case.
            string folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase);
        }

        private string GetDirectoryNameInArchieve(string directoryName)
        {
            return string.Format("{0}/", directoryName.Replace("\\", "/"));
        }

        /// <summary>
        /// This is an iterator, so the argument checks run only when enumeration starts, not at the
        /// call. It writes entries found under baseFolder with that prefix removed and overwrites
        /// files that already exist.
        /// </summary>
        public IEnumerable<ZipEntryData> ExtractDirectoryContents(string baseFolder, string destination, IList<string> excludeList)
        {
            Check.Requires(!string.IsNullOrWhiteSpace(destination), @"destination: Destination name is empty");

            Check.Requires<DirectoryNotFoundException>(Directory.Exists(destination), @"destination: Directory is not found");

            // Copying the entries to a list makes the loop work on a snapshot taken when
            // enumeration starts.
            var entries = __ZipFile.Entries.ToList();
            foreach (var entry in entries)
            {
                // excludeList may be null here; entries starting with any listed prefix are
                // skipped.
                if (excludeList != null && excludeList.Any(entry.FileName.StartsWith))
                    continue;

                if (!entry.FileName.StartsWith(baseFolder))
                    continue;

                // With baseFolder "data", the entry "data/a/b.txt" goes to destination +
                // "/a/b.txt". "database/x.txt" also passes the prefix test but keeps its full
                // name.
                string entryFileName = destination + "/" + (entry.FileName.StartsWith(string.Format("{0}/", baseFolder)) ? entry.FileName.Substring(baseFolder.Length + 1) : entry.FileName);
                if (!IsWithinFolder(destination, entryFileName))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(entryFileName));

                // When the target has no extension, only its parent folder is created and nothing
                // is yielded. This covers folder entries and files without an extension alike.
                if (Path.GetExtension(entryFileName) == String.Empty)
                    continue;

                var fs = new FileStream(entryFileName, FileMode.Create, FileAccess.Write);
                entry.Extract(fs);
                fs.Close();

                // Yields the entry's archive name with backslashes, not the path on disk.
                yield return new ZipEntryData(entry.FileName.Replace("/", "\\"));
            }
        }

        /// <summary>
        /// excludeList must not be null here because Any is called on it. Existing files are not
        /// overwritten, yet their entries are still yielded.
        /// </summary>
        private static IEnumerable<ZipEntryData> ExtractZipEntries(string destination, IList<string> excludeList, IEnumerable<ZipEntry> zipEntries)
        {
            foreach (var entry in zipEntries)
            {
                if (excludeList.Any(pathPart => entry.FileName.StartsWith(pathPart)))
                    continue;

                if (!IsWithinFolder(destination, Path.Combine(destination, entry.FileName)))
                    continue;

                entry.Extract(destination, ExtractExistingFileAction.DoNotOverwrite);

                yield return new ZipEntryData(entry.FileName.Replace("/", "\\"));
            }
        }

        public IEnumerable<ZipEntryData> ExtractAll(string destination, IList<string> excludeList)
        {
            Check.Requires(!string.IsNullOrWhiteSpace(destination), @"destination: Destination name is empty)");

            if (!Directory.Exists(destination))
                throw new DirectoryNotFoundException(string.Format("Directory {0} is not found", destination));

            // ExtractAll is not an iterator, so its checks run at call time, while extraction
            // happens during enumeration.
            return ExtractZipEntries(destination, excludeList, __ZipFile.Entries);
        }

        public int EntriesCount
        {
            get
            {
                if (__ZipFile == null || __ZipFile.Entries == null)
                {
                    return 0;
                }

                return __ZipFile.Entries.Count;
            }
        }

        public void Dispose()
        {
            if (__ZipFile != null)
                __ZipFile.Dispose();
        }

        public bool Contains(string fileName)
        {
            // A name ending in a separator has an empty file name and is treated as a folder, so
            // "docs\" is matched as the prefix "docs/".
            bool isFolder = string.IsNullOrEmpty(System.IO.Path.GetFileName(fileName));
            if (isFolder)
            {
                string pathInArchieve = fileName.Replace("\\", "/").TrimEnd('/') + "/";
                return __ZipFile.Entries.Where(entry => entry.FileName.StartsWith(pathInArchieve)).Any();
            }
            else
            {
                // Files match on a substring anywhere in the entry name, so "a.txt" also matches
                // "dir/data.txt".
                return __ZipFile.Entries.Any(e => e.FileName.Contains(fileName.Replace("\\", "/")));
            }
        }

        /// <summary>
        /// The one archive every member acts on: the constructor creates it, OpenZipFile replaces
        /// it, and Dispose releases it.
        /// </summary>
        private ZipFile __ZipFile;
    }
}
