namespace WPFTicker {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;

    /// <summary>
    /// Provides a threadsafe observable collection - a WPF observable collection 
    /// which is marshalled to the UI thread, even through cross thread access.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        #region Field(s)

        Dispatcher _dispatcher;
        /// <summary>
        /// Writes happen inside dispatcher callbacks on the UI thread, and the lock lets
        /// ToSyncArray take a consistent copy from another thread. The lock is created without
        /// recursion, and CollectionChanged handlers run while the write lock is held, so a handler
        /// that calls ToSyncArray throws LockRecursionException.
        /// </summary>
        ReaderWriterLockSlim _lock;
        /// <summary>
        /// While true, no CollectionChanged events are raised. Property-change events for Count and
        /// the indexer still fire.
        /// </summary>
        bool _suppressNotification;

        #endregion

        public ThreadSafeObservableCollection()
        {
            // The collection must be created on the UI thread. On any other thread
            // CurrentDispatcher returns that thread's own dispatcher, and changes would be sent
            // there instead.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _lock = new ReaderWriterLockSlim();
        }

        /// <summary>
        /// Defers to base method unless notifications are
        /// currently suppressed.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        /// <summary>
        /// Inserts the item - child classes can override InsertItem with a value
        /// in-pace of default.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        private void InternalInsertItem(int index, T item)
        {
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Moves the item - child classes can override MoveItem with a value
        /// in-pace of default.
        /// </summary>
        /// <param name="oldIndex"></param>
        /// <param name="newIndex"></param>
        void InternalMoveItem(int oldIndex, int newIndex)
        {
            base.MoveItem(oldIndex, newIndex);
        }

        /// <summary>
        /// Removes an item - child classes can override RemoveItem with a value
        /// in-pace of default.
        /// </summary>
        /// <param name="index"></param>
        void InternalRemoveItem(int index)
        {
            base.RemoveItem(index);
        }
        
        /// <summary>
        /// Clears the items - child classes can override ClearItems with a value
        /// in-pace of default.
        /// </summary>
        void InternalClearItems()
        {
            base.ClearItems();
        }

        void InternalSetItem(int index, T item)
        {
            base.SetItem(index, item);
        }

        /// <summary>
        /// Adds each item through InsertItem with notifications held back, then raises one Reset on
        /// the UI thread. An empty sequence raises nothing, and items is enumerated twice.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            // a null list is refused, an empty list does nothing
            if (items == null) { throw new ArgumentNullException("items"); }
            
            if (items.Any())
            {
                try
                {
                    _suppressNotification = true;
                    foreach (var item in items)
                        this.Add(item);
                }
                finally
                {
                    // The Reset is raised even if an Add throws, so listeners see the items added
                    // before the failure.
                    _suppressNotification = false;
                    _dispatcher.InvokeIfRequired(() =>
                    {
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }, DispatcherPriority.DataBind);
                }
            }

        }

        /// <summary>
        /// Uses the dispatcher to marshall a ClearItems call back to the UI
        /// thread.
        /// </summary>
        protected override void ClearItems()
        {
            _dispatcher.InvokeIfRequired(() =>
            {
                _lock.EnterWriteLock();
                try
                {
                    InternalClearItems();
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Uses the dispatcher to marshall a InsertItem call back to the UI
        /// thread.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        protected override void InsertItem(int index, T item)
        {
             _dispatcher.InvokeIfRequired(() =>
             {
                 // Count is read on the UI thread, so the check sees the current size. An index
                 // beyond it is dropped without an exception, while Add passes Count and always
                 // gets through.
                 if (index > Count)
                     return;

                 _lock.EnterWriteLock();
                 try
                 {
                     InternalInsertItem(index, item);
                 }
                 finally
                 {
                     _lock.ExitWriteLock();
                 }
             }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Uses the dispatcher to marshall a Move call back to the UI
        /// thread.
        /// </summary>
        /// <param name="oldIndex"></param>
        /// <param name="newIndex"></param>
        protected override void MoveItem(int oldIndex, int newIndex)
        {
            _dispatcher.InvokeIfRequired(() =>
            {
                // Out-of-range indices and a move onto itself are ignored.
                _lock.EnterReadLock();
                int count = this.Count;
                _lock.ExitReadLock();

                if (oldIndex >= count | newIndex >= count || oldIndex == newIndex)
                    return;

                _lock.EnterWriteLock();
                try
                {
                    InternalMoveItem(oldIndex, newIndex);
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Uses the dispatcher to marshall a RemoveItem call back to the UI
        /// thread.
        /// </summary>
        /// <param name="index"></param>
        protected override void RemoveItem(int index)
        {
            _dispatcher.InvokeIfRequired(() =>
            {
                // An index past the end is ignored.
                if (index >= Count)
                    return;

                _lock.EnterWriteLock();

                try
                {
                    InternalRemoveItem(index);                    
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Replacing an item raises a Replace notification, which makes a bound Graph redraw.
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            _dispatcher.InvokeIfRequired(() =>
            {
                _lock.EnterWriteLock();
                try
                {
                    InternalSetItem(index, item);
                }
                finally
                {
                    _lock.ExitWriteLock();
                }

            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Callable from any thread. The read lock keeps writers out while the copy is taken, so
        /// the array length matches the Count read under that lock.
        /// </summary>
        public T[] ToSyncArray()
        {
            _lock.EnterReadLock();

            try
            {
                T[] tArray = new T[Count];
                CopyTo(tArray, 0);
                return tArray;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }

    /// <summary>
    /// DataValue is drawn as the average line and DataValueMax as the peak line. Values under 1
    /// fall below the graph's baseline.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class GraphDataItem
    {
        double _dataValue;

        public double DataValue
        {
            get { return _dataValue; }
            set { _dataValue = value; }
        }

        double _dataValueMax;

        public double DataValueMax
        {
            get { return _dataValueMax; }
            set { _dataValueMax = value; }
        }

        DateTime _timeSampled;

        public DateTime TimeSampled
        {
            get { return _timeSampled; }
            set { _timeSampled = value; }
        }

        long _sampleSequenceNumber;

        public long SampleSequenceNumber
        {
            get { return _sampleSequenceNumber; }
            set { _sampleSequenceNumber = value; }
        }

        public override string ToString()
        {
            // Invariant culture keeps the debugger display the same whatever the machine's
            // culture.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Value : {0} - Time Sampled : {1}, SampleSequence : {2}", DataValue, TimeSampled, SampleSequenceNumber);
        }
    }
}
