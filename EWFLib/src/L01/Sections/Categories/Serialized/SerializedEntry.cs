/*
 * Keeps text as compressed UTF-8 bytes, with items joined by the U+2028 line separator.
 * Deserialize decompresses and splits on that character. Merge decompresses a run of entries and
 * repacks them into entries of at most 2MB uncompressed each, recompressing every result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;

namespace EWFLib.L01.Sections.Categories.Serialized;

/// <summary>
/// Serialized Entry for Serialized Category.
/// </summary>
internal class SerializedEntry
{
    private readonly byte[] __SerializedCompressedData;
    private const char SEPARATOR = '\u2028';
    /// <summary>
    /// U+2028 takes three bytes in UTF-8, so each join in Merge adds three bytes.
    /// </summary>
    private static readonly byte[] SEPARATOR_BYTES = Encoding.UTF8.GetBytes(new char[] { SEPARATOR });
    private const int MAX_UNCOMPRESSED_SIZE = 2 * 1024 * 1024; // 2MB

    private SerializedEntry(byte[] data)
    {
        __SerializedCompressedData = Helper.CompressArray(data);
    }
    
    /// <summary>
    /// Creates a SerializedEntry from a string.
    /// </summary>
    /// <param name="data">The string to be serialized.</param>
    /// <returns>The serialized SerializedEntry.</returns>
    public static SerializedEntry FromString(string data)
    {
        return new SerializedEntry(Encoding.UTF8.GetBytes(data));
    }
    
    /// <summary>
    /// Deserializes the SerializedEntry to a string.
    /// </summary>
    /// <returns>The deserialized string.</returns>
    public IEnumerable<string> Deserialize()
    {
        byte[] rawData = Helper.DecompressArray(__SerializedCompressedData);
        string s = Encoding.UTF8.GetString(rawData);

        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == SEPARATOR)
            {
                if (i - start > 0)
                {
                    yield return s.Substring(start, i - start);
                }

                start = i + 1;
            }
        }
        
        if (start < s.Length)
        {
            yield return s.Substring(start, s.Length - start);
        }
    }
    
    /// <summary>
    /// Merges multiple SerializedEntries into one.
    /// </summary>
    /// <param name="entries">The SerializedEntries to be merged. </param>
    /// <returns>The merged SerializedEntry.</returns>
    public static IEnumerable<SerializedEntry> Merge(IEnumerable<SerializedEntry> entries)
    {
        byte[] result = new byte[MAX_UNCOMPRESSED_SIZE];
        int position = 0;

        foreach (SerializedEntry entry in entries)
        {
            byte[] deserializedEntry = Helper.DecompressArray(entry.__SerializedCompressedData);
            if (position > 0)
            {
                // With 2,097,000 of 2,097,152 bytes used and a 200-byte entry, 203 > 152, so the
                // buffer is emitted and the entry starts a new one without a leading separator.
                if (deserializedEntry.Length + SEPARATOR_BYTES.Length > result.Length - position)
                {
                    yield return new SerializedEntry(result.Take(position).ToArray());
                    position = 0;
                }
                else
                {
                    Array.Copy(SEPARATOR_BYTES, 0, result, position, SEPARATOR_BYTES.Length);
                    position += SEPARATOR_BYTES.Length;
                }
            }
            
            // An entry over 2MB by itself is emitted alone, and position stays 0 for the next
            // entry.
            if (deserializedEntry.Length > result.Length)
            {
                yield return new SerializedEntry(deserializedEntry);
                continue;
            }

            Array.Copy(deserializedEntry, 0, result, position, deserializedEntry.Length);
            position += deserializedEntry.Length;
        }

        // Emits the last partial buffer; an empty input yields no entries.
        if (position > 0)
        {
            yield return new SerializedEntry(result.Take(position).ToArray());
        }
    }
}
