using System;

namespace dbdiag.DatabaseTests
{
	class IntegrityCheck : TestDefinitionBase
	{
		private string dbFileName;

		public override string Name => "Integrity Check";

		public override string Description => "Checks an SQLite database integrity for problems.";

		public override string CmdLine => "integrity";

		public override string Help => "Usage:" + Environment.NewLine + "dbdiag.exe integrity [<database.sqlite (optional)>]";

		/// <summary>
		/// args[1], when present, names the database; otherwise the field stays null and DBHandler
		/// uses its default file.
		/// </summary>
		public override void ParseArgs(string[] args)
		{
			if (args.Length > 1)
				dbFileName = args[1];
		}

		public override TestResult RunTest()
		{
			using (var connection = DBHandler.GetConnection(dbFileName))
			using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
			{
				cmd.CommandText = "PRAGMA integrity_check;";

				try
				{
					// ExecuteScalar reads only the first row, which is ok for a sound database or
					// otherwise the first reported problem.
					string result = cmd.ExecuteScalar() as string;
					Console.WriteLine("Finished integrity check, result: {0}.", result);
					if (string.Compare(result, "ok", true) == 0)
						return TestResult.Success;
					else
						return TestResult.Failed;
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to vacuum database: {0}", ex.Message);
					return TestResult.Error;
				}
			}
		}
	}
}
