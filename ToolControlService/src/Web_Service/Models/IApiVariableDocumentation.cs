/*
 * Describes one API variable for documentation: its name, type name, description, and its optional
 * and read-only flags.
 */
namespace ToolControlService.Web_Service.Models
{
    public interface IApiVariableDocumentation
    {
        string Name { get; }
        string ClassType { get; }
        bool Optional { get; }
        bool ReadAndPostOnly { get; }
        bool ReadOnly { get; }
        string Description { get; }
    }
}
