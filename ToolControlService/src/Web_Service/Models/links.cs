/*
 * Paging links: Json.NET requires first and last, but next may be absent.
 */
using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    public class links
    {
        [JsonRequired]
        public string first;
        public string next;
        [JsonRequired]
        public string last;
    }
}
