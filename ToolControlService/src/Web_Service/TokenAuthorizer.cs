/*
 * Authorizes Web API requests by bearer token. The token is taken from the single Authorization
 * header and checked as a JWT. It must then also be listed as active in the employee tokens
 * database. On success the employee id is stored in the request properties and the action runs;
 * any failure sets a 401 response, which stops the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using ToolControlDatabase;
using ToolControlDatabase.Update;

namespace ToolControlService.Web_Service
{
    public class TokenAuthorizer : AuthorizeAttribute
    {
        /// <summary>
        /// Controllers read the authenticated employee id from the request properties under this
        /// key.
        /// </summary>
        public static readonly string TOKEN_EMPLOYEE_ID = "tokenEmployeeId";

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext.Request.Headers.Authorization == null)
            {
                // no token
                var response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "No token supplied");
                actionContext.Response = response;
            }
            else
            {
                string token;
                if (!TryRetrieveToken(actionContext.Request, out token))
                {
                    // authorization header missing or supplied more than once
                    var response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "Poorly formed token");
                    actionContext.Response = response;
                }
                else
                {
                    // A connection is opened for each request and disposed when the check ends.
                    using (var conn = DalFactory.GetDbConnection(SystemService.Mediator_AdminInterface.DbConnectionString))
                    {
                        conn.Open();

                        var jwtManager = new JwtManager(token);

                        // Because of the short-circuit, the database is queried only when the JWT
                        // itself is valid.
                        if (jwtManager.IsValid && new EmployeeTokensDb(conn).IsActiveToken(jwtManager.WcfToken))
                        {
                            // all is well
                            actionContext.Request.Properties.Add(TOKEN_EMPLOYEE_ID, jwtManager.EmployeeId);
                            // A null response lets the pipeline go on to the action.
                            actionContext.Response = null;
                        }
                        else
                        {
                            // invalid token
                            var response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "Invalid token");
                            actionContext.Response = response;
                        }
                    }
                }
            }
        }



        private static bool TryRetrieveToken(HttpRequestMessage request, out string token)
        {
            token = null;
            IEnumerable<string> authzHeaders;
            // A missing header or more than one value is treated as malformed.
            if (!request.Headers.TryGetValues("Authorization", out authzHeaders) || authzHeaders.Count() > 1)
            {
                return false;
            }
            var bearerToken = authzHeaders.ElementAt(0);
            // A "Bearer abc" value yields "abc", since 7 is the length of "bearer ". A value
            // without that prefix is used whole.
            token = bearerToken.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? bearerToken.Substring(7) : bearerToken;
            return true;
        }
    }
}
