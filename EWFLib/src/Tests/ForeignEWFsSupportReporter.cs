/*
 * Manual report that walks a directory tree for .E01 files, tries to open and dispose each with
 * EWFImageFile.OpenExisting, and prints OK or the exception type name per file. A failure on one
 * file is printed and the walk continues with the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using NUnit.Framework;

namespace EWFLib.Tests
{
    [TestFixture]
    public class ForeignEWFsSupportReporter
    {
        private const string TEST_FILES_ROOT_DIR = @"\\10.0.0.11\Images\Test E01 files";

        [Test, Ignore("Here should be some reason"), Category("NeedsAbsentData")]
        public void TestSupport()
        {
            foreach(var file in EnumerateFilesRecursive(TEST_FILES_ROOT_DIR, "*.E01"))
            {
                try
                {
                    EWFImageFile.OpenExisting(file, EmptyLongOperation.Instance).Dispose();
                }
                catch(Exception e)
                {
                    Console.WriteLine(file + " [ERROR] " + e.GetType().Name);
                    continue;
                }
                Console.WriteLine(file + " [OK]");
            }
        }

        private IEnumerable<string> EnumerateFilesRecursive(string path, string searchPattern)
        {
            // Depth first: files of all subdirectories come before the files of the current
            // directory.
            return Directory.EnumerateDirectories(path).ToList().SelectMany(it => EnumerateFilesRecursive(it, searchPattern)).Concat(Directory.EnumerateFiles(path, searchPattern));
        }
    }
}
