/*
 * Posts JSON to a URL through one shared HttpClient and parses the reply into a JsonElement that
 * outlives its parsed document. A blocking wrapper serves synchronous callers. Failures are logged
 * and surface as null rather than as exceptions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace zentenix.system.Network
{
    public class WebHandler
    {
        /// <summary>
        /// A single client is used for every request, so per-call settings go on each request
        /// message rather than on the client.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Always sends a POST. A non-success status, a network error, and an unparsable body all
        /// yield null.
        /// </summary>
        public static async Task<JsonElement?> GetJsonAsync(string url, string apiKey = null, string postDataJson = null)
        {
            try
            {
                // The key is set on this request alone, so concurrent calls using different keys
                // stay separate.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    // Adds a header literally named Bearer with the value "token " followed by the
                    // key, not an Authorization header.
                    request.Headers.Add("Bearer", "token " + apiKey);
                }
                // A missing or blank body is replaced with an empty JSON object, so a request
                // always carries content.
                if (string.IsNullOrWhiteSpace(postDataJson)) postDataJson = "{}";
                using (request)
                using (request.Content = new StringContent(postDataJson, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();

                    var json = StringToJson(await response.Content.ReadAsStringAsync());
                    return json;
                }
            }
            catch (Exception ex)
            {
                log.Log.WriteException("Exception getting JSON.", ex);
                return null;
            }
        }
        public static JsonElement? StringToJson(string jsonString)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(jsonString))
                {
                    // Clone copies the root element out of the document so it stays valid after
                    // the using block disposes the document.
                    return document.RootElement.Clone();
                }
            }
            catch (Exception ex)
            {
                log.Log.WriteException("Exception processing JSON.", ex);
                return null;
            }
        }

        public static JsonElement? GetJson(string url, string apiKey = null, string postDataJson = null)
        {
            // Waits synchronously for GetJsonAsync and passes on its value, or null when that call
            // failed.
            var ret = GetJsonAsync(url, apiKey, postDataJson).GetAwaiter().GetResult();
            if (ret != null && ret.HasValue) return ret.Value;
            return null;
        }
    }
}
