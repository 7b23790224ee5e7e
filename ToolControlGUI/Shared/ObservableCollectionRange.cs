using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// An observable collection that can be changed in several steps with one notification.
    /// Background work changes it while a view shows it, so every change is made on the UI thread,
    /// where the view reads it.
    /// </summary>
    public class ObservableCollectionRange<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item) => OnUiThread(() => base.InsertItem(index, item));
        protected override void SetItem(int index, T item) => OnUiThread(() => base.SetItem(index, item));
        protected override void RemoveItem(int index) => OnUiThread(() => base.RemoveItem(index));
        protected override void MoveItem(int oldIndex, int newIndex) => OnUiThread(() => base.MoveItem(oldIndex, newIndex));
        protected override void ClearItems() => OnUiThread(() => base.ClearItems());

        private static void OnUiThread(Action change) => ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(change);

        /// <summary>
        /// Runs <paramref name="modify"/> on the items without notifying, then raises one reset
        /// if <paramref name="itemsChanged"/> and a Count change if <paramref name="countChanged"/>.
        /// </summary>
        public void ModifyCollection(Action<IList<T>> modify, bool itemsChanged, bool countChanged) => OnUiThread(() =>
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
        });
    }
}
