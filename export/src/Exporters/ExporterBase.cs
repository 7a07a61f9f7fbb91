/*
 * Writes tabular rows to a UTF-8 file without a byte order mark, as CSV, a JSON array of objects
 * or an XML document. Subclasses set Columns, RootElementName and ObjectName, then call WriteRow
 * from Export. The file opens on the first WriteRow, which validates the setup and writes the
 * opening lines. Dispose closes the file and writes the closing bracket or root tag. Rows have no
 * trailing newline, so each row after the first starts with its separator and line break, which
 * FirstRow tracks, and every value is escaped and quoted for the format by FormatToString.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace export.Exporters
{
	internal abstract class ExporterBase : IDisposable
	{
		public enum ExportTargetType
		{
			CSV,
			JSON,
			XML
		}

		public abstract void Export();

		public string Filename { get; private set; }
		public ExportTargetType ExportTarget { get; private set; }

		protected string RootElementName { get; set; }
		protected string ObjectName { get; set; }
		protected string[] Columns { get; set; }

		/// <summary>
		/// Starts true so the first row gets no leading separator; nothing resets it, so one
		/// instance writes one file.
		/// </summary>
		private bool FirstRow { get; set; } = true;

		private StreamWriter _textWriter;

		public bool IsOpen { get; private set; }

		public ExporterBase(string filename, ExportTargetType targetType = ExportTargetType.CSV)
		{
			Filename = filename;
			ExportTarget = targetType;
		}

		public void Dispose()
		{
			Dispose(true);
		}


		/// <summary>
		/// Only the disposing path closes the file; passing false does nothing.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if (disposing)
			{
				CloseFile();
			}
		}

		private void OpenFile()
		{
			if (_textWriter != null)
				throw new IOException("File stream already open.");

			// Validation runs before File.Open with FileMode.Create, so a bad setup throws without
			// truncating an existing file.
			ValidateSetup();

			try
			{
				var fqFile = Path.GetFullPath(Filename);
				var directory = Path.GetDirectoryName(fqFile);

				if (!Directory.Exists(directory))
					Directory.CreateDirectory(directory);

				var fileStream = File.Open(fqFile, FileMode.Create);

				_textWriter = new StreamWriter(fileStream, new UTF8Encoding(false)); // no BOM

				IsOpen = true;

				// Boilerplate
				if (ExportTarget == ExportTargetType.XML)
				{
					_textWriter.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
					_textWriter.WriteLine("<" + RootElementName + ">");
				}
				else if(ExportTarget == ExportTargetType.JSON)
                {
					_textWriter.WriteLine("[");
                }
				else if (ExportTarget == ExportTargetType.CSV)
				{
					// CSV works without column names; the header line is then left out.
					if (Columns != null)
						_textWriter.WriteLine(String.Join(",", Columns));
				}
			}
			catch (Exception)
			{
				// Releases any stream already opened and clears IsOpen before rethrowing, so the
				// failure leaves no half-open writer.
				CloseFile();

				throw;
			}
		}

		private void CloseFile()
		{
			if (_textWriter != null)
			{
				// Boilerplate
				if (ExportTarget == ExportTargetType.JSON)
				{
					// The last row has no trailing newline, so one is written before the closing
					// bracket or root tag.
					_textWriter.WriteLine(Environment.NewLine + "]");
				}
				else if (ExportTarget == ExportTargetType.XML)
				{
					_textWriter.WriteLine(Environment.NewLine + "</" + RootElementName + ">");
				}

				_textWriter.Flush();
				_textWriter.Close();
				_textWriter.Dispose();
				_textWriter = null;
			}

			IsOpen = false;
		}

		private void ValidateSetup()
		{
			if (ExportTarget == ExportTargetType.XML)
			{
				if (String.IsNullOrWhiteSpace(RootElementName))
					throw new ArgumentException("RootElementName is required for XML.");

				if (String.IsNullOrWhiteSpace(ObjectName))
					throw new ArgumentException("ObjectName is required for XML.");

				if (Columns == null || Columns.Length == 0)
					throw new ArgumentException("Column names are required for XML.");
			}

			else if (ExportTarget == ExportTargetType.JSON)
			{
				if (Columns == null || Columns.Length == 0)
					throw new ArgumentException("Column names are required for JSON.");
			}
		}

		private string FormatToString(object value)
		{
			// Null is formatted as an empty string, which comes out as a pair of quotes in JSON
			// and CSV and as nothing in XML.
			if (value == null)
				return FormatToString("");

			string text = value.ToString();
			TypeCode code = Type.GetTypeCode(value.GetType());
			// Integer and floating types from SByte to Decimal use the invariant culture, so 1.5
			// is written as 1.5 and never 1,5; in JSON, True and False become true and false.
			if (code >= TypeCode.SByte && code <= TypeCode.Decimal)
				text = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
			else if (value is bool && ExportTarget == ExportTargetType.JSON)
				text = text.ToLowerInvariant();

			StringBuilder sb = new StringBuilder(text);

			if (ExportTarget == ExportTargetType.CSV)
			{
				// Embedded quotes are doubled, so He said "hi" becomes "He said ""hi""" once the
				// string is quoted below.
				sb.Replace("\"", "\"\"");
			}
			else if (ExportTarget == ExportTargetType.JSON)
            {
				sb
					.Replace("\\\\", "<DOUBLEBACKSLASH>")
					.Replace("\\","\\\\")
					.Replace("<DOUBLEBACKSLASH>", "\\\\\\\\")
					.Replace("\"", "\\\"");

				for (int c = 0; c < 0x20; c++)
					sb.Replace(((char)c).ToString(), "\\u" + c.ToString("x4"));
            }
			else if (ExportTarget == ExportTargetType.XML)
            {
				// The ampersand is replaced first so the ampersands of the later entities are not
				// escaped a second time.
				sb
					.Replace("&", "&amp;")
					.Replace("\"", "&quot;")
					.Replace("'", "&apos;")
					.Replace("<", "&lt;")
					.Replace(">", "&gt;");
            }

			// Only string values are quoted, and only in JSON and CSV; numbers and booleans stay
			// bare, and XML never quotes.
			if (value is string)
            {
				if(ExportTarget == ExportTargetType.JSON || ExportTarget == ExportTargetType.CSV)
                {
					return "\"" + sb.ToString() + "\"";
                }
            }

			return sb.ToString();
		}

		protected void WriteRow(object[] values)
		{
			// The first call opens the file, so an exporter that writes no rows creates no file.
			if (!IsOpen)
				OpenFile();

			if (FirstRow)
				FirstRow = false;
			else
			{
				// JSON objects are separated by a comma at the end of the previous line; CSV and
				// XML rows get only the line break.
				if (ExportTarget == ExportTargetType.JSON)
					_textWriter.Write(",");

				_textWriter.Write(Environment.NewLine);
			}
				

			if (ExportTarget == ExportTargetType.XML || ExportTarget == ExportTargetType.JSON)
			{
				// JSON and XML take each value's name from Columns, so counts must match; CSV
				// accepts any number of values.
				if (values.Length != Columns.Length)
					throw new ArgumentException(String.Format("Invalid number of columns. Expected {0}, found {1}.", Columns.Length, values.Length));
			}

			string data = "";
			if(ExportTarget == ExportTargetType.XML)
            {
				data += "<" + ObjectName + ">";
			}
			else if(ExportTarget == ExportTargetType.JSON)
            {
				data += "{";
            }
			

			for (int i = 0; i < values.Length; i++)
            {
				if (ExportTarget == ExportTargetType.XML)
				{
					// Element names drop spaces, so the column User Type becomes <UserType>.
					data += "<" + Columns[i].Replace(" ", "") + ">"; // element names hold no spaces
				}
				else if (ExportTarget == ExportTargetType.JSON)
				{
					data += "\"" + Columns[i] + "\":";
				}

				data += FormatToString(values[i]);

				if (ExportTarget == ExportTargetType.XML)
				{
					data += "</" + Columns[i].Replace(" ", "") + ">";
				}
				else if (ExportTarget != ExportTargetType.XML)
                {
					// Values are separated by commas up to values.Length - 1.
					if(i < values.Length-1)
						data += ",";
                }
			}

			if (ExportTarget == ExportTargetType.XML)
			{
				data += "</" + ObjectName + ">";
			}
			else if (ExportTarget == ExportTargetType.JSON)
			{
				data += "}";
			}

			_textWriter.Write(data);
		}
	}
}
