/*
 * Checks that the default database can be written and read back. It stores a random number under a
 * fixed key in SystemSettings, reads it again and then deletes the row. Zero rows changed by the
 * write, or a different value on the read, gives Failed; any exception gives Error.
 */
using System;
using System.Data.SQLite;

namespace dbdiag.DatabaseTests
{
	class ReadWrite : TestDefinitionBase
	{
		public override string Name => "Read/Write Test";

		public override string Description => "Attempts a read and write test on the OVERLAPS database file.";

		public override string CmdLine => "readwrite";

		public override string Help => "Usage:" + Environment.NewLine + "dbdiag.exe readwrite";

		public override void ParseArgs(string[] args)
		{
			
		}

		public override TestResult RunTest()
		{
			using (SQLiteConnection conn = DBHandler.GetConnection(null))
			{
				try
				{
					using (SQLiteCommand cmd = new SQLiteCommand(conn))
					{
						cmd.CommandText = "INSERT OR REPLACE INTO SystemSettings (Key, Category, IValue, VarType) VALUES ('testwrite', 'tests', $iv, 0);";
						var rand = new Random();
						// Random.Next returns a non-negative int. It is widened to long so it
						// compares directly with the Int64 that SQLite returns for the stored
						// integer.
						long value = rand.Next();
						cmd.Parameters.AddWithValue("$iv", value);
						if (cmd.ExecuteNonQuery() == 0)
						{
							Console.WriteLine("Failed write test.");
							return TestResult.Failed;
						}

						Console.WriteLine("Write test succeeded.");

						cmd.CommandText = "SELECT IValue FROM SystemSettings WHERE Key = 'testwrite'";
						cmd.Parameters.Clear();
						var writeResult = cmd.ExecuteScalar();
						TestResult readResult = TestResult.Success;
						// If no row comes back or its value is NULL, no comparison is made and the
						// result stays Success.
						if (writeResult != null && writeResult != DBNull.Value)
						{
							if ((long)writeResult != value)
							{
								Console.WriteLine("Failed read test.");
								readResult = TestResult.Failed;
							}
							else
							{
								Console.WriteLine("Read test succeeded.");
							}
						}

						// The test row is removed on both the matching and the mismatching path
						// before returning; an exception skips this step.
						cmd.CommandText = "DELETE FROM SystemSettings WHERE Key = 'testwrite'";
						cmd.ExecuteNonQuery();
						return readResult;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed read/write test: {0}", ex.Message);
					return TestResult.Error;
				}

			}
		}
	}
}
