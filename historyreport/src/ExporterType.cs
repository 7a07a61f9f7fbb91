/*
 * Holds the target file name and the history entries shared by the report exporters, and offers
 * the text cleanup they use when filling report cells. A subclass is constructed with both, may
 * have AppendDateToFilename called to stamp the name, and then writes the file in Generate.
 * FormatMessage applies each selected FormattingOption step in a fixed order, so callers choose
 * steps by combining flags rather than by calling in sequence.
 */
using zentenix.lapsui.db.LAPSDB.History;
using System;
using System.Collections.Generic;
using System.IO;

namespace historyreport
{
    abstract class ExporterType
    {
        /// <summary>
        /// Subclasses read this in Generate. AppendDateToFilename replaces it, so it must run
        /// before Generate to change the output path.
        /// </summary>
        protected string fileName;
        protected IReadOnlyList<HistoryLog> historyData;

        public abstract void Generate();

        public ExporterType(string filename, IReadOnlyList<HistoryLog> historyData)
        {
            // A null, empty or whitespace name is rejected, while historyData is stored unchecked
            // and may be null.
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentNullException("Filename");

            fileName = filename;

            this.historyData = historyData;
        }

        /// <summary>
        /// Returns an empty string for null, empty or whitespace input. Steps run in source order,
        /// so EscapeQuotes doubles inner quotes before WrapList adds outer ones: a,b"c becomes
        /// a,b""c and then "a,b""c".
        /// </summary>
        protected string FormatMessage(string message, FormattingOption options)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "";

            if ((options & FormattingOption.RemoveHTMLTags) == FormattingOption.RemoveHTMLTags)
            {
                message = message.Replace("<strong>", "").Replace("</strong>", "");
            }
            if ((options & FormattingOption.RemoveHTMLChars) == FormattingOption.RemoveHTMLChars)
            {
                message = message.Replace("&#x2F;", "/");
            }
            // A soft hyphen (U+00AD) is placed after every slash, giving the renderer a break
            // point there.
            if ((options & FormattingOption.AddSlashBreaks) == FormattingOption.AddSlashBreaks)
            {
                //Allow line-wrapping on slash seperated text
                message = message.Replace("/", "/\u00AD");
            }
            if ((options & FormattingOption.AddPeriodBreaks) == FormattingOption.AddPeriodBreaks)
            {
                //Allow line-wrapping on period seperated text
                message = message.Replace(".", ".\u00AD");
            }
            if ((options & FormattingOption.EscapeQuotes) == FormattingOption.EscapeQuotes)
            {
                //Escape quote characters for CSV
                message = message.Replace("\"", "\"\"");
            }
            if ((options & FormattingOption.WrapList) == FormattingOption.WrapList)
            {
                // A value with a comma, a quote or a line break is wrapped in outer quotes, so He
                // said "hi" becomes "He said ""hi""".
                if (message.Contains(",") || message.Contains("\"") || message.Contains("\n") || message.Contains("\r"))
                {
                    //Wrap comma separated lists in quotes for CSV (after the quote replacement)
                    message = "\"" + message + "\"";
                }
            }

            return message;
        }

        [Obsolete("Use FormatMessage with FormattingOption.EscapeQuotes and FormattingOption.WrapList")]
        protected string FormatMessageEscaped(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "";

            message = message.Replace("<strong>", "").Replace("</strong>", "").Replace("&#x2F;", "/").Replace("\"", "\"\"");

            if (message.Contains(","))
            {
                message = "\"" + message + "\"";
            }

            return message;
        }

        /// <summary>
        /// Keeps the directory and extension and inserts a dash, the two-digit year, month and day,
        /// a dash and the 24-hour time to the second, so report.csv gains a -yyMMdd-HHmmss suffix
        /// before .csv. A bare name has an empty directory, so the result stays relative.
        /// </summary>
        public void AppendDateToFilename()
        {
            string file = Path.GetDirectoryName(fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);

            fileName = Path.Combine(file, name + "-" + DateTime.Now.ToString("yyMMdd-HHmmss") + ext);
        }

        /// <summary>
        /// Each basic option is a single bit, so options combine with | and are tested with a
        /// bitwise and. HistoryMessage is tag removal plus entity replacement.
        /// </summary>
        [Flags]
        protected enum FormattingOption
        {
            None = 0,

            RemoveHTMLTags = 0x01,
            RemoveHTMLChars = 0x02,
            AddSlashBreaks = 0x4,
            AddPeriodBreaks = 0x8,
            EscapeQuotes = 0x10,
            WrapList = 0x20,

            HistoryMessage = RemoveHTMLTags | RemoveHTMLChars,
            PDFIPAddress = AddPeriodBreaks
        }
    }
}
