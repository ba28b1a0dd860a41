using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace AutoResizer
{
    /// <summary>
    /// Tells whether rows or columns of a sheet were inserted or deleted: it holds a range over
    /// the sheet's first half, which Excel grows, shrinks or moves when they are.
    /// </summary>
    public class WorksheetProxy
    {
        public const int UNCHANGED = 0;
        public const int STRUCTURE_CHANGED = 1;

        private const int Rows = 524288, Columns = 8192;

        private readonly Dictionary<Worksheet, KeyValuePair<Range, string>> markers =
            new Dictionary<Worksheet, KeyValuePair<Range, string>>();

        /// <summary>STRUCTURE_CHANGED when that happened since the last call, else (also at the first call) UNCHANGED.</summary>
        public int Update(Worksheet sheet)
        {
            if (!markers.TryGetValue(sheet, out var marker))
            {
                Range range = sheet.Cells.Resize[Rows, Columns];
                markers[sheet] = new KeyValuePair<Range, string>(range, Shape(range));
                return UNCHANGED;
            }
            string shape = Shape(marker.Key);
            if (shape == marker.Value)
            {
                return UNCHANGED;
            }
            markers[sheet] = new KeyValuePair<Range, string>(marker.Key, shape);
            return STRUCTURE_CHANGED;
        }

        private static string Shape(Range range)
        {
            return range.Row + "," + range.Column + "," + range.Rows.Count + "," + range.Columns.Count;
        }
    }
}
