/*
 * Stores each domain's domain controllers in a SQLite table and keeps that list in step with a
 * freshly discovered set. RefreshDomainControllers first flags every stored row of the domain as
 * Updating. It then inserts or updates each supplied controller, which clears that flag, and
 * finally deletes the rows still flagged. Each database method opens its own connection through
 * DatabaseSettings.GetConnection, so these steps don't share a transaction. Rows are read back
 * sorted by server name, or one server name is picked at random after filtering on the read-only
 * and global catalog bits.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
	[common.DatabaseAttr(2, 2)]
	public class ADDomainController : common.IDatabaseTable
	{
		/// <summary>
		/// Values combine bitwise: for example, Enabled | GlobalCatalog is stored as 5. Updating is
		/// a transient marker that only the refresh cycle sets and clears.
		/// </summary>
		[Flags]
		public enum DomainControllerStatus
		{
			Enabled = 1,
			ReadOnly = 2,
			GlobalCatalog = 4,
			Updating = 8
		}

		/// <summary>
		/// Assigned only when a row is read back by GetDomainControllers; Insert does not fill it
		/// in.
		/// </summary>
		public long DCID {
			get;
			private set;
		}

		public string ServerName {
			get;
			set;
		}

		public string SiteName {
			get;
			set;
		}

		public DomainControllerStatus Status {
			get;
			set;
		}

		public override string ToString()
		{
			return string.Format("({0}, Site: {1}, Status: {2})",
				this.ServerName, this.SiteName, this.Status);
		}

		public void CreateTable(SQLiteConnection connection)
		{
			// create table
			using (var cmd = new SQLiteCommand(connection))
			{
				// Every query below filters on DomainID, which is why the index on that column is
				// created with the table.
				cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ADDomainController (
	DCID INTEGER PRIMARY KEY AUTOINCREMENT,
	DomainID INTEGER NOT NULL,
	ServerName VARCHAR(1000) NOT NULL,
	SiteName VARCHAR(1000) NOT NULL,
	Status INTEGER NOT NULL,
	FOREIGN KEY (DomainID) REFERENCES ADDomain (DomainID)
		ON DELETE CASCADE
);
CREATE INDEX idx_addc_domainid ON ADDomainController(DomainID);";
				cmd.ExecuteNonQuery();
			}
		}

		public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
		{
			// Only a table older than version 2 lacks the index, so only that case adds it.
			if (currentVersion < 2)
			{
				using (var cmd = new SQLiteCommand(connection))
				{
					cmd.CommandText = "CREATE INDEX idx_addc_domainid ON ADDomainController(DomainID)";
					cmd.ExecuteNonQuery();
				}
			}
		}

		public static void RefreshDomainControllers(long domainId, IReadOnlyList<ADDomainController> domainControllers)
		{
			// set existing entries of that domain to updating
			SetUpdatingStatus(domainId);

			// add new or update existing
			foreach (var dc in domainControllers)
			{
				// ServerName identifies a controller within a domain, so a name already stored for
				// this domain is updated in place rather than inserted again.
				if (DomainControllerExists(domainId, dc.ServerName))
					dc.Update(domainId);
				else
					dc.Insert(domainId);
			}

			// remove non existing (that hasn't been updated)
			RemoveNonUpdated(domainId);
		}

		private static bool DomainControllerExists(long domainId, string name)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				cmd.CommandText = "SELECT COUNT(DCID) FROM ADDomainController WHERE DomainID = $domainId AND ServerName = $serverName";
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$serverName", name);

				// SQLite returns COUNT as a 64-bit integer, which is why the result is unboxed as
				// long.
				return ((long)cmd.ExecuteScalar() > 0);
			}
		}

		/// <returns>Success</returns>
		public bool Insert(long domainId)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				cmd.CommandText = "INSERT INTO ADDomainController (DomainID, ServerName, SiteName, Status) VALUES ($domainId, $name, $siteName, $status)";
				// The flag is cleared on this instance, which also changes the caller's object, so
				// the new row is not deleted by RemoveNonUpdated.
				this.Status &= ~DomainControllerStatus.Updating;
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$name", this.ServerName);
				cmd.Parameters.AddWithValue("$siteName", this.SiteName);
				cmd.Parameters.AddWithValue("$status", this.Status);

				return cmd.ExecuteNonQuery() > 0;
			}
		}

		/// <returns>Success</returns>
		public bool Update(long domainId)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				// The Status property is never written here: the stored bits are kept and only
				// Updating is cleared, so 13 (Enabled|GlobalCatalog|Updating) becomes 5. Returns
				// false when no row matches the domain and name.
				cmd.CommandText = "UPDATE ADDomainController SET SiteName = $siteName, Status = Status & ~$updating WHERE DomainID = $domainId AND ServerName = $serverName";
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$serverName", this.ServerName);
				cmd.Parameters.AddWithValue("$siteName", this.SiteName);
				cmd.Parameters.AddWithValue("$updating", (long)DomainControllerStatus.Updating);

				return cmd.ExecuteNonQuery() > 0;
			}
		}

		private static void SetUpdatingStatus(long domainId)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				// The bitwise OR adds bit 8 and keeps the other bits, so a stored status of 3
				// becomes 11.
				cmd.CommandText = "UPDATE ADDomainController SET Status = (Status | $updating) WHERE DomainID = $domainId";
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$updating", DomainControllerStatus.Updating);

				cmd.ExecuteNonQuery();
			}
		}

		private static void RemoveNonUpdated(long domainId)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				// Rows still carrying Updating were not in the refreshed list. An empty list
				// therefore removes every controller of the domain.
				cmd.CommandText = "DELETE FROM ADDomainController WHERE DomainID = $domainId AND (Status & $updating) = $updating";
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$updating", DomainControllerStatus.Updating);

				cmd.ExecuteNonQuery();
			}
		}

		public static IReadOnlyList<ADDomainController> GetDomainControllers(long domainId)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				cmd.CommandText = "SELECT DCID, ServerName, SiteName, Status FROM ADDomainController WHERE DomainID = $domainId ORDER BY ServerName ASC";
				cmd.Parameters.AddWithValue("$domainId", domainId);

				using (var rd = new common.SQLiteDataReaderEx(cmd.ExecuteReader()))
				{
					var controllers = new List<ADDomainController>();
					while (rd.Read())
					{
						controllers.Add(
							new ADDomainController() {
								DCID = rd.SafeGetInt64("DCID"),
								ServerName = rd.SafeGetString("ServerName"),
								SiteName = rd.SafeGetString("SiteName"),
								Status = (DomainControllerStatus)rd.SafeGetInt64("Status")
							});
					}

					return controllers;
				}
			}
		}

		public static string GetRandomDomainController(long domainId, bool includeReadOnly, bool globalCatalogRequired)
		{
			using (var dbc = common.DatabaseSettings.GetConnection())
			using (var cmd = new SQLiteCommand(dbc))
			{
				// When includeReadOnly is true, the read-only test is skipped. When
				// globalCatalogRequired is true, the GlobalCatalog bit must be set. RANDOM with
				// LIMIT 0,1 picks one of the remaining rows.
				cmd.CommandText = @"SELECT ServerName FROM ADDomainController
WHERE DomainID = $domainId
	AND (
		$includeReadOnly = 1
		OR (Status & $statReadonly) = 0
		)
	AND (
		$globalCat = 0
		OR (Status & $statGlobalCat) = $statGlobalCat
		)
ORDER BY RANDOM()
LIMIT 0,1";
				cmd.Parameters.AddWithValue("$domainId", domainId);
				cmd.Parameters.AddWithValue("$includeReadOnly", includeReadOnly);
				cmd.Parameters.AddWithValue("$statReadonly", DomainControllerStatus.ReadOnly);
				cmd.Parameters.AddWithValue("$globalCat", globalCatalogRequired);
				cmd.Parameters.AddWithValue("$statGlobalCat", DomainControllerStatus.GlobalCatalog);

				// With no matching row, ExecuteScalar yields no string, so the method returns
				// null.
				return cmd.ExecuteScalar() as string;
			}
		}
	}
}
