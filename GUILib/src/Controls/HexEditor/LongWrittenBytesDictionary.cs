/*
 * Sparse map from 64-bit offsets to byte values, split into inner dictionaries of int.MaxValue
 * slots each so that every key fits in an int. An offset picks its inner dictionary by dividing by
 * int.MaxValue and picks its slot by the remainder. For example, offset 2147483650 goes to inner
 * dictionary 1, slot 3. Inner dictionaries are created on first write and are not removed when
 * they become empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace GUILib.Controls.HexEditor;

internal class LongWrittenBytesDictionary
{
    public long Count
    {
        // Sums the entries of all inner dictionaries, so each read walks every bucket.
        get { return __LongDictionary.Values.Sum(x => (long)x.Count); }
    }

    public IEnumerable<ulong> Keys
    {
        get
        {
            foreach (var index in __LongDictionary.Keys)
            {
                foreach (var key in __LongDictionary[index].Keys)
                    yield return (ulong)index * ONE_DICTIONARY_SIZE + (ulong)key;
            }
        }
    }

    public void SetValue(ulong offset, byte value)
    {
        Dictionary<int, byte> dictionary = GetDictionary(offset);
        if (dictionary == null)
        {
            dictionary = new Dictionary<int, byte>();
            __LongDictionary.Add((int)(offset / (ONE_DICTIONARY_SIZE)), dictionary);
        }

        dictionary[(int)(offset % (ONE_DICTIONARY_SIZE))] = value;
    }

    public byte GetValue(ulong offset)
    {
        Dictionary<int, byte> dictionary = GetDictionary(offset);
        // Throws if nothing was written at this offset, whether the inner dictionary or the slot
        // is missing.
        return dictionary[(int)(offset % (ONE_DICTIONARY_SIZE))];
    }

    public bool TryGetValue(ulong offset, out byte value)
    {
        Dictionary<int, byte> dictionary = GetDictionary(offset);
        if (dictionary != null)
            return dictionary.TryGetValue((int)(offset % (ONE_DICTIONARY_SIZE)), out value);
        
        value = 0;
        return false;
    }

    public void ClearValue(ulong offset)
    {
        Dictionary<int, byte> dictionary = GetDictionary(offset);
        dictionary?.Remove((int)(offset % (ONE_DICTIONARY_SIZE)));
    }

    public byte?[] GetBytes(ulong offset, int count)
    {
        // Unwritten positions stay null, so callers can tell changed bytes from untouched ones.
        byte?[] row = new byte?[count];

        for (uint i = 0; i < count; i++)
        {
            if (TryGetValue(offset + i, out byte value))
                row[i] = value;
        }

        return row;
    }

    public void Clear()
    {
        __LongDictionary.Clear();
    }

    public bool ContainOffset(ulong offset)
    {
        Dictionary<int, byte> dictionary = GetDictionary(offset);
        return dictionary is not null && dictionary.ContainsKey((int)(offset % (ONE_DICTIONARY_SIZE)));
    }

 

    private Dictionary<int, byte> GetDictionary(ulong offset)
    {
        int dictKey = (int)(offset / int.MaxValue);
        return __LongDictionary.TryGetValue(dictKey, out var dictionary) ? dictionary : null;
    }

    private readonly ulong ONE_DICTIONARY_SIZE = int.MaxValue;
    private readonly Dictionary<int, Dictionary<int, byte>> __LongDictionary = [];
}
