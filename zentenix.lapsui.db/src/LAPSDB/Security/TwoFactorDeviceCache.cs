using zentenix.lapsui.db.common;
using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Security
{
    /// <summary>
    /// Two-Factor Device Cache server-side table
    /// </summary>
    [DatabaseAttr(2, 2, "TFADC")]
    public class TwoFactorDeviceCache : IDatabaseTable
    {
        /// <summary>
        /// Maximum number of days that a device can be registered as usable by a user
        /// This is a security control to ensure that stolen or duplicated devices 
        /// are not able to be used by other users after a requisite period of time
        /// </summary>
        public const int MAX_AGE_IN_DAYS = 30;

        /// <summary>
        /// Create the database table for the TFADC class
        /// </summary>
        /// <param name="connection">An active SQLiteConnection</param>
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Timestamp holds the UTC ticks of the registration time. No uniqueness is
                // enforced on (UserID, Signature), so registering the same device again adds
                // another row. Deleting the user removes that user's registrations through the
                // cascade.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS TFADC 
                        (CIID INTEGER PRIMARY KEY AUTOINCREMENT, 
                         UserID INTEGER NOT NULL,
                         Timestamp INTEGER NOT NULL, 
                         Signature INTEGER NOT NULL, 
                         FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE 
                        ); 
                    CREATE INDEX idx_tfadc_userid ON TFADC(UserID); ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates a database table when the IDatabaseTable PatchVersion increases
        /// </summary>
        /// <param name="connection">An open and valid database connection to perform the operations on</param>
        /// <param name="currentVersion">The current patch version of the database tables</param>
        /// <param name="newVersion">The patch version that these updates will bring the table to</param>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Tables from before patch version 2 do not have the UserID index that CreateTable now
            // creates.
            if (currentVersion < 2)
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = @"CREATE INDEX idx_tfadc_userid ON TFADC(UserID);";
                    command.ExecuteNonQuery();

                }
            }
        }

        /// <summary>
        /// Register a new device for a user
        /// This will insert a row to indicate that a user
        /// has a device signature that is usable for the next MAX_AGE_IN_DAYS days.
        /// </summary>
        /// <param name="userId">The UserID of the user</param>
        /// <param name="signature">The signature of the stored token that uniquely identifies the device</param>
        /// <returns>True if records updated, false if no records updated</returns>
        public static bool Register(long userId, int signature)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "INSERT INTO TFADC (UserID, Timestamp, Signature) VALUES ($userid, $timestamp, $signature)";
                // Registration age is measured from this UTC time, and the lookups below compare
                // it with a UTC cutoff.
                long nowTicks = DateTime.UtcNow.Ticks;
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$timestamp", nowTicks);
                command.Parameters.AddWithValue("$signature", signature);
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Un-register a specific device for a user
        /// This will discard any matching signature records
        /// </summary>
        /// <param name="userId">The UserID of the user</param>
        /// <param name="signature">The signature of the stored token that uniquely identifies the device</param>
        /// <returns>True if records updated, false if no records updated</returns>
        public static bool UnRegister(long userId, int signature)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Removes every row for this pair, including duplicates left by repeated
                // registrations.
                command.CommandText = "DELETE FROM TFADC WHERE UserID = $userid AND Signature = $signature";
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$signature", signature);
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Un-register all devices for a user
        /// This will discard all matching signature records for a user
        /// </summary>
        /// <param name="userId">The UserID of the user</param>
        /// <returns>True if records updated, false if no records updated</returns>
        public static bool UnRegisterForUser(long userId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "DELETE FROM TFADC WHERE UserID = $userid";
                command.Parameters.AddWithValue("$userid", userId);
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Un-register all devices for all users
        /// This will discard all signature records for all users. This provides a security control under
        /// the scenario where a device or token has been lost and could have been compromised.
        /// </summary>
        /// <returns>True if records updated, false if no records updated</returns>
        public static bool UnRegisterForAllUsers()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Clears every registration, so all users must register their devices again.
                command.CommandText = "DELETE FROM TFADC";
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Determines if a device signature exists for the user.
        /// </summary>
        /// <param name="userId">The UserID of the user</param>
        /// <param name="signature">The signature of the device to validate</param>
        /// <param name="maxAgeInDays">The maximum age - in days - that a device will be valid for</param>
        /// <returns>True is device signature exists, is not expired, and matches the UserID. Otherwise false.</returns>
        public static bool IsRegistered(long userId, int signature, int maxAgeInDays)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The strict comparison means a registration made exactly maxAgeInDays ago is
                // already invalid. For example, with 30 days a device registered 29 days ago is
                // accepted, and one registered 31 days ago is not.
                command.CommandText = "SELECT COUNT(CIID) FROM TFADC WHERE UserID = $userid AND Signature = $signature AND Timestamp > $tscutoff";
                long earliestTimestampTicks = DateTime.UtcNow.AddDays(-maxAgeInDays).Ticks;
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$tscutoff", earliestTimestampTicks);
                command.Parameters.AddWithValue("$signature", signature);
                // SQLite returns COUNT as a 64-bit integer, which is why the result is cast to
                // long.
                return ((long)command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Gets the expiry time for a token registration.
        /// </summary>
        /// <param name="userId">The UserID of the user</param>
        /// <param name="signature">The signature of the device to validate</param>
        /// <param name="maxAgeInDays">The maximum age - in days - that a device will be valid for</param>
        /// <returns>The timestamp that the device signature expires. NULL if device registration does not exist or is expired.</returns>
        public static DateTime? GetRegistrationExpiry(long userId, int signature, int maxAgeInDays)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Only the newest matching registration is used, so registering again extends the
                // expiry. LIMIT 0,1 means skip none and take one row.
                command.CommandText = "SELECT Timestamp FROM TFADC WHERE UserID = $userid AND Signature = $signature AND Timestamp > $tscutoff ORDER BY Timestamp DESC LIMIT 0,1";
                long earliestTimestampTicks = DateTime.UtcNow.AddDays(-maxAgeInDays).Ticks;
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$tscutoff", earliestTimestampTicks);
                command.Parameters.AddWithValue("$signature", signature);

                object timestampObj = command.ExecuteScalar();
                // No row, meaning the device is unknown or expired, gives a null expiry.
                if ((timestampObj == null) || (timestampObj == DBNull.Value))
                {
                    return null;
                }

                long timestampTicks = (long)timestampObj;
                // A timestamp of zero or less cannot be a real registration time, so it is treated
                // as having no expiry.
                if (timestampTicks <= 0)
                {
                    return null;
                }

                DateTime timestamp = new DateTime(timestampTicks);
                // Expiry is the registration time plus maxAgeInDays. For example, a device
                // registered on day 0 with 30 days expires on day 30. The result has Kind
                // Unspecified but holds a UTC value.
                return timestamp.AddDays(maxAgeInDays);
            }
        }

        /// <summary>
        /// Deletes all signatures that have expired
        /// </summary>
        /// <param name="maxAgeInDays">The maximum age - in days - that a device signature might be valid for</param>
        /// <returns>Number of records deleted</returns>
        public static int DeleteAgedSignatures(int maxAgeInDays)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The strict comparison keeps a row stamped exactly at the cutoff, although
                // IsRegistered already treats that row as expired. The method returns the number
                // of rows deleted, which may be zero.
                command.CommandText = "DELETE FROM TFADC WHERE Timestamp < $tscutoff";
                long earliestTimestampTicks = DateTime.UtcNow.AddDays(-maxAgeInDays).Ticks;
                command.Parameters.AddWithValue("$tscutoff", earliestTimestampTicks);
                return command.ExecuteNonQuery();
            }
        }
    }
}
