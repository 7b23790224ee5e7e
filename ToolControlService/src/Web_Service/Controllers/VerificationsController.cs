/*
 * Serves verifications over the web API, either as a paged list or one by ID, converting each
 * database record into an ApiVerification. Both requests pass the caller's includes string
 * straight to ApiControllerHelper and supply no permission.
 */
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class VerificationsController : ApiController
    {
        /// <summary>
        /// Gets all existing verifications. Supports paging.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get( int offset = 0, int limit = 50, string includes = null )
        {
            // With default arguments, a request returns the first 50 verifications starting at
            // offset 0, and the getter fills count with a total.
            return ApiControllerHelper.GetHelper( Request, offset, limit, null, ( DbConnection dbConnection, int off, int lim, out int count ) => new WcfVerificationGetter( dbConnection ).GetAll( off, lim, out count ).Select( item => new ApiVerification( item ) ).ToList(), includes: includes );
        }

        /// <summary>
        /// Gets information about the verification with the given ID.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get( int id, string includes = null )
        {
            return ApiControllerHelper.GetHelper( Request, null, ( DbConnection dbConnection, out int locationId ) => GetItem( dbConnection, id, out locationId ), includes: includes );
        }

        public static ApiVerification GetItem( DbConnection dbConnection, int id, out int locationId )
        {
            // No location is read for a verification, so -1 is reported whether or not the record
            // exists. A missing ID gives null.
            locationId = -1;
            var item = new WcfVerificationGetter( dbConnection ).GetByPrimaryKey( id );
            if( item != null )
                return new ApiVerification( item );

            return null;
        }

        public static string GetDocumentation()
        {
            // The documentation comes solely from the model class, with nothing added by the
            // controller.
            return ApiVerification.GetDocumentation();
        }
    }
}
