/*
 * Opens SQLite connections for the rest of the tool and answers schema questions about an already
 * open connection. GetConnection builds its connection string through GetConnectionString, which
 * falls back to a fixed file under the machine-wide application data folder when no filename is
 * given and requires the file to exist already. The static UseMemoryForTemp flag is shared process
 * state that is read each time a connection string is built, so it must be set before
 * GetConnection to take effect. Each existence check runs one parameterized query and turns its
 * first row into a bool.
 */
using System;
using System.Linq;
using System.IO;
using System.Data.SQLite;

namespace dbdiag
{
	internal static class DBHandler
	{
		/// <summary>
		/// Defaults to false, so the plain connection string is used unless a caller sets the
		/// property first.
		/// </summary>
		private static bool useMemoryForTemp;

		public static bool UseMemoryForTemp
		{
			get { return DBHandler.useMemoryForTemp; }
			set { DBHandler.useMemoryForTemp = value; }
		}

		/// <summary>
		/// Builds the default database path from the machine-wide application data folder, two
		/// fixed subfolders and a fixed file name.
		/// </summary>
		private static string GetDatabaseFilename()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "overlaps.sqlite");
		}

		/// <summary>
		/// Null, empty or whitespace input falls back to the default path. A path with no existing
		/// file throws FileNotFoundException, so this never creates a database. Both strings enable
		/// pooling with up to 100 connections and differ only in the temp_store setting appended
		/// when UseMemoryForTemp is true.
		/// </summary>
		private static string GetConnectionString(string filename = null)
		{
			string dbFilename = filename;
			if (string.IsNullOrWhiteSpace(dbFilename))
			{
				dbFilename = DBHandler.GetDatabaseFilename();
				if (string.IsNullOrWhiteSpace(dbFilename))
					throw new NullReferenceException("Database filename cannot be null.");
			}

			if (!File.Exists(dbFilename))
				throw new FileNotFoundException(string.Format("Database file '{0}' could not be found.", dbFilename));

			if (UseMemoryForTemp)
				return string.Format("Data Source={0};Version=3;Foreign Keys=true;Pooling=True;Max Pool Size=100;PRAGMA temp_store = MEMORY;", dbFilename);
			else
				return string.Format("Data Source={0};Version=3;Foreign Keys=true;Pooling=True;Max Pool Size=100;", dbFilename);
		}

		/// <summary>
		/// The returned connection is already open, and the caller owns and must dispose it.
		/// Foreign key enforcement is switched on for each connection right after it opens.
		/// </summary>
		public static SQLiteConnection GetConnection(string filename = null)
		{
			SQLiteConnection connection = new SQLiteConnection(GetConnectionString(filename));
			connection.Open();
			// System.Data.SQLite 2.x on the system's libsqlite3 ignores "Foreign Keys=true" in the string.
			using (SQLiteCommand pragma = new SQLiteCommand("PRAGMA foreign_keys = ON", connection)) pragma.ExecuteNonQuery();
			return connection;
		}

		/// <summary>
		/// Returns true when sqlite_master holds at least one table entry with exactly this name; a
		/// view or index with the same name does not count.
		/// </summary>
		public static bool TableExists(SQLiteConnection connection, string tableName)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(connection))
			{
				cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name = $table";
				cmd.Parameters.AddWithValue("$table", tableName);

				using (SQLiteDataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
						return true;
					else
						return false;
				}
			}
		}

		public static bool ColumnExists(SQLiteConnection connection, string tableName, string columnName)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(connection))
			{
				cmd.CommandText = "SELECT count(*) FROM pragma_table_info($tableName) WHERE name = $columnName";
				cmd.Parameters.AddWithValue("$tableName", tableName);
				cmd.Parameters.AddWithValue("$columnName", columnName);

				using (zentenix.lapsui.db.common.SQLiteDataReaderEx reader = new zentenix.lapsui.db.common.SQLiteDataReaderEx(cmd.ExecuteReader()))
				{
					if (reader.Read())
						return (reader.SafeGetInt64(0) > 0);
					else
						return false;
				}
			}
		}

		public static bool ForeignKeyExists(SQLiteConnection connection, string tableName, string fromColumnName)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(connection))
			{
				// "from" is quoted because FROM is an SQL keyword; this column holds the child
				// column of each foreign key declared on tableName.
				cmd.CommandText = "SELECT count(*) FROM pragma_foreign_key_list($tableName) WHERE \"from\" = $columnName";
				cmd.Parameters.AddWithValue("$tableName", tableName);
				cmd.Parameters.AddWithValue("$columnName", fromColumnName);

				using (zentenix.lapsui.db.common.SQLiteDataReaderEx reader = new zentenix.lapsui.db.common.SQLiteDataReaderEx(cmd.ExecuteReader()))
				{
					if (reader.Read())
						return (reader.SafeGetInt64(0) > 0);
					else
						return false;
				}
			}
		}
	}
}
