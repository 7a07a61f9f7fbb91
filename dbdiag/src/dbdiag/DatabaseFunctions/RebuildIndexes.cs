/*
 * Runs a single SQLite REINDEX over a database file chosen on the command line: ParseArgs picks up
 * the optional filename, then RunTask opens the connection, executes the statement and returns 0,
 * or prints the error and returns -1.
 */
using System;
using System.Data.SQLite;

namespace dbdiag.DatabaseFunctions
{
    class RebuildIndexes : FunctionDefinitionBase
    {
        private string dbFileName;

        public override string Name => "Rebuild Indexes";
        public override string Description => "Rebuilds all indexes in a given SQLite database file.";
        public override string CmdLine => "rebuildindex";
        public override string Help => $"Usage: " +
            $"{Environment.NewLine}" +
            $"  dbdiag rebuildindex [<filename>]" +
            $"{Environment.NewLine}" +
            $"{Environment.NewLine}" +
            $"If no filename is provided, this will rebuild the index of the default OVERLAPS database.";

        public override void ParseArgs(string[] args)
        {
            // args[0] is not read here. Only the second argument, if present, becomes the file
            // name, and any further arguments are ignored. With fewer than two arguments
            // dbFileName stays null and is passed to GetConnection as it is.
            if (args.Length > 1)
                dbFileName = args[1];
        }

        public override int RunTask()
        {
            using (SQLiteConnection conn = DBHandler.GetConnection(dbFileName))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "REINDEX;";
                    try
                    {
                        cmd.ExecuteNonQuery();

                        Console.WriteLine($"Finished rebuilding indexes.");

                        return 0;
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine($"Failed to reindex database: {exc.Message}");

                        return -1;
                    }
                }
            }
        }
    }
}
