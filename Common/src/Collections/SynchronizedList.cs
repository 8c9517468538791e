/*
 * Wraps a List so that each read and write runs under one private lock, letting several threads
 * share it. Reads go through a read-only view of the same list, and writes go to the list itself.
 * ToArray gives a snapshot copy taken under the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Common.Collections
{
  public class SynchronizedList<T> : IList<T>
  {
    private readonly List<T> __List;
    private readonly IList<T> __ReadOnlyList;
    private readonly object __Lock = new object();
    public SynchronizedList()
    {
      __List = new List<T>();
      // The view wraps __List rather than copying it, so every write to __List is seen through
      // __ReadOnlyList.
      __ReadOnlyList = new ReadOnlyCollection<T>(__List);
    }
    public T this[int index]
    {
      get
      {
        lock (__Lock)
          return __ReadOnlyList[index];
      }
      set
      {
        lock (__Lock)
          __List[index] = value;
      }
    }
    public int Count
    {
      get
      {
        lock (__Lock)
          return __ReadOnlyList.Count;
      }
    }
    public bool IsReadOnly => false;
    public void Add(T item)
    {
      lock (__Lock)
        __List.Add(item);
    }
    public void Clear()
    {
      lock (__Lock)
        __List.Clear();
    }
    public bool Contains(T item)
    {
      lock (__Lock)
        return __ReadOnlyList.Contains(item);
    }
    public void CopyTo(T[] array, int arrayIndex)
    {
      lock (__Lock)
        __List.CopyTo(array, arrayIndex);
    }
    /// <summary>
    /// The enumerator is returned without holding the lock; callers that need a stable sequence to
    /// iterate can take ToArray instead.
    /// </summary>
    public IEnumerator<T> GetEnumerator() =>
      __ReadOnlyList.GetEnumerator();
    public int IndexOf(T item)
    {
      lock (__Lock)
        return __ReadOnlyList.IndexOf(item);
    }
    public void Insert(int index, T item)
    {
      lock (__Lock)
        __List.Insert(index, item);
    }
    public bool Remove(T item)
    {
      lock (__Lock)
        return __List.Remove(item);
    }
    public void RemoveAt(int index)
    {
      lock (__Lock)
        __List.RemoveAt(index);
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => 
      __ReadOnlyList.GetEnumerator();
    public T[] ToArray()
    {
      lock (__Lock)
        return __List.ToArray();
    }
  }
}
