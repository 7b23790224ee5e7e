// Types that a screen manager's members name. Service_Config's screen manager does not support
// these members (they throw or return null there), so nothing here has a member of its own.

namespace ToolControlGUI
{
    /// <summary>
    /// The client programs whose screens show employees, tools and devices.
    /// </summary>
    public enum GuiTypes
    {
    }

    /// <summary>
    /// Stored client settings (layouts, filters) a screen applies, refreshed as the option says.
    /// </summary>
    public class CustomizationManager
    {
        public enum RefreshOptions
        {
            /// <summary>
            /// Read from the database the screen is connected to.
            /// </summary>
            AutoModeDatabase,
        }

        private IDisplayManagerInfo mOwner;

        public CustomizationManager(IDisplayManagerInfo owner, RefreshOptions refreshOption)
        {
            mOwner = owner;
            RefreshOption = refreshOption;
        }

        public RefreshOptions RefreshOption { get; }

        /// <summary>
        /// Lets go of the screen.
        /// </summary>
        public void Dispose()
        {
            mOwner = null;
        }
    }
}

namespace ToolControlGUI.Employees
{
    /// <summary>
    /// The ID card of the employee logged in to a screen.
    /// </summary>
    public class EmployeeIdCardVM
    {
    }
}

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// A label printer a screen can print to.
    /// </summary>
    public class PrinterConfig
    {
    }
}

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// The list of tools a screen shows.
    /// </summary>
    public abstract class AbstractToolDisplayListVM
    {
    }
}

namespace ToolControlGUI.UserDefinedFields
{
    /// <summary>
    /// The titles and types of the user-defined fields a screen shows.
    /// </summary>
    public class UserDefinedFieldCacheManager
    {
    }
}
