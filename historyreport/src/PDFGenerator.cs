/*
 * Builds a PDF history report with the MigraDoc object model: one section whose page size,
 * orientation and margins come from the public fields, holding one table. The table's first three
 * rows (title, current date and column headings) are heading rows. They are followed by one row
 * per history entry, or by a single placeholder row when there is no data. Generate must create
 * the document before any helper runs, since they all work on the pdfDocument field. It then
 * renders and saves, reporting render or save failures on the console instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using zentenix.lapsui.db.LAPSDB.History;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using zentenix.log;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Utilities;
using ActionInfo = zentenix.lapsui.service.Utilities.HistoryLogFormatting.ActionInfo;

namespace historyreport
{
    class PDFGenerator : ExporterType
    {
        /// <summary>
        /// Set before Generate. It is copied into the section's page setup and also decides which
        /// page dimension CreateHistoryTable treats as the width.
        /// </summary>
        public Orientation PageOrientation;

        /// <summary>
        /// Must be a format PaperSize has a size for, or GetPageSize throws in Generate.
        /// </summary>
        public PageFormat PageFormat = PageFormat.A4;

        private const int COLIND_TIME = 0, COLIND_ACTION = 1, COLIND_USER = 2, COLIND_IP = 3, COLIND_MESSAGE = 4;

        private Document pdfDocument;

        /// <summary>
        /// Share of the printable width for each column, indexed by the COLIND constants. The five
        /// values add up to 1.0, so the columns fill the width exactly.
        /// </summary>
        readonly float[] COLUMNSIZES = new float[]
        {
            0.15f, //Time
            0.1f, //Action
            0.15f, //User
            0.1f, //IP
            0.5f //Message
        };

        public PDFGenerator(string filename, IReadOnlyList<HistoryLog> historyData) : base(filename, historyData)
        {
        }

        /// <summary>
        /// Creates a fresh Document on each call, so every Generate starts from an empty document.
        /// The title carries the current date.
        /// </summary>
        private void SetupDocument()
        {
            pdfDocument = new Document();
            pdfDocument.Info.Title = $"OVERLAPS History Report - {DateTime.Now.ToFormattedDate()}";
            pdfDocument.Info.Subject = "OVERLAPS History Report";
            pdfDocument.Info.Author = "Northwind Traders";
        }

        /// <summary>
        /// Defines the named styles that the table and its rows refer to by string. All of them
        /// derive from Normal, which is switched to Verdana, so they inherit that font.
        /// </summary>
        private void InitStyles()
        {
            pdfDocument.Styles["Normal"].Font.Name = "Verdana";
            
            Style headerStyle = pdfDocument.Styles.AddStyle("Header", "Normal");
            headerStyle.Font.Size = 14;
            headerStyle.Font.Bold = true;

            Style subHeaderStyle = pdfDocument.Styles.AddStyle("SubHeader", "Normal");
            subHeaderStyle.Font.Size = 12;
            subHeaderStyle.Font.Bold = true;

            Style tableStyle = pdfDocument.Styles.AddStyle("Table", "Normal");
            tableStyle.Font.Size = 8;

            Style tableHeaderStyle = pdfDocument.Styles.AddStyle("TableHeader", "Normal");
            tableHeaderStyle.Font.Size = 8;
            tableHeaderStyle.Font.Bold = true;
        }

        private Table CreateHistoryTable(Section pageSection)
        {
            Table table = pageSection.AddTable();
            table.Style = "Table";
            table.Borders.Color = new MigraDocCore.DocumentObjectModel.Color(255, 200, 200, 200);
            table.Borders.Width = 0.25;
            // PaperSize gives portrait dimensions, so for any orientation other than portrait the
            // printable width is the page height less the side margins. For a printable width of
            // 500, the columns come out as 75, 50, 75, 50 and 250.
            float pageWidth;
            if (PageOrientation == Orientation.Portrait)
                pageWidth = (float)(pageSection.PageSetup.PageWidth - pageSection.PageSetup.LeftMargin - pageSection.PageSetup.RightMargin);
            else
                pageWidth = (float) (pageSection.PageSetup.PageHeight - pageSection.PageSetup.LeftMargin - pageSection.PageSetup.RightMargin);

            //Column widhts
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_TIME];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_ACTION];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_USER];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_IP];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_MESSAGE];

            return table;
        }

        private void AddTableHeader(Table table)
        {
            // The title sits in a table row rather than a paragraph so that, as a heading row, it
            // repeats at the top of every page the table covers.
            Row titleRow = table.AddRow();
            titleRow.HeadingFormat = true;
            titleRow.TopPadding = new Unit(2, UnitType.Millimeter);
            titleRow.BottomPadding = new Unit(2, UnitType.Millimeter);
            titleRow.Style = "Header";
            titleRow.Borders.Right.Clear();
            titleRow.Cells[COLIND_TIME].AddParagraph("OVERLAPS History Report");
            // MergeRight = 4 joins the first cell with the four cells to its right, so the title
            // spans all five columns. Its borders are cleared so it reads as a plain title.
            titleRow.Cells[COLIND_TIME].MergeRight = 4;
            titleRow.Cells[COLIND_TIME].Format.Alignment = ParagraphAlignment.Center;
            titleRow.Cells[COLIND_TIME].Borders.Top.Clear();
            titleRow.Cells[COLIND_TIME].Borders.Left.Clear();
            titleRow.Cells[COLIND_TIME].Borders.Right.Clear();
            titleRow.Cells[COLIND_TIME].Borders.Bottom.Clear();

            Row dateRow = table.AddRow();
            dateRow.HeadingFormat = true;
            dateRow.TopPadding = new Unit(2, UnitType.Millimeter);
            dateRow.BottomPadding = new Unit(2, UnitType.Millimeter);
            dateRow.Style = "SubHeader";
            dateRow.Borders.Right.Clear();
            dateRow.Cells[COLIND_TIME].AddParagraph(DateTime.Now.ToFormattedDate());
            dateRow.Cells[COLIND_TIME].MergeRight = 4;
            dateRow.Cells[COLIND_TIME].Format.Alignment = ParagraphAlignment.Center;
            dateRow.Cells[COLIND_TIME].Borders.Top.Clear();
            dateRow.Cells[COLIND_TIME].Borders.Left.Clear();
            // The date cell keeps its bottom border, which separates it from the column headings
            // below.
            dateRow.Cells[COLIND_TIME].Borders.Right.Clear();

            //Table headings
            Row headingRow = table.AddRow();
            headingRow.HeadingFormat = true;
            headingRow.TopPadding = new Unit(2, UnitType.Millimeter);
            headingRow.BottomPadding = new Unit(2, UnitType.Millimeter);
            headingRow.Style = "TableHeader";
            headingRow.Cells[COLIND_TIME].AddParagraph("Time");
            headingRow.Cells[COLIND_ACTION].AddParagraph("Action");
            headingRow.Cells[COLIND_USER].AddParagraph("User");
            headingRow.Cells[COLIND_IP].AddParagraph("IP Address");
            headingRow.Cells[COLIND_MESSAGE].AddParagraph("Message");
        }

        private void PopulateTable(Table table)
        {
            //Populate history data
            if (historyData == null || historyData.Count == 0)
            {
                // With a null or empty list, a single padded, bold, centred placeholder row is
                // added instead of data rows.
                Row row = table.AddRow();
                row.TopPadding = new Unit(10, UnitType.Millimeter);
                row.BottomPadding = new Unit(10, UnitType.Millimeter);
                row.Style = "TableHeader";
                row.Cells[COLIND_TIME].MergeRight = 3;
                row.Cells[COLIND_TIME].Format.Alignment = ParagraphAlignment.Center;

                row.Cells[COLIND_TIME].AddParagraph("No History Data");
            }
            else
            {
                foreach (HistoryLog logEntry in historyData)
                {
                    Row row = table.AddRow();
                    ActionInfo info = HistoryLogFormatting.GetActionInfo(logEntry.Action);
                    row.Cells[COLIND_TIME].AddParagraph(logEntry.Timestamp.ToFormattedDateTime(true));
                    row.Cells[COLIND_ACTION].AddParagraph(info.LanguageString);
                    // Only a null user name is replaced, and an empty one is written as it is.
                    row.Cells[COLIND_USER].AddParagraph(logEntry.Username ?? "Unknown");
                    // Soft hyphens after each period let a dotted address wrap within the narrow
                    // IP column.
                    row.Cells[COLIND_IP].AddParagraph(FormatMessage(logEntry.IPAddress, FormattingOption.AddPeriodBreaks));
                    // HistoryMessage removes <strong> tags and turns &#x2F; back into a slash. No
                    // CSV escaping applies here.
                    row.Cells[COLIND_MESSAGE].AddParagraph(FormatMessage(logEntry.Message, FormattingOption.HistoryMessage));
                }
            }
        }

        public override void Generate()
        {
            SetupDocument();

            InitStyles();

            //Page Setup
            Section pageSection = pdfDocument.AddSection();
            // A clone is edited so that the document's DefaultPageSetup stays unchanged. Width and
            // height are then set explicitly in points from the PaperSize table.
            pageSection.PageSetup = pdfDocument.DefaultPageSetup.Clone();
            pageSection.PageSetup.PageFormat = PageFormat;
            Point pointSize = PaperSize.GetPageSize(PageFormat);
            pageSection.PageSetup.PageWidth = Unit.FromPoint(pointSize.X);
            pageSection.PageSetup.PageHeight = Unit.FromPoint(pointSize.Y);
            pageSection.PageSetup.Orientation = PageOrientation;
            pageSection.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

            //Page Contents
            Table historyTable = CreateHistoryTable(pageSection);

            // Columns must exist before rows are added, so the table is created first, then the
            // heading rows are added, then the data rows.
            AddTableHeader(historyTable);

            PopulateTable(historyTable);

            //Rendering
            PdfDocumentRenderer pdfRenderer = new PdfDocumentRenderer
            {
                Document = pdfDocument
            };

            try
            {
                // A rendering failure returns early, so no file is written. Errors thrown earlier,
                // such as from GetPageSize, are not caught here.
                pdfRenderer.RenderDocument();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to render PDF document: {0}", ex.Message);
                return;
            }

            //PDF Generation
            Console.WriteLine("Saving PDF to {0}.", fileName);
            try
            {
                // Save failures are only reported on the console, and the method returns normally
                // either way.
                pdfRenderer.Save(fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write PDF document: {0}", ex.Message);
            }
        }
    }
}
