/*
 * Dumps an SQLite database into one SQL text file that Import can replay to rebuild it. RunTask
 * opens the source through DBHandler, reads the table, index, trigger and view definitions with
 * GetDatabaseSchema, and writes them inside a single transaction. Each table's CREATE statement is
 * followed by its rows from GetInsertRows, then come the saved AUTOINCREMENT counters, then
 * indexes, views and triggers. GetInsertRows relies on GetTableColumnInfo for column order and
 * declared types, and it formats every value as a literal that fits on one line. The whole script
 * is built in memory and written only after every table succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.IO;

namespace dbdiag.DatabaseFunctions
{
	/// <summary>
	/// Writes the schema and data as SQL that Import runs one statement at a time, ending each at
	/// the first line that ends with a semicolon.
	/// </summary>
	class Export : FunctionDefinitionBase
	{
		/// <summary>
		/// Both paths are set by ParseArgs and checked by RunTask; each stays null if its switch is
		/// absent.
		/// </summary>
		private string sourceFile;
		private string destinationFile;

		public override string Name => "Export";

		public override string Description => "Exports all data from an SQLite database to an SQL text file.";

		public override string CmdLine => "export";

		public override string Help => "Usage: " + Environment.NewLine +
			"  dbdiag.exe export /source <source> /destination <destination>" + Environment.NewLine + Environment.NewLine +
			"Example: " + Environment.NewLine +
			"  dbdiag.exe export /source overlaps.sqlite /destination export.sql";

		/// <summary>
		/// args holds the whole command line, with the command name at index 0. A switch is taken
		/// only when a value follows it, so a trailing /source is ignored, and a repeated switch
		/// keeps its last value.
		/// </summary>
		public override void ParseArgs(string[] args)
		{
			if ((args == null) || (args.Length == 0))
				return;

			for (int i=0; i<args.Length; i++)
			{
				if ((args[i] == "/source") && (i < (args.Length-1)))
				{
					sourceFile = args[i + 1];
				}
				else if ((args[i] == "/destination") && (i < (args.Length - 1)))
				{
					destinationFile = args[i + 1];
				}
			}
		}

		/// <summary>
		/// Returns 0 on success. It returns -1 for a missing source name or a table whose rows
		/// could not be exported, -2 for a missing destination and -3 for a source file that does
		/// not exist.
		/// </summary>
		public override int RunTask()
		{
			if (string.IsNullOrWhiteSpace(sourceFile))
			{
				Console.WriteLine("No source file specified.");
				return -1;
			}
			if (string.IsNullOrWhiteSpace(destinationFile))
			{
				Console.WriteLine("No destination file specified.");
				return -2;
			}

			if (!File.Exists(sourceFile))
			{
				Console.WriteLine("Source file not found: {0}", sourceFile);
				return -3;
			}

			using (var connection = DBHandler.GetConnection(sourceFile))
			{
				SetWritableSchema(connection, true);
				var tables = GetDatabaseSchema(connection, DatabaseSchema.EntryType.Table);
				var indices = GetDatabaseSchema(connection, DatabaseSchema.EntryType.Index);
				var triggers = GetDatabaseSchema(connection, DatabaseSchema.EntryType.Trigger);
				var views = GetDatabaseSchema(connection, DatabaseSchema.EntryType.View);

				StringBuilder sb = new StringBuilder();
				// Import rejects any file whose first line is not exactly this statement (ignoring
				// case), so it must stay the first line written.
				sb.AppendLine("PRAGMA foreign_keys=OFF;");
				sb.AppendLine("BEGIN TRANSACTION;");

				// Tables come in sqlite_schema rowid order, and each CREATE is immediately
				// followed by that table's INSERT lines.
				foreach (var item in tables)
				{
					sb.AppendLine(item.SQL);
					if (!GetInsertRows(sb, connection, item.Name))
					{
						Console.WriteLine("Failed to export data for table: " + item.Name + ".");
						return -1;
					}
				}

				// AUTOINCREMENT counters are restored after all inserts so they hold the source
				// values instead of values raised by the inserted rows. A database with no
				// AUTOINCREMENT table has no sqlite_sequence, and the import would fail on it.
				if (SequenceTableExists(connection))
					sb.AppendLine("DELETE FROM sqlite_sequence;");
				foreach (var item in tables)
				{
					// Sequence is -1 for a table with no sqlite_sequence row. For example, a table
					// named Log with a counter of 42 produces INSERT INTO sqlite_sequence
					// VALUES('Log',42);.
					if (item.Sequence >= 0)
					{
						sb.AppendLine($"INSERT INTO sqlite_sequence VALUES('{item.Name}',{item.Sequence});");
					}
				}

				// Indexes, views and triggers are written after all the data, so triggers do not
				// fire during the inserts and indexes are built over the finished tables.
				foreach (var item in indices)
					sb.AppendLine(item.SQL);
				foreach (var item in views)
					sb.AppendLine(item.SQL);
				foreach (var item in triggers)
					sb.AppendLine(item.SQL);

				sb.AppendLine("COMMIT;");
				SetWritableSchema(connection, false);
				// The script is written in one call only after every table is dumped; a failed
				// table returns earlier and leaves the destination untouched.
				File.WriteAllText(destinationFile, sb.ToString());
			}

			return 0;
		}

		private void SetWritableSchema(SQLiteConnection connection, bool writable)
		{
			using (SQLiteCommand cmd = connection.CreateCommand())
			{
				if (writable)
					cmd.CommandText = "PRAGMA writable_schema=ON;";
				else
					cmd.CommandText = "PRAGMA writable_schema=OFF;";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Checks sqlite_schema instead of querying sqlite_sequence directly, because SQLite
		/// creates that table only once some table uses AUTOINCREMENT.
		/// </summary>
		private static bool SequenceTableExists(SQLiteConnection connection)
		{
			using (SQLiteCommand cmd = connection.CreateCommand())
			{
				cmd.CommandText = "SELECT count(*) FROM sqlite_schema WHERE type = 'table' AND name = 'sqlite_sequence';";
				return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
			}
		}

		/// <summary>
		/// One schema entry. Name and SQL come from sqlite_schema, with a terminating semicolon
		/// added to SQL, and Sequence holds the AUTOINCREMENT counter or -1 when there is none.
		/// </summary>
		struct DatabaseSchema
		{
			public string Name;
			public EntryType Type;
			public string SQL;
			public long Sequence;

			public enum EntryType
			{
				Table = 0,
				Index = 1,
				View = 2,
				Trigger = 3
			}
		}

		struct TableColumnInfo
		{
			public string Name;
			public string Type;
			public bool NotNull;
			public bool PrimaryKey;
		}

		/// <summary>
		/// Entries come back in rowid order. The boolean ORDER BY term sorts sqlite_sequence last,
		/// and the name check then drops it, so it is never exported as a CREATE statement. Entries
		/// with NULL sql, such as automatic indexes, are excluded. On any query failure the error
		/// is printed and null is returned.
		/// </summary>
		private IReadOnlyList<DatabaseSchema> GetDatabaseSchema(SQLiteConnection connection, DatabaseSchema.EntryType type)
		{
			using (SQLiteCommand cmd = connection.CreateCommand())
			{
				// The LEFT JOIN keeps tables that have no counter and gives them a NULL seq. When
				// sqlite_sequence is absent the join cannot run, so the second query supplies a
				// NULL fourth column instead.
				if ((type == DatabaseSchema.EntryType.Table) && SequenceTableExists(connection))
					cmd.CommandText = "SELECT s.name, s.type, s.sql, o.seq FROM sqlite_schema AS s LEFT JOIN sqlite_sequence AS o ON o.name = s.name WHERE s.type = $schematype AND s.sql NOT NULL ORDER BY tbl_name='sqlite_sequence', s.rowid";
				else
					cmd.CommandText = "SELECT name, type, sql, NULL FROM sqlite_schema WHERE type = $schematype AND sql NOT NULL ORDER BY tbl_name='sqlite_sequence', rowid";
				switch (type)
				{
					case DatabaseSchema.EntryType.Table:
						cmd.Parameters.AddWithValue("$schematype", "table");
						break;
					case DatabaseSchema.EntryType.Index:
						cmd.Parameters.AddWithValue("$schematype", "index");
						break;
					case DatabaseSchema.EntryType.View:
						cmd.Parameters.AddWithValue("$schematype", "view");
						break;
					case DatabaseSchema.EntryType.Trigger:
						cmd.Parameters.AddWithValue("$schematype", "trigger");
						break;
				}

				try
				{
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						var output = new List<DatabaseSchema>();
						while (reader.Read())
						{
							string name = reader.GetString(0);
							if (string.Compare(name, "sqlite_sequence", System.StringComparison.OrdinalIgnoreCase) != 0)
							{
								// The stored CREATE text gets a semicolon appended so that Import
								// can end the statement on its last line.
								string sql = reader.GetString(2) + ";";
								long sequence = -1;
								if (type == DatabaseSchema.EntryType.Table)
								{
									if (!reader.IsDBNull(3))
									{
										sequence = reader.GetInt64(3);
									}
								}
								output.Add(new DatabaseSchema() { Name = name, Type = type, SQL = sql, Sequence = sequence });
							}
						}

						return output;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Exception getting database schema: {0}", ex.Message);
					return null;
				}
			}
		}

		private IReadOnlyList<TableColumnInfo> GetTableColumnInfo(SQLiteConnection connection, string tableName)
		{
			try
			{
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					// The table name is inlined as a string literal with each single quote
					// doubled; for example, it's becomes 'it''s'.
					cmd.CommandText = "PRAGMA table_info('" + tableName.Replace("'", "''") + "');";

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						var output = new List<TableColumnInfo>();
						while (reader.Read())
						{
							output.Add(new TableColumnInfo()
							{
								Name = reader.GetString(1),
								Type = reader.GetString(2).ToUpperInvariant(),
								NotNull = reader.GetBoolean(3),
								PrimaryKey = reader.GetBoolean(5)
							});
						}

						return output;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception getting database table info: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Wraps a name in double quotes and doubles any inner double quote; for example, my"col
		/// becomes "my""col".
		/// </summary>
		private static string QuoteIdentifier(string identifier)
		{
			return "\"" + identifier.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Appends one INSERT line per row to sb. It prints the reason and returns false on a
		/// missing table definition, an unsupported column type or any read error. Rows already
		/// appended for that table stay in sb, but RunTask then abandons the whole export.
		/// </summary>
		private bool GetInsertRows(StringBuilder sb, SQLiteConnection connection, string tableName)
		{
			var columnInfo = GetTableColumnInfo(connection, tableName);
			if ((columnInfo == null) || (columnInfo.Count == 0))
				return false;

			// Order by primary key if exists
			string primaryKey = null;
			// Rows are ordered by the first column marked as part of the primary key. With a
			// composite key only that column sets the order, and a table without a key is read
			// without ORDER BY.
			foreach (var item in columnInfo)
			{
				if (item.PrimaryKey)
				{
					primaryKey = item.Name;
					break;
				}
			}

			try
			{
				using (SQLiteCommand cmd = connection.CreateCommand())
				{
					string columnsCSV = string.Join(", ", columnInfo.Select(column => QuoteIdentifier(column.Name)));
					cmd.CommandText = "SELECT " + columnsCSV + " FROM " + QuoteIdentifier(tableName);
					if (primaryKey != null)
						cmd.CommandText += " ORDER BY " + QuoteIdentifier(primaryKey) + " ASC";

					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							sb.Append("INSERT INTO " + tableName + " VALUES (");
							for (int i = 0; i < columnInfo.Count; i++)
							{
								try
								{
									if (i > 0)
										sb.Append(", ");

									// Types are matched by substring in this order, so INT wins
									// over the rest. BIGINT and INTEGER go to GetInt64,
									// VARCHAR(50) and NVARCHAR go to text, and only an exact
									// DATETIME is formatted as a date. A column with any other
									// declared type, or with none, such as BLOB, stops the export
									// for this table.
									if (reader.IsDBNull(i))
										sb.Append("NULL");
									else if (columnInfo[i].Type.Contains("INT"))
										sb.Append(reader.GetInt64(i));
									else if (columnInfo[i].Type.Contains("CHAR") || columnInfo[i].Type.Contains("CLOB") || columnInfo[i].Type.Contains("TEXT"))
									{
										string quotedstring = reader.GetString(i);
										if (quotedstring.Contains("'"))
											quotedstring = quotedstring.Replace("'", "''");

										// Line breaks are encoded as \r and \n markers and turned
										// back by replace() at import, keeping the statement on
										// one line, since Import ends a statement at a line's semicolon.
										if (quotedstring.Contains("\n"))
										{
											quotedstring = quotedstring.Replace("\r", "\\r");
											quotedstring = quotedstring.Replace("\n", "\\n");

											// Example: the value a, line feed, b becomes
											// replace(replace('a\nb', '\r', char(13)), '\n',
											// char(10)) with literal backslash markers, which
											// SQLite turns back into the real line break when the
											// INSERT runs.
											quotedstring = "replace(replace('" + quotedstring + "', '\\r', char(13)), '\\n', char(10))";
											sb.Append(quotedstring);
										}
										else
											sb.Append("'" + quotedstring + "'");
									}
									else if (columnInfo[i].Type == "DATETIME")
										sb.Append("'" + reader.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss") + "'");
									else if (columnInfo[i].Type.Contains("REAL") || columnInfo[i].Type.Contains("FLOA") || columnInfo[i].Type.Contains("DOUB"))
										sb.Append(reader.GetDouble(i).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
									else
									{
										Console.WriteLine("Unhandled type: {0} at {1}:{2}", columnInfo[i].Type, tableName, columnInfo[i].Name);
										return false;
									}
								}
								catch (Exception ex)
								{
									Console.WriteLine("Exception reading data. Table: " + tableName + ", Column: " + columnInfo[i].Name + ", Type: " + columnInfo[i].Type + ". " + ex.Message);
									return false;
								}
							}
							// Each INSERT ends with ); and a newline, so Import sees the statement
							// boundary at the end of this line.
							sb.Append(");" + Environment.NewLine);
						}
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception getting database data: {0}", ex.Message);
				Console.WriteLine(ex.StackTrace);
				return false;
			}
		}
	}
}
