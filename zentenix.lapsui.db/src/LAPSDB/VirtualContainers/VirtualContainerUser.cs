/*
 * Data holder tying a user ID to a virtual container ID.
 */
namespace zentenix.lapsui.db.LAPSDB.VirtualContainers
{
    public class VirtualContainerUser
    {
        public long VCUserID;
        public long VCID;
        public long UserID;

    }
}
