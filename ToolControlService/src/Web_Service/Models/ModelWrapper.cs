using Newtonsoft.Json;
using System.ServiceModel;
using System.Web;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Used to remove the double-encoding when passing objects already encoded using JsonApi
    /// </summary>
    public class ModelWrapper<T>
    {
        /// <summary>
        /// Serialized under the key "data" so an already encoded payload is nested once rather than
        /// encoded twice.
        /// </summary>
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
