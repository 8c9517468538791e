/*
 * Maps segment indexes to files beside the first segment. The directory and base name come from
 * the first segment's path, and each segment's extension comes from the EWF type for that index.
 * The type is chosen from the text after the last dot of the first path, e.g. E01 from
 * C:\img\case.E01. Open requires the file to exist, Create makes an empty one only when it is
 * absent, and both return a NativeFileSource.
 */
using System;
using System.IO;

using Common;

using EWFLib.Exceptions;

namespace EWFLib.DataSources
{
    internal class NativeDataSourceFactory : IEWFDataSourceFactory
    {
        public EWFType Type { get; }

        private readonly string __BaseDir;
        private readonly string __BaseName;

        /// <summary>
        /// Takes the file name without its directory and without its last extension, e.g.
        /// "C:\img\case.E01" gives "case".
        /// </summary>
        private static string GetBaseName(string filepath)
        {
            return Path.GetFileNameWithoutExtension(filepath);
        }

        /// <summary>
        /// Returns the directory of the full path, e.g. "C:\img\case.E01" gives "C:\img".
        /// </summary>
        private static string GetDir(string filepath)
        {
            return Path.GetDirectoryName(Path.GetFullPath(filepath));
        }

        public NativeDataSourceFactory(string firstSegmentFullPath)
        {
            string extension = firstSegmentFullPath.Substring(firstSegmentFullPath.LastIndexOf('.') + 1); // 'E01'
            Type = EWFType.GetByExtension(extension);

            __BaseDir = GetDir(firstSegmentFullPath);
            __BaseName = GetBaseName(firstSegmentFullPath);
        }

        private string GetSegmentName(string extension)
        {
            return __BaseName + "." + extension;
        }

        private string GetFullPath(string extension)
        {
            return Path.Combine(__BaseDir, GetSegmentName(extension));
        }

        public IDataSource Open(int index, bool isReadOnly)
        {
            var extension = Type.GenerateExtension(index);
            var fullPath = GetFullPath(extension);

            // A missing segment is reported through EWFSegmentNotFoundException, using its file
            // name without the directory.
            if (!File.Exists(fullPath))
            {
                throw new EWFSegmentNotFoundException(GetSegmentName(extension));
            }

            return NativeFileSource.Open(fullPath, isReadOnly);
        }

        public IDataSource Create(int index)
        {
            var extension = Type.GenerateExtension(index);
            var fullPath = GetFullPath(extension);

            // An existing file is kept as it is rather than truncated; an absent one is created
            // empty and closed before being opened read-write.
            if (!File.Exists(fullPath))
            {
                new FileStream(fullPath, FileMode.Create).Close();
            }

            return NativeFileSource.Open(fullPath, isReadOnly: false);
        }

        public bool Exists(int index)
        {
            var extension = Type.GenerateExtension(index);
            var fullPath = GetFullPath(extension);

            return File.Exists(fullPath);
        }
    }
}
