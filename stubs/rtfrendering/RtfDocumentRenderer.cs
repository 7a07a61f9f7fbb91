// Stand-in for MigraDoc's RTF renderer (MigraDoc.RtfRendering), which MigraDocCore lacks: writes a
// MigraDocCore document's sections (page size, orientation, margins), paragraphs (style font, bold,
// size, alignment, space after) and tables (column widths, heading rows, merged cells, borders,
// padding) as Rich Text Format. Other document elements are not written.
using System;
using System.IO;
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;

namespace MigraDocCore.RtfRendering
{
    public class RtfDocumentRenderer
    {
        private Document document;
        private StringBuilder rtf;
        private string colors;

        /// <summary>Writes the document to file; workingDirectory (for images) is not used.</summary>
        public void Render(Document doc, string file, string workingDirectory)
        {
            document = doc;
            rtf = new StringBuilder();
            colors = "";
            foreach (Section section in doc.Sections)
            {
                PageSetup ps = section.PageSetup;
                bool landscape = ps.Orientation == Orientation.Landscape;
                rtf.AppendFormat(@"\sectd\paperw{0}\paperh{1}\margl{2}\margr{3}\margt{4}\margb{5}{6}",
                    Twips(landscape ? ps.PageHeight : ps.PageWidth), Twips(landscape ? ps.PageWidth : ps.PageHeight),
                    Twips(ps.LeftMargin), Twips(ps.RightMargin), Twips(ps.TopMargin), Twips(ps.BottomMargin), landscape ? @"\landscape" : "");
                foreach (DocumentObject element in section.Elements)
                {
                    if (element is Paragraph paragraph) WriteParagraph(paragraph, null, null, false);
                    else if (element is Table table) WriteTable(table);
                }
            }
            // The font table holds only the Normal style's font, and every paragraph uses \f0.
            // Each style keeps its own size and bold, but its font name is dropped, unlike
            // MigraDoc, which writes each font used.
            File.WriteAllText(file, @"{\rtf1\ansi\deff0{\fonttbl{\f0 " + FontName("Normal") + @";}}{\colortbl;" + colors + "}" + rtf + "}", Encoding.ASCII);
        }

        private void WriteTable(Table table)
        {
            Color c = table.Borders.Color;
            colors += string.Format(@"\red{0}\green{1}\blue{2};", c.R, c.G, c.B);
            string border = string.Format(@"\brdrs\brdrw{0}\brdrcf{1}", Math.Max(1, Twips(table.Borders.Width)), colors.Split(';').Length - 1);
            foreach (Row row in table.Rows)
            {
                rtf.AppendFormat(@"\trowd\trgaph57\trpaddt{0}\trpaddft3\trpaddb{1}\trpaddfb3{2}", Twips(row.TopPadding), Twips(row.BottomPadding), row.HeadingFormat ? @"\trhdr" : "");
                double right = 0;
                for (int i = 0; i < table.Columns.Count; i += row.Cells[i].MergeRight + 1)
                {
                    for (int j = i; j <= i + row.Cells[i].MergeRight; j++) right += table.Columns[j].Width.Point;
                    rtf.AppendFormat(@"\clbrdrt{0}\clbrdrl{0}\clbrdrb{0}\clbrdrr{0}\cellx{1}", border, (int)(right * 20));
                }
                for (int i = 0; i < table.Columns.Count; i += row.Cells[i].MergeRight + 1)
                {
                    Cell cell = row.Cells[i];
                    if (cell.Elements.Count == 0) rtf.Append(@"\pard\intbl");
                    foreach (DocumentObject element in cell.Elements)
                        if (element is Paragraph paragraph) WriteParagraph(paragraph, !string.IsNullOrEmpty(row.Style) ? row.Style : table.Style, cell.Format, true);
                    rtf.Append(@"\cell");
                }
                rtf.Append(@"\row");
            }
            rtf.Append(@"\pard");
        }

        private void WriteParagraph(Paragraph paragraph, string parentStyle, ParagraphFormat cellFormat, bool inTable)
        {
            string style = !string.IsNullOrEmpty(paragraph.Style) ? paragraph.Style : parentStyle ?? "Normal";
            ParagraphAlignment alignment = !paragraph.Format.IsNull("Alignment") || cellFormat == null ? paragraph.Format.Alignment : cellFormat.Alignment;
            rtf.AppendFormat(@"{{\pard{0}{1}\sa{2}\plain\f0\fs{3}{4} ", inTable ? @"\intbl" : "",
                alignment == ParagraphAlignment.Center ? @"\qc" : alignment == ParagraphAlignment.Right ? @"\qr" : alignment == ParagraphAlignment.Justify ? @"\qj" : @"\ql",
                Twips(paragraph.Format.SpaceAfter), (int)(FontSize(style) * 2), FontBold(style) ? @"\b" : "");
            foreach (DocumentObject element in paragraph.Elements)
                if (element is Text text) Escape(text.Content);
            rtf.Append(inTable ? "}" : @"\par}");
        }

        private void Escape(string text)
        {
            foreach (char ch in text)
            {
                if (ch == '\\' || ch == '{' || ch == '}') rtf.Append('\\').Append(ch);
                else if (ch == '\u00AD') rtf.Append(@"\-");
                else if (ch > 127) rtf.AppendFormat(@"\u{0}?", (short)ch);
                else rtf.Append(ch);
            }
        }

        /// <summary>A style's font value, else its base style's.</summary>
        private T FontValue<T>(string styleName, string name, Func<Font, T> get)
        {
            for (Style style = document.Styles[styleName]; style != null; style = style.GetBaseStyle())
                if (!style.Font.IsNull(name)) return get(style.Font);
            return get(document.Styles["Normal"].Font);
        }

        private string FontName(string style) => FontValue(style, "Name", f => f.Name);
        private double FontSize(string style) => FontValue(style, "Size", f => f.Size.Point);
        private bool FontBold(string style) => FontValue(style, "Bold", f => f.Bold);

        private static int Twips(Unit unit) => unit.IsEmpty ? 0 : (int)Math.Round(unit.Point * 20);
    }
}
