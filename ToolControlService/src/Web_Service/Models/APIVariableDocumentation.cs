using System.Web;
using System.ServiceModel;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Plain record of one documented API variable; it only carries values and enforces no rule
    /// between Optional, ReadOnly and ReadAndPostOnly.
    /// </summary>
    public class ApiVariableDocumentation : IApiVariableDocumentation
    {

        public string Name { get; set; }

        public string ClassType { get; set; }

        public bool Optional { get; set; }

        public bool ReadAndPostOnly { get; set; }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// Describes the variable in plain english for the API generator.
        /// </summary>
        public string Description { get; set; }

    }

}
