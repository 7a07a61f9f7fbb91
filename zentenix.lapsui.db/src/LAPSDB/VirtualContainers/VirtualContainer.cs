/*
 * Plain data holder for one virtual container row: identifiers, owner ID, timestamps and filter
 * text.
 */
using System;

namespace zentenix.lapsui.db.LAPSDB.VirtualContainers {
    public class VirtualContainer {
        public long VCID;

        public long ContainerID;

        public DateTime Created;
        public DateTime LastUpdated;

        public long OwnerID;

        public string SmartFilter;
    }
}
