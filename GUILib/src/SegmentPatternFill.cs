/*
 * Zeroes a segment, then writes a byte pattern given as hex text into its memory, either once or
 * repeated over the whole segment, with the pattern restarting at each sector boundary.
 */
namespace GUILib
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text.RegularExpressions;

  using Common;

  public static class SegmentPatternFill
  {
    public static bool ValidatePattern(string hexPattern)
    {
      // The + quantifier rejects an empty string, so an empty pattern fails validation.
      Regex validateRegexPattern = new Regex("^[0-9A-Fa-f ]+$");

      Match validator = validateRegexPattern.Match(hexPattern);

      if (!validator.Success)
      {
        return false;
      }

      return true;
    }

    public static bool FillSegmentWithPattern(Segment segment, string hexPattern, bool fillAll, uint sectorSize)
    {
      segment.FillZero();

      hexPattern = hexPattern.Replace(" ", "");

      // An odd-length pattern is doubled to get whole bytes: "ABC" becomes "ABCABC", which gives
      // the bytes AB CA BC.
      if (hexPattern.Length % 2 == 1)
      {
        hexPattern = hexPattern + hexPattern;
      }

      if (!ValidatePattern(hexPattern))
      {
        return false;
      }

      List<byte> pattern = Helper.ConvertHexStringToByteArray(hexPattern).ToList();

      int maxLength = (int)segment.Size;

      if (!fillAll)
      {
        maxLength = Math.Min((int)segment.Size, pattern.Count);
      }

      int sectorOffset = 0;

      for (int i = 0; i < maxLength; i++)
      {
        // With sectorSize 512 the offset resets at i = 0, 512 and 1024, so each sector restarts at
        // pattern[0].
        sectorOffset++;
        if (i % sectorSize == 0)
        {
          sectorOffset = 0;
        }
        System.Runtime.InteropServices.Marshal.WriteByte(segment.Data, i, pattern[sectorOffset % pattern.Count]);
      }

      return true;
    }
  }
}
