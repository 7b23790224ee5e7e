/*
 * Names one dynamic property of an API model, its type name and whether include is supported.
 */
namespace ToolControlService.Web_Service.Models
{
    public interface IDynamicPropertyDefinition_Name
    {
        string Name { get; }
        string ClassType { get; }
        bool IncludeSupported { get; }
    }
}
