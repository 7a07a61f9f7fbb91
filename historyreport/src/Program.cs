/*
 * Parses the format, the output path and the optional switches, reads the history, builds the
 * exporter for that format and writes the file. It returns 0 after Generate, and 1 for too few
 * arguments, an unknown switch or an unknown format. The paper size and orientation reach only the
 * PDF and RTF exporters; CSV output ignores them.
 */
using zentenix.lapsui.db.LAPSDB.History;
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;

namespace historyreport
{
    /// <summary>
    /// Console start: historyreport csv|pdf|rtf file [/paper:A4] [/landscape] [/date]. Writes the
    /// whole history to the file in the format named; /paper and /landscape set the page of a PDF
    /// or RTF file, and /date appends the time to the file name.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: historyreport csv|pdf|rtf <file> [/paper:A4|A3|Letter|...] [/landscape] [/date]");
                return 1;
            }

            // Defaults that apply when no switch changes them: A4, portrait, and no date in the
            // file name.
            PageFormat paper = PageFormat.A4;
            Orientation orientation = Orientation.Portrait;
            bool appendDate = false;
            foreach (string arg in args.Skip(2))
            {
                // When PaperSize.TryParse rejects a /paper: value, this test fails, the argument
                // matches neither later test, and it ends as an unknown argument with exit code 1.
                if (arg.StartsWith("/paper:", StringComparison.OrdinalIgnoreCase) && PaperSize.TryParse(arg.Substring(7), out paper)) continue;
                else if (string.Compare(arg, "/landscape", true) == 0) orientation = Orientation.Landscape;
                else if (string.Compare(arg, "/date", true) == 0) appendDate = true;
                else
                {
                    Console.WriteLine("Unknown argument: {0}", arg);
                    return 1;
                }
            }

            // The history is read before the format is checked, so an unknown format is reported
            // only after this read.
            IReadOnlyList<HistoryLog> history = HistoryLog.ReadHistory(null, null, null, HistoryActionHelper.All(), 0, int.MaxValue);

            ExporterType exporter;
            // The format is matched case-insensitively, so PDF and pdf pick the same exporter.
            switch (args[0].ToLowerInvariant())
            {
                case "csv":
                    exporter = new CSVGenerator(args[1], history);
                    break;
                case "pdf":
                    exporter = new PDFGenerator(args[1], history) { PageFormat = paper, PageOrientation = orientation };
                    break;
                case "rtf":
                    exporter = new RTFGenerator(args[1], history) { PageFormat = paper, PageOrientation = orientation };
                    break;
                default:
                    Console.WriteLine("Unknown format: {0}", args[0]);
                    return 1;
            }

            if (appendDate) exporter.AppendDateToFilename();
            exporter.Generate();
            return 0;
        }
    }
}
