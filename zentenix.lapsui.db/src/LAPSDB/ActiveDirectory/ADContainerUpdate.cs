using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.SQLite;
using zentenix.lapsui.db;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB;
using zentenix.activedirectory;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    /// <summary>
    /// Not treated as an error, so existing references still compile, with a warning.
    /// </summary>
    [Obsolete("Replaced by ADContainerUpdateNT", false)]
    public class ADContainerUpdate
    {
        /// <summary>
        /// Avoid an update loop - this is attached to the user as UpdateRunning
        /// Get and Set from these static operators.
        /// </summary>
        public static bool UpdateRunning
        {
            get;
            private set;
        }
    }
}
