/*
 * Command-line entry point that sets up logging and the service layer, parses /export, /out and
 * /format, and runs the chosen exporter. Help is shown instead when there are no arguments, when
 * /out is absent or when the export type is unknown. Any exception is logged and printed, and a
 * created exporter is disposed afterwards so its opened file is closed.
 */
using System;

namespace export
{
	class Program
	{
		static void Main(string[] args)
		{
			zentenix.log.Log.Initialize("OVERLAPS", "export.log");
			zentenix.log.Log.SetLogLevel(zentenix.log.LogCat.Info);
			zentenix.log.Log.Flush();

			zentenix.lapsui.service.Utilities.ServiceUtil.Initialise();

			zentenix.system.Windows.CmdLine parser = new zentenix.system.Windows.CmdLine();

			parser.AddSwitch("/help", "/?");
			parser.AddParam("/export", "permissions", "--export");
			parser.AddParam("/out", "", "--output");
			parser.AddParam("/format", "csv", "--format");

			// Help is handled before parsing: no arguments, or a lone /? or /help in any letter
			// case.
			if (args == null || args.Length == 0 || (args.Length == 1 && (args[0].ToLowerInvariant() == "/?" || args[0].ToLowerInvariant() == "/help")))
			{
				ShowHelp();

				return;
			}

			parser.Parse(args);

			if (!parser["/out"].IsSet)
			{
				ShowHelp();

				return;
			}

			string outputFilename = parser["/out"].Value;

			Exporters.ExporterBase.ExportTargetType format = Exporters.ExporterBase.ExportTargetType.CSV;

			if (parser["/format"].IsSet)
			{
				switch (parser["/format"].Value.ToLowerInvariant())
				{
					// Any unrecognised format reaches the default label and is treated as CSV.
					default:
					case "csv":
						format = Exporters.ExporterBase.ExportTargetType.CSV;
						break;

					case "json":
						format = Exporters.ExporterBase.ExportTargetType.JSON;
						break;

					case "xml":
						format = Exporters.ExporterBase.ExportTargetType.XML;
						break;
				}
			}

			Exporters.ExporterBase exporter = null;

			try
			{
				switch (parser["/export"].Value.ToLowerInvariant())
				{
					case "permissions":
						exporter = new Exporters.PermissionsExporter(outputFilename, format);
						break;

					case "selfservice":
						exporter = new Exporters.SelfServiceExporter(outputFilename, format);
						break;

					// Returning here still runs the finally block, where exporter is still null
					// and nothing is disposed.
					default:
						ShowHelp();

						return;
				}

				exporter.Export();
			}
			catch (Exception ex)
			{
				zentenix.log.Log.WriteException("Exception in export.exe", ex);

				Console.WriteLine("Failed to export data: " + ex.Message);
			}
			finally
			{
				if (exporter != null)
				{
					// Disposing writes the closing bracket or root tag and flushes, even when
					// Export failed partway through.
					exporter.Dispose();
				}
			}
		}


		private static void ShowHelp()
		{
			Console.WriteLine("Usage:");
			Console.WriteLine(" ");
			Console.WriteLine(" /export <type> /out <filename> /format <csv|json|xml>");
			Console.WriteLine(" ");
			Console.WriteLine("Parameters:");
			Console.WriteLine("  /export <type> where <type> is one of the following:");
            Console.WriteLine("    permissions - Export permissions for all users");
            Console.WriteLine("    selfservice - Export self-service user and device information");
			Console.WriteLine("Examples:");
			Console.WriteLine(" ");
			Console.WriteLine(" /out export.csv /format csv - Generate a report and output it in CSV format.");
		}
		}
}
