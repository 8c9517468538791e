using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Logger;
using Microsoft.Win32;
using System.Runtime.Versioning;


namespace Common
{
    public static class Helper
    {
        const string ETHERNET_VERSION_FILE_PATH = @"root/ds/Version";
        const string DISKSENSE2_VERSION_FILE_PATH = @"home/torvirix/ds/Version";

        const string ETHERNET_FIRMWARE_EXTENSION = "ade";
        const string DISKSENSE2_FIRMWARE_EXTENSION = "ds2";

        public const string ETHERNET_FIRMWARE_410_RELATIVE_FILE_PATH = @"Firmware\Firmware410.ade";

        static readonly DateTime __UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private const string TORVIRIX_WEBSITE_URL = "torvirix.com";
        private const string GOOGLE_WEBSITE_URL = "google.com";

        static readonly Random __Generator = new Random();

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(IntPtr b1, IntPtr b2, long count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(IntPtr ptr1, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]byte[] ptr2, int count);

        /// <summary>
        /// This returns the thread's previous execution state, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern ExecutionState SetThreadExecutionState(
            [In] ExecutionState esFlags
        );
        
        static readonly Regex __InvalidFileNameCharsRegex;

        static Helper()
        {
            var escapedInvalidFilenameChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            // The first alternative takes invalid characters together with the trailing dots at
            // the end of the name and replaces them as one match. For example, "report..." with
            // "_" becomes "report_". The second alternative replaces each remaining invalid
            // character.
            __InvalidFileNameCharsRegex = new Regex(
                String.Format(@"([{0}]*\.+$)|([{0}])", escapedInvalidFilenameChars),
                RegexOptions.Compiled);
        }

        static bool Compare<T>(T x, T y)
        {
            // The default comparer handles nulls and uses IEquatable<T> when the type implements
            // it.
            return EqualityComparer<T>.Default.Equals(x, y);
        }

        static bool IsMatch<T>(T[] array, T[] subarray, int index)
        {
            for (int i = 0; i < subarray.Length; i++)
                if (!Compare(array[i + index], subarray[i]))
                    return false;
            return true;
        }

        public static bool SectorsAreEqual(Segment block1, int sectorNo1, Segment block2, int sectorNo2, uint sectorSize = CommonConstants.BYTES_PER_STANDARD_SECTOR)
        {
            // The division truncates, so only whole 8-byte words are compared. The byte offset is
            // the word index times 8 plus the sector start. For example, sector 3 of 512 bytes,
            // word 2 reads at 1552.
            var singleSectorLongCount = sectorSize / 8;
            for (int j = 0; j < singleSectorLongCount; j++)
            {
                if (Marshal.ReadInt64(block1.Data, (j * 8) + (sectorNo1 * (int)sectorSize)) !=
                    Marshal.ReadInt64(block2.Data, (j * 8) + (sectorNo2 * (int)sectorSize)))
                    return false;
            }
            return true;
        }

        public static bool SectorsAreEqual(Segment block1, Segment block2, int sectorNo, uint sectorSize = CommonConstants.BYTES_PER_STANDARD_SECTOR)
        {
            var singleSectorLongCount = sectorSize / 8;
            for (int j = 0; j < singleSectorLongCount; j++)
            {
                var offset = j * 8 + sectorNo * (int)sectorSize;
                if (Marshal.ReadInt64(block1.Data, offset) !=
                    Marshal.ReadInt64(block2.Data, offset))
                    return false;
            }
            return true;
        }

        public static bool CompareSegments(Segment firstBlock, Segment secondBlock, uint sectorCount)
        {
            for (int i = 0; i < sectorCount; i++)
            {
                // This always uses the default 512-byte sector size.
                if (!SectorsAreEqual(firstBlock, secondBlock, i))
                    return false;
            }
            return true;
        }

        public static object BytesToStructure(byte[] byteData, Type structureType)
        {
            Check.Requires(byteData != null, "");
            Check.Requires(structureType != null, "");

