using ToolControlGUI.Shared;

namespace ToolControlGUI
{
    /// <summary>
    /// A screen that can show overlays and report errors to its user.
    /// </summary>
    public interface IDisplayManagerInfo
    {
        IErrorHandlerFactory ErrorHandlerFactory { get; }
        OverlayManager Overlay { get; }
        /// <summary>
        /// Names the program in log lines.
        /// </summary>
        string SystemIdentifier { get; }
    }
}
