/*
 * Holds a fixed map from each key to a read-only group of values, built from a dictionary of
 * arrays. Keys and groups sit in two parallel lists at matching indices, so lookup by key and
 * lookup by value both walk those lists linearly. As an ICollection of its keys it enumerates,
 * counts and searches keys, while every mutating member throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Common.Collections;
public class ReadOnlyMultiDictionary<K, V> : ICollection<K>
{
  private readonly ReadOnlyCollection<K> __Keys;
  private readonly ReadOnlyCollection<ReadOnlyCollection<V>> __Values;
  public ReadOnlyMultiDictionary(Dictionary<K, V[]> initialData)
  {
    if (initialData == null)
      throw new ArgumentNullException(nameof(initialData));
    
    var keys = new List<K>();
    var values = new List<ReadOnlyCollection<V>>();
    foreach (var kvp in initialData)
    {
      keys.Add(kvp.Key);
      values.Add(new ReadOnlyCollection<V>(kvp.Value));
    }
    __Keys = keys.AsReadOnly();
    __Values = values.AsReadOnly();
  }
  public ReadOnlyCollection<V> this[K key]
  {
    get
    {
      if (key == null)
        throw new ArgumentNullException(nameof(key));
      
      // Lookup is a linear scan of the key list, so its cost grows with the number of keys; a
      // missing key gives null rather than throwing.
      var index = IndexOf(key);
      if (index < 0)
        return null;
      return __Values[index];
    }
  }
  private static void ThrowChangeAttemptException() => throw new InvalidOperationException("ReadOnlyMultiDictionary can't be changed after creation");
  private int IndexOf(K key)
  {
    for (var i = 0; i < __Keys.Count; i++)
    {
      if (__Keys[i].Equals(key))
        return i;
    }
    return -1;
  }
  public System.Collections.Generic.IEnumerator<K> GetEnumerator() => __Keys.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => __Keys.GetEnumerator();
  public void Add(K item) => ThrowChangeAttemptException();
  public void Clear() => ThrowChangeAttemptException();
  public bool Contains(K item) => __Keys.Contains(item);
  public void CopyTo(K[] array, int arrayIndex) => __Keys.CopyTo(array, arrayIndex);
  public int Count => __Keys.Count;
  public bool IsReadOnly => true;
  public bool Remove(K item)
  {
    ThrowChangeAttemptException();
    return false;
	}
	public ReadOnlyCollection<K> Keys => __Keys;
	/// <summary>
	/// Returns the key of the first group, in key-list order, that contains the value; if no group
	/// does, it returns default(K), e.g. null for reference keys.
	/// </summary>
	public K GetKey(V value)
	{
		var index = 0;
    foreach (var group in __Values)
    {
      if (group.Contains(value))
        return __Keys[index];

      index++;
    }
    return default(K);
	}
}
