using System.Diagnostics;
using System.IO;
using Common;
using NUnit.Framework;

namespace EWFLib.Tests
{
    /// <summary>
    /// What the E01 and L01 job tests share: a folder of their own and the ewf-tools.
    /// </summary>
    internal static class TestTools
    {
        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs one of the ewf-tools and returns what it printed; it must exit with 0.
        /// </summary>
        internal static string Tool(string name, string arguments)
        {
            var process = Helper.StartProcess(new ProcessStartInfo
            {
                FileName = name,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string output = process.StandardOutput.ReadToEnd() + "\n" + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode, output);
            return output;
        }
    }
}
