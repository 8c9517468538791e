/*
 * Holds the ordered string values of one record, either as a growable list or as a fixed read-only
 * copy. Equality and hashing depend only on those values. ToString writes each value followed by
 * the separator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Common.ThirdParty.KBCsv
{
  [Serializable]
  public abstract class RecordBase
  {
    /// <summary>
    /// Written after every value, including the last, so the values "a" and "b" print as "a•b•".
    /// </summary>
    public const char VALUE_SEPARATOR = '•';

    private readonly IList <string> __Values;

    protected RecordBase()
    {
      __Values = new List <string>();
    }

    protected RecordBase(string[] values)
      : this(values, false)
    {
    }

    protected RecordBase(string[] values, bool readOnly)
    {
      if (values == null) throw new ArgumentNullException("values");

      // Copies the array, so later changes to the caller's array do not reach the record.
      __Values = new List<string>(values);
      // Once wrapped, setting a value through the indexer or through Values throws
      // NotSupportedException.
      if (readOnly) __Values = new ReadOnlyCollection<string>(__Values);
    }

    public string this[int index]
    {
      get { return __Values[index]; }
      set { __Values[index] = value; }
    }

    public IList<string> Values
    {
      get { return __Values; }
    }

    /// <summary>
    /// Returns null for any index out of range, including a negative one, where the indexer would
    /// throw.
    /// </summary>
    public string GetValueOrNull(int index) { return __Values.ElementAtOrDefault(index); }

    public override bool Equals(object obj)
    {
      if (obj == this) return true;
      var record = obj as RecordBase;
      if (record == null) return false;
      if (__Values.Count != record.__Values.Count) return false;

      for (var column = 0; column < __Values.Count; column++)
      {
        // String != compares by content, not by reference.
        if (__Values[column] != record.__Values[column])
        {
          return false;
        }
      }
      return true;
    }

    public override int GetHashCode()
    {
      var hashCode = 17;
      for (var column = 0; column < __Values.Count; column++)
      {
        // Because the hashes are summed, the order of values does not affect the result, so
        // ["a","b"] and ["b","a"] hash alike. Overflow wraps in the default unchecked context.
        hashCode += __Values[column].GetHashCode();
      }
      return hashCode;
    }

    public sealed override string ToString()
    {
      var stringBuilder = new StringBuilder();
      foreach (var value in __Values)
      {
        stringBuilder.Append(value).Append(VALUE_SEPARATOR);
      }
      return stringBuilder.ToString();
    }
  }
}
