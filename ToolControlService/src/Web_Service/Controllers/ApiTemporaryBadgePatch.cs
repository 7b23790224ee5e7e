/*
 * Request-body model for temporary badge PATCH calls that adds nothing to ApiTemporaryBadge; its
 * private JSON constructor lets Newtonsoft.Json build one from request data.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    public class ApiTemporaryBadgePatch : ApiTemporaryBadge
    {
	    /// <inheritdoc />
	    public ApiTemporaryBadgePatch(WcfTemporaryBadge badge) : base(badge) { }

	    [JsonConstructor]
	    private ApiTemporaryBadgePatch() { }
    }

}
