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

            // Splitting on '?' keeps only the first two pieces, so any further '?' characters and
            // their text are dropped.
            if (fullQuery.Contains("?"))
            {
                var queryUrlPair = fullQuery.Split('?');

                fullQuery = queryUrlPair[0];
                query = queryUrlPair.Length > 1 ? queryUrlPair[1] : string.Empty;
            }

            var paramerterCollection = HttpUtility.ParseQueryString(query);
            // Add keeps existing values under the same name, so a repeated name ends up with
            // several values.
            paramerterCollection.Add(paramName, paramValue);

            var uriKind = url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative;


            // The Count check is always false after the Add or set above, so the query branch is
            // the one taken.
            return paramerterCollection.Count == 0 ? new Uri(fullQuery, uriKind)
            : new Uri(string.Format("{0}?{1}", fullQuery, paramerterCollection), uriKind);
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
                      
            var paramerterCollection = HttpUtility.ParseQueryString(query);
            // The indexer replaces every existing value for the name, unlike AddParameter.
            paramerterCollection[paramName] = paramValue;

            var uriKind = url.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative;
            

            return paramerterCollection.Count == 0 ? new Uri(fullQuery, uriKind)
                : new Uri(string.Format("{0}?{1}", fullQuery, paramerterCollection), uriKind);
        }
    }
}
