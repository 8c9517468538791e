/*
 * Static GUI helpers that turn speeds, times, percentages and firmware or application versions
 * into localized display text. They also build and sanitize file names, search the visual tree,
 * undo TextBox edits, write to the clipboard with retries and give a fallback for saved folder
 * paths. No state is kept between calls; the only shared data are the constants and the cached
 * array of invalid file-name characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using ATADevices;

namespace GUILib
{   
    public static class UIHelper
    {
        public const string MY_COMPUTER_FOLDER_PATH = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
         
        /// <summary>
        /// Treated as a sentinel: FwVersionToString shows the initial-release text for it, and
        /// FwCompareVersions ranks it below every other version.
        /// </summary>
        public const int DEFAULT_FW_VERSION = 0xBBAA;

        /// <summary>
        /// Shrinks each corner by one unit for an inner border and clamps corners below 1 to 0; for
        /// example, 3 becomes 2 and 0.5 becomes 0.
        /// </summary>
        internal static CornerRadius GetNewInnerCornerRadius(CornerRadius newCornerRadius)
        {
            return new CornerRadius(0)
            {
                TopLeft = newCornerRadius.TopLeft < 1 ? 0 : newCornerRadius.TopLeft - 1,
                BottomLeft = newCornerRadius.BottomLeft < 1 ? 0 : newCornerRadius.BottomLeft - 1,
                BottomRight = newCornerRadius.BottomRight < 1 ? 0 : newCornerRadius.BottomRight - 1,
                TopRight = newCornerRadius.TopRight < 1 ? 0 : newCornerRadius.TopRight - 1,
            };
        }

        /// <summary>
        /// UTF-8 uses a single byte only for U+0000 to U+007F, so the counts match only when every
        /// character is in that range; "café" gives 5 bytes for 4 characters and returns false.
        /// </summary>
        public static bool HasAsciiOnly(this string value)
        {
            //assuming UTF8 encoding
            //works for single byte encoding too (e.g. Latin1: byte count and length is the same)
            //for multi-byte encoding like this it counts as non-ascii
            return (Encoding.UTF8.GetByteCount(value) == value.Length);
        }

        public static long FileSize(string fn)
        {
            // A missing file and an empty file both give 0, so the result cannot tell them apart.
            if (!File.Exists(fn)) return 0;

            FileStream fs = new FileStream(fn, FileMode.Open);
            try
            {
                return fs.Length;
            }
            finally
            {
                fs.Close();
            }
        }

        private static char[] __InvalidPathChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Copies append onto source one character at a time and turns each character that is
        /// invalid in a file name into an underscore; source itself is not checked. For example,
        /// "C:\logs\" plus "a:b" gives "C:\logs\a_b". Path separators count as invalid, so append
        /// cannot add subfolders.
        /// </summary>
        public static string PathValidAppend(string source, string append)
        {
            for (int i = 0; i < append.Length; i++)
            {
                if (Array.IndexOf(__InvalidPathChars, append[i]) != -1)
                {
                    source += "_";
                }
                else
                {
                    source += append[i];
                }
            }

            return source;
        }

        /// <summary>
        /// Extracts data object from DataGrid row which contains the element
        /// or returns default(T) if element is not itself or inside of DataGridRow
        /// </summary>
        public static T ExtractModelFromDataGrid<T>(object source) where T : class
        {
            DependencyObject dep = source as DependencyObject;

            // Walks up the visual parents until it reaches a DataGridRow or the root. A CheckBox
            // met on the way up ends the search with null. The source element itself is never
            // tested for CheckBox, because the test runs only after each step up.
            while (dep is not null && dep is not DataGridRow)
            {
                dep = VisualTreeHelper.GetParent(dep);
                if (dep is CheckBox)
                {
                    return default(T);
                }
            }

            var row = dep as DataGridRow;
            if (row is null) return default(T);
            else return row.Item as T;
        }

        /// <summary>
        /// Joins prefix, model, "_"+revision, "_"+serial and ending, and skips any part that is
        /// empty except the model. Model is cut to 20 characters, revision to 8 and serial to 40.
        /// For example, "log_", "ABC", "1.0", "S1" and ".txt" give "log_ABC_1.0_S1.txt" before the
        /// regex turns invalid characters anywhere in the string into underscores. Model must not
        /// be null.
        /// </summary>
        public static string GetValidFileName(string model, string serial, string revision, string prefix, string ending) 
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(prefix)) sb.Append(prefix);

            sb.Append(model.Length > 20 ? model.Substring(0, 20) : model); 
            
            if (!String.IsNullOrEmpty(revision)) sb.AppendFormat("_{0}", revision.Length > 8 ? revision.Substring(0, 8) : revision);

            if (!String.IsNullOrEmpty(serial)) sb.AppendFormat("_{0}", serial.Length > 40 ? serial.Substring(0, 40) : serial);

            if (!string.IsNullOrEmpty(ending)) sb.Append(ending);

            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), Common.Helper.GetFileAndPathInvalidCharactersRegex(), "_");
        }

        public static string SpeedToString(double speedBps)
        {
            return SpeedToString((long)speedBps);
        }

        public static string SpeedToString(long speedBps)
        {
            string ret;

            // Units are decimal and the limits are strict, so exactly 1,000,000 falls to the
            // kilobyte branch and shows 1,000. Megabytes use integer division, so 2,500,000 shows
            // 2. Gigabytes keep two decimals, so 1,500,000,000 shows 1.50.
            if (speedBps > 1000 * 1000)
            {
                if (speedBps > 1000 * 1000 * 1000)
                    ret = $"{((speedBps / 1000.0) / (1000.0 * 1000.0)):N2} {Common.Str.Get("GBytes_Per_Second")}";
                else
                    ret = $"{(speedBps / (1000 * 1000)):N0} {Common.Str.Get("MBytes_Per_Second")}";
            }
                
            else if (speedBps > 1000)
                ret = $"{speedBps / 1000:N0} {Common.Str.Get("KBytes_Per_Second")}";
            else
                ret = $"{speedBps:N0} {Common.Str.Get("Bytes_Per_Second")}";

            return ret; 
        }
        

        public static string IntPercentToString(int percents)
        {
            if (percents < 0 || percents > 100) return "";

            return $"{percents}%"; 
        }
        
        public static long GetMillisecondsAfterStartOperation(DateTime startOfOperation)
        {
            // Subtracts raw ticks from the current local time and truncates to whole milliseconds;
            // a start time in the future gives a negative result.
            return (DateTime.Now.Ticks - startOfOperation.Ticks) / TimeSpan.TicksPerMillisecond; 
        }

        public static String RelativeTime(DateTime date)
        {
            if (date == DateTime.MinValue) return " ";

            DateTime now = DateTime.Now;
            // A date later than now gives a negative span, which passes the first check and shows
            // as one minute ago.
            TimeSpan ts = now.Subtract(date);

            const int SECONDS_IN_MINUTE = 60;
            const int MINUTS_IN_HOUR = 60;
            const int HOURS_IN_DAY = 24;
            
            // less then 1 minute
            if (ts.TotalSeconds < SECONDS_IN_MINUTE)
                return Common.Str.Get("1_minute_ago");

            // less then 1 hour
            if (ts.TotalMinutes < MINUTS_IN_HOUR)
            {
                // From 60 to just under 120 seconds the truncated count is 1, so the singular text
                // is reused; 150 seconds gives "2 minutes ago".
                if ((int)ts.TotalMinutes == 1)
                    return Common.Str.Get("1_minute_ago");
                else
                    return String.Format("{0:N0} {1}", (int)ts.TotalMinutes, Common.Str.Get("minutes_ago"));
            }
            

            // less then 8 hours
            if (ts.TotalHours < HOURS_IN_DAY / 3)
            {
                // HOURS_IN_DAY / 3 is 8, so spans under eight hours show truncated hours: 90
                // minutes gives "1 hour ago" and 7 hours 59 minutes gives "7 hours ago". Longer
                // spans fall through to the absolute date and time.
                if ((int)ts.TotalHours == 1)
                    return Common.Str.Get("1_hour_ago");
                else
                    return String.Format("{0:N0} {1}", (int)ts.TotalHours, Common.Str.Get("hours_ago"));
            }

            return AbsoluteTime(date);
        }
        public static String AbsoluteTime(DateTime date)
        {
            return date.ToShortDateString() + " " + date.ToShortTimeString();
        }
        
        /// <summary>
        /// Searches depth-first and tests each child before its own subtree and before later
        /// siblings. It returns the first match of type TChildItem, never tests obj itself, and
        /// gives null when nothing matches.
        /// </summary>
        public static TChildItem FindVisualChild<TChildItem>(DependencyObject obj) where TChildItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child is TChildItem item)
                    return item;

                else
                {
                    TChildItem childOfChild = FindVisualChild<TChildItem>(child);

                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }

        public static T FindElementByName<T>(FrameworkElement element, string childName) where T : FrameworkElement
        {
            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var childElement = child as FrameworkElement;
                // A child that is not a FrameworkElement is skipped together with its whole
                // subtree, so a match beneath it is not found.
                if (childElement == null) continue;

                if (child is T && childElement.Name.Equals(childName))
                {
                    foundChild = (T)child;
                    break;
                }

                foundChild = FindElementByName<T>(childElement, childName);
                if (foundChild != null) break;
            }

            return foundChild;
        }

        public static string FwVersionToString(int fwVersion)
        {
            if (fwVersion == DEFAULT_FW_VERSION)
            {
                //Firmware version of a device that first arrived to the market  
                return Common.Str.Get("Initial_release");
            }
            else
            {
                // Only the low 16 bits count: the high byte is the major and the low byte the
                // minor, each printed in hex without padding. For example, 0x0102 gives "1.2" and
                // 0x010A gives "1.A".
                byte minor   = (byte)((fwVersion & 0xFF));
                byte major   = (byte)((fwVersion >> 8) & 0xFF);
                return $"{major:X}.{minor:X}";
            }
        }
        public static string AppVersionToString(int appVersion)
        {
            if (appVersion < 100)
            {
                return appVersion.ToString();
            }
            else
            {
                // Puts a dot after the first digit and another before the last digit: 123 becomes
                // "1.2.3" and 1234 becomes "1.23.4".
                string appVersionStr = appVersion.ToString().Insert(1, ".");
                return appVersionStr.Insert(appVersionStr.Length - 1, ".");
            }
        }

        /// <summary>
        /// Returns 1 when fwVersion1 is newer, -1 when it is older and 0 when the two are equal.
        /// </summary>
        public static int FwCompareVersions(int fwVersion1, int fwVersion2)
        {
            byte minor1 = (byte)((fwVersion1 & 0xFF));
            byte major1 = (byte)((fwVersion1 >> 8) & 0xFF);

            byte minor2 = (byte)((fwVersion2 & 0xFF));
            byte major2 = (byte)((fwVersion2 >> 8) & 0xFF);

            if (fwVersion1 == fwVersion2)
                return 0;

            // The default version is checked before the byte comparison so that it always sorts as
            // older, whatever its high byte holds.
            if (fwVersion2 == DEFAULT_FW_VERSION)
                return 1;

            if (fwVersion1 == DEFAULT_FW_VERSION)
                return -1;

            // The major byte decides first, then the minor byte. For example, 0x0203 against
            // 0x0110 returns 1, because major 2 exceeds major 1.
            if (major1 > major2) 
                return 1;

            if (major1 == major2 && minor1 > minor2)
                return 1; 

            return -1;
        }

        /// <summary>
        /// Hours do not wrap at 24, so 90061 seconds gives "25:01:01".
        /// </summary>
        public static string SecondsToString(long secondsLeft) 
        {
            long seconds =  secondsLeft % 60;
            secondsLeft = secondsLeft / 60; 

            long minutes = secondsLeft % 60;
            secondsLeft = secondsLeft / 60; 

            long hours = secondsLeft; 

            return $"{hours:00}:{minutes:00}:{seconds:00}"; 
        }

        /// <summary>
        /// Shows at most two units, chosen by the largest nonzero one. With hours it shows hours
        /// and minutes and drops seconds; otherwise it shows only minutes, or else only seconds.
        /// For example, 8430 gives "2 hours, 20 minutes", 510 gives "8 minutes" and 45 gives "45
        /// seconds".
        /// </summary>
        public static string EstimatedSecondsToString(long secondsLeft)
        {
            long seconds = secondsLeft % 60;
            secondsLeft = secondsLeft / 60;

            long minutes = secondsLeft % 60;
            secondsLeft = secondsLeft / 60;

            long hours = secondsLeft;


            string strSecond = Common.Str.Get("second(s)");
            string strHour = Common.Str.Get("hour(s)");
            string strMinute = Common.Str.Get("minute(s)");

            // Singular or plural words are picked only for the default or en-US language; other
            // languages keep the combined "(s)" forms.
            if (string.IsNullOrEmpty(Common.LanguageOverride.Language) || Common.LanguageOverride.Language == "en-US")
            {

                if (hours == 1)
                {
                    strHour = Common.Str.Get("hour");
                }
                else
                {
                    strHour = Common.Str.Get("hours");
                }

                if (seconds == 1)
                {
                    strSecond = Common.Str.Get("second");
                }
                else
                {
                    strSecond = Common.Str.Get("seconds");
                }

                if (minutes == 1)
                {
                    strMinute = Common.Str.Get("minute");
                }
                else
                {
                    strMinute = Common.Str.Get("minutes");
                }
            }
            
            // Pack the estimated time up to 2 relevant units. 
            // 2 hours 20 minutes
            // or 8 minutes 30 seconds

            if (hours > 0)
                return String.Format("{0:N0} {2}, {1:N0} {3}", hours, minutes, strHour, strMinute);
            else
                if (minutes > 0)
                    return String.Format("{0:N0} {1}", minutes, strMinute);
                else
                    return String.Format("{0:N0} {1}", seconds, strSecond);
        }

        public static string BoolToYesNo(bool value) 
        {
            if (!value)
                return Common.Str.Get("No_String"); 
            else
                return Common.Str.Get("Yes_String");
        }

        /// <summary>
        /// Reverts the edits in args so the box shows previousString's content again. For each
        /// change it cuts the current text at the change offset, puts back the removed characters
        /// from previousString, then appends the current text after the added characters. Typing
        /// "X" into "abc" gives "aXbc", rebuilt as "a"+"bc"; deleting "b" gives "ac", rebuilt as
        /// "a"+"b"+"c".
        /// </summary>
        public static void UndoTextBoxChange(TextChangedEventArgs args, TextBox tb, string previousString)
        {
            var newText = tb.Text;

            foreach (var textChange in args.Changes)
            {
                if (textChange.AddedLength > 0 || textChange.RemovedLength > 0)
                {
                    newText = newText.Substring(0, textChange.Offset);
                }

                if (textChange.RemovedLength > 0)
                {
                    newText +=
                        previousString.Substring(textChange.Offset,
                            textChange.RemovedLength > previousString.Length ? previousString.Length : textChange.RemovedLength);
                }

                if ((textChange.AddedLength > 0 || textChange.RemovedLength > 0) && textChange.Offset + textChange.AddedLength <= tb.Text.Length)
                {
                    newText += tb.Text.Substring(textChange.Offset + textChange.AddedLength);
                }
            }

            if (tb.Text != newText)
            {
                // Assigning Text raises TextChanged again, so the caller's handler runs once more
                // with the restored text.
                tb.Text = newText;

                var lastChange = args.Changes.LastOrDefault();
                if (lastChange != null)
                {
                    // Puts the caret at the end of the restored region, clamped to the text
                    // length; after putting back "b" at offset 1 the caret sits at 2.
                    var index = lastChange.Offset + lastChange.RemovedLength;
                    tb.CaretIndex = index > (tb.Text.Length - 1) ? tb.Text.Length : index;
                }
            }
        }

        /// <summary>
        /// Clipboard cannot be accessed safely from another process (like a daemon that can setup search order for the drives)
        /// </summary>
        public static void SetTextToClipboardSafely(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");

            const int attempts = 100;
            // Makes up to 100 attempts with a 10 ms pause after each failure. Any exception counts
            // as a failure, and if every attempt fails the method returns without throwing.
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch
                {
                    // need to sleep between attempts
                    System.Threading.Thread.Sleep(10);
                    continue;
                }

                return;
            }
        }

        /// <summary>
        /// If the directory is empty, or does not exist, or takes a long time to access - set it to "My Computer"
        /// </summary>
        public static string GetValidPathIfEmpty(string savedPath)
        {
            if (String.IsNullOrWhiteSpace(savedPath) || !Common.Helper.SafeDirectoryExistWithTimeout(savedPath)) return UIHelper.MY_COMPUTER_FOLDER_PATH;
            return savedPath;
        }
    }
}
