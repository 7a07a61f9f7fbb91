/*
 * Scans a text log for lines containing known problem phrases, currently just a database-locked
 * message. It prints each matching line and fails the test when any is found. ParseArgs takes the
 * file from the first argument or falls back to a fixed log file in the machine-wide application
 * data folder, and RunTest then counts matches through SearchForKeyPhrases.
 */
using System;
using System.IO;

namespace dbdiag.DatabaseTests
{
	class LogFile : TestDefinitionBase
	{
		private string logFile = null;

		public override string Name => "Log File Scan";

		public override string Description => "Scans the OVERLAPS log file for common problems.";

		public override string CmdLine => "logscan";

		public override string Help => "Usage:" + Environment.NewLine + "dbdiag.exe logscan [<log file location (optional)>]";

		public override void ParseArgs(string[] args)
		{
			if ((args != null) && (args.Length > 1))
				logFile = args[1];

			if (string.IsNullOrWhiteSpace(logFile))
				logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "overlaps.log");
		}

		/// <summary>
		/// A missing log counts as Failed, while read errors on an existing file count as Error.
		/// </summary>
		public override TestResult RunTest()
		{
			if (!File.Exists(logFile))
			{
				Console.WriteLine("Log file not found: {0}", logFile);
				return TestResult.Failed;
			}

			int numLines;
			try
			{
				numLines = SearchForKeyPhrases(logFile, "Database is locked");
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Console.WriteLine("Unable to read log file {0}: {1}", logFile, ex.Message);
				return TestResult.Error;
			}

			if (numLines == 0)
			{
				Console.WriteLine("No problems found in the log file.");
				return TestResult.Success;
			}
			else
			{
				Console.WriteLine("Found {0} lines which should be investigated.", numLines);
				return TestResult.Failed;
			}
		}

		/// <summary>
		/// Adds one for each phrase found in a line, so a line holding two different phrases adds
		/// 2. Matching ignores case; for example, DATABASE IS LOCKED also counts.
		/// </summary>
		private int SearchForKeyPhrases(string filePath, params string[] keyPhrases)
		{
			int occurrences = 0;

			// FileShare.ReadWrite lets the log be opened while another process still has it open
			// for writing.
			using (StreamReader reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					foreach (string keyPhrase in keyPhrases)
					{
						if (line.IndexOf(keyPhrase, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							Console.WriteLine(line);
							occurrences++;
						}
					}
				}
			}
			return occurrences;
		}
	}
}
