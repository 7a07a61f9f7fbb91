/*
 * Static helpers shared by the data layer. They turn search filters and paging bounds into safe
 * query inputs and read typed values from SQLiteDataReader columns, mapping database NULLs to
 * null, zero or DateTime.MinValue. They also bind booleans, byte arrays and optional IDs as
 * parameters and log a command's text and parameters. Booleans are stored as 1 or 0 and byte
 * arrays as Base64 text, so each writer here pairs with the matching reader. The class also makes
 * random 64-bit IDs and compacts the database file through a connection from DatabaseSettings.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using zentenix.log;

namespace zentenix.lapsui.db.common
{
    public static class DatabaseHelpers
    {
        /// <summary>
        /// Turns a search term into a LIKE pattern that matches anywhere in the value; "ab*c%"
        /// becomes "%abc%". Any typed % and * are removed, so only the added wildcards act, and
        /// blank or whitespace input becomes null.
        /// </summary>
        public static void ValidateFilter(ref string filter)
        {
            if (String.IsNullOrWhiteSpace(filter))
            {
                filter = null;
                return;
            }

            filter = "%" + filter.Replace("%", String.Empty).Replace("*", String.Empty) + "%";
        }

        /// <summary>
        /// Clamps paging bounds after normalising the filter. A negative start becomes 0, a limit
        /// below 1 becomes 1, and a limit above limitMax (200 by default) becomes limitMax; for
        /// example limit 500 becomes 200 and limit 0 becomes 1.
        /// </summary>
        public static void ValidateFilterStartLimit(ref string filter, ref long start, ref long limit, long limitMax = 200)
        {
            ValidateFilter(ref filter);

            if (start < 0)
            {
                start = 0;
            }

            if (limit < 1)
            {
                limit = 1;
            }
            else if (limit > limitMax)
            {
                limit = limitMax;
            }
        }

        /// <summary>
        /// Maps each column name to its ordinal so rows can be read by name; Dictionary.Add throws
        /// ArgumentException if the query returns two columns with the same name.
        /// </summary>
        public static Dictionary<String, Int32> IndexResults(this SQLiteDataReader rdr)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            Dictionary<string, int> resultIndices = new Dictionary<string, int>();

            for (int i = 0; i < rdr.FieldCount; i++)
            {
                resultIndices.Add(rdr.GetName(i), i);
            }
            return resultIndices;
        }

        public static String SafeGetString(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return null;
            }
            return rdr.GetString(index);
        }

        public static Int32 SafeGetInt32(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return 0;
            }
            // SQLite integers are read as Int64 and then narrowed to Int32.
            return (int)rdr.GetInt64(index);
        }

        public static Int64 SafeGetInt64(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return 0;
            }
            return rdr.GetInt64(index);
        }

        public static Boolean SafeGetBoolean(this SQLiteDataReader rdr, int index)
        {
            // Only a stored 1 gives true; NULL (read as 0), 0, 2 and every other value give false.
            return SafeGetInt64(rdr, index) == 1;
        }

        public static DateTime? SafeGetDateTime(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return null;
            }
            // Branches on the column's declared type. INTEGER columns hold DateTime ticks,
            // DATETIME columns are converted by the provider, and any other type throws.
            string dataType = rdr.GetDataTypeName(index);
            if (dataType == "INTEGER")
            {
                // Ticks give a DateTime of Unspecified kind; for example, a stored 10000000 reads
                // as one second past DateTime.MinValue.
                return new DateTime(rdr.GetInt64(index));
            }
            else if (dataType == "DATETIME")
            {
                return rdr.GetDateTime(index);
            }
            else
            {
                throw new InvalidCastException("Cannot cast column type " + dataType + " to DateTime.");
            }
        }

        /// <summary>
        /// Same conversion as SafeGetDateTime, but for non-nullable fields, so NULL reads as
        /// DateTime.MinValue instead of null.
        /// </summary>
        public static DateTime SafeGetDateTimeNN(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return DateTime.MinValue;
            }
            string dataType = rdr.GetDataTypeName(index);
            if (dataType == "INTEGER")
            {
                return new DateTime(rdr.GetInt64(index));
            }
            else if (dataType == "DATETIME")
            {
                return rdr.GetDateTime(index);
            }
            else
            {
                throw new InvalidCastException("Cannot cast column type " + dataType + " to DateTime.");
            }
        }

        /// <summary>
        /// Decodes a Base64 text column back into bytes. NULL, empty or whitespace text gives null,
        /// and malformed text makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public static byte[] SafeGetBase64(this SQLiteDataReader rdr, int index)
        {
            if (rdr == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (rdr.IsDBNull(index))
            {
                return null;
            }
            string data = rdr.GetString(index);
            if (String.IsNullOrWhiteSpace(data))
            {
                return null;
            }
            return Convert.FromBase64String(data);
        }

        public static SQLiteParameter AddWithValue(this SQLiteParameterCollection parameters, string key, bool value)
        {
            // Binds 1 or 0, which SafeGetBoolean reads back.
            return parameters.AddWithValue(key, (value ? 1 : 0));
        }

        /// <summary>
        /// Null and empty arrays are both bound as NULL, so SafeGetBase64 returns null for either,
        /// never an empty array.
        /// </summary>
        public static SQLiteParameter AddByteArrayAsBase64(this SQLiteParameterCollection parameters, string key, byte[] value)
        {
            object valueToUse = DBNull.Value;
            if (value != null && value.Length > 0)
            {
                valueToUse = Convert.ToBase64String(value);
            }
            return parameters.AddWithValue(key, valueToUse);
        }

        /// <summary>
        /// Treats zero and negative IDs as absent and binds NULL; for example, 0 and -5 bind NULL,
        /// while 42 binds 42.
        /// </summary>
        public static SQLiteParameter AddNullableInt64(this SQLiteParameterCollection parameters, string key, Int64 value)
        {
            object valueToUse = DBNull.Value;
            if (value > 0)
            {
                valueToUse = value;
            }
            return parameters.AddWithValue(key, valueToUse);
        }

        /// <summary>
        /// Logs the command text and each parameter at DEBUG level. NULL parameters print unquoted,
        /// so they differ from a string value "NULL".
        /// </summary>
        public static void Dump(this SQLiteCommand cmd)
        {
            Log.Write("SQL Command Dump:", LogCat.DEBUG);
            Log.Write("  {0}", LogCat.DEBUG, cmd.CommandText);
            if (cmd.Parameters != null && cmd.Parameters.Count > 0)
            {
                Log.Write("    Parameters:", LogCat.DEBUG);
                foreach (SQLiteParameter param in cmd.Parameters)
                {
                    if (param.Value == DBNull.Value)
                    {
                        Log.Write("      \"{0}\" = NULL", LogCat.DEBUG, param.ParameterName);
                    }
                    else
                    {
                        Log.Write("      \"{0}\" = \"{1}\"", LogCat.DEBUG, param.ParameterName, param.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Eight bytes from the cryptographic generator are reinterpreted as an Int64, so the
        /// result spans the whole signed range, negatives and zero included.
        /// </summary>
        public static Int64 RandomID()
        {
            using (RandomNumberGenerator randomGenerator = RandomNumberGenerator.Create())
            {
                byte[] tokenData = new byte[8];
                randomGenerator.GetBytes(tokenData);
                return BitConverter.ToInt64(tokenData, 0);
            }
        }

        /// <summary>
        /// VACUUM rebuilds the file to reclaim free pages. It uses its own fresh connection because
        /// SQLite refuses VACUUM while a transaction is open on the connection.
        /// </summary>
        public static void Vacuum()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "VACUUM;";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
