using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Requests the task or thread to abort. If the task/thread aborted, then <see cref="IsAborted"/> property will be True.
    /// </summary>
    public class FSFileAbortToken
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FSFileAbortToken"/> class.
        /// </summary>
        public FSFileAbortToken()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FSFileAbortToken"/> class.
        /// </summary>
        /// <param name="longOperation"></param>
        public FSFileAbortToken(ILongOperationThread longOperation)
        {
            // Null is allowed; UpdateAborted uses a null-conditional check on it.
            __LongOperation = longOperation;
            // Abort is set only by this constructor, so a token made with the parameterless
            // constructor has a null Abort.
            Abort = () => IsAborted = true;
        }

        protected bool __IsAborted;

        /// <summary>
        /// Gets or sets the value whether the task/thread aborted.  
        /// </summary>
        public bool IsAborted
        {
            // Reading the flag polls the sources first, so a cancellation that happened after the
            // last read shows up here.
            get
            {
                UpdateAborted();
                return __IsAborted;
            }
            set
            {
                // Setting false does not hold: the next read sets it true again while the long
                // operation or token is still aborted.
                __IsAborted = value;
            }
        }

        /// <summary>
        /// If the method has updated IFileReader progress value, then <see cref="Incomplete"/> property will be True.
        /// Changing the <see cref="Incomplete"/> property value to True will stop the method.
        /// </summary>
        public bool Incomplete { get; set; }


        /// <summary>
        /// Provides a method to stop the task. If set, the delegate must be called inside the method.
        /// </summary>
        public NotifyDelegate Abort { get; }


        private readonly ILongOperationThread __LongOperation;

        /// <summary>
        /// Only turns the flag on, never off, so an abort stays sticky.
        /// </summary>
        protected virtual void UpdateAborted()
        {
            if (__LongOperation?.IsAborted == true)
            {
                __IsAborted = true;
            }
        }
    }



    /// <summary>
    /// Requests the task or thread to abort. If the task/thread aborted, then <see cref="FSFileAbortToken.IsAborted"/> property will be True.
    /// </summary>
    public class FSFileTaskAbortToken : FSFileAbortToken
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FSFileTaskAbortToken"/> class.
        /// </summary>
        /// <param name="token"></param>
        public FSFileTaskAbortToken(ILongOperationThread longOperation, CancellationToken token) : base(longOperation)
        {
            CancellationToken = token;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FSFileTaskAbortToken"/> class.
        /// </summary>
        /// <param name="token"></param>
        public FSFileTaskAbortToken(CancellationToken token)
        {
            // This constructor goes through the parameterless base constructor, so Abort stays
            // null.
            CancellationToken = token;
        }

        protected override void UpdateAborted()
        {
            // Checks the long operation first, then the cancellation token; either one is enough
            // to abort.
            base.UpdateAborted();
            if (CancellationToken.IsCancellationRequested)
            {
                IsAborted = true;
            }
        }

        /// <summary>
        /// This is a method to stop the task. For Task properties.
        /// </summary>
        public CancellationToken CancellationToken { get; }
    }

    public static class FsHelper
    {
        public static string FriendlySizeStr(ulong size)
        {
            // The sentinel for an unknown size has its own message and is never formatted as a
            // number.
            if (size != NetFSConstants.UNKNOWN_SIZE)
            {
                // Uses binary units and truncates: 1536 gives 1 KB, and 1048575 gives 1023 KB.
                if (size < 1024)
                {
                    return Str.Get("FileSizeFriendlyString_Bytes", size.ToString());
                }
                else if (size < 1048576)
                { // 1024*1024 = 1048576 -> 1024 KB
                    return Str.Get("FileSizeFriendlyString_KBytes", (size >> 10).ToString());
                }
                else if (size < 1073741824) // 1024*1024*1024 = 1073741824 -> 1024 MB
                {
                    return Str.Get("FileSizeFriendlyString_MBytes", (size >> 20).ToString());
                }
                else
                {
                    // GB is the top unit, so even very large sizes are shown in GB.
                    return Str.Get("FileSizeFriendlyString_GBytes", (size >> 30).ToString());
                }
            }
            else
            {
                return Str.Get("FileSizeFriendlyString_Unknown");
            }
        }

        /// <summary>
        /// Uses decimal units, and the bounds are inclusive: 1000 bytes stays "1000 B", and 1500
        /// gives 1 KB. The unknown-size sentinel is not handled here.
        /// </summary>
        public static string FriendlySizeString( ulong size )
        {
            string result;
            if( size <= 1000 ) // B
                result = Str.Get( "FileSizeFriendlyString_Bytes", size );
            else if( size <= 1000000 ) // KB
                result = Str.Get( "FileSizeFriendlyString_KBytes", size / 1000 );
            else if( size <= 1000000000 ) // MB
                result = Str.Get( "FileSizeFriendlyString_MBytes", size / 1000000 );
            else // GB
                result = Str.Get( "FileSizeFriendlyString_GBytes", size / 1000000000 );
            return result;
        }


        public static string ParseSoftLink(byte[] data, Encoding encoding)
        {
            // Strips the "\?" / "?\" path prefixes and NUL characters before the data is searched
            // for a repeated half.
            string dataStr = encoding.GetString(data).Replace("\\?", "").Replace("?\\", "").Replace("\0", "");
            int length = dataStr.Length;
            string link = string.Empty;
            // Looks for the longest even-length prefix whose first half equals its second half,
            // stepping down by 2 each time. For "abab" the halves are "ab" and "ab", so the result
            // is "ab". If no prefix matches, the result is empty.
            while (length > 0)
            {
                int halfLength = length / 2;
                string leftSide = dataStr.Substring(0, halfLength);
                string rightSide = dataStr.Substring(halfLength, halfLength);
                if (leftSide.Equals(rightSide))
                {
                    link = leftSide;
                    break;
                }
                else
                    length -= 2;
            }
            return link;
        }

        /// <summary>
        /// Check if the entry is symlink and read the Symlink value.
        /// </summary>
        /// <param name="info">FileInformation </param>
        /// <param name="volume">IFileSystem</param>
        /// <param name="space"></param>
        /// <returns>string if Symlink. null if not.</returns>
        public static string InitializeLink(IFileAttributes info, IFileSystem volume, ILinearSpace space)
        {
            try
            {
                // A null argument gives null instead of throwing.
                if (info == null || volume == null || space is null)
                    return null;

                if ((info.Attributes & FileAttributes.SymbolicLink) != FileAttributes.SymbolicLink)
                {
                    return null;
                }

                if (space is null)
                    return null;

                // Reads the whole space in one pass; the cast to uint truncates a size beyond uint
                // range.
                uint dataSize = (uint)space.Size;
                var segment = new Segment(dataSize);
                space.ReadData(0, dataSize, segment);
                var data = new byte[dataSize];
                segment.ReadData(0, dataSize, data);

                // Returns the raw decoded bytes; ParseSoftLink is not applied here.
                return volume.Encoding.GetString(data);
            }
            catch (Exception)
            {
            }
            return null;
        }


        public static DateTime SafeFromFileTime(long fileTime)
        {
            try
            {
                // Throws for negative values or values beyond the DateTime range; those become
                // MinValue instead.
                return DateTime.FromFileTime(fileTime);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }



        public static string GetFileAndPathInvalidCharactersRegex()
        {
            var regex = new StringBuilder();
            // "/" is appended as well, so forward slashes are replaced even on platforms where it
            // is not in the invalid-character sets. Escaping the whole character set keeps
            // characters such as "\" literal inside the character class.
            regex.Append(Enumerable.ToArray(Enumerable.Union(Path.GetInvalidFileNameChars(), Path.GetInvalidPathChars())));
            regex.Append("/");
            return $"[{Regex.Escape(regex.ToString())}]";
        }


        public static string ReplacePathInvalidCharacters( string path, string replaceTo = "" )
        {
            // Null, empty and whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            // If the regex throws, the result stays empty and the original path is not returned.
            string result = "";

            try
            {
                result = Regex.Replace(path, GetFileAndPathInvalidCharactersRegex(), replaceTo);
            }
            catch
            {
            }

            return result;
        }
    }
}
