/*
 * Adds or replaces items in bulk through the inner Items list, which raises no event per item,
 * then sends one Reset for the whole batch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Common.Collections;

public class ObservableRangeCollection<T> : ObservableCollection<T>
{
  private void OnCollectionReset()
  {
    // Count and Item[] are raised by hand because writing to Items skips the base class's own
    // property notices.
    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
  }
  public void AddRange(IEnumerable<T> collection)
  {
    CheckReentrancy();
    foreach (var x in collection)
      Items.Add(x);
    OnCollectionReset();
  }
  public void ReplaceAll(IEnumerable<T> collection)
  {
    CheckReentrancy();
    Items.Clear();
    foreach (var x in collection)
      Items.Add(x);
    OnCollectionReset();
  }
}
