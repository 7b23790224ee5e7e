using Microsoft.Practices.Composite.Events;
using ToolControlGUI;
using ToolControlSystem;

namespace Service_Config.UserControls
{
    /// <summary>
    /// What the pages and overlays of Service_Config read from its screen manager.
    /// </summary>
    public interface IServiceConfigScreenManager : IDisplayManagerInfo, ToolControlDatabase.IDbConnectionStringProvider
    {
        ServicePreferences Preferences { get; }
        IEventAggregator EventManager { get; }
    }

    /// <summary>
    /// A page of Service_Config.
    /// </summary>
    public interface IServiceConfigDetailsVM
    {
        /// <summary>
        /// Whether the page holds edits not yet saved; cleared by the screen manager after a save.
        /// </summary>
        bool IsChanged { get; set; }

        /// <summary>
        /// Called when a preference changes; a null name means all of them may have.
        /// </summary>
        void PreferencesChanged(string propertyName);
    }

    /// <summary>
    /// An entry of the screen's selection list.
    /// </summary>
    public interface IScreenObject
    {
        int Id { get; }
        string DisplayName { get; }
    }
}
