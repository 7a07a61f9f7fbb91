using System.Collections.Generic;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace zentenix.system.Data
{
    /// <summary>
    /// Rows map to properties by position, since there is no header row.
    /// </summary>
    public class CsvFile
    {
        /// <summary>
        /// Reads a CSV file into a class. Class should have properties that match
        /// the CSV file column titles (or whatever column to property mapping is desired).
        /// </summary>
        /// <typeparam name="T">Class.</typeparam>
        /// <param name="filename">Filename to load.</param>
        /// <returns>Returns a list of objects.</returns>
        public static IReadOnlyList<T> ParseCsvFile<T>(string filename)
        {
            CsvConfiguration csvRules = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture);
            csvRules.AllowComments = true;
            csvRules.TrimOptions = TrimOptions.Trim;
            // A row with fewer fields than properties leaves the remaining properties at their
            // defaults instead of throwing.
            csvRules.MissingFieldFound = null; // don't throw on missing fields

            // First line of CSV files are data, not headers.
            csvRules.HasHeaderRecord = false; // don't want to match header/property names
            csvRules.HeaderValidated = null;  // don't throw on header validations

            using (System.IO.StreamReader reader = new System.IO.StreamReader(filename))
            using (CsvReader csv = new CsvReader(reader, csvRules))
            {
                // ToList runs the whole file before the reader is disposed; lazy records would
                // fail after the using block ends.
                return csv.GetRecords<T>().ToList();
            }
        }
    }
}
