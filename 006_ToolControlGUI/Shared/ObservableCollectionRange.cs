using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// An observable collection that can be changed in several steps with one notification.
    /// </summary>
    public class ObservableCollectionRange<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Runs <paramref name="modify"/> on the items without notifying, then raises one reset
        /// if <paramref name="itemsChanged"/> and a Count change if <paramref name="countChanged"/>.
        /// </summary>
        public void ModifyCollection(Action<IList<T>> modify, bool itemsChanged, bool countChanged)
        {
            CheckReentrancy();
            modify(Items);
            if (countChanged)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            }
            if (itemsChanged)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
