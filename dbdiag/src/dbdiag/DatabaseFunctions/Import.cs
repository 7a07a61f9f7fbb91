using System;
using System.Data.SQLite;
using System.IO;

namespace dbdiag.DatabaseFunctions
{
	/// <summary>
	/// Rebuilds a database by running an exported SQL file one statement at a time.
	/// </summary>
	class Import : FunctionDefinitionBase
	{
		private string sourceFile;
		private string destinationFile;

		public override string Name => "Import";

		public override string Description => "Creates a new database using information stored in a text SQL file.";

		public override string CmdLine => "import";

		public override string Help => "Usage: " + Environment.NewLine +
			"  dbdiag.exe import /source <source> /destination <destination>" + Environment.NewLine + Environment.NewLine +
			"Example: " + Environment.NewLine +
			"  dbdiag.exe import /source export.sql /destination overlaps.sqlite";

		/// <summary>
		/// Same switch handling as Export: index 0 is the command name, and a switch counts only
		/// when a value follows it.
		/// </summary>
		public override void ParseArgs(string[] args)
		{
			if ((args == null) || (args.Length == 0))
				return;

			for (int i = 0; i < args.Length; i++)
			{
				if ((args[i] == "/source") && (i < (args.Length - 1)))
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
		/// Returns 0 on success. -1 to -3 mean bad arguments or a missing script, -4 means the old
		/// destination could not be deleted, -5 means the script lacks the expected first line, and
		/// -6 means a failure while creating or filling the database.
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

			// The old destination is removed first because the file is created fresh below; once
			// deleted, it stays gone even if the import later fails.
			if (File.Exists(destinationFile))
			{
				try
				{
					File.Delete(destinationFile);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to overwrite the destination file: {0}", ex.Message);
					return -4;
				}
			}

			var lines = File.ReadAllLines(sourceFile);
			if ((lines == null) || (lines.Length == 0) || (string.Compare(lines[0], "PRAGMA foreign_keys=OFF;", true) != 0))
			{
				Console.WriteLine("Invalid SQL file.");
				return -5;
			}

			try
			{
				// GetConnection refuses paths with no existing file, so an empty database file has
				// to be created first.
				SQLiteConnection.CreateFile(destinationFile);
				using (var connection = DBHandler.GetConnection(destinationFile))
				{
					try
					{
						using (var cmd = connection.CreateCommand())
						{
							// A trailing block of lines with no closing semicolon is never
							// executed.
							string statement = "";
							foreach (var line in lines)
							{
								// Lines are gathered until one ends the statement with a
								// semicolon, since a table's CREATE text may span lines.
								statement += line + Environment.NewLine;
								if (!line.EndsWith(";"))
									continue;
								cmd.CommandText = statement;
								cmd.ExecuteNonQuery();
								statement = "";
							}
						}
					}
					catch(Exception ex)
					{
						Console.WriteLine("Exception during import: {0}", ex.Message);
						// Rethrown after the finally block closes the connection, so the outer
						// handler can delete the partial database and return -6.
						throw;
					}
					finally
					{
						connection.Close();
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception importing data: {0}", ex.Message);
				if (File.Exists(destinationFile))
					File.Delete(destinationFile);
				return -6;
			}

			return 0;
		}
	}
}
