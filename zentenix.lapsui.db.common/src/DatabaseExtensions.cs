/*
 * Runs a command for its single scalar value and converts it. A database NULL, or no row at all,
 * becomes null first, so the result is an empty string for strings and zero for numbers.
 */
using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.common
{
    public static class DatabaseExtensions
    {
        public static String ExecuteString(this SQLiteCommand command)
        {
            object result = command.ExecuteScalar();
            // Needed because Convert throws InvalidCastException when given DBNull for the numeric
            // types.
            result = (result == DBNull.Value ? null : result);
            return Convert.ToString(result);
        }

        public static Int32 ExecuteInt32(this SQLiteCommand command)
        {
            object result = command.ExecuteScalar();
            result = (result == DBNull.Value ? null : result);
            return Convert.ToInt32(result);
        }

        public static Int64 ExecuteInt64(this SQLiteCommand command)
        {
            object result = command.ExecuteScalar();
            result = (result == DBNull.Value ? null : result);
            return Convert.ToInt64(result);
        }
    }
}
