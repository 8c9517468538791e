/*
 * Supplies a language code read from a file named language in the executing assembly's directory.
 * The first read of the file is cached. A missing file or any failure caches an empty string.
 * Setting the value to null makes the next get read the file again.
 */
namespace GUILib
{
  using System;

  using System.IO;

  using System.Reflection;

  using System.Resources;

  public static class LanguageOverride
  {
    private const string LANGUAGE_OVERRIDE_FILENAME = "language";

    private static string __LanguageOverride = null;

    public static string Language
    {
      get
      {
        if (__LanguageOverride == null)
        {
          try
          {
            string filename = Assembly.GetExecutingAssembly().CodeBase;

            // Strips the file URI prefix so the CodeBase can be used as a plain path.
            filename = filename.Replace("file:///", "");

            string filenameLanguageOverride = Path.GetDirectoryName(filename) + @"\" + LANGUAGE_OVERRIDE_FILENAME;

            if (File.Exists(filenameLanguageOverride))
            {
              TextReader tr = new StreamReader(filenameLanguageOverride);

              // An empty file gives a null line, so Trim throws and the catch caches an empty
              // string.
              __LanguageOverride = tr.ReadLine().Trim();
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
