/*
 * Resource-type number that ManagementRequestHandler requires before it serves a management
 * resource.
 */
namespace zentenix.lapsui.remote.common
{
    public class ResourceTypeEx
    {
        public const int ManagementJSON = 100;
    }
}
