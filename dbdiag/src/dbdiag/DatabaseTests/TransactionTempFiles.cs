/*
 * Lists files whose names start with etilqs_ in the temporary folder given by Path.GetTempPath. It
 * reports Failed when any exist, Success when none do, and Error when the folder cannot be read.
 */
using System;
using System.Linq;
using System.IO;

namespace dbdiag.DatabaseTests
{
	/// <summary>
	/// Lists etilqs_* temporary files in the system temp folder; any present makes the test fail.
	/// </summary>
	class TransactionTempFiles : TestDefinitionBase
	{
		public override string Name => "Transaction Temp Scan";

		public override string Description => "Scans for a build up of transaction log files.";

		public override string CmdLine => "transact";

		public override string Help => "This test will search for \"etilqs_*\" files in common locations which can build up if a database is experiencing locking issues." + Environment.NewLine + Environment.NewLine + "Usage:" + Environment.NewLine + "dbdiag.exe transact";

		public override void ParseArgs(string[] args)
		{
		}

		public override TestResult RunTest()
		{
			try
			{
				Console.WriteLine("Scanning System Temp Directory:");
				// Only the top level of the folder is searched, not its subfolders. ToList never
				// returns null, so an empty list alone decides Success.
				var tempFiles = Directory.EnumerateFiles(Path.GetTempPath(), "etilqs_*").ToList();
				if ((tempFiles == null) || (tempFiles.Count == 0))
				{
					Console.WriteLine("No temporary transaction files found.");
					return TestDefinitionBase.TestResult.Success;
				}

				foreach (string file in tempFiles)
					Console.WriteLine(file);
				Console.WriteLine(" ");
				Console.WriteLine("Found one or more temp files, this could indicate a problem with the database.");
				return TestDefinitionBase.TestResult.Failed;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Exception running scan: {0}", ex.Message);
				return TestResult.Error;
			}
		}
	}
}
