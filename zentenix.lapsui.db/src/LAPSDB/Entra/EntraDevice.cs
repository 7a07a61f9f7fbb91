using System.Data.SQLite;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Entra {
	/// <summary>
	/// Represents a cached Entra device
	/// </summary>
	[DatabaseAttr(1, 3, "EntraDeviceCache")]
	class EntraDevice : IDatabaseTable {
		/// <summary>
		/// Device status
		/// </summary>
		public enum DeviceStatusValue : int {
			/// <summary>
			/// Nothing
			/// </summary>
			Nothing = 0,
			/// <summary>
			/// Marked for deletion
			/// </summary>
			ToBeDeleted = 1
		}

		public long DEVID { get; set; }
		public long TenantID { get; set; }
		public string DeviceID { get; set; }
		public string DisplayName { get; set; }
		public DeviceStatusValue DeviceStatus { get; set; }

		/// <summary>
		/// Create the SQL Table
		/// </summary>
		/// <param name="connection">Connection</param>
		public void CreateTable(SQLiteConnection connection) {
			using (SQLiteCommand cmd = new SQLiteCommand(connection)) {
				// UNIQUE(TenantID, DeviceID) makes a second AddDevice for the same device in the
				// same tenant fail. ON DELETE CASCADE removes cached devices together with their
				// tenant.
				cmd.CommandText = @"CREATE TABLE IF NOT EXISTS EntraDeviceCache (DEVID INTEGER PRIMARY KEY AUTOINCREMENT, " +
					@"TenantID INTEGER NOT NULL, DeviceID VARCHAR(1000) NOT NULL, " +
					@"DisplayName VARCHAR(1000) NOT NULL, DeviceStatus INTEGER NOT NULL, " +
					@"FOREIGN KEY (TenantID) REFERENCES EntraTenant (TID) ON DELETE CASCADE, " +
					@"UNIQUE(TenantID, DeviceID) ); ";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Update table structure
		/// </summary>
		/// <param name="connection">Connection</param>
		/// <param name="currentVersion">Current version of this table</param>
		/// <param name="newVersion">New version for this table</param>
		public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion) {
			//CreateTable has everything so no update needed at this time for this table
		}

		/// <summary>
		/// Add device
		/// </summary>
		/// <param name="tenantDbId">Associated tenant</param>
		/// <param name="deviceId">Device ID</param>
		/// <param name="displayName">Device display name</param>
		/// <returns>Outcome</returns>
		public static bool AddDevice(long tenantDbId, string deviceId, string displayName) {
			using (SQLiteConnection sql = DatabaseSettings.GetConnection(false))
			using (SQLiteCommand cmd = new SQLiteCommand(sql)) {
				cmd.CommandText = "INSERT INTO EntraDeviceCache (TenantID, DeviceID, DisplayName, DeviceStatus) " +
					"VALUES ($tenantid, $deviceid, $displayname, 0)";
				cmd.Parameters.AddWithValue("$tenantid", tenantDbId);
				cmd.Parameters.AddWithValue("$deviceid", deviceId);
				cmd.Parameters.AddWithValue("$displayname", displayName);

				if (cmd.ExecuteNonQuery() > 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Mark device for deletion
		/// </summary>
		/// <param name="deviceId">Device</param>
		/// <returns>Outcome</returns>
		public static bool MarkDeviceForDeletion(long deviceId) {
			using (SQLiteConnection sql = DatabaseSettings.GetConnection(false))
			using (SQLiteCommand cmd = new SQLiteCommand(sql)) {
				// The parameter is matched against DEVID, the row key, not the DeviceID text from
				// the cloud directory. Marking an already-marked row still counts as one changed
				// row and returns true.
				cmd.CommandText = "UPDATE EntraDeviceCache SET DeviceStatus = $stattbd WHERE DEVID = $deviceid";
				cmd.Parameters.AddWithValue("$deviceid", deviceId);
				cmd.Parameters.AddWithValue("$stattbd", (int)DeviceStatusValue.ToBeDeleted);

				if (cmd.ExecuteNonQuery() > 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Finalize deletions
		/// </summary>
		public static void FinalizeDeletion() {
			using (SQLiteConnection sql = DatabaseSettings.GetConnection(false))
			using (SQLiteCommand cmd = new SQLiteCommand(sql)) {
				// Removes every marked row for all tenants in one statement, so marking and
				// purging are separate steps that can be batched.
				cmd.CommandText = "DELETE FROM EntraDeviceCache WHERE DeviceStatus = $stattbd";
				cmd.Parameters.AddWithValue("$stattbd", (int)DeviceStatusValue.ToBeDeleted);
				cmd.ExecuteNonQuery();
			}
		}
	}
}
