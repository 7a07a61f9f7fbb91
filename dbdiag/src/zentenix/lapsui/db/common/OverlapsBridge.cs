/*
 * Adds an extension on SQLiteDataReader that reads a column as Int64, returning 0 for NULL and
 * throwing ArgumentNullException for a null reader.
 */
using zentenix.lapsui.db.common;
using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.common
{
    internal static class OverlapsBridge
    {
        public static Int64 SafeGetInt64(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
                throw new ArgumentNullException("reader");
            if (rdr.IsDBNull(index))
                return 0;
            return rdr.GetInt64(index);

        }
    }
}
