/*
 * Maps MigraDoc page formats to portrait page dimensions in points and parses format names given
 * as text. GetPageSize is a plain dictionary lookup, and TryParse accepts the same eleven formats
 * the table holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MigraDocCore.DocumentObjectModel;

namespace historyreport
{
    static class PaperSize
    {
        /// <summary>
        /// Width is the X value and height the Y value, both in points at 72 per inch. A4 is 595 by
        /// 842, and every entry has the smaller side first.
        /// </summary>
        private static readonly Dictionary<PageFormat, Point> PointSizes = new Dictionary<PageFormat, Point>()
        {
            {PageFormat.A0, new Point(2384, 3370)},
            {PageFormat.A1, new Point(1684, 2384)},
            {PageFormat.A2, new Point(1190, 1684)},
            {PageFormat.A3, new Point(842, 1190)},
            {PageFormat.A4, new Point(595, 842)},
            {PageFormat.A5, new Point(420, 595)},
            {PageFormat.A6, new Point(298, 420)},
            {PageFormat.B5, new Point(499, 709)},
            {PageFormat.Ledger, new Point(792, 1224)},
            {PageFormat.Legal, new Point(612, 1008)},
            {PageFormat.Letter, new Point(612, 792)},
        };

        /// <summary>
        /// A format missing from the table makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public static Point GetPageSize(PageFormat type)
        {
            return PointSizes[type];
        }

        /// <summary>
        /// Matching ignores case, so A4 and a4 both succeed, while any other text returns false
        /// with format left as A4. value must not be null, since ToLowerInvariant is called on it.
        /// </summary>
        public static bool TryParse(string value, out PageFormat format)
        {
            format = PageFormat.A4;

            switch (value.ToLowerInvariant())
            {
                case "a0":
                    format = PageFormat.A0;
                    return true;
                case "a1":
                    format = PageFormat.A1;
                    return true;
                case "a2":
                    format = PageFormat.A2;
                    return true;
                case "a3":
                    format = PageFormat.A3;
                    return true;
                case "a4":
                    format = PageFormat.A4;
                    return true;
                case "a5":
                    format = PageFormat.A5;
                    return true;
                case "a6":
                    format = PageFormat.A6;
                    return true;
                case "b5":
                    format = PageFormat.B5;
                    return true;
                case "ledger":
                    format = PageFormat.Ledger;
                    return true;
                case "legal":
                    format = PageFormat.Legal;
                    return true;
                case "letter":
                    format = PageFormat.Letter;
                    return true;
            }

            return false;
        }
    }
}
