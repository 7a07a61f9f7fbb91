/*
 * Holds the same number as the common ResourceTypeEx, in a separate namespace. The two are
 * independent constants, so changing one does not change the other.
 */
namespace zentenix.lapsui.remote.client.WebRequestHandler
{
    public class ResourceTypeEx
    {
        public const int ManagementJSON = 100;
    }
}
