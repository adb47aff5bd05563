/*
 * Keeps the observable list of PLP entries and a separate list of selectable PLP ids for binding
 * in the window. Every change runs through Dispatcher.Invoke, which blocks the caller until the
 * change has run on the dispatcher's thread, so worker threads can update the lists that the UI is
 * bound to.
 */
using System.Collections.ObjectModel;
using System;
using System.Windows.Threading;

namespace T2Xpert
{
    public class PlpListViewModel : ObservableCollection<PlpInfoViewModel>
    {
        #region fields
        Dispatcher _dispatcher;
        ObservableCollection<int> _plpSelectionList;
        #endregion
        /// <summary>
        /// Creates one placeholder entry and no dispatcher or selection list; only the Dispatcher
        /// constructor sets up both.
        /// </summary>
        public PlpListViewModel()
        {
            PlpInfoViewModel plp = new PlpInfoViewModel();
            plp.FecType = "bla";
            Add(plp);
        }

        public PlpListViewModel(Dispatcher dis)
        {
            _dispatcher = dis;
            _plpSelectionList = new ObservableCollection<int>();
        }

        public ObservableCollection<int> PlpSelectionList
        {
            get { return _plpSelectionList; }
        }

        public void ClearAll()
        {
            _dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
                delegate { Clear(); return null; }), null);
        }

        /// <summary>
        /// Inserts or replaces by Id: with entries holding Ids 0 and 1, adding Id 1 replaces the
        /// item at index 1, which raises a Replace notification, while adding Id 2 appends it.
        /// </summary>
        public void AddPlp(PlpInfoViewModel plp)
        {
            _dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
               delegate
               {
                   bool exists = false;
                   foreach (PlpInfoViewModel p in Items)
                   {
                       if (p.Id == plp.Id)
                       {
                           int index = IndexOf(p);
                           SetItem(index, plp);
                           exists = true;
                           // Leaving the loop right after SetItem stops the enumerator from
                           // advancing over a collection that has just changed.
                           break;
                       }
                   }
                   if (!exists)
                   {
                       Console.WriteLine("new PLP, id {0}, code rate {1}", plp.Id, plp.CodRate);
                       Add(plp);
                   }
                   return null;
               }), null);
        }

        /// <summary>
        /// Duplicate ids are ignored, so each id appears at most once in the selection list.
        /// </summary>
        public void AddPlpSelectionId(int id)
        {
            _dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
               delegate { if (!PlpSelectionList.Contains(id)) PlpSelectionList.Add(id); return null; }), null);
        }

        public void ClearPlpSelectionIds()
        {
            _dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
               delegate { PlpSelectionList.Clear(); return null; }), null);
        }
    }
}
