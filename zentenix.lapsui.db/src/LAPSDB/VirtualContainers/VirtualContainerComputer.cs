/*
 * Data holder tying a computer, by GUID string, to a virtual container, with an optional removal
 * date.
 */
using System;

namespace zentenix.lapsui.db.LAPSDB.VirtualContainers {
    public class VirtualContainerComputer {
        public long VCComputerID;

        public long VCID;
        public string ComputerGUID;

        public DateTime? AutoRemoveAfterDate;
    }
}
