using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common
{
    /// <summary>
    /// Base of view models and settings that report property changes, and that can listen to the
    /// changes of other such objects and stop listening again.
    /// </summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        private readonly Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> mHandlers =
            new Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets <paramref name="field"/> and reports the change when the value differs.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void AddPropertyChangeHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            RemovePropertyChangeHandler(source);
            source.PropertyChanged += handler;
            mHandlers[source] = handler;
        }

        protected void RemovePropertyChangeHandler(INotifyPropertyChanged source)
        {
            if (mHandlers.TryGetValue(source, out PropertyChangedEventHandler handler))
            {
                source.PropertyChanged -= handler;
                mHandlers.Remove(source);
            }
        }
    }
}
