/*
 * Serves read-only unit data over the web API, either as a paged list or as a single unit by ID,
 * mapping each database record to an ApiUnit. Neither request passes a permission to
 * ApiControllerHelper, and a single lookup always reports location -1.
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
    public class UnitsController : ApiController
    {
        /// <summary>
        /// Gets information about all the Units in the database. Supports paging.
        /// </summary>
        [HttpGet, Route( "api/units" )]
        public HttpResponseMessage Get( int offset = 0, int limit = 50 )
        {
            // With default arguments, paging returns the first 50 units starting at offset 0. The
            // getter also fills count with a total for the helper.
            return ApiControllerHelper.GetHelper( Request, offset, limit, null, ( DbConnection dbConnection, int off, int lim, out int count ) => new WcfUnitGetter( dbConnection ).GetAll( off, lim, out count ).Select( e => new ApiUnit( e ) ).ToList() );
        }

        /// <summary>
        /// Gets information about the Unit with the given ID.
        /// </summary>
        [HttpGet, Route( "api/units/{id}" )]
        public HttpResponseMessage Get( int id )
        {
            return ApiControllerHelper.GetHelper( Request, null, ( DbConnection dbConnection, out int locationId ) => GetItem( dbConnection, id, out locationId ) );
        }

        public static ApiUnit GetItem( DbConnection dbConnection, int id, out int locationId )
        {
            // Set before the lookup so the out parameter is assigned on both paths; a missing unit
            // yields null.
            locationId = -1;
            var item = new WcfUnitGetter( dbConnection ).GetByPrimaryKey( id );
            if( item != null )
                return new ApiUnit( item );

            return null;
        }

        public static string GetDocumentation()
        {
            return ApiUnit.GetDocumentation();
        }
    }
}
