/*
 * Internal resource contract exposing a settable builder, an HTTP status code and message, plus
 * initialization and pre-authentication input hooks.
 */
using System.Security;

namespace zentenix.http.DResource
{
    internal interface IDynamicResource
    {
        ResourceBuilder Builder { get; set; }

        System.Net.HttpStatusCode StatusCode { get; set; }
        string StatusMessage { get; set; }

        void Initialize();

        void ProcessPreAuthInputs();
    }
}
