/*
 * Loads the CSV file and turns each data row into a SelfServiceUser from its user and computer
 * columns. It then runs DataImporter with a Program instance as the progress sink. Afterwards it
 * lists users the directory did not find and, when computer checks failed, computers left without
 * a GUID. The exit code is 1 for usage or load errors, 0 for AllSucceeded and 2 for any other
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace impsscsv
{
    /// <summary>
    /// Console start: impsscsv file.csv [/sync]. Loads the file, imports it and prints the
    /// progress and the result. Without a header the user is the first column and the computer the
    /// second.
    /// </summary>
    class Program : IProgress<ProgressMsg>
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: impsscsv <file.csv> [/sync]");
                return 1;
            }

            CSVFile csv = new CSVFile();
            if (!csv.Load(args[0], null))
            {
                Console.WriteLine("Failed to read {0}: {1}", args[0], csv.LastError.Message);
                return 1;
            }

            // A negative column means the file did not name one, so the user falls back to column
            // 0 and the computer to column 1.
            int userColumn = csv.UserColumn < 0 ? 0 : csv.UserColumn;
            int computerColumn = csv.ComputerColumn < 0 ? 1 : csv.ComputerColumn;
            // ElementAtOrDefault gives null for a row that is too short, so a one-cell row yields
            // a user with a null computer.
            List<SelfServiceUser> users = (from r in csv.Rows.Skip(csv.IncludesHeader ? 1 : 0)
                                           select new SelfServiceUser { Username = r.Cells.ElementAtOrDefault(userColumn), Computer = r.Cells.ElementAtOrDefault(computerColumn) }).ToList();

            DataImporter importer = new DataImporter
            {
                ComputerIDType = csv.IdentifierType,
                SyncMode = args.Skip(1).Any(a => string.Compare(a, "/sync", true) == 0)
            };
            DataImporter.ImportResult result = importer.Import(users, new Program());

            foreach (SelfServiceUser user in users.Where(u => !u.FoundInActiveDirectory))
                Console.WriteLine("User not found: {0}", user.Username);
            // A computer counts as not found when its name is non-blank and the importer left
            // ComputerGUID null; users with a blank computer are never listed here.
            if (result == DataImporter.ImportResult.SomeComputerChecksFailed || result == DataImporter.ImportResult.AllComputerChecksFailed)
                foreach (SelfServiceUser user in users.Where(u => !string.IsNullOrWhiteSpace(u.Computer) && u.ComputerGUID == null))
                    Console.WriteLine("Computer not found: {0}", user.Computer);

            Console.WriteLine("Result: {0}", result);
            return result == DataImporter.ImportResult.AllSucceeded ? 0 : 2;
        }

        public void Report(ProgressMsg value)
        {
            // Format index 0 is Progress, 1 is Message and 2 is Maximum: progress 3 of 10 prints
            // "Reading (3/10)", and with no maximum it prints "Reading (3)".
            Console.WriteLine(value.Maximum > 0 ? "{1} ({0}/{2})" : "{1} ({0})", value.Progress, value.Message, value.Maximum);
        }
    }
}
