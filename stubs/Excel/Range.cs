// Stand-in for Excel's Range and Comment objects (Microsoft.Office.Interop.Excel) over a ClosedXML
// worksheet. A Range, like Excel's, moves with rows inserted or deleted above it and is gone when
// its rows are deleted; two ranges of one sheet and address are equal. Writing cells through it
// raises SheetChange and recalculates, as a macro's writes do in Excel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class RangeClass : Range
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;

        /// <summary>What Count, the one-argument indexer and enumeration walk: cells, rows or columns.</summary>
        internal enum Kind { Cells, Rows, Columns }

        internal readonly WorksheetClass Sheet;
        internal int R1, C1, R2, C2;
        internal bool Gone;
        private readonly Kind _kind;

        internal RangeClass(WorksheetClass sheet, int r1, int c1, int r2, int c2, Kind kind = Kind.Cells)
        {
            Sheet = sheet;
            R1 = r1;
            C1 = c1;
            R2 = r2;
            C2 = c2;
            _kind = kind;
            sheet.Track(this);
        }

        private ApplicationClass App => Sheet.Book.App;
        private IXLWorksheet Ws => Sheet.Xl;
        private bool IsCell => R1 == R2 && C1 == C2;
        private long CellCount => (long)(R2 - R1 + 1) * (C2 - C1 + 1);

        /// <summary>Item(row, column) relative to the range; Item(i) the i-th cell (row by row), row
        /// or column; Item() the range itself.</summary>
        public dynamic this[object RowIndex, [Optional] object ColumnIndex]
        {
            get
            {
                Check();
                if (IsMissing(RowIndex))
                    return this;
                int i = Convert.ToInt32(RowIndex) - 1;
                if (!IsMissing(ColumnIndex))
                    return Cell(R1 + i, C1 + Convert.ToInt32(ColumnIndex) - 1);
                if (_kind == Kind.Rows)
                    return new RangeClass(Sheet, R1 + i, C1, R1 + i, C2, Kind.Rows);
                if (_kind == Kind.Columns)
                    return new RangeClass(Sheet, R1, C1 + i, R2, C1 + i, Kind.Columns);
                int width = C2 - C1 + 1;
                return Cell(R1 + i / width, C1 + i % width);
            }
        }

        /// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo]: "$B$2:$C$3".</summary>
        public IndexedProperty<string> Address => new IndexedProperty<string>(a => AddressOf(a[0], a[1], a[3]));

        public Range Cells => Sub(R1, C1, R2, C2, Kind.Cells);
        public int Column => Gone ? throw ApplicationClass.Fail() : C1;
        public Range Columns => Sub(R1, C1, R2, C2, Kind.Columns);

        /// <summary>The comment of the first cell, or null.</summary>
        public Comment Comment => Ws.Cell(R1, C1).HasComment ? new CommentClass(Ws.Cell(R1, C1)) : null;

        /// <summary>
        /// A whole sheet's cell count is capped at int.MaxValue here, where Excel's Count throws an
        /// overflow error and CountLarge gives the full number.
        /// </summary>
        public int Count => _kind == Kind.Rows ? R2 - R1 + 1 : _kind == Kind.Columns ? C2 - C1 + 1 : (int)Math.Min(CellCount, int.MaxValue);
        public Range EntireRow => Sub(R1, 1, R2, MaxColumns, Kind.Rows);

        /// <summary>"=..." for a formula, else the constant as text.</summary>
        public dynamic Formula => Each(c => c.HasFormula ? "=" + c.FormulaA1 : Constant(c));

        /// <summary>true or false when all cells agree, else DBNull.</summary>
        public dynamic HasFormula => Agree(Used().Count(c => c.HasFormula));

        /// <summary>
        /// Column widths become points through a fixed 7-pixel character width here, whereas Excel
        /// measures with the workbook's default font, so Left can differ from Excel's.
        /// </summary>
        public dynamic Left => (float)Enumerable.Range(1, C1 - 1).Sum(c => Math.Truncate(Ws.Column(c).Width * 7 + 5) * 0.75);
        public dynamic Top => (float)Enumerable.Range(1, R1 - 1).Sum(r => Ws.Row(r).Height);

        /// <summary>true when every cell is merged, false when none is, else DBNull.</summary>
        public dynamic MergeCells => Agree(Ws.MergedRanges.Select(m => m.RangeAddress).Sum(a =>
            Math.Max(0L, Math.Min(R2, a.LastAddress.RowNumber) - Math.Max(R1, a.FirstAddress.RowNumber) + 1)
            * Math.Max(0L, Math.Min(C2, a.LastAddress.ColumnNumber) - Math.Max(C1, a.FirstAddress.ColumnNumber) + 1)));

        /// <summary>The defined name that refers to exactly this range (throws COMException when
        /// there is none); setting a text names the range.</summary>
        public dynamic Name
        {
            get
            {
                Check();
                return Sheet.Book.NameList.FirstOrDefault(n => n.Target != null && n.Target.Equals(this)) ?? throw ApplicationClass.Fail();
            }
            set
            {
                Check();
                Sheet.Book.SetName((string)value, this);
            }
        }

        /// <summary>The format of the first cell, or DBNull when the used cells differ.</summary>
        public dynamic NumberFormat
        {
            get
            {
                var formats = Used().Append(Ws.Cell(R1, C1)).Select(c => c.Style.NumberFormat.Format).Distinct().ToList();
                return formats.Count > 1 ? DBNull.Value : (object)(formats[0].Length == 0 ? "General" : formats[0]);
            }
            set
            {
                Ws.Range(R1, C1, R2, C2).Style.NumberFormat.Format = (string)value;
                Sheet.Book.Saved = false;
            }
        }

        /// <summary>Range[Cell1, Cell2]: the block spanning two ranges or addresses (relative to this range).</summary>
        public IndexedProperty<Range> Range => new IndexedProperty<Range>(a =>
        {
            var x = Corner(a[0]);
            var y = IsMissing(a[1]) ? x : Corner(a[1]);
            return Sub(Math.Min(x.R1, y.R1), Math.Min(x.C1, y.C1), Math.Max(x.R2, y.R2), Math.Max(x.C2, y.C2), Kind.Cells);
        });

        /// <summary>Resize[RowSize, ColumnSize]; a missing size keeps the range's.</summary>
        public IndexedProperty<Range> Resize => new IndexedProperty<Range>(a => Sub(R1, C1,
            R1 + (IsMissing(a[0]) ? R2 - R1 + 1 : Convert.ToInt32(a[0])) - 1, C1 + (IsMissing(a[1]) ? C2 - C1 + 1 : Convert.ToInt32(a[1])) - 1, Kind.Cells));

        public int Row => Gone ? throw ApplicationClass.Fail() : R1;
        public Range Rows => Sub(R1, C1, R2, C2, Kind.Rows);

        /// <summary>The displayed text, number format applied; DBNull when the cells show different texts.</summary>
        public dynamic Text
        {
            get
            {
                var texts = All().Select(c => c.GetFormattedString()).Distinct().Take(2).ToList();
                return texts.Count > 1 ? DBNull.Value : (object)texts[0];
            }
        }

        /// <summary>As Value2, but a date-formatted number gives a DateTime.</summary>
        public dynamic Value
        {
            // Currency-formatted numbers come back as double here, while Excel's Value gives them
            // as decimal.
            get => Each(c => Get(c, true));
            set => Assign(value);
        }

        /// <summary>double, string, bool, an error code (int) or null; for several cells a 1-based
        /// [row, column] array. Setting text stores what Excel would: a number, TRUE/FALSE, a
        /// formula ("=..."), or "" for an empty cell.</summary>
        public dynamic Value2
        {
            get => Each(c => Get(c, false));
            set => Assign(value);
        }

        public Worksheet Worksheet => Sheet;

        public Comment AddComment([Optional] object Text)
        {
            var cell = Ws.Cell(R1, C1);
            if (cell.HasComment)
                throw ApplicationClass.Fail();
            cell.CreateComment().AddText(IsMissing(Text) ? "" : Convert.ToString(Text));
            Sheet.Book.Saved = false;
            return new CommentClass(cell);
        }

        public void ClearComments()
        {
            Ws.Range(R1, C1, R2, C2).Clear(XLClearOptions.Comments);
            Sheet.Book.Saved = false;
        }

        /// <summary>Copies values, formulas, formats and comments to the destination's top-left cell.</summary>
        public dynamic Copy([Optional] object Destination)
        {
            Check();
            // Leaving Destination out fails here, whereas Excel's Copy then puts the range on the
            // clipboard.
            var to = (RangeClass)Destination;
            Ws.Range(R1, C1, R2, C2).CopyTo(to.Ws.Cell(to.R1, to.C1));
            App.Changed(new RangeClass(to.Sheet, to.R1, to.C1, to.R1 + R2 - R1, to.C1 + C2 - C1), false);
            return true;
        }

        /// <summary>Deletes the range's whole rows (the add-in deletes only whole rows).</summary>
        public dynamic Delete([Optional] object Shift)
        {
            Check();
            int first = R1, count = R2 - R1 + 1;
            // Whole rows are deleted and Shift is ignored here, unlike Excel, which deletes only
            // the range's cells and moves the rest in the direction Shift gives.
            Ws.Rows(first, R2).Delete();
            Sheet.ShiftRows(first, -count);
            App.Changed(new RangeClass(Sheet, first, 1, first + count - 1, MaxColumns, Kind.Rows), false);
            return true;
        }

        /// <summary>Inserts as many whole rows above the range as it has (Rows[n].Insert(xlShiftDown)).</summary>
        public dynamic Insert([Optional] object Shift, [Optional] object CopyOrigin)
        {
            Check();
            int first = R1, count = R2 - R1 + 1;
            // Shift and CopyOrigin are ignored and whole rows are always inserted, where Excel
            // inserts only the range's cells unless the range spans whole rows.
            Ws.Row(first).InsertRowsAbove(count);
            Sheet.ShiftRows(first, count);
            App.Changed(new RangeClass(Sheet, first, 1, first + count - 1, MaxColumns, Kind.Rows), false);
            return true;
        }

        /// <summary>
        /// Like Address, this ignores ReferenceStyle and RelativeTo and always gives A1 text, where
        /// Excel gives R1C1 text for xlR1C1. The external form also leaves out the quotes Excel
        /// puts around book and sheet names that contain spaces.
        /// </summary>
        public string get_AddressLocal([Optional] object RowAbsolute, [Optional] object ColumnAbsolute, [Optional] XlReferenceStyle ReferenceStyle, [Optional] object External, [Optional] object RelativeTo) =>
            AddressOf(RowAbsolute, ColumnAbsolute, External);

        public dynamic Select()
        {
            Check();
            Sheet.Book.Select(this);
            return true;
        }

        public void set_Value([Optional] object RangeValueDataType, [Optional] object value) => Assign(value);

        public IEnumerator GetEnumerator()
        {
            Check();
            if (_kind == Kind.Columns)
            {
                for (int c = C1; c <= C2; c++)
                    yield return new RangeClass(Sheet, R1, c, R2, c, Kind.Columns);
                yield break;
            }
            for (int r = R1; r <= R2; r++)
            {
                if (_kind == Kind.Rows)
                    yield return new RangeClass(Sheet, r, C1, r, C2, Kind.Rows);
                else
                    for (int c = C1; c <= C2; c++)
                        yield return Cell(r, c);
            }
        }

        /// <summary>
        /// Excel's interop Range objects compare by reference, so two reads of one address are not
        /// equal there as they are here.
        /// </summary>
        public override bool Equals(object obj) =>
            ReferenceEquals(this, obj) || obj is RangeClass o && o.Sheet == Sheet && o.R1 == R1 && o.C1 == C1 && o.R2 == R2 && o.C2 == C2 && !Gone && !o.Gone;

        /// <summary>Rows move, columns never do, so the hash stays while a range moves.</summary>
        public override int GetHashCode() => Sheet.GetHashCode() ^ C1 ^ (C2 << 14);

        public static bool operator ==(RangeClass a, Range b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(RangeClass a, Range b) => !(a == b);

        internal RangeClass TopLeft => Cell(R1, C1);
        internal string AbsoluteAddress => AddressOf(true, true, false);
        internal RangeClass Clone() => new RangeClass(Sheet, R1, C1, R2, C2);
        internal bool IsError => All().First().Value.IsError;

        internal static bool IsErrorCode(int code) => code >= ErrorBase + 2000 && code <= ErrorBase + 2042;

        /// <summary>Writes as the user types: returns the undo of it.</summary>
        internal Action Write(object value)
        {
            var before = All().Select(c => (cell: c, formula: c.HasFormula ? "=" + c.FormulaA1 : null, value: c.Value)).ToList();
            foreach (var cell in All())
                Put(cell, value);
            return () =>
            {
                foreach (var b in before)
                {
                    if (b.formula != null)
                        b.cell.FormulaA1 = b.formula;
                    else
                        b.cell.Value = b.value;
                }
                App.Changed(this, true);
            };
        }

        /// <summary>Moves the range for rows inserted (count &gt; 0) or deleted (count &lt; 0) at row
        /// <paramref name="at"/>; false once its rows are deleted.</summary>
        internal bool Shift(int at, int count)
        {
            if (count > 0)
            {
                R1 = R1 >= at ? Math.Min(R1 + count, MaxRows) : R1;
                R2 = R2 >= at ? Math.Min(R2 + count, MaxRows) : R2;
                return true;
            }
            int last = at - count - 1;
            if (R1 >= at && R2 <= last)
                Gone = true;
            else
            {
                R1 = R1 > last ? R1 + count : R1 >= at ? at : R1;
                R2 = R2 > last ? R2 + count : R2 >= at ? at - 1 : R2;
            }
            return !Gone;
        }

        /// <summary>Reads "B2", "$B$2" or "B2:C3".</summary>
        internal static bool TryParse(string address, out int r1, out int c1, out int r2, out int c2)
        {
            var m = Regex.Match(address.Trim(), @"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
            r1 = c1 = r2 = c2 = 0;
            if (!m.Success)
                return false;
            c1 = m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
            r1 = int.Parse(m.Groups[2].Value);
            c2 = m.Groups[3].Success ? m.Groups[3].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) : c1;
            r2 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r1;
            if (r1 > r2 || c1 > c2)
            {
                (r1, r2, c1, c2) = (Math.Min(r1, r2), Math.Max(r1, r2), Math.Min(c1, c2), Math.Max(c1, c2));
            }
            return true;
        }

        private const int ErrorBase = -2146828288;

        internal static bool IsMissing(object o) => o == null || o is Missing;

        private RangeClass Cell(int r, int c) => new RangeClass(Sheet, r, c, r, c);

        private RangeClass Sub(int r1, int c1, int r2, int c2, Kind kind)
        {
            Check();
            return new RangeClass(Sheet, r1, c1, r2, c2, kind);
        }

        private void Check()
        {
            if (Gone)
                throw ApplicationClass.Fail();
        }

        private RangeClass Corner(object cell)
        {
            if (cell is RangeClass range)
                return range;
            TryParse((string)cell, out int r1, out int c1, out int r2, out int c2);
            return new RangeClass(Sheet, R1 + r1 - 1, C1 + c1 - 1, R1 + r2 - 1, C1 + c2 - 1);
        }

        /// <summary>Every cell, row by row (for a whole row or sheet that is many).</summary>
        private IEnumerable<IXLCell> All()
        {
            Check();
            Sheet.Book.SyncNames();
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    yield return Ws.Cell(r, c);
        }

        private IEnumerable<IXLCell> Used()
        {
            Check();
            return Ws.Range(R1, C1, R2, C2).CellsUsed();
        }

        private object Agree(long count) => count == 0 ? false : count == CellCount ? true : (object)DBNull.Value;

        private object Each(Func<IXLCell, object> read)
        {
            if (IsCell)
                return read(All().First());
            var values = Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            foreach (var cell in All())
                values.SetValue(read(cell), cell.Address.RowNumber - R1 + 1, cell.Address.ColumnNumber - C1 + 1);
            return values;
        }

        private void Assign(object value)
        {
            foreach (var cell in All())
                Put(cell, value);
            App.Changed(this, false);
        }

        private static void Put(IXLCell cell, object value)
        {
            switch (value)
            {
                case null:
                case string s when s.Length == 0:
                    cell.Value = Blank.Value;
                    break;
                case string s when s.Length > 1 && s[0] == '=':
                    cell.FormulaA1 = s;
                    break;
                case string s when double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double d):
                    cell.Value = d;
                    break;
                case string s when bool.TryParse(s, out bool b):
                    cell.Value = b;
                    break;
                // Text that Excel would read as a date, time or percentage stays text here instead
                // of becoming a number.
                case string s:
                    cell.Value = s;
                    break;
                case bool b:
                    cell.Value = b;
                    break;
                case DateTime t:
                    cell.Value = t;
                    break;
                default:
                    cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
            }
        }

        private static object Get(IXLCell cell, bool dates)
        {
            var value = cell.Value;
            switch (value.Type)
            {
                case XLDataType.Blank:
                    return null;
                case XLDataType.Boolean:
                    return value.GetBoolean();
                case XLDataType.Text:
                    return value.GetText();
                case XLDataType.Error:
                    return ErrorBase + ErrorNumber(value.GetError());
                default:
                    double number = value.GetUnifiedNumber();
                    return dates && (value.IsDateTime || IsDateFormat(cell)) ? (object)DateTime.FromOADate(number) : number;
            }
        }

        private static bool IsDateFormat(IXLCell cell)
        {
            var format = cell.Style.NumberFormat;
            return format.Format.Length > 0 ? new ExcelNumberFormat.NumberFormat(format.Format).IsDateTimeFormat
                : format.NumberFormatId >= 14 && format.NumberFormatId <= 22 || format.NumberFormatId >= 45 && format.NumberFormatId <= 47;
        }

        private static int ErrorNumber(XLError error)
        {
            switch (error)
            {
                case XLError.NullValue: return 2000;
                case XLError.DivisionByZero: return 2007;
                case XLError.IncompatibleValue: return 2015;
                case XLError.CellReference: return 2023;
                case XLError.NameNotRecognized: return 2029;
                case XLError.NumberInvalid: return 2036;
                default: return 2042;
            }
        }

        private static string Constant(IXLCell cell)
        {
            var value = cell.Value;
            return value.IsBlank ? "" : value.IsBoolean ? (value.GetBoolean() ? "TRUE" : "FALSE")
                : value.IsText ? value.GetText() : value.IsError ? value.ToString()
                : value.IsDateTime ? value.GetDateTime().ToString("M/d/yyyy", CultureInfo.InvariantCulture)
                : value.GetUnifiedNumber().ToString("R", CultureInfo.InvariantCulture);
        }

        private string AddressOf(object rowAbsolute, object columnAbsolute, object external)
        {
            bool rows = IsMissing(rowAbsolute) || Convert.ToBoolean(rowAbsolute), columns = IsMissing(columnAbsolute) || Convert.ToBoolean(columnAbsolute);
            string At(int r, int c) => (columns ? "$" : "") + ColumnName(c) + (rows ? "$" : "") + r;
            string address = At(R1, C1) + (IsCell ? "" : ":" + At(R2, C2));
            return external is bool e && e ? "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + address : address;
        }

        private static string ColumnName(int c) => c <= 0 ? "" : ColumnName((c - 1) / 26) + (char)('A' + (c - 1) % 26);
    }

    public class CommentClass : Comment
    {
        private readonly IXLCell _cell;

        internal CommentClass(IXLCell cell) => _cell = cell;

        /// <summary>
        /// The arguments are ignored and the comment is only read, while Excel's Comment.Text
        /// replaces or inserts text when Text is passed.
        /// </summary>
        public string Text([Optional] object Text, [Optional] object Start, [Optional] object Overwrite) => _cell.GetComment().Text;
    }
}
