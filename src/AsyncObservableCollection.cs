using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace CommsLib
{
    /// <summary>
    /// ObservableCollection that the comms code may add to from any thread. Its CollectionChanged and
    /// PropertyChanged are raised on the SynchronizationContext that was current when it was created.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captured once at construction, so the collection must be created on the thread whose
        /// context should receive its events. If it is created where no context is set, this stays
        /// null and events are raised on whatever thread changes the collection.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            RaiseOnContext(() => base.OnPropertyChanged(e));
        }

        private void RaiseOnContext(Action raise)
        {
            // Raise directly when there is no context or the caller is already on it. Otherwise
            // Send runs the handlers synchronously, so the adding thread waits until they finish.
            if (_context == null || SynchronizationContext.Current == _context)
                raise();
            else
                _context.Send(_ => raise(), null);
        }
    }
}
