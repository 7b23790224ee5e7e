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
