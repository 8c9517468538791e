using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using NetFSTools.Space;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// What the file-system tests share: running a Debian tool, making an image with one, and
    /// running a checker job to its end.
    /// </summary>
    internal static class TestTools
    {
        private static readonly string[] SystemFolders = { "/usr/local/sbin", "/usr/sbin", "/sbin", "/usr/bin", "/bin" };

        /// <summary>
        /// Runs tool (from the system folders; package names where it comes from) with the arguments
        /// and returns what it printed; it must exit with 0. setUp may add to the start info.
        /// </summary>
        internal static string Run(string tool, string arguments, string package, Action<ProcessStartInfo>? setUp = null)
        {
            string path = SystemFolders.Select(dir => Path.Combine(dir, tool)).FirstOrDefault(File.Exists);
            Assert.IsNotNull(path, tool + " is missing (" + package + ")");
            var start = new ProcessStartInfo(path, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            setUp?.Invoke(start);
            using var process = Process.Start(start);
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode, tool + " " + arguments + ": " + errors.Result);
            return output;
        }

        /// <summary>
        /// The arguments each in double quotes, joined by spaces.
        /// </summary>
        internal static string Quoted(IEnumerable<string> args) => string.Join(" ", args.Select(a => "\"" + a + "\""));

        /// <summary>
        /// Makes image an empty file of length bytes and formats it: tool with the arguments and the
        /// image's path last, as Run.
        /// </summary>
        internal static string MakeImage(string image, long length, string tool, string arguments, string package, Action<ProcessStartInfo>? setUp = null)
        {
            using (var file = File.Create(image))
                file.SetLength(length);
            Run(tool, arguments + " " + image, package, setUp);
            return image;
        }

        /// <summary>
        /// A directory's entries by name.
        /// </summary>
        internal static Dictionary<string, IFileNameInfo> List(IFileSystem fs, IFSDirectory directory) =>
            fs.EnumDirContents(directory).ToDictionary(info => info.FileName);

        /// <summary>
        /// The file's one data stream, whose size must be the entry's, read from start: count bytes,
        /// or all of it with count 0.
        /// </summary>
        internal static byte[] ReadFile(IFileSystem fs, IFileNameInfo info, ulong start = 0, uint count = 0)
        {
            ILinearSpace data = fs.FileForDescriptor(info.Descriptor).EnumDataStreams(fs.DataSpace).Single();
            Assert.AreEqual(info.FileSize, data.Size);
            if (count == 0)
                count = (uint)data.Size;
            using var buffer = new Segment(count);
            // Every byte must be written: none may keep this value.
            buffer.FillValue(0xEE);
            data.ReadData(start, count, buffer);
            return buffer.GetByteArray();
        }

        /// <summary>
        /// Starts the checker job and waits for it; it must end Complete at percent (100 unless
        /// given). Returns the messages it emitted: its warnings only, or all with warningsOnly false.
        /// </summary>
        internal static List<string> RunToTheEnd(BaseSpaceCheckerJob job, uint percent = 100, bool warningsOnly = true)
        {
            var messages = new List<string>();
            job.OnEmit += (type, message) =>
            {
                if (!warningsOnly || type == BaseSpaceCheckerJob.ESpaceCheckerMessageType.FscmtWarning)
                    messages.Add(message);
            };
            job.Start();
            job.WaitCompletion();

            Assert.AreEqual(JobCompleteonStatus.Complete, job.CompleteonStatus);
            Assert.AreEqual(percent, job.CurrentActionPercent);
            return messages;
        }
    }
}
