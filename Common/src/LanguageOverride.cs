/*
 * Supplies a process-wide language override, read lazily from a file named language beside the
 * executing assembly. The first get of Language reads that file's first line, trims it and caches
 * it. A missing file or any read error caches an empty string instead. The setter replaces the
 * cached value, so after the first read or set the file is not read again.
 */
using System.IO;
using System.Reflection;

namespace Common
{
    public static class LanguageOverride
    {
        private const string LANGUAGE_OVERRIDE_FILENAME = "language";
        private static string __LanguageOverride;

        public const string ENGLISH_LANGUAGE = "en-US";
        public const string JAPANESE_LANGUAGE = "ja-JP";
        public const string CHINESE_LANGUAGE = "zh-CN";

        public static string LanguageFilePath
            => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + LANGUAGE_OVERRIDE_FILENAME;

        public static string Language
        {
            get
            {
                // Null means not loaded yet and empty means no override, so the file is read once
                // unless the setter assigns null.
                if (__LanguageOverride == null)
                {
                    try
                    {
                        string filePath = LanguageFilePath;
                        if (File.Exists(filePath))
                        {
                            using (StreamReader reader = new StreamReader(filePath))
                            {
                                // An empty file makes ReadLine return null, which is stored as an
                                // empty string.
                                __LanguageOverride = (reader.ReadLine() ?? "").Trim();
                            }
                        }
                        else
                        {
                            __LanguageOverride = "";
                        }
                    }
                    catch
                    {
                        __LanguageOverride = "";
                    }
                }

                return __LanguageOverride;
            }
            set
            {
                __LanguageOverride = value;
            }
        }
    }
}
