/*
 * Paged list body made of an item array, the paging links and free-form metadata.
 */
using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    public class GenericListResponseModel<T> where T : class
    {
        [JsonRequired]
        public T[] data;
        [JsonRequired]
        public links links;
        [JsonRequired]
        public object meta;
    }

}
