using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A panel shown over a screen until it finishes. Launch puts it on top of the screen's
    /// overlays and then activates it; OnFinished takes it off again.
    /// </summary>
    public abstract class AbstractOverlayVM : NotifyPropertyChangedBase
    {
        protected AbstractOverlayVM(IDisplayManagerInfo info)
        {
            Info = info;
        }

        protected IDisplayManagerInfo Info { get; }

        /// <summary>
        /// Whether the user has entered something here that closing would lose.
        /// </summary>
        public virtual bool IsChanged => false;

        public void Launch() => Info.Overlay.Show(this);

        /// <summary>
        /// Called once the overlay is showing; overlays that start work when shown override it.
        /// </summary>
        public virtual void Activate()
        {
        }

        protected void OnFinished() => Info.Overlay.Close(this);
    }
}
