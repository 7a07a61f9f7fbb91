/*
 * Builds an RTF history report with the MigraDoc object model and its RTF renderer. Page size,
 * orientation and margins are set the same way as in the PDF exporter. Here, though, the title and
 * date are plain paragraphs placed before the table, so only the column-heading row is a heading
 * row. Generate runs SetupDocument first because every helper works on the rtfDocument field. It
 * then adds the header paragraphs, the table and its rows in that order, and renders straight to
 * the file, reporting failures on the console instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Utilities;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.RtfRendering;
using ActionInfo = zentenix.lapsui.service.Utilities.HistoryLogFormatting.ActionInfo;

namespace historyreport
{
    class RTFGenerator : ExporterType
    {
        /// <summary>
        /// Set before Generate. CreateHistoryTable reads it back from the page setup to pick the
        /// dimension used as the width.
        /// </summary>
        public Orientation PageOrientation;

        /// <summary>
        /// Must be a format PaperSize has an entry for, otherwise Generate throws from GetPageSize.
        /// </summary>
        public PageFormat PageFormat = PageFormat.A4;

        private Document rtfDocument;

        private const int COLIND_TIME = 0, COLIND_ACTION = 1, COLIND_USER = 2, COLIND_IP = 3, COLIND_MESSAGE = 4;

        /// <summary>
        /// Fraction of the printable width for each column, indexed by the COLIND constants. The
        /// fractions total 1.0.
        /// </summary>
        readonly float[] COLUMNSIZES = new float[]
        {
            0.15f, //Time
            0.1f, //Action
            0.15f, //User
            0.1f, //IP
            0.5f //Message
        };

        public RTFGenerator(string filename, IReadOnlyList<HistoryLog> historyData) : base(filename, historyData)
        {

        }

        /// <summary>
        /// A new Document per call keeps repeated Generate calls from adding to an earlier report.
        /// Unlike the PDF exporter, this sets no document metadata.
        /// </summary>
        private void SetupDocument()
        {
            rtfDocument = new Document();
        }

        private void InitStyles()
        {
            rtfDocument.Styles["Normal"].Font.Name = "Verdana";

            Style headerStyle = rtfDocument.Styles.AddStyle("Header", "Normal");
            headerStyle.Font.Size = 14;
            headerStyle.Font.Bold = true;

            Style subHeaderStyle = rtfDocument.Styles.AddStyle("SubHeader", "Normal");
            subHeaderStyle.Font.Size = 12;
            subHeaderStyle.Font.Bold = true;

            Style tableStyle = rtfDocument.Styles.AddStyle("Table", "Normal");
            tableStyle.Font.Size = 8;

            Style tableHeaderStyle = rtfDocument.Styles.AddStyle("TableHeader", "Normal");
            // The heading style here is 10 point, larger than the 8 point body text of the table.
            tableHeaderStyle.Font.Size = 10;
            tableHeaderStyle.Font.Bold = true;
        }

        /// <summary>
        /// Adds the title and then the date, each centred, with SpaceAfter leaving a gap before the
        /// next block. Both appear once at the start rather than on every page.
        /// </summary>
        private void AddHeader(Section pageSection)
        {
            Paragraph titlePara = pageSection.AddParagraph();
            titlePara.Style = "Header";
            titlePara.Format.Alignment = ParagraphAlignment.Center;
            titlePara.Format.SpaceAfter = 1;
            titlePara.AddText("OVERLAPS History Report");

            Paragraph datePara = pageSection.AddParagraph();
            datePara.Style = "SubHeader";
            datePara.Format.Alignment = ParagraphAlignment.Center;
            datePara.Format.SpaceAfter = 3;
            datePara.AddText(DateTime.Now.ToFormattedDate());
        }

        private Table CreateHistoryTable(Section pageSection)
        {
            Table table = pageSection.AddTable();
            table.Style = "Table";
            table.Borders.Color = new MigraDocCore.DocumentObjectModel.Color(255, 200, 200, 200);
            table.Borders.Width = 0.25;
            // Landscape uses the page height as the width because the stored size is portrait. For
            // a printable width of 500, the columns are 75, 50, 75, 50 and 250.
            float pageWidth = (float)((pageSection.PageSetup.Orientation == Orientation.Landscape ? pageSection.PageSetup.PageHeight : pageSection.PageSetup.PageWidth) - pageSection.PageSetup.LeftMargin - pageSection.PageSetup.RightMargin);

            //Column widhts
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_TIME];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_ACTION];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_USER];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_IP];
            table.AddColumn().Width = pageWidth * COLUMNSIZES[COLIND_MESSAGE];

            //Table headings
            Row headingRow = table.AddRow();
            // HeadingFormat repeats this row at the top of each page the table runs onto.
            headingRow.HeadingFormat = true;
            headingRow.TopPadding = new Unit(2, UnitType.Millimeter);
            headingRow.BottomPadding = new Unit(2, UnitType.Millimeter);
            headingRow.Style = "TableHeader";
            headingRow.Cells[COLIND_TIME].AddParagraph("Time");
            headingRow.Cells[COLIND_ACTION].AddParagraph("Action");
            headingRow.Cells[COLIND_USER].AddParagraph("User");
            headingRow.Cells[COLIND_IP].AddParagraph("IP Address");
            headingRow.Cells[COLIND_MESSAGE].AddParagraph("Message");

            return table;
        }

        private void PopulateTable(Table table)
        {
            // Null or empty data yields a single padded, bold, centred placeholder row.
            if (historyData == null || historyData.Count == 0)
            {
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
                    // Only null becomes Unknown, and an empty user name stays empty.
                    row.Cells[COLIND_USER].AddParagraph(logEntry.Username ?? "Unknown");
                    // The IP address passes through unchanged, apart from blank values becoming
                    // empty.
                    row.Cells[COLIND_IP].AddParagraph(FormatMessage(logEntry.IPAddress, FormattingOption.None));
                    // Strips <strong> tags and restores &#x2F; to a slash.
                    row.Cells[COLIND_MESSAGE].AddParagraph(FormatMessage(logEntry.Message, FormattingOption.HistoryMessage));
                }
            }
        }

        public override void Generate()
        {
            SetupDocument();
            InitStyles();

            //Page Setup
            Section pageSection = rtfDocument.AddSection();
            // Editing a clone leaves DefaultPageSetup as it was. Width and height are then set in
            // points from PaperSize.
            pageSection.PageSetup = rtfDocument.DefaultPageSetup.Clone();
            pageSection.PageSetup.PageFormat = PageFormat;
            Point pointSize = PaperSize.GetPageSize(PageFormat);
            pageSection.PageSetup.PageWidth = Unit.FromPoint(pointSize.X);
            pageSection.PageSetup.PageHeight = Unit.FromPoint(pointSize.Y);
            pageSection.PageSetup.Orientation = PageOrientation;
            pageSection.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
            pageSection.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);

            // The header paragraphs must be added before the table so that they come first in the
            // section.
            AddHeader(pageSection);

            Table historyTable = CreateHistoryTable(pageSection);

            PopulateTable(historyTable);

            //RTF Generation
            RtfDocumentRenderer renderer = new RtfDocumentRenderer();
            Console.WriteLine("Saving RTF to {0}.", fileName);
            try
            {
                // Rendering and writing the file happen in one call, so a failure in either lands
                // in this catch and the method returns normally.
                renderer.Render(rtfDocument, fileName, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to render RTF document: {0}", ex.Message);
            }
        }
    }
}
