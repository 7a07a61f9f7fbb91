/*
 * Stores typed settings in one SQLite table keyed by category and key, where each row carries a
 * current value and a default in either a string or an integer column, plus a VarType tag. The
 * typed SetValue and SetDefault overloads convert their input to a string or a long (byte arrays
 * to Base64, DateTime to ticks, bool to 1 or 0, enums to int) and pass it to two private upserts
 * per family. The getters query the matching column and filter on VarType, so a value is read back
 * only by the getter for the type it was stored with. Live rows carry BackupDate -1, and Backup
 * copies them under the current UTC tick count and prunes copies older than a week. Every database
 * access opens its own connection through DatabaseSettings.GetConnection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using zentenix.log;

namespace zentenix.lapsui.db.common.Settings
{
    [DatabaseAttr(3, 1)]
    public class SystemSettings : IDatabaseTable
    {
        /// <summary>
        /// These numbers are stored in the VarType column and used as query filters, so renumbering
        /// an entry would hide stored rows from their getters; Undeclared (0) is also what rows
        /// from before schema version 3 receive through the column default.
        /// </summary>
        public enum SettingVarType : int
        {
            Undeclared = 0,
            Int16 = 1,
            Int32 = 2,
            Int64 = 3,
            String = 4,
            ByteArray = 5,
            Boolean = 6,
            DateTime = 7,
            Array = 8
        }

        /// <summary>
        /// One live row as returned by GetCurrentSettings; the shown writers fill the string pair
        /// for String, ByteArray and Array and the integer pair for the other types, so the other
        /// pair is usually null.
        /// </summary>
        public struct ValueData
        {
            public string Category
            {
                get;
                set;
            }

            public string Key
            {
                get;
                set;
            }

            public string StringData
            {
                get;
                set;
            }

            public long? IntegerData
            {
                get;
                set;
            }

            public string StringDefault
            {
                get;
                set;
            }

            public long? IntegerDefault
            {
                get;
                set;
            }

            public SettingVarType VarType
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Creates the table at the latest schema, including SDefault, IDefault and VarType; UNIQUE
        /// (Key, Category, BackupDate) lets one live row (BackupDate -1) and any number of dated
        /// backup copies share a key, and it is the conflict target of every upsert below.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand createTableCommand = new SQLiteCommand(connection))
            {
                // do not change this table in a way that the name or columns are changed - or its version need to bechnaged and this function need to be changed
                createTableCommand.CommandText = "CREATE TABLE IF NOT EXISTS SystemSettings (SSID INTEGER PRIMARY KEY AUTOINCREMENT, Key VARCHAR(100) NOT NULL, Category VARCHAR(100) NOT NULL, SValue VARCHAR(2000) NULL, IValue INTEGER NULL, SDefault VARCHAR(2000) NULL, IDefault INTEGER NULL, VarType INTEGER NOT NULL, BackupDate INTEGER NOT NULL DEFAULT(-1), UNIQUE (Key, Category, BackupDate) )";
                createTableCommand.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Migrates an existing table step by step; the checks are not exclusive, so a table at
        /// version 1 runs both blocks (first SDefault and IDefault, then VarType) while a table at
        /// version 2 runs only the second; newVersion is not consulted.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            if (currentVersion < 2)
            {
                using (SQLiteCommand createTableCommand = new SQLiteCommand(connection))
                {
                    createTableCommand.CommandText = "ALTER TABLE SystemSettings ADD COLUMN SDefault VARCHAR(2000) NULL;";
                    createTableCommand.ExecuteNonQuery();
                }

                using (SQLiteCommand createTableCommand = new SQLiteCommand(connection))
                {
                    createTableCommand.CommandText = "ALTER TABLE SystemSettings ADD COLUMN IDefault INTEGER NULL;";
                    createTableCommand.ExecuteNonQuery();
                }
            }

            if (currentVersion < 3)
            {
                using (SQLiteCommand createTableCommand = new SQLiteCommand(connection))
                {
                    // SQLite requires a non-NULL default when ALTER TABLE adds a NOT NULL column;
                    // existing rows get 0, which is Undeclared and so matches none of the typed
                    // getters.
                    createTableCommand.CommandText = "ALTER TABLE SystemSettings ADD COLUMN VarType INTEGER NOT NULL DEFAULT(0);";
                    createTableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies every live row to a backup row stamped with the current UTC tick count, then
        /// prunes old backups; the result is the number of rows copied. For example, with 12 live
        /// settings, 12 rows are inserted that share one positive BackupDate, and being positive is
        /// what separates them from live rows.
        /// </summary>
        public static long Backup()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var backupCommand = new SQLiteCommand(connection))
            {
                backupCommand.CommandText = "INSERT INTO SystemSettings (Key, Category, SValue, IValue, BackupDate, SDefault, IDefault, VarType) SELECT Key, Category, SValue, IValue, $backupDate, SDefault, IDefault, VarType FROM SystemSettings WHERE BackupDate < 0";
                // Ticks count 100-nanosecond intervals since year 1, so backups taken at different
                // moments get distinct BackupDate values and do not collide under the unique
                // constraint.
                backupCommand.Parameters.AddWithValue("$backupDate", DateTime.UtcNow.Ticks);
                long inserted = backupCommand.ExecuteNonQuery();

                // Runs on its own connection after the copy has been stored, so an exception here
                // reaches the caller even though the new backup rows already exist.
                RemoveLegacyBackups(7);

                return inserted;
            }
        }

        /// <summary>
        /// Deletes backup rows (BackupDate &gt; 0, which excludes live rows at -1) stamped earlier
        /// than now minus maxDaysOld days and returns how many were deleted. With the default of 7,
        /// a backup taken 8 days ago is removed and one taken 6 days ago stays.
        /// </summary>
        public static long RemoveLegacyBackups(int maxDaysOld = 7)
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var backupCommand = new SQLiteCommand(connection))
            {
                backupCommand.CommandText = "DELETE FROM SystemSettings WHERE BackupDate > 0 AND BackupDate < $legacyDate";

                var legacyDate = DateTime.UtcNow.AddDays((-1) * maxDaysOld);
                backupCommand.Parameters.AddWithValue("$legacyDate", legacyDate.Ticks);
                long deleted = backupCommand.ExecuteNonQuery();

                return deleted;
            }
        }

        /// <summary>
        /// Shared string upsert: a new key gets a row with the value in SValue, a NULL IValue and
        /// the given VarType. For an existing live row, SValue and IValue are overwritten, which
        /// clears any integer value, while its VarType and defaults are kept. Errors are logged and
        /// rethrown.
        /// </summary>
        private static bool SetValue(string category, string key, string value, SettingVarType type)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var setValueCommand = new SQLiteCommand(connection))
                {
                    setValueCommand.CommandText = "INSERT INTO SystemSettings (Key, Category, SValue, IValue, VarType, BackupDate) VALUES ($key, $category, $value, NULL, $vartype, -1) ON CONFLICT (Key, Category, BackupDate) DO UPDATE SET SValue = excluded.SValue, IValue = excluded.IValue";

                    setValueCommand.Parameters.AddWithValue("$key", key);
                    setValueCommand.Parameters.AddWithValue("$category", category);
                    setValueCommand.Parameters.AddWithValue("$value", value);
                    setValueCommand.Parameters.AddWithValue("$vartype", (long)type);
                    long count = setValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception setting string in site settings. Database may not be initialised yet.", exc);
                Log.Write("Setting being set was {0} - {1}.", LogCat.Verbose, category, key);
                throw;
            }
        }

        /// <summary>
        /// Integer counterpart of the string upsert: it stores the value in IValue and sets SValue
        /// to NULL on update, so only the latest value survives when a key moves between families;
        /// VarType is again written only when the row is created.
        /// </summary>
        private static bool SetValue(string category, string key, long value, SettingVarType type)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var setValueCommand = new SQLiteCommand(connection))
                {
                    setValueCommand.CommandText = "INSERT INTO SystemSettings (Key, Category, SValue, IValue, VarType, BackupDate) VALUES ($key, $category, NULL, $value, $vartype, -1) ON CONFLICT (Key, Category, BackupDate) DO UPDATE SET SValue = excluded.SValue, IValue = excluded.IValue";

                    setValueCommand.Parameters.AddWithValue("$key", key);
                    setValueCommand.Parameters.AddWithValue("$category", category);
                    setValueCommand.Parameters.AddWithValue("$value", value);
                    setValueCommand.Parameters.AddWithValue("$vartype", (long)type);
                    long count = setValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception setting 64bit integer in site settings. Database may not be initialised yet.", exc);
                Log.Write("Setting being set was {0} - {1}.", LogCat.Verbose, category, key);
                throw;
            }
        }

        public static bool SetValue(string category, string key, string value)
        {
            return SetValue(category, key, value, SettingVarType.String);
        }

        public static bool SetValue(string category, string key, long value)
        {
            return SetValue(category, key, value, SettingVarType.Int64);
        }

        /// <summary>
        /// A null array is stored as a NULL SValue, which GetBinary answers with its default; an
        /// empty array becomes an empty Base64 string, which decodes back to an empty array.
        /// </summary>
        public static bool SetValue(string category, string key, byte[] value)
        {
            string base64Data = null;
            if (value != null)
                base64Data = Convert.ToBase64String(value);

            return SetValue(category, key, base64Data, SettingVarType.ByteArray);
        }

        public static bool SetValue(string category, string key, short value)
        {
            return SetValue(category, key, (long)value, SettingVarType.Int16);
        }

        public static bool SetValue(string category, string key, int value)
        {
            return SetValue(category, key, (long)value, SettingVarType.Int32);
        }

        /// <summary>
        /// Only the ticks are stored, not the DateTime's Kind, so GetDateTime returns a value of
        /// kind Unspecified.
        /// </summary>
        public static bool SetValue(string category, string key, DateTime value)
        {
            return SetValue(category, key, value.Ticks, SettingVarType.DateTime);
        }

        /// <summary>
        /// Stored as 1 or 0, the two values that GetBoolean and GetBooleans recognise.
        /// </summary>
        public static bool SetValue(string category, string key, bool value)
        {
            long convertedValue = value ? 1 : 0;
            return SetValue(category, key, convertedValue, SettingVarType.Boolean);
        }

        /// <summary>
        /// Enums are stored through Convert.ToInt32 and tagged Int32, the type that GetEnum and
        /// GetInt32 read; an enum value that does not fit an int makes Convert.ToInt32 throw
        /// OverflowException.
        /// </summary>
        public static bool SetValue<T>(string category, string key, T value)
        where T : Enum
        {
            int convertedValue = Convert.ToInt32(value);
            return SetValue(category, key, convertedValue, SettingVarType.Int32);
        }

        /// <summary>
        /// Stores an array as one row per element, under keys built from commonKey and a four-digit
        /// index. For example, commonKey Hosts with three values gives Hosts0000, Hosts0001 and
        /// Hosts0002, all tagged Array. Old elements are removed first, so a shorter list leaves
        /// nothing stale, and null or empty input leaves the array empty and returns true.
        /// Exceptions from the private SetValue propagate without the cleanup.
        /// </summary>
        public static bool SetValue(string category, string commonKey, params string[] values)
        {
            // first clear values from storage
            ClearArrayValues(category, commonKey);

            if (values == null || values.Length == 0)
                return true;

            for (var index = 0; index < values.Length; index++)
            {
                // D4 pads to at least four digits, so the Key ASC ordering in GetArrayValues
                // matches index order for indexes 0 through 9999.
                var success = SetValue(category, $"{commonKey}{index:D4}", values[index], SettingVarType.Array);
                if (!success)
                {
                    // something failed so lets remove everything again
                    ClearArrayValues(category, commonKey);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes only the live row (BackupDate -1) and leaves backup copies in place; returns
        /// false both when no row matched and when an exception was logged.
        /// </summary>
        public static bool ClearValue(string category, string key)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var clearValueCommand = new SQLiteCommand(connection))
                {
                    // we don't do upsert here because we want delete to fail on non existent values
                    clearValueCommand.CommandText = "DELETE FROM SystemSettings WHERE Key = $key AND Category = $category AND BackupDate = -1";


                    clearValueCommand.Parameters.AddWithValue("$key", key);
                    clearValueCommand.Parameters.AddWithValue("$category", category);
                    long count = clearValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception clearing value from site settings. Database may not be initialised yet.", exc);
                return false;
            }
        }

        /// <summary>
        /// Removes every live Array-tagged row in the category whose key starts with key, as
        /// written by the array SetValue. SQLite's LIKE also treats % and _ inside key as wildcards
        /// and compares ASCII letters case-insensitively, so other Array keys that share the prefix
        /// are removed too. Returns true only if at least one row was deleted.
        /// </summary>
        public static bool ClearArrayValues(string category, string key)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var clearValueCommand = new SQLiteCommand(connection))
                {
                    // we don't do upsert here because we want delete to fail on non existent values
                    clearValueCommand.CommandText = "DELETE FROM SystemSettings WHERE Key LIKE $key AND Category = $category AND VarType = $vartype AND BackupDate = -1";

                    var finalKeyValue = $"{key}%";
                    clearValueCommand.Parameters.AddWithValue("$key", finalKeyValue);
                    clearValueCommand.Parameters.AddWithValue("$category", category);
                    clearValueCommand.Parameters.AddWithValue("$vartype", (long)SettingVarType.Array);
                    long count = clearValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception clearing value from site settings. Database may not be initialised yet.", exc);
                return false;
            }
        }

        /// <summary>
        /// Shared string default upsert: for a new key the value is written both as SDefault and as
        /// the current SValue, so it reads back at once. For an existing live row only SDefault,
        /// IDefault and VarType are replaced, which keeps the current value and sets IDefault to
        /// NULL. Errors are logged and reported as false.
        /// </summary>
        private static bool SetDefault(string category, string key, string value, SettingVarType varType)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var setValueCommand = new SQLiteCommand(connection))
                {
                    setValueCommand.CommandText = "INSERT INTO SystemSettings (Key, Category, SValue, IValue, SDefault, IDefault, VarType, BackupDate) VALUES ($key, $category, $value, NULL, $value, NULL, $vartype, -1) ON CONFLICT (Key, Category, BackupDate) DO UPDATE SET SDefault = excluded.SDefault, IDefault = excluded.IDefault, VarType = excluded.VarType";

                    setValueCommand.Parameters.AddWithValue("$key", key);
                    setValueCommand.Parameters.AddWithValue("$category", category);
                    setValueCommand.Parameters.AddWithValue("$value", value);
                    setValueCommand.Parameters.AddWithValue("$vartype", (int)varType);
                    long count = setValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception setting string in site settings. Database may not be initialised yet.", exc);
                return false;
            }
        }

        /// <summary>
        /// Integer counterpart: a new row gets the value as both IValue and IDefault, while an
        /// existing row keeps its current value and has IDefault, SDefault (set to NULL) and
        /// VarType replaced.
        /// </summary>
        private static bool SetDefault(string category, string key, long value, SettingVarType varType)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var setValueCommand = new SQLiteCommand(connection))
                {
                    setValueCommand.CommandText = "INSERT INTO SystemSettings (Key, Category, SValue, IValue, SDefault, IDefault, VarType, BackupDate) VALUES ($key, $category, NULL, $value, NULL, $value, $vartype, -1) ON CONFLICT (Key, Category, BackupDate) DO UPDATE SET SDefault = excluded.SDefault, IDefault = excluded.IDefault, VarType = excluded.VarType";

                    setValueCommand.Parameters.AddWithValue("$key", key);
                    setValueCommand.Parameters.AddWithValue("$category", category);
                    setValueCommand.Parameters.AddWithValue("$value", value);
                    setValueCommand.Parameters.AddWithValue("$vartype", (int)varType);
                    long count = setValueCommand.ExecuteNonQuery();

                    return count > 0;
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception setting 64bit integer in site settings. Database may not be initialised yet.", exc);
                return false;
            }
        }

        public static bool SetDefault(string category, string key, string value)
        {
            return SetDefault(category, key, value, SettingVarType.String);
        }

        public static bool SetDefault(string category, string key, long value)
        {
            return SetDefault(category, key, value, SettingVarType.Int64);
        }

        /// <summary>
        /// Unlike SetValue, an empty array is treated like null here and stored as a NULL default.
        /// </summary>
        public static bool SetDefault(string category, string key, byte[] value)
        {
            string base64Data = null;
            if (value != null && value.Length > 0)
                base64Data = Convert.ToBase64String(value);

            return SetDefault(category, key, base64Data, SettingVarType.ByteArray);
        }

        public static bool SetDefault(string category, string key, short value)
        {
            return SetDefault(category, key, (long)value, SettingVarType.Int16);
        }

        public static bool SetDefault(string category, string key, int value)
        {
            return SetDefault(category, key, (long)value, SettingVarType.Int32);
        }

        public static bool SetDefault(string category, string key, DateTime value)
        {
            return SetDefault(category, key, value.Ticks, SettingVarType.DateTime);
        }

        public static bool SetDefault(string category, string key, bool value)
        {
            long convertedValue = value ? 1 : 0;
            return SetDefault(category, key, convertedValue, SettingVarType.Boolean);
        }

        /// <summary>
        /// Uses the same int conversion and Int32 tag as the enum SetValue, so GetEnum finds the
        /// row.
        /// </summary>
        public static bool SetDefault<T>(string category, string key, T defaultValue)
        where T : Enum
        {
            int convertedValue = Convert.ToInt32(defaultValue);
            return SetDefault(category, key, convertedValue, SettingVarType.Int32);
        }

        /// <summary>
        /// Lists live rows (BackupDate below zero) sorted by category and then key; there is no
        /// catch here, so a database error is thrown to the caller rather than turned into an empty
        /// result.
        /// </summary>
        public static List<ValueData> GetCurrentSettings()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var getSettingsCommand = new SQLiteCommand(connection))
            {
                getSettingsCommand.CommandText = "SELECT Key, Category, SValue, IValue, SDefault, IDefault, VarType FROM SystemSettings WHERE BackupDate < 0 ORDER BY Category ASC, Key ASC";
                using (var outputReader = new SQLiteDataReaderEx(getSettingsCommand.ExecuteReader()))
                {
                    List<ValueData> rowsRead = new List<ValueData>();

                    while (outputReader.Read())
                    {
                        var newItem = new ValueData();
                        newItem.Category = outputReader.SafeGetString("Category");
                        newItem.Key = outputReader.SafeGetString("Key");
                        newItem.StringData = outputReader.SafeGetString("SValue");
                        newItem.IntegerData = outputReader.SafeGetNullableInt64("IValue");
                        newItem.StringDefault = outputReader.SafeGetString("SDefault");
                        newItem.IntegerDefault = outputReader.SafeGetNullableInt64("IDefault");
                        // The stored integer is cast without a range check, so an unknown number
                        // becomes an undefined enum value rather than an error.
                        newItem.VarType = (SettingVarType)outputReader.SafeGetInt64("VarType");

                        rowsRead.Add(newItem);
                    }

                    return rowsRead;
                }
            }
        }

        /// <summary>
        /// Filters on the String tag, so keys stored as ByteArray or Array, or left Undeclared,
        /// return defaultValue; any exception is logged and also yields defaultValue.
        /// </summary>
        public static string GetString(string category, string key, string defaultValue = null)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT SValue FROM SystemSettings WHERE Category = $category AND Key = $key AND VarType = $vartype AND BackupDate < 0";


                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$key", key);
                    getSSCommand.Parameters.AddWithValue("$vartype", (int)SettingVarType.String); // restrict it to a string datatype
                    var value = getSSCommand.ExecuteScalar();

                    // A NULL SValue comes back as DBNull and a missing row as null, and both give
                    // the default.
                    if (value == DBNull.Value || value == null)
                        return defaultValue;
                    else
                        return (value as string);
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting string {0}-{1} from site settings. Database may not be initialised yet.", exc, category, key);
                return defaultValue;
            }
        }

        /// <summary>
        /// Decodes the Base64 text written by the byte-array SetValue and SetDefault; text that is
        /// not valid Base64 makes FromBase64String throw, and the outer catch turns that into
        /// defaultValue.
        /// </summary>
        public static byte[] GetBinary(string category, string key, byte[] defaultValue = null)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT SValue FROM SystemSettings WHERE Category = $category AND Key = $key AND VarType = $vartype AND BackupDate < 0";


                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$key", key);
                    getSSCommand.Parameters.AddWithValue("$vartype", (int)SettingVarType.ByteArray); // restrict it to a byte array datatype
                    var value = getSSCommand.ExecuteScalar();

                    if (value == DBNull.Value || value == null)
                        return defaultValue;
                    else
                        return Convert.FromBase64String(value as string);
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting binary {0}-{1} from site settings. Database may not be initialised yet.", exc, category, key);
                return defaultValue;
            }
        }

        public static short GetInt16(string category, string key, short defaultValue = 0)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT IValue FROM SystemSettings WHERE Category = $category AND Key = $key AND VarType = $vartype AND BackupDate < 0";


                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$key", key);
                    getSSCommand.Parameters.AddWithValue("$vartype", (long)SettingVarType.Int16); // restrict it to a int16 datatype
                    var value = getSSCommand.ExecuteScalar();

                    if (value == DBNull.Value || value == null)
                        return defaultValue;
                    else
                    {
                        // Unboxing needs the scalar to be a boxed long, and Convert.ToInt16 throws
                        // for values outside -32768 to 32767 (a stored 40000, for example); both
                        // cases are logged and return defaultValue.
                        try
                        {
                            return Convert.ToInt16((long)value);
                        }
                        catch (Exception exc)
                        {
                            Log.WriteException("Failed to cast {0} to Int16.", exc, value.GetType().Name);
                            return defaultValue;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting 16bit integer {0}-{1} from site settings. Database may not be initialised yet.", exc, category, key);
                return defaultValue;
            }
        }

        public static int GetInt32(string category, string key, int defaultValue = 0)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT IValue FROM SystemSettings WHERE Category = $category AND Key = $key AND VarType = $vartype AND BackupDate < 0";


                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$key", key);
                    getSSCommand.Parameters.AddWithValue("$vartype", (long)SettingVarType.Int32); // restrict it to a int32 datatype
                    var value = getSSCommand.ExecuteScalar();

                    if (value == DBNull.Value || value == null)
                        return defaultValue;
                    else
                    {
                        // As in GetInt16, a stored value outside the int range, such as
                        // 3000000000, fails Convert.ToInt32 and yields defaultValue.
                        try
                        {
                            return Convert.ToInt32((long)value);
                        }
                        catch (Exception exc)
                        {
                            Log.WriteException("Failed to cast {0} to Int32.", exc, value.GetType().Name);
                            return defaultValue;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting 32bit integer {0}-{1} from site settings. Database may not be initialised yet.", exc, category, key);
                return defaultValue;
            }
        }

        /// <summary>
        /// varTypeRestriction lets GetDateTime and GetBoolean reuse this query with their own tags;
        /// the result is the raw long with no range conversion.
        /// </summary>
        public static long GetInt64(string category, string key, long defaultValue = 0, SettingVarType varTypeRestriction = SettingVarType.Int64)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT IValue FROM SystemSettings WHERE Category = $category AND Key = $key AND VarType = $vartype AND BackupDate < 0";

                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$key", key);
                    getSSCommand.Parameters.AddWithValue("$vartype", (long)varTypeRestriction);
                    var value = getSSCommand.ExecuteScalar();

                    if (value == DBNull.Value || value == null)
                        return defaultValue;
                    else
                    {
                        try
                        {
                            // Unboxing succeeds only if the driver returned a boxed Int64; any
                            // other boxed type throws InvalidCastException, which is logged with
                            // the actual type name.
                            return (long)value;
                        }
                        catch (Exception exc)
                        {
                            Log.WriteException("Failed to cast {0} to Int64.", exc, value.GetType().Name);
                            return defaultValue;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting 64bit integer {0}-{1} from site settings. Database may not be initialised yet.", exc, category, key);
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads the DateTime-tagged row as ticks, with 0 marking a missing value, so a stored
        /// DateTime.MinValue (0 ticks) is also returned as defaultValue; the result has kind
        /// Unspecified.
        /// </summary>
        public static DateTime GetDateTime(string category, string key, DateTime defaultValue)
        {
            long tickValue = GetInt64(category, key, 0, SettingVarType.DateTime);
            if (tickValue == 0)
                return defaultValue;
            else
                return new DateTime(tickValue);
        }

        /// <summary>
        /// The default goes through Convert.ToInt32 and back through GetInt32, so a missing row
        /// returns the same enum value; Enum.ToObject accepts any stored integer, including one
        /// that has no named member.
        /// </summary>
        public static T GetEnum<T>(string category, string key, T defaultValue)
        where T : Enum
        {
            int convertedValue = Convert.ToInt32(defaultValue);
            return (T)Enum.ToObject(typeof(T), GetInt32(category, key, convertedValue));
        }

        /// <summary>
        /// The default is mapped to 1 or 0 so it survives the round trip through GetInt64, and only
        /// a stored 1 reads as true. For example, a missing key with default true passes 1 and
        /// returns true.
        /// </summary>
        public static bool GetBoolean(string category, string key, bool defaultValue = false)
        {
            long convertedValue = defaultValue ? 1 : 0;
            return (GetInt64(category, key, convertedValue, SettingVarType.Boolean) == 1);
        }

        /// <summary>
        /// Returns every live Boolean-tagged key in the category that holds 0 or 1, mapped to false
        /// or true; rows with other integers are skipped by the query. The unique constraint allows
        /// one row per key at BackupDate -1, the only negative value written here, so Add meets no
        /// duplicate from these rows. Errors yield an empty dictionary.
        /// </summary>
        public static Dictionary<string, bool> GetBooleans(string category)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT Key, IValue FROM SystemSettings WHERE Category = $category AND (IValue = 0 OR IValue = 1) AND VarType = $vartype AND BackupDate < 0 ORDER BY Key ASC";


                    getSSCommand.Parameters.AddWithValue("$category", category);
                    getSSCommand.Parameters.AddWithValue("$vartype", (long)SettingVarType.Boolean);
                    using (var reader = new SQLiteDataReaderEx(getSSCommand.ExecuteReader()))
                    {
                        var outputValue = new Dictionary<string, bool>();

                        while (reader.Read())
                        {
                            outputValue.Add(reader.SafeGetString(0), (reader.SafeGetInt64(1) == 1));
                        }

                        return outputValue;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting booleans {0} from site settings. Database may not be initialised yet.", exc, category);
                return new Dictionary<string, bool>();
            }
        }

        /// <summary>
        /// Reads back an array written by the array SetValue, ordered by key so the elements come
        /// in index order; the same prefix LIKE as in ClearArrayValues applies, and errors yield an
        /// empty list.
        /// </summary>
        public static IReadOnlyList<string> GetArrayValues(string category, string commonKey)
        {
            try
            {
                using (var connection = DatabaseSettings.GetConnection(false))
                using (var getSSCommand = new SQLiteCommand(connection))
                {
                    getSSCommand.CommandText = "SELECT SValue FROM SystemSettings WHERE Category = $category AND Key LIKE $key AND VarType = $vartype AND BackupDate < 0 ORDER BY Key ASC";

                    getSSCommand.Parameters.AddWithValue("$category", category);
                    var finalKeyValue = $"{commonKey}%";
                    getSSCommand.Parameters.AddWithValue("$key", finalKeyValue);
                    getSSCommand.Parameters.AddWithValue("$vartype", (long)SettingVarType.Array);
                    using (var reader = new SQLiteDataReaderEx(getSSCommand.ExecuteReader()))
                    {
                        var outputValue = new List<string>();

                        while (reader.Read())
                        {
                            outputValue.Add(reader.SafeGetString(0));
                        }

                        return outputValue;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception getting array {0}-{1} from site settings. Database may not be initialised yet.", exc, category, commonKey);
                return new List<string>();
            }
        }
    }
}
