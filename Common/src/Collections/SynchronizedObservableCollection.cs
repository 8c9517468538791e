/*
 * Lets code on any thread change a list that UI bindings observe. Each mutator hands its change to
 * RunInUIThread, then builds a change event that OnCollectionChanged also raises on the UI thread.
 * Reads take __Lock and go through a read-only view without switching threads. Mutators that
 * report an index or an old item read it first, in a separate lock hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace Common.Collections
{
  /// <summary>
  /// Changes run on the UI dispatcher and under __Lock. This class then raises its own
  /// CollectionChanged and PropertyChanged on the UI dispatcher too, after the change is done.
  /// </summary>
  public class SynchronizedObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
  {
    private readonly ObservableCollection<T> __Collection;
    private readonly ReadOnlyObservableCollection<T> __ReadOnlyCollection;
    private readonly object __Lock = new object();
    public SynchronizedObservableCollection(Dispatcher uiDispatcher)
    {
      __Collection = new ObservableCollection<T>();
      __ReadOnlyCollection = new ReadOnlyObservableCollection<T>(__Collection);
      UiDispatcher = uiDispatcher;
    }
    /// <summary>
    /// The given collection is wrapped, not copied; changes made to it directly bypass __Lock and
    /// raise none of this class's events.
    /// </summary>
    public SynchronizedObservableCollection(ObservableCollection<T> collection, Dispatcher uiDispatcher)
    {
      __Collection = collection;
      __ReadOnlyCollection = new ReadOnlyObservableCollection<T>(__Collection);
      UiDispatcher = uiDispatcher;
    }
    private void RunInUIThread(Action action)
    {
      Check.NotNull(action, nameof(action));
      // CurrentDispatcher belongs to the calling thread, so a match means the caller is already on
      // the UI thread and the action runs at once; otherwise Invoke blocks the caller until the UI
      // thread has run it.
      if (Dispatcher.CurrentDispatcher == UiDispatcher)
        action();
      else
        UiDispatcher.Invoke(DispatcherPriority.Normal, action);
    }
    private void AddUI(T item)
    {
      lock (__Lock)
        __Collection.Add(item);
    }
    private bool RemoveUI(T item)
    {
      lock (__Lock)
        return __Collection.Remove(item);
    }
    public Dispatcher UiDispatcher { get; }
    public int IndexOf(T item)
    {
      lock (__Lock)
        return __ReadOnlyCollection.IndexOf(item);
    }
    public void Insert(int index, T item)
    {
      RunInUIThread(() => 
      {
        lock (__Lock)
          __Collection.Insert(index, item);
      });
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
    }
    public void RemoveAt(int index)
    {
      // The item is read under its own lock hold before the removal so the Remove event can carry
      // it; e.g. removing index 2 of [a,b,c] reports c at 2.
      var item = this[index];
      RunInUIThread(() =>
      {
        lock (__Lock)
          __Collection.RemoveAt(index);
      });
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
    }
    public T this[int i]
    {
      get
      {
        lock (__Lock)
          return __ReadOnlyCollection[i];
      }
      set
      {
        var item = this[i];
        RunInUIThread(() =>
        {
          lock (__Lock)
            __Collection[i] = value;
        });
        // A Replace event carries the new item, the old item and the index, e.g. setting index 0
        // of [a,b] to x reports x replacing a at 0.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, item, i));
      }
    }
    public void Add(T item)
    {
      RunInUIThread(() => AddUI(item));
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
    }
    public void Clear()
    {
      RunInUIThread(() =>
      {
        lock (__Lock)
          __Collection.Clear();
      });
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
    public bool Contains(T item)
    {
      lock (__Lock)
        return __Collection.Contains(item);
    }
    public void CopyTo(T[] array, int arrayIndex)
    {
      lock (__Lock)
        __Collection.CopyTo(array, arrayIndex);
    }
    public int Count => __Collection.Count;
    public bool IsReadOnly => false;
    public bool Remove(T item)
    {
      // IndexOf runs first, before the UI-thread removal, so the event can report the position the
      // item held.
      var index = IndexOf(item);
      var result = false;
      // result is set inside the delegate; reading it afterwards works because RunInUIThread
      // returns only after the action has run, inline or through the blocking Invoke.
      RunInUIThread(() => { result = RemoveUI(item); });
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
      return result;
    }
    public IEnumerator<T> GetEnumerator()
    {
      return __ReadOnlyCollection.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return __ReadOnlyCollection.GetEnumerator();
    }
    // INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    internal void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      // Count is announced before CollectionChanged on every change, Replace included; bound
      // views take both only on the UI thread.
      RunInUIThread(() =>
      {
        OnPropertyChanged("Count");
        CollectionChanged?.Invoke(this, e);
      });
    }
    // INotifyCollectionChanged
    public event NotifyCollectionChangedEventHandler CollectionChanged;
    /// <summary>
    /// Filters under the lock and materialises the result with ToList, so the caller gets a
    /// snapshot that later changes don't affect; predicate runs while the lock is held.
    /// </summary>
    public IEnumerable<T> Where(Func<T, bool> predicate)
    {
      lock (__Lock) 
        return __ReadOnlyCollection.Where(predicate).ToList();
    }
  }
}
