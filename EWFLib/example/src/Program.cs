using System;
using System.IO;
using System.Security.Cryptography;
using ATADevices.EWFImageFile;
using Common;
using EWFLib;

namespace EWFExample
{
    /// <summary>
    /// Makes an E01 image of the file named on the command line, reopens it and prints its
    /// metadata and MD5.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono EWFExample.exe FILE [IMAGE.E01]");
                return 2;
            }
            string imagePath = args.Length > 1 ? args[1] : args[0] + ".E01";
            var createParams = new EWFImageFileCreateParams(imagePath, 0, new Version(1, 0))
            {
                CaseNumber = "example",
                Description = Path.GetFileName(args[0]),
                EvidenceNumber = "1",
                ExaminerName = Environment.UserName,
                Notes = "made by EWFExample",
                SectorsPerChunk = 64,
                CompressionLevel = EWFCompressionLevel.Best
            };

            // Writes the file through a 1 MiB buffer and stores the MD5 of what was written.
            using (var input = File.OpenRead(args[0]))
            using (var image = EWFImageFile.CreateNew(createParams))
            using (var buffer = new Segment(1 << 20))
            using (var md5 = MD5.Create())
            {
                var bytes = new byte[buffer.Size];
                ulong offset = 0;
                int read;
                while ((read = input.Read(bytes, 0, bytes.Length)) > 0)
                {
                    buffer.FillFrom(bytes, read);
                    image.WriteData(buffer, offset, (uint)read);
                    md5.TransformBlock(bytes, 0, read, null, 0);
                    offset += (ulong)read;
                }
                md5.TransformFinalBlock(bytes, 0, 0);
                image.Md5Hash = md5.Hash;
            }

            using (var image = EWFImageFile.OpenExisting(imagePath, EmptyLongOperation.Instance, isReadOnly: true))
            {
                Console.WriteLine($"Image:       {imagePath}");
                Console.WriteLine($"Case number: {image.CaseNumber}");
                Console.WriteLine($"Description: {image.Description}");
                Console.WriteLine($"Evidence:    {image.EvidenceNumber}");
                Console.WriteLine($"Examiner:    {image.ExaminerName}");
                Console.WriteLine($"Notes:       {image.Notes}");
                Console.WriteLine($"Media size:  {image.MediaSize} bytes");
                Console.WriteLine($"Compression: {image.CompressionLevel}");
                Console.WriteLine($"MD5:         {Helper.ConvertByteArrayToHexString(image.Md5Hash).Replace(" ", "").ToLowerInvariant()}");
            }
            return 0;
        }
    }
}
