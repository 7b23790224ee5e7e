/*
 * Returns a new Uri whose query has one parameter, named by the enum value, added or replaced.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace ToolControlService.Web_Service
{
    public static class UriExtensions
    {
        public static Uri SetQueryVal(this Uri uri, QueryEnum name, object value)
        {
            NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
            // An existing key is replaced, not repeated: "?page=1" becomes "?page=2". A null value
            // becomes an empty string.
            q[name.ToString()] = (value ?? "").ToString();

            var builder = new UriBuilder(uri);
            builder.Query = q.ToString();
            return builder.Uri;
        }
    }
}
