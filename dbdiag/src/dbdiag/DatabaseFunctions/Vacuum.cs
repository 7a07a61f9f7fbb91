/*
 * Compacts a database file with SQLite's VACUUM statement, which rebuilds the file from its own
 * contents. ParseArgs picks up the optional filename, and RunTask executes the statement, printing
 * the outcome and returning 0 on success or -1 when execution throws.
 */
using System;
using System.Data.SQLite;

namespace dbdiag.DatabaseFunctions
{
    class Vacuum : FunctionDefinitionBase
    {
        private string dbFileName;

        public override string Name => "Vacuum";
        public override string Description => "Creates a new database, copies all data, rebuilds indexes, then replaces the original file.";
        public override string CmdLine => "vacuum";
        public override string Help => $"Usage: " +
            $"{Environment.NewLine}" +
            $"  dbdiag.exe vacuum [<filename>]" +
            $"{Environment.NewLine}" +
            $"{Environment.NewLine}" +
            $"If no filename is provided, this will vacuum the index of the default OVERLAPS database.";

        public override void ParseArgs(string[] args)
        {
            // Only the second argument is used as the file name; otherwise null is passed on to
            // GetConnection.
            if (args.Length > 1)
                dbFileName = args[1];
        }

        public override int RunTask()
        {
            using (SQLiteConnection conn = DBHandler.GetConnection(dbFileName))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "VACUUM;";
                    // Only the statement's execution is inside the try. An exception from
                    // GetConnection or from the command constructor reaches the caller instead of
                    // becoming -1.
                    try
                    {
                        cmd.ExecuteNonQuery();

                        Console.WriteLine($"Finished vacuuming database.");

                        return 0;
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine($"Failed to vacuum database: {exc.Message}");

                        return -1;
                    }
                }
            }
        }
    }
}