            object structure;
            // The array is pinned so the GC cannot move it while PtrToStructure reads from its
            // start. The array must hold at least the marshalled size of structureType.
            GCHandle handle = GCHandle.Alloc(byteData, GCHandleType.Pinned);
            try
            {
                structure = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), structureType);
            }
            finally
            {
                handle.Free();
            }
            return structure;
        }

        public static byte[] StructureToByteArray(object obj)
        {
            Check.Requires(obj != null, "");

            var length = Marshal.SizeOf(obj);
            var bytes = new byte[length];

            IntPtr ptr = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(obj, ptr, true);
                Marshal.Copy(ptr, bytes, 0, length);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return bytes;
        }

        public static Regex GetIpAddressRegex()
        {
            return new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        }

        public static bool CheckInternetConnection()
        {
            bool result = false;
            var pingSender = new Ping();

            try
            {
                // The fallback host is tried only when the first ping gives no success status. A
                // PingException, such as an unresolved name, gives false. Other exceptions are not
                // caught here.
                PingReply reply = pingSender.Send(TORVIRIX_WEBSITE_URL);
                if (reply != null && reply.Status == IPStatus.Success)
                {
                    result = true;
                }
                else
                {
                    var pingGoogle = new Ping();
                    PingReply replyToGoogle = pingGoogle.Send(GOOGLE_WEBSITE_URL);
                    if (replyToGoogle != null && replyToGoogle.Status == IPStatus.Success)
                        result = true;
                }
            }
            catch (PingException)
            {
            }

            return result;
        }

        [DebuggerNonUserCode]
        public static bool CheckTcpPortAvaliable(IPEndPoint ep, int timeoutMillis)
        {
            Check.Requires(ep != null, "IPEndPoint cannot be null");
            Check.Requires<ArgumentOutOfRangeException>(ep.Port > 0 && ep.Port <= 65535, "Port must be in range: (0,65535]");
            Check.Requires<ArgumentOutOfRangeException>(timeoutMillis > 0, "timeoutMillis must be positive");
            bool canConnectToPort = false;
            try
            {
                var client = new TcpClient();
                IAsyncResult result = client.BeginConnect(ep.Address, ep.Port, null, null);

                // True only if the connect finishes within timeoutMillis and EndConnect does not
                // throw. Any exception inside leaves the result false.
                canConnectToPort = result.AsyncWaitHandle.WaitOne(timeoutMillis, false);
                if (canConnectToPort)
                {
                    try
                    {
                        client.EndConnect(result);
                    }
                    catch
                    {
                        canConnectToPort = false;
                    }
                    client.Close();
                }
                else
                {
                    client.Close();
                }
                result.AsyncWaitHandle.Close();
            }
            catch
            {
            }

            return canConnectToPort;
        }

        /// <summary>
        /// The method cut string "text" in such way that width of result string will be le than "maxWidth"
        /// </summary>
        /// <param name="maxWidth"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string CutString(double maxWidth, string text, FontInformation fontInfo)
        {

            double textWidth = GetWidthOfText(text, fontInfo);

            // A width below 10 or NaN returns the text unchanged, whatever its measured width.
            if (maxWidth < 10 || double.IsNaN(maxWidth))
                return text; //no reason to cut text

            if (textWidth <= maxWidth)
                return text;

            var dotsWidth = Helper.GetWidthOfText("...", fontInfo);

            var offset = 2;

            int textLength;
            int cutStartingPositon;

            do
            {

                textLength = text.Length;

                // At 4 characters or fewer, no more cutting is done and "..." is inserted at index
                // 2 regardless of width.
                if (textLength <= 4)
                {
                    return text.Insert(offset, "..."); //cuting result is too short
                }

                // Each pass removes 4 characters from around the middle. For example, 10
                // characters with offset 2 cut at index 3, leaving 6. The ellipsis goes back at
                // the last cut position.
                cutStartingPositon = textLength/2 - offset;
                text = text.Remove(cutStartingPositon, 4);
            }
            while (GetWidthOfText(text, fontInfo) + dotsWidth > maxWidth);

            return text.Insert(cutStartingPositon, "...");
		}

        public static string CutString(
            double maxWidth,
            string text,
            FontFamily fontFamily,
            double fontSize,
            FontStyle fontStyle,
            FontWeight fontWeight,
            FontStretch fontStretch)
        {
            return Helper.CutString(maxWidth, text, new FontInformation(fontFamily, fontSize, fontStyle, fontWeight, fontStretch));
        }

        public static double GetWidthOfText(string text, FontInformation fontInfo)
        {
            return new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(fontInfo.FontFamily, fontInfo.FontStyle, fontInfo.FontWeight, fontInfo.FontStretch),
                fontInfo.FontSize,
                Brushes.Black).Width;
        }

        /// <summary>
        /// Converts a hex string (eg AA BB CC DD or AABBCCDD) into an array of bytes (Order is important)
        /// </summary>
        /// <param name="hexText">Text to convert</param>
        /// <param name="isOddPatternAvailable">Set to <value>true</value> if pattern can have odd count of bytes</param>
        /// <returns>The bytes as an array or bytes in the same order as the text</returns>
        public static IReadOnlyList<byte> ConvertHexStringToByteArray(string hexText, bool isOddPatternAvailable = false)
        {
            Check.Requires(hexText != null, "");

            // Only spaces are removed. Any other non-hex character makes byte.Parse throw.
            hexText = hexText.Replace(" ", "");

            if (hexText.Length % 2 == 1)
            {
                if (isOddPatternAvailable)
                {
                    // An odd pattern is repeated once to make its length even. For example, "ABC"
                    // becomes "ABCABC", which gives bytes AB, CA, BC.
                    hexText += hexText;
                }
                else
                {
                    throw new ArgumentException("hexText must be odd number");
                }
                
            }
            var result = new List<byte>();
            while (hexText.Length > 0)
            {
                string hexvalue = hexText.Substring(0, 2);
                hexText = hexText.Substring(2);

                result.Add(byte.Parse(hexvalue, System.Globalization.NumberStyles.HexNumber));
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Converts an array of bytes into a formatted hex string
        /// </summary>
        /// <param name="bytes">byte array</param>
        /// <param name="littleEndian">true to get "xx xx xx xx" result, false to get "xx xx xx xx" result (Ex: 12 32 AA --> 12AA32)</param>
        /// <returns>Hex string representation of the array</returns>
        public static string ConvertByteArrayToHexString(byte[] bytes, bool littleEndian = true)
        {
            Check.Requires(bytes != null, "");

            var builder = new StringBuilder();

            if (littleEndian)
            {
                foreach (var b in bytes)
                {
                    // With littleEndian true the bytes stay in array order, so {0x12, 0x32, 0xAA}
                    // gives "12 32 AA". With false the order is reversed, giving "AA 32 12".
                    builder.Append(String.Format("{0:X2} ", b));
                }
            }
            else
            {
                foreach (var b in bytes.Reverse())
                {
                    builder.Append(String.Format("{0:X2} ", b));
                }
            }
            
            return builder.ToString().Trim();
        }

        public static string FormatHexString(string hexText, string delimiter = " ")
        {
            Check.Requires(hexText != null, "");

            // delete "wrongly" placed space characters
            var result = hexText.Replace(" ", "");

            // add new formatted space characters ex. (xx xx xx xx xx xx xx xx)
            for (int i = 2; i < result.Length; i += 2 + delimiter.Length)
            {
                result = result.Insert(i, delimiter);
            }
            
            return result.Trim();
        }

        /// <summary>
        /// Converts a hex string (eg AA BB CC DD or AABBCCDD) into a string of the characters with those codes.
        /// </summary>
        /// <param name="hexText"></param>
        /// <param name="isOddPatternAvailable">Set to <value>true</value> if pattern can have odd count of bytes</param>
        /// <returns></returns>
        public static string ConvertHexStringToHexByteString(string hexText, bool isOddPatternAvailable = false)
        {
            Check.Requires(hexText != null, "");
            var bytes = Helper.ConvertHexStringToByteArray(hexText, isOddPatternAvailable);

            var result = "";

            foreach (var b in bytes)
            {
                // Each byte maps to the char with the same code, 0–255.
                result += ((char) b).ToString();
            }

            return result;
        }
        public static string ConvertStringToHexByteString(string text, string delimiter = " ")
        {
            Check.Requires(text != null, "");
            Check.Requires(delimiter != null, "");
            string result = "";
            var bytes = text.ToCharArray();

            foreach (var b in bytes)
            {
                // Only the low 8 bits of each char are kept, so 'A' gives "41". The last delimiter
                // is removed afterwards.
                result = result + ((byte)b).ToString("X2") + delimiter;
            }

            if ((delimiter.Length > 0) && (result.Length > 0))
                result = result.Remove(result.Length - delimiter.Length);
            return result;
        }

        /// <summary> 
        /// Returns the ending "s" of a plural word based on number.
        /// Ex: 0 - "s" for "0 Errors"; 1 - "" for "1 Error"; 2 - "s" for "2 Errors"
        /// </summary>
        public static string GetNumericEnding(int number)
        {
            return GetNumericEnding((long) number);
        }

        /// <summary>
        /// Returns the ending "s" of a plural word based on number.
        /// Ex: 0 - "s" for "0 Errors"; 1 - "" for "1 Error"; 2 - "s" for "2 Errors"
        /// </summary>
        public static string GetNumericEnding(long number)
        {
            return (number % 10 != 1) ? "s" : "";
        }

        public static bool IsIPmaskValid(string s)
        {
            try
            {
                string[] parseCIDR = s.Split('/');
                IPAddress.Parse(parseCIDR[0]);

                uint maskIPinBytes = 0;
                foreach (var octet in IPAddress.Parse(parseCIDR[1]).GetAddressBytes())
                {
                    maskIPinBytes = (maskIPinBytes << 8) + octet;
                }

                if (maskIPinBytes <= 0)
                    return true;

                for (int i = 0; i < 32; i++)
                {
                    if ((maskIPinBytes & 0xC0000000) == 0x40000000)
                        return false;

                    maskIPinBytes = maskIPinBytes << 1;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // send error report to the server
        public static string SendMail(string dataToSend, string url="http://reports.example/cgi-bin/erp.py")
        {
            Check.Requires(dataToSend!=null,"");
            string responseFromServer ="";
            try
            {
                WebRequest req = WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                
                // The body is form-encoded as one "err" field. ContentLength is set before the
                // request stream is opened.
                string dataToSendParsed = "err=" + Uri.EscapeDataString(dataToSend);
                byte[] byteArray = new UTF8Encoding().GetBytes(dataToSendParsed);
                
                req.ContentLength = byteArray.Length;

                Stream dataStream = req.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                
                WebResponse response = req.GetResponse();
                Stream stream = response.GetResponseStream();
                if (stream != null)
                {
                    StreamReader reader = new StreamReader(stream);
                    responseFromServer = reader.ReadToEnd();

                    response.Close();
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures come back as the exception text instead of being thrown. Callers cannot
                // tell them from a server reply by type.
                return ex.ToString();
            }
            return responseFromServer;
        }

        public static string GetVersionFromFirmware(string firmwareFile)
        {
            Check.Requires(!string.IsNullOrEmpty(firmwareFile), "");
            Check.Requires(!string.IsNullOrEmpty(firmwareFile), "");
            Check.Requires(File.Exists(firmwareFile), "");

            string firmwareVersion;
            string fileName;

            // The extension is compared lower-case and without the dot. Each type has its own
            // fixed entry path inside the zip.
            var extension = Path.GetExtension(firmwareFile).Replace(".", "").ToLower();
            switch (extension)
            {
                case DISKSENSE2_FIRMWARE_EXTENSION:
                    fileName = DISKSENSE2_VERSION_FILE_PATH;
                    break;
                case ETHERNET_FIRMWARE_EXTENSION:
                    fileName = ETHERNET_VERSION_FILE_PATH;
                    break;
                default:
                    throw new NotSupportedException("Not supported firmware file type: " + extension);
            } 

            using (ZipArchive archive = ZipFile.Open(firmwareFile, ZipArchiveMode.Read))
            using (var sr = new StreamReader(archive.GetEntry(fileName).Open()))
            {
                // The entry's full text is returned as read, without trimming.
                firmwareVersion = sr.ReadToEnd();
            }

            return firmwareVersion;
        }


        public static Random GetRandom()
        {
            // One instance is shared by all callers. System.Random is not thread-safe, so
            // concurrent callers must not use it at once.
            return __Generator;
        }


        /// <summary>
        /// The ES_SYSTEM_REQUIRED flag forces the display to turn on and declares the system to be active. 
        /// If you do not call this function at least once every 60 seconds, your session may lock or the screen-saver may start.
        ///
        /// The ES_DISPLAY_REQUIRED flag forces the display to stay on.
        ///
        /// The ES_CONTINUOUS flag specifies that the state being specified is to be used until the next call to the 
        /// SetTheadExecutionState function or the thread terminates. If you do not use ES_CONTINUOUS, 
        /// each call is valid only until the thread terminates. When the thread terminates, 
        /// the system releases the requests that thread made with the SetThreadExecutionState function.
        ///
        /// If you want to remove one of these requests without terminating the thread, 
        /// call the SetThreadExecutionState function with the ES_CONTINUOUS flag set and the ES_DISPLAY_REQUIRED and/or 
        /// ES_SYSTEM_REQUIRED flags clear. Using SetThreadExecutionState with ES_CONTINUOUS enables you to work 
        /// without interruption during periods when the user, not the system, needs to cause the display or system to remain on. 
        /// For example, a long presentation can be interrupted by the user's computer going into power saving mode.
        ///
        /// To maintain the previous behavior of a thread in a classic desktop application, pass ES_CONTINUOUS by itself to the 
        /// SetThreadExecutionState function. This function setting remains valid until the process terminates or the thread calls 
        /// SetThreadExecutionState again.
        /// 
        /// If the function succeeds, the return value is the previous thread execution state. 
        /// If the function fails, the return value is NULL.
        /// </summary>
        /// <param name="prevent"></param>
        /// <returns></returns>
        public static bool PreventSleepMode(bool prevent)
        {
            if (prevent)
            {
                // A return of 0 means failure. In that case, the request is retried without away
                // mode, keeping only the system-required state.
                if (SetThreadExecutionState(ExecutionState.EsContinuous | ExecutionState.EsSystemRequired | ExecutionState.EsAwaymodeRequired) == 0)

                    return SetThreadExecutionState(ExecutionState.EsContinuous | ExecutionState.EsSystemRequired) != 0;
                return true;
            }
            else
            {
                return DenyPowerPreventions();
            }
        }

        private static bool DenyPowerPreventions()
        {
            // Passing only ES_CONTINUOUS clears the continuous requests made from the calling
            // thread. It therefore has to run on the same thread that set them.
            return SetThreadExecutionState(ExecutionState.EsContinuous) != 0;
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/default.asp?url=/library/en-us/power/power/setthreadexecutionstate.asp
        /// for information on how to use these values.
        /// </summary>
        [Flags]
        enum ExecutionState : uint
        {
            EsAwaymodeRequired = 0x00000040,
            /// <summary>
            /// This value needs the high bit, which is why the enum is based on uint.
            /// </summary>
            EsContinuous = 0x80000000,
            EsDisplayRequired = 0x00000002,
            EsSystemRequired = 0x00000001
        }

        /// <summary>
        /// Replaces characters in <c>filename</c> that are not allowed in
        /// file names with the specified replacement character.
        /// </summary>
        /// <param name="filename">Text to make into a valid filename.</param>
        /// <param name="replaceString">Text to replace invalid characters with.</param>
        /// <returns>A string that can be used as a filename.</returns>
        /// <exception cref="ArgumentNullException">
        /// <c>filename</c> or <c>replaceString</c> is <c>null</c>.
        /// </exception>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string ReplaceInvalidFilenameCharacters(string filename, string replaceString)
        {
            if (filename == null)
                throw new ArgumentNullException("filename");
            if (replaceString == null)
                throw new ArgumentNullException("replaceString");

            return __InvalidFileNameCharsRegex.Replace(filename, replaceString);
        }

        /// <summary>
        /// Determines if IP address corresponds to network interface
        /// </summary>
        /// <param name="ipAddress"> Line representing IP address </param>
        /// <returns></returns>
        public static bool CheckIfLocalIp(string ipAddress)
        {
            // The addresses are compared as strings, so the text must match IPAddress.ToString
            // exactly. Each call resolves this host's own name through DNS.
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList.Any(ip => ip.ToString() == ipAddress);
        }


        /// <summary>
        /// Compresess text for sending error report via DeflateStream
        /// </summary>
        /// <param name="text">text to be compressed</param>
        /// <returns>compressed text</returns>
        public static byte[] CompressText(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");

            byte[] bytes = Encoding.UTF8.GetBytes(text);

            using (MemoryStream ms = new MemoryStream())
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress))
            {
                ds.Write(bytes, 0, bytes.Length);
                // Closing the DeflateStream before ToArray writes the final block.
                // MemoryStream.ToArray still works after the stream is closed.
                ds.Close();

                var result = ms.ToArray();
                ds.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Decompresses byte array by using DeflateStream
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string DecompressText(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");

            // The input is raw deflate with no zlib or gzip header, as produced by CompressText
            // and CompressArray.
            using (var uncompressedStream = new MemoryStream())
            using (var compressedStream = new MemoryStream(bytes))
            using (var zipStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
            {
                zipStream.CopyTo(uncompressedStream);
                return Encoding.UTF8.GetString(uncompressedStream.ToArray());
            }
        }

        public static string GetFileAndPathInvalidCharactersRegex()
        {
            var sb = new StringBuilder();
            // Union removes characters that appear in both sets. The result is a pattern string,
            // not a compiled Regex.
            sb.Append((Path.GetInvalidFileNameChars().Union(Path.GetInvalidPathChars())).ToArray());
            // "/" should also be removed, because Linux is OS-case-sensitive
            sb.Append("/");
            return "[" + Regex.Escape(sb.ToString()) + "]";
        }

        public static bool GetBit(byte byteValue, byte bit)
        {
            // bit must be 0–7 for a byte. The other overloads allow up to the width of their type.
            Check.Requires(bit <= 7, "");
            return ((byteValue >> bit) & 1) == 1;
        }

        public static bool GetBit(ushort value, byte bit)
        {
            Check.Requires(bit < 16, "");
            return ((value >> bit) & 1) == 1;
        }

        public static bool GetBit(uint value, byte bit)
        {
            Check.Requires(bit < 32, "");
            return ((value >> bit) & 1) == 1;
        }

        public static bool GetBit(ulong value, byte bit)
        {
            Check.Requires(bit < 64, "");
            return ((value >> bit) & 1) == 1;
        }

        public static string GetPathInvalidCharactersRegex()
        {
            var sb = new StringBuilder();
            sb.Append(Path.GetInvalidPathChars().ToArray());
            // "/" should also be removed, because Linux is OS-case-sensitive
            sb.Append("/");
            return "[" + Regex.Escape(sb.ToString()) + "]";
        }

        public static string GetFileInvalidCharactersRegex()
        {
            var sb = new StringBuilder();
            sb.Append(Path.GetInvalidFileNameChars().ToArray());
            return "[" + Regex.Escape(sb.ToString()) + "]";
        }

        public static string ConvertInvalidFileNameCharacters(string str)
        {
            // NUL characters are dropped rather than replaced. Every other invalid file-name
            // character becomes '▯'.
            return new string(str.Where(c => c != 0).Select(c => Path.GetInvalidFileNameChars()
                                                           .Any(i => i.Equals(c)) ? '▯' : c).ToArray());
        }

        public static int[] FindSubarrayInArray<T>(T[] array, T[] subarray)
        {
            Check.Requires(array != null, "");
            Check.Requires(subarray != null, "");

            var result = new List<int>();
            // Overlapping matches are all reported: finding [1,1] in [1,1,1] gives [0,1]. An empty
            // subarray matches at every index from 0 to array.Length. A longer subarray gives an
            // empty result.
            for (int i = 0; i < array.Length - subarray.Length + 1; i++)
                if (IsMatch(array, subarray, i))
                    result.Add(i);
            return result.ToArray();
        }

        public static DateTime FromUnixTime(this long unixTime)
        {
            // The result has DateTimeKind.Utc.
            return __UnixEpoch.AddSeconds(unixTime);
        }

        public static DateTime FromUnixTime(this ulong unixTime)
        {
            return __UnixEpoch.AddSeconds(unixTime);
        }

        public static long ToUnixTime(this DateTime date)
        {
            // DateTime subtraction ignores Kind, so date must already be UTC for a true Unix time.
            // Fractional seconds are rounded to the nearest whole second.
            return Convert.ToInt64((date - __UnixEpoch).TotalSeconds);
        }

        public static char ByteToChar(byte b)
        {
            if (b == 173)
                return '.';
            // Only printable ASCII (32–126) and Latin-1 160–255 pass through. Control ranges and
            // 173, the soft hyphen, become '.'.
            if ((b > 126 && b < 160) || b <= 31)
                return '.';
            return (char)b;
        }

        public static void OverrideCultureForCurrentThread()
        {
            // Only these two languages change the thread cultures. For any other value, the stored
            // language is reset to en-US and the thread cultures are left as they are.
            if (LanguageOverride.Language == "ja-JP" || LanguageOverride.Language == "zh-CN")
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(LanguageOverride.Language);
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(LanguageOverride.Language); 
            }
            else
                LanguageOverride.Language = "en-US";
        }

        public static V GetViaCache<K,V>(IDictionary<K,V> dictionary, K key, Func<V> func)
        {
            if (dictionary == null) 
                throw new ArgumentNullException("dictionary");
            if (key == null) 
                throw new ArgumentNullException("key");
            if (func == null) 
                throw new ArgumentNullException("func");

            V value;
            // func runs only on a miss. Its result is stored even when it is null or default.
            if (dictionary.TryGetValue(key, out value))
                return value;
            value = func();
            dictionary[key] = value;
            return value;
        }

        public static string DetermineFullFileName(string pathToWorkFolder, string fileNameBase, Predicate<string> existenceChecker, string extension = ".txt", string pathDelimiter = "\\")
        {
            int i = 0;
            var newFileName = fileNameBase + "_" + i + extension;
            var fullFilename = pathToWorkFolder + pathDelimiter + newFileName;
            // This tries name_0, name_1 and so on until existenceChecker returns false.
            while (existenceChecker(fullFilename))
            {
                i++;
                newFileName = fileNameBase + "_" + i + extension;
                fullFilename = pathToWorkFolder + pathDelimiter + newFileName;
            }

            return fullFilename;
        }

        public static void FillArray(byte[] array, byte value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }

        public static bool ByteArrayCompare(byte[] first, byte[] second)
        {
            // A null on either side gives false, even when both are null.
            if (first == null || second == null || (first.Length != second.Length))
                return false;
            unsafe
            {
                fixed (byte* pFirst = first, pSecond = second)
                {
                    byte* pf = pFirst;
                    byte* pS = pSecond;
                    int len = first.Length;
                    for (int i = 0; i < len / 8; i++)
                    {
                        if (*((long*)pf) != *((long*)pS))
                        {
                            return false;
                        }

                        pf += 8;
                        pS += 8;
                    }

                    // After the 8-byte words, the low bits of len select the 4-, 2- and 1-byte
                    // tails. For example, len 15 compares 8 + 4 + 2 + 1 bytes.
                    if ((len & 4) != 0)
                    {
                        if (*((int*)pf) != *((int*)pS))
                        {
                            return false;
                        }

                        pf += 4;
                        pS += 4;
                    }

                    if ((len & 2) != 0)
                    {
                        if (*((short*)pf) != *((short*)pS))
                        {
                            return false;
                        }

                        pf += 2;
                        pS += 2;
                    }

                    if ((len & 1) != 0)
                    {
                        if (*pf != *pS)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Returns first N bytes of the Segment. 
        /// </summary>
        public static byte[] GetByteArray(this Segment seg, uint firstNBytes)
        {
            Check.Requires(seg != null, "seg");

            byte[] bytes = new byte[firstNBytes];
            seg.ReadData(0, firstNBytes, bytes);

            return bytes;
        }

        // Returns complete byte array for the segment
        public static byte[] GetByteArray(this Segment seg)
        {
            Check.Requires(seg != null, "seg");

            byte[] bytes = new byte[seg.Size];
            seg.ReadData(0, (uint)bytes.Length, bytes);

            return bytes;
        }


        public static bool FilesAreEqual(FileInfo first, FileInfo second)
        {
            Check.Requires(first != null, "first");
            Check.Requires(second != null, "second");

            // Different length
            if (first.Length != second.Length)
            {
                Console.WriteLine("Different length: {0}, {1}", first.Length, second.Length);
                return false;
            }

            const uint BlockSize = 1024 * 256;
            // The block count is rounded up, so a 300000-byte file gives 2 blocks, the second
            // reading 37856 bytes.
            int countOfBlocks = (int)Math.Ceiling(first.Length / (double)BlockSize);

            ulong global_offset = 0;

            using (FileStream fileFirst = first.OpenRead())
            using (FileStream fileSecond = second.OpenRead())
            {
                // Allocate the block buffers
                var fileFirstBlock = new byte[BlockSize];
                var fileSecondBlock = new byte[BlockSize];
                for (int i = 0; i < countOfBlocks; i++)
                {
                    var fileFirstReadBlock = fileFirst.Read(fileFirstBlock, 0, (int)BlockSize);
                    var fileSecondReadBlock = fileSecond.Read(fileSecondBlock, 0, (int)BlockSize);
                    if (fileFirstReadBlock != fileSecondReadBlock)
                    {
                        Console.WriteLine("Read length mismatch");
                        return false;
                    }

                    global_offset += (ulong)fileFirstReadBlock;

                    // The fast path compares whole buffers. Bytes past the read count are zero or
                    // left over from earlier blocks that matched, so they are the same in both
                    // buffers. Only a real difference within the read part falls through to the
                    // byte loop.
                    if (ByteArrayCompare(fileFirstBlock, fileSecondBlock)) continue;

                    for (int j = 0; j < fileFirstReadBlock; j++)
                    {
                        if (fileFirstBlock[j] != fileSecondBlock[j])
                        {
                            // This gives the absolute file offset. For example, the third block (i
                            // = 2) with a full read of 262144 bytes and j = 5 gives 786432 -
                            // 262144 + 5 = 524293.
                            Console.WriteLine("Data mismatch. Offset: {0}", global_offset - (ulong)fileFirstReadBlock + (ulong)j);
                            return false;
                        }
                    }
                }
                return true;
            }

        }


        /// <summary>
        /// Native memory comparison as fast as memcmp in C! Hee hee, don't understand, rly?
        /// </summary>
        /// <param name="b1">First buffer</param>
        /// <param name="b2">Second buffer</param>
        /// <param name="count">Count of bytes to compare</param>
        /// <returns>true if buffers are equal</returns>
        public static bool CompareMemory(IntPtr b1, IntPtr b2, int count)
        {
            // count bytes must be readable at both addresses. Equality means memcmp returned 0.
            return memcmp(b1, b2, count) == 0;
        }

        /// <summary>
        /// Native memory comparison as fast as memcmp in C! Hee hee, don't understand, rly?
        /// </summary>
        /// <param name="b1">First buffer</param>
        /// <param name="array">Second buffer</param>
        /// <param name="count">Count of bytes to compare</param>
        /// <returns>true if buffers are equal</returns>
        public static bool CompareMemory(IntPtr b1, byte[] array, int count)
        {
            return memcmp(b1, array, count) == 0;
        }

        /// <summary>
        /// WARNING!!! There is no any checking, and it is very slow.
        ///
        /// DumpHex - returns the first countBytes bytes of the segment as a hex dump
        /// (the whole segment when countBytes is 0).
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static string DumpHex(Segment buf, int countBytes = 0)
        {
            var builder = new StringBuilder();
            // countBytes 0 means the whole segment. Each byte is followed by a space, including
            // the last one.
            int count = countBytes == 0 ? (int)buf.Size : countBytes;
            for (int i = 0; i < count; i++)
            {
                builder.Append(String.Format("{0:X2} ", Marshal.ReadByte(buf.Data, i)));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Determines whether the string consists only of hexadecimal digits.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static bool CheckHexString(String content)
        {                      
            // \Z also accepts one trailing newline, so "AB\n" matches. An empty string does not
            // match.
            return Regex.IsMatch(content, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        public static bool StrictlyLessThan(this string version, string otherVersion)
        {
            var v2 = new Version(otherVersion);
            // This compares with System.Version, so text must be numeric dotted parts. Missing
            // parts count as lower: "1.2" is less than "1.2.0".
            var v1 = new Version(version);
            return v1.CompareTo(v2) < 0;
        }

        /// <summary>
        /// Checks if the current version number is greater or equal to other version number 
        /// </summary>
        /// <param name="version"></param>
        /// <param name="otherVersion"></param>
        /// <returns></returns>
        public static bool GreaterOrEquals(this string version, string otherVersion)
        {
            var versionToCompare = new Version(otherVersion);
            var currentVersion = new Version(version);
            return currentVersion.CompareTo(versionToCompare) >= 0;
        }

        // convert UUID from byte to form 8-4-4-4-12 where hexadecimal digit represent one byte
        public static string ByteArrayToUuidString(byte[] uuid)
        {
            // uuid should be 128 bits (16 bytes)
            if (uuid.Length != 16)
            {
                return "";
            }

            var stringUuid = "";
            // A dash goes before bytes 4, 6, 8 and 10, which gives 8-4-4-4-12 hex digits. The
            // bytes are written in array order, with no field byte swapping, and in uppercase. Any
            // length other than 16 returns "".
            int[] dashPos = { 4, 6, 8, 10 };

            for (int i = 0; i < uuid.Length; i++)
            {
                if (dashPos.Contains(i))
                    stringUuid += "-";
                stringUuid += String.Format("{0:X2}", uuid[i]);
            }

            return stringUuid;
        }

        public static uint FileSectorSizePatch(uint sectorSize)
        {
            // Every multiple of 512, such as 4096 or 0, becomes 512. Other values are returned
            // unchanged.
            return sectorSize%CommonConstants.BYTES_PER_STANDARD_SECTOR == 0 ? CommonConstants.BYTES_PER_STANDARD_SECTOR : sectorSize;
        }

        public static uint DetermineSectorSizeByFileSize(ulong fileSize, uint sourceSectorSize)
        {
            if (fileSize % sourceSectorSize == 0)
            {
                return sourceSectorSize;
            }

            if (fileSize % CommonConstants.BYTES_PER_STANDARD_SECTOR == 0)
            {
                return CommonConstants.BYTES_PER_STANDARD_SECTOR;
            }

            // If neither the source size nor 512 divides the file size, the smallest divisor from
            // 512 to 5118 is used. For example, 1550 bytes gives 775. sourceSectorSize must be
            // non-zero, or the modulo throws.
            for (uint i = 512; i < 5119; i++)
            {
                if (fileSize % i == 0)
                {
                    return i;
                }
            }


            return CommonConstants.BYTES_PER_STANDARD_SECTOR;
        }

        public static Process StartProcess(
            string fileName,
            string arguments = "",
            bool useShellExecute = true,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {
            var info = new ProcessStartInfo
            {
                WindowStyle = windowStyle,
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = useShellExecute
            };

            return StartProcess(info);
        }

        public static Process StartProcess(ProcessStartInfo info)
        {
            Check.Requires(info != null, "");

            // These checks mirror the ProcessStartInfo combinations that Process.Start accepts,
            // and they fail before anything is launched.
            if (info.ErrorDialog || info.WindowStyle == ProcessWindowStyle.Hidden)
            {
                Check.Requires(info.UseShellExecute, "UseShellExecute must be true");
            }

            if (!String.IsNullOrEmpty(info.UserName))
            {
                Check.Requires(!info.UseShellExecute, "UseShellExecute must be false");
            }

            return Process.Start(info);
        }

        /// <summary>
        /// Converts 273+ Kelvin to Celsium
        /// </summary>
        /// <param name="kelvin"></param>
        /// <returns></returns>
        public static int PositiveKelvinToCelsium(int kelvin)
        {
            // 273 is subtracted and the result is clamped at 0. For example, 300 gives 27 and 250
            // gives 0.
            return Math.Max(kelvin - 273, 0);
        }
        
        public static bool SafeDirectoryExistWithTimeout(string path)
        {
            // path must be absolute, or the Uri constructor throws. Only a UNC host written as a
            // literal IP is pinged first. Host names go straight to the timed check.
            var uri = new Uri(path);
            if (uri.IsUnc)
            {
                IPAddress ip;
                if (IPAddress.TryParse(uri.Host, out ip) && !NetworkHelper.IsIpPingable(ip))
                {
                    return false;
                }
            }

            bool exist = false;
            // Directory.Exists runs on a pool task so a hung network path cannot block longer than
            // 5 s. On timeout the result is false, but the task keeps running. exist is read only
            // after Wait returned true.
            return Task.Run(() => exist = Directory.Exists(path)).Wait(5000)
                   && exist;
        }

        /// <summary>
        /// Convert byte capacity to string
        /// </summary>
        /// <param name="capacityBytes">Capacity in bytes</param>
        /// <param name="afterComa">Digit after coma. 0 = do not use comas</param>
        /// <returns></returns>
        public static string CapacityToString(UInt64 capacityBytes, int afterComa = 0, bool shouldBeInMb = false)
        {
            Check.Requires(afterComa >= 0, "afterComa >= 0");
            var numberFormatString = "{0:N" + (afterComa).ToString("N0") + "} {1}";

            // The units are decimal powers of 1000, and each threshold is strictly greater than.
            // So exactly 1000000000 bytes is shown in MB. shouldBeInMb forces MB even below 1 MB.
            // The "N" format uses the current culture's separators, with afterComa decimals.
            if (capacityBytes > 1000000000 && !shouldBeInMb)
            {
                return String.Format(numberFormatString,
                                        (afterComa > 0 ? capacityBytes : capacityBytes) / 1000000000.0,
                                        SizeType.GBytes.GetString());
            }
            if (capacityBytes > 1000000 || shouldBeInMb)
            {
                return String.Format(numberFormatString,
                                        (afterComa > 0 ? capacityBytes : capacityBytes) / 1000000.0,
                                        SizeType.MBytes.GetString());
            }
            if (capacityBytes > 1000)
            {
                return String.Format(numberFormatString, (afterComa > 0 ? capacityBytes : capacityBytes) / 1000.0,
                                     SizeType.KBytes.GetString());
            }
            return String.Format(numberFormatString, capacityBytes, SizeType.Bytes.GetString());
        }

        /// <summary>
        /// Compresses an array of bytes to an array of compressed bytes
        /// </summary>
        /// <param name="data">data to compress</param>
        /// <returns>compressed byte array</returns>
        public static byte[] CompressArray(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen is true so output stays readable. ToArray comes after the using block
                // because disposing the DeflateStream writes the final compressed block, which
                // Flush alone does not do.
                using (var dstream = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    dstream.Write(data, 0, data.Length);
                    dstream.Flush();
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decompresses an array of compressed bytes
        /// </summary>
        /// <param name="data">compressed data</param>
        /// <returns>decompressed byte array</returns>
        public static byte[] DecompressArray(byte[] data)
        {
            using (var input = new MemoryStream(data))
            {
                using (var dstream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    using (var output = new MemoryStream())
                    {
                        dstream.CopyTo(output);
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Probably better way to connect bytes to lines
        /// </summary>
        /// <param name="byteBuffers"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static IEnumerable<string> DecodeToSequenceLines(this IEnumerable<Segment> byteBuffers, Encoding encoding)
        {
            // This is a lazy iterator: no segment is read until the caller enumerates it. Each
            // segment is copied whole into a managed array first.
            var decoder = encoding.GetDecoder();
            var charBuffer = new char[1024];
            string incompleteLine = null;

            foreach (var buffer in byteBuffers.Select(it => it.GetByteArray()))
            {
                int byteIndex = 0;
                while (byteIndex < buffer.Length)
                {
                    var charsUsed = 0;
                    var charsConverted = 0;
                    bool completed;
                    lock (decoder)
                    {
                        // The decoder keeps any partial character bytes from one call to the
                        // next. The lock only serializes use of this decoder,
                        // which belongs to this one enumeration. charsUsed counts bytes consumed,
                        // not characters. A segment that decodes to more than 1024 characters is
                        // therefore handled over several passes of this loop.
                        decoder.Convert(buffer, byteIndex, buffer.Length - byteIndex,
                            charBuffer, 0, charBuffer.Length, false, out charsUsed, out charsConverted,
                            out completed);
                    }

                    byteIndex += charsUsed;
                    var full = incompleteLine + new string(charBuffer, 0, charsConverted);
                    // Only '\n' splits lines, so CRLF data leaves a trailing '\r' on each line.
                    var fullLines = full.Split(new[] { '\n' });
                    for (int i = 0; i < fullLines.Length - 1; i++)
                    {
                        yield return fullLines[i];
                    }

                    // The last piece after the final '\n' has no terminator yet. It is carried
                    // into the next pass or the next segment, so a line split across segments
                    // comes out whole.
                    incompleteLine = fullLines.Last();
                }
            }

            // Data that ends in '\n' leaves an empty remainder, so no empty final line is yielded.
            if (!string.IsNullOrEmpty(incompleteLine))
            {
                yield return incompleteLine;
            }
        }
    }
}
