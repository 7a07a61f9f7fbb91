/*
 * Writes the history entries as a UTF-8 CSV file with one header line and one line per entry, in
 * list order. Each field goes through the base class's FormatMessage, so blank values become empty
 * fields and message text is quote-escaped for CSV. Any exception during writing is reported on
 * the console rather than thrown.
 */
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace historyreport
{
    class CSVGenerator : ExporterType
    {
        public CSVGenerator(string fileName, IReadOnlyList<HistoryLog> historyData) : base(fileName, historyData) { }

        public override void Generate()
        {
            try
            {
                Console.WriteLine("Saving CSV to {0}.", fileName);
                // Passing false overwrites an existing file, and Encoding.UTF8 makes StreamWriter
                // write a byte-order mark first.
                using (TextWriter writer = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    try
                    {
                        //Headers
                        writer.WriteLine("Time,Action,User,IP Address,Message");

                        foreach (HistoryLog entry in historyData)
                        {
                            HistoryLogFormatting.ActionInfo info = HistoryLogFormatting.GetActionInfo(entry.Action);
                            // A null, empty or whitespace user name is written as Unknown. The
                            // message first has its HTML markup stripped, then its quotes doubled,
                            // then outer quotes added where needed.
                            writer.WriteLine("{0},{1},{2},{3},{4}",
                                entry.Timestamp.ToFormattedDateTime(true),
                                info.LanguageString,
                                String.IsNullOrWhiteSpace(entry.Username) ? "Unknown" : entry.Username,
                                FormatMessage(entry.IPAddress, FormattingOption.None),
                                FormatMessage(entry.Message, FormattingOption.HistoryMessage | FormattingOption.EscapeQuotes | FormattingOption.WrapList));
                        }
                    }
                    finally
                    {
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write CSV document: {0}", ex.Message);
            }
        }
    }
}
