/*
 * An ObservableCollection whose changes go through the dispatcher captured at construction and are
 * made under a reader-writer lock. Each base mutation hook (InsertItem, RemoveItem, MoveItem,
 * SetItem, ClearItems) hands a matching Safely method to InvokeIfRequired at DataBind priority.
 * That method range-checks where it does and calls the base version inside the write lock.
 * AddItems and RemoveItems apply a batch with CollectionChanged suppressed through a shared flag,
 * then raise one Reset. ToSyncArray copies a snapshot under the read lock.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Threading;

namespace Common.Collections
{
	public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// Taken from Dispatcher.CurrentDispatcher, so the thread that constructs the collection
		/// decides which dispatcher every change is sent to.
		/// </summary>
		private readonly Dispatcher __UIDispatcher = null;

		private ReaderWriterLockSlim __SlimLock = null;
		/// <summary>
		/// While true, OnCollectionChanged drops events; PropertyChanged for Count and the indexer
		/// still fires from the base calls.
		/// </summary>
		private bool __SupressNotifications = false;

		public ThreadSafeObservableCollection( )

		{
			__UIDispatcher = Dispatcher.CurrentDispatcher;
			__SlimLock = new ReaderWriterLockSlim( );
		}

		public ThreadSafeObservableCollection( IEnumerable<T> list )
			: base( list )

		{
			__UIDispatcher = Dispatcher.CurrentDispatcher;
			__SlimLock = new ReaderWriterLockSlim( );
		}

		~ThreadSafeObservableCollection( )

		{
			if ( __SlimLock != null )

			{
				__SlimLock.Dispose( );
				__SlimLock = null;
			}
		}

		/// <summary>
		/// Appends straight to the inner Items list, bypassing the overrides, the lock, the
		/// dispatcher and all change events; a null list is ignored.
		/// </summary>
		protected void AddItemsSilently( IReadOnlyList<T> collection )

		{
			IList<T> destination = Items;

			if ( collection == null || destination == null )

			{
				return;
			}

			foreach ( T item in collection )

			{
				destination.Add( item );
			}
		}

		private void SafelyClearItems( )

		{
			__SlimLock.EnterWriteLock( );

			try

			{
				base.ClearItems( );
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}
		}

		private void SafelyInsertItem( int index, T item )

		{
			// An index equal to Count appends; anything larger is dropped without an exception.
			if ( index > Count )

			{
				return;
			}

			__SlimLock.EnterWriteLock( );

			try

			{
				// The base insert raises CollectionChanged while the write lock is held, so
				// handlers run inside it.
				base.InsertItem( index, item );
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}
		}

		private void SafelyMoveItem( int oldIndex, int newIndex )

		{
			// The read lock is released before the write lock is taken; under the default
			// no-recursion policy, entering write while holding read would throw.
			__SlimLock.EnterReadLock( );
			int localCount = Count;
			__SlimLock.ExitReadLock( );

			// Out-of-range indices or an equal pair make the move a no-op.
			if ( oldIndex >= localCount | newIndex >= localCount | oldIndex == newIndex )

			{
				return;
			}

			__SlimLock.EnterWriteLock( );

			try

			{
				base.MoveItem( oldIndex, newIndex );
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}
		}

		private void SafelyRemoveItem( int index )

		{
			if ( index >= Count )

			{
				return;
			}

			__SlimLock.EnterWriteLock( );

			try

			{
				base.RemoveItem( index );
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}
		}

		private void SafelySetItem( int index, T item )

		{
			__SlimLock.EnterWriteLock( );

			try

			{
				base.SetItem( index, item );
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}
		}

		protected override void ClearItems( )

		{
			__UIDispatcher.InvokeIfRequired( SafelyClearItems, DispatcherPriority.DataBind );
		}

		protected override void InsertItem( int index, T item )

		{
			__UIDispatcher.InvokeIfRequired( ( ) => SafelyInsertItem( index, item ), DispatcherPriority.DataBind );
		}

		protected override void MoveItem( int oldIndex, int newIndex )

		{
			__UIDispatcher.InvokeIfRequired( ( ) => SafelyMoveItem( oldIndex, newIndex ), DispatcherPriority.DataBind );
		}

		protected override void RemoveItem( int index )

		{
			__UIDispatcher.InvokeIfRequired( ( ) => SafelyRemoveItem( index ), DispatcherPriority.DataBind );
		}

		protected override void SetItem( int index, T item )

		{
			__UIDispatcher.InvokeIfRequired( ( ) => SafelySetItem( index, item ), DispatcherPriority.DataBind );
		}

		protected override void OnCollectionChanged( NotifyCollectionChangedEventArgs e )

		{
			if ( !__SupressNotifications )

			{
				base.OnCollectionChanged( e );
			}
		}

		public T[] ToSyncArray( )

		{
			__SlimLock.EnterReadLock( );

			try

			{
				T[] localArray = new T[Count];
				CopyTo( localArray, 0 );

				return localArray;
			}

			finally

			{
				__SlimLock.ExitReadLock( );
			}
		}

		public void RemoveItems( int startIndex )

		{
			if ( startIndex >= Count )

			{
				return;
			}

			__UIDispatcher.InvokeIfRequired( ( ) =>
			{
			__SupressNotifications = true;

			// Example: Count 10 and startIndex 7 give 3 removals, each at index 7 as later items
			// shift down.
			var removingCount = Count - startIndex;
			__SlimLock.EnterWriteLock( );

			try

			{
				while ( removingCount > 0 )

				{
					base.RemoveItem( startIndex );
					removingCount--;
				}
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}

			__SupressNotifications = false;
			}, DispatcherPriority.DataBind );

			// One Reset replaces the per-item events suppressed above.
			__UIDispatcher.InvokeIfRequired( ( ) => OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) ), DispatcherPriority.DataBind );
		}

		public void RaiseCollectionChanged( )

		{
			__UIDispatcher.InvokeIfRequired( ( ) => OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) ), DispatcherPriority.DataBind );
		}

		public void AddItems( IReadOnlyList<T> list )

		{
			if ( list == null || list.Count == 0 )

			{
				return;
			}

			__UIDispatcher.InvokeIfRequired( ( ) =>
			{
			__SupressNotifications = true;
			__SlimLock.EnterWriteLock( );

			try

			{
				// Items go in order at the end: three items added to a Count of 5 land at 5, 6 and
				// 7.
				var index = this.Count;

				for ( var i = 0; i < list.Count; i++ )

				{
					base.InsertItem( index, list[i] );
					index++;
				}
			}

			finally

			{
				__SlimLock.ExitWriteLock( );
			}

			__SupressNotifications = false;
			}, DispatcherPriority.DataBind );

			__UIDispatcher.InvokeIfRequired( ( ) => OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) ), DispatcherPriority.DataBind );
		}
	}
}
