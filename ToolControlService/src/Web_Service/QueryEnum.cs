/*
 * Names the two paging query parameters, offset and limit.
 */
namespace ToolControlService.Web_Service
{
    public enum QueryEnum
    {
        offset,
        limit
    }
}
