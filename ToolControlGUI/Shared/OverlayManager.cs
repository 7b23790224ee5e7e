/*
 * Keeps a stack of overlays for one screen in a list guarded by a lock on that list. Show pushes
 * or re-raises an overlay and then activates it, and Close removes it. Each change that can alter
 * the top overlay raises a CurrentOverlay change so bound views re-read it. Dispose empties the
 * stack in one step.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// The overlays over one screen, newest on top; only the top one (CurrentOverlay) is shown.
    /// Overlays are launched and finished from any thread.
    /// </summary>
    public class OverlayManager : NotifyPropertyChangedBase
    {
        /// <summary>
        /// List order is stacking order, with the last entry on top. The list is also the lock
        /// object, and every read or write below takes that lock.
        /// </summary>
        private readonly List<AbstractOverlayVM> mOverlays = new List<AbstractOverlayVM>();
        private readonly IDisplayManagerInfo mOwner;

        public OverlayManager(IDisplayManagerInfo owner)
        {
            mOwner = owner;
        }

        /// <summary>
        /// Null when no overlay is open, so a view bound here shows nothing.
        /// </summary>
        public AbstractOverlayVM CurrentOverlay
        {
            get
            {
                lock (mOverlays)
                {
                    return mOverlays.LastOrDefault();
                }
            }
        }

        /// <summary>
        /// True if any open overlay reports IsChanged, including the ones hidden under the top one.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                lock (mOverlays)
                {
                    return mOverlays.Any(o => o.IsChanged);
                }
            }
        }

        /// <summary>
        /// With an overlay passed, this asks whether anything other than that overlay is open, so
        /// an overlay can ignore itself.
        /// </summary>
        public bool IsOverlayShowing(AbstractOverlayVM ignoredOverlay = null)
        {
            lock (mOverlays)
            {
                return mOverlays.Any(o => o != ignoredOverlay);
            }
        }

        /// <summary>
        /// An overlay whose activation throws is taken off again before the exception goes on.
        /// </summary>
        public void Show(AbstractOverlayVM overlay)
        {
            lock (mOverlays)
            {
                // Removing before adding moves an overlay that is already open to the top instead
                // of listing it twice.
                mOverlays.Remove(overlay);
                mOverlays.Add(overlay);
            }
            Log.Write($"{mOwner.SystemIdentifier}: showing {overlay.GetType().Name}");
            OnPropertyChanged(nameof(CurrentOverlay));
            try
            {
                overlay.Activate();
            }
            catch
            {
                // Undoes the push. If activation already closed the overlay, Close finds nothing
                // to remove and stays silent.
                Close(overlay);
                throw;
            }
        }

        public void Close(AbstractOverlayVM overlay)
        {
            bool removed;
            lock (mOverlays)
            {
                removed = mOverlays.Remove(overlay);
            }
            // Closing an overlay that is not open, or closing it twice, logs nothing and raises no
            // change.
            if (removed)
            {
                Log.Write($"{mOwner.SystemIdentifier}: closed {overlay.GetType().Name}");
                OnPropertyChanged(nameof(CurrentOverlay));
            }
        }

        /// <summary>
        /// Clears everything without calling Close, so there is no per-overlay log, only one change
        /// notification.
        /// </summary>
        public void Dispose()
        {
            lock (mOverlays)
            {
                mOverlays.Clear();
            }
            OnPropertyChanged(nameof(CurrentOverlay));
        }
    }
}
