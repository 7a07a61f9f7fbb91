/*
 * Adds or replaces one query-string parameter on a Uri and returns a new Uri. Both methods split
 * the URL text at '?', parse the query part with HttpUtility.ParseQueryString, change that
 * collection, and rebuild the Uri with the original absolute or relative kind.
 */
using System.Web;
using System;

namespace zentenix.system.ExtensionMethods
{
    //
    // Summary:
    //     Extensions methods for System.Uri.
    public static class UriExtensions
    {
        public static Uri AddParameter(this Uri url, string paramName, string paramValue)
        {
            string fullQuery = url.ToString();
            string query = string.Empty;

            if (fullQuery.Contains("?"))
            {
                // Everything before the first '?' is kept as the base, and only the text between
                // the first and second '?' becomes the query. For example, "a?b=1?c" gives the
                // query "b=1".
                var queryUrlPair = fullQuery.Split('?');

                fullQuery = queryUrlPair[0];
                query = queryUrlPair.Length > 1 ? queryUrlPair[1] : string.Empty;
            }

            var parameterCollection = HttpUtility.ParseQueryString(query);
            // Add keeps any existing values under the same name. For example, "x=1" plus x=2 gives
            // "x=1&x=2".
            parameterCollection.Add(paramName, paramValue);

            var uriKind = url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative;


            return parameterCollection.Count == 0 ? new Uri(fullQuery, uriKind)
            : new Uri(string.Format("{0}?{1}", fullQuery, parameterCollection), uriKind);
        }

        public static Uri SetParameter(this Uri url, string paramName, string paramValue)
        {
            string fullQuery = url.ToString();
            string query = string.Empty;

            if (fullQuery.Contains("?"))
            {
                var queryUrlPair = fullQuery.Split('?');

                fullQuery = queryUrlPair[0];
                query = queryUrlPair.Length > 1 ? queryUrlPair[1] : string.Empty;
            }
                      
            var parameterCollection = HttpUtility.ParseQueryString(query);
            // The indexer replaces every existing value for the name, so "x=1&x=3" becomes just x
            // set to the new value.
            parameterCollection[paramName] = paramValue;

            var uriKind = url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative;
            

            return parameterCollection.Count == 0 ? new Uri(fullQuery, uriKind)
                : new Uri(string.Format("{0}?{1}", fullQuery, parameterCollection), uriKind);
        }
    }
}
