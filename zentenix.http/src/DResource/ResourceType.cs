/*
 * Resource type codes as distinct bits, with the Dynamic names aliasing HTML and JSON.
 */
namespace zentenix.http.DResource
{
    public class ResourceType
    {
        public const int HTML = 1;
        public const int JSON = 2;
        public const int API = 4;

        public const int DynamicHTML = HTML;
        public const int DynamicJSON = JSON;
    }
}
