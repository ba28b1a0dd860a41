// Stand-in for Excel's Worksheet and its parts (Microsoft.Office.Interop.Excel): a ClosedXML
// worksheet with its code name, custom properties (saved with the workbook), pictures, and the embedded
// charts read from the package, whose series values are taken from the current cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class WorksheetClass : Worksheet
    {
        internal readonly WorkbookClass Book;
        internal readonly IXLWorksheet Xl;
        private readonly List<WeakReference<RangeClass>> _ranges = new List<WeakReference<RangeClass>>();
        private readonly CustomPropertiesClass _customProperties = new CustomPropertiesClass();

        internal WorksheetClass(WorkbookClass book, IXLWorksheet xl, string codeName)
        {
            Book = book;
            Xl = xl;
            CodeName = codeName;
            Selection = new RangeClass(this, 1, 1, 1, 1);
        }

        internal List<ChartObjectClass> Charts { get; set; }
        internal RangeClass Selection { get; set; }

        public Range Cells => new RangeClass(this, 1, 1, RangeClass.MaxRows, RangeClass.MaxColumns);
        public string CodeName { get; }
        public Range Columns => new RangeClass(this, 1, 1, RangeClass.MaxRows, RangeClass.MaxColumns, RangeClass.Kind.Columns);
        public CustomProperties CustomProperties => _customProperties;
        public string Name => Xl.Name;
        public dynamic Parent => Book;
        public Range Rows => new RangeClass(this, 1, 1, RangeClass.MaxRows, RangeClass.MaxColumns, RangeClass.Kind.Rows);
        public Shapes Shapes => new ShapesClass(this);

        public XlSheetVisibility Visible
        {
            get => Xl.Visibility == XLWorksheetVisibility.Visible ? XlSheetVisibility.xlSheetVisible
                : Xl.Visibility == XLWorksheetVisibility.Hidden ? XlSheetVisibility.xlSheetHidden : XlSheetVisibility.xlSheetVeryHidden;
            set
            {
                Xl.Visibility = value == XlSheetVisibility.xlSheetVisible ? XLWorksheetVisibility.Visible
                    : value == XlSheetVisibility.xlSheetHidden ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.VeryHidden;
                Book.Saved = false;
            }
        }

        /// <summary>The chart objects, each with its Chart.</summary>
        public dynamic ChartObjects() => Charts.ToArray();

        public void Move([Optional] object Before, [Optional] object After)
        {
            var others = Book.SheetList.Where(s => s != this).ToList();
            Book.MoveSheet(this, Before is WorksheetClass before ? others.IndexOf(before) : others.IndexOf((WorksheetClass)After) + 1);
        }

        public void Select([Optional] object Replace) => Book.ActiveSheetClass = this;

        /// <summary>COM binds names in any case; the add-in calls select().</summary>
        public void select() => Select();

        internal bool HasFormulas => Xl.CellsUsed().Any(c => c.HasFormula);

        /// <summary>The sheet name as a reference writes it: quoted when it is not a plain word.</summary>
        internal string Reference => Name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.') ? Name : "'" + Name.Replace("'", "''") + "'";

        internal void Track(RangeClass range) => _ranges.Add(new WeakReference<RangeClass>(range));

        /// <summary>Moves every live range and name of the sheet as Excel does when
        /// <paramref name="count"/> rows are inserted at row <paramref name="at"/> (negative: deleted
        /// from there on).</summary>
        internal void ShiftRows(int at, int count)
        {
            _ranges.RemoveAll(w => !w.TryGetTarget(out var range) || !range.Shift(at, count));
            Book.NamesDirty = true;
            Book.Saved = false;
        }
    }

    public class CustomPropertiesClass : CustomProperties
    {
        private readonly List<CustomPropertyClass> _items = new List<CustomPropertyClass>();

        /// <summary>A name already there throws.</summary>
        public CustomProperty Add(string Name, object Value)
        {
            if (_items.Any(p => p.Name == Name))
                throw ApplicationClass.Fail();
            var property = new CustomPropertyClass(Name, Value);
            _items.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class CustomPropertyClass : CustomProperty
    {
        internal CustomPropertyClass(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public dynamic Value { get; }
    }

    public class ShapesClass : Shapes
    {
        private readonly WorksheetClass _sheet;

        internal ShapesClass(WorksheetClass sheet) => _sheet = sheet;

        /// <summary>Places the picture at Left/Top (points), sized Width x Height points, or at its
        /// own size when they are -1.</summary>
        public void AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            var picture = _sheet.Xl.AddPicture(Filename).MoveTo((int)(Left * 4 / 3), (int)(Top * 4 / 3));
            if (Width >= 0 && Height >= 0)
                picture.WithSize((int)(Width * 4 / 3), (int)(Height * 4 / 3));
            _sheet.Book.Saved = false;
        }
    }

    public class ChartObjectClass
    {
        internal ChartObjectClass(ChartClass chart) => Chart = chart;

        public Chart Chart { get; }
    }

    public class ChartClass : Chart, SeriesCollection
    {
        private readonly List<SeriesClass> _series;

        internal ChartClass(string name, List<SeriesClass> series)
        {
            Name = name;
            _series = series;
        }

        /// <summary>As in Excel, an embedded chart is named after its sheet and its chart object.</summary>
        public string Name { get; }
        public int Count => _series.Count;

        public dynamic SeriesCollection() => this;

        public Series Item(object Index) => _series[Convert.ToInt32(Index) - 1];
    }

    public class SeriesClass : Series
    {
        private readonly RangeClass _range;

        internal SeriesClass(RangeClass range) => _range = range;

        /// <summary>The values of the series' cells as they are now, in order.</summary>
        public dynamic Values => (_range ?? throw ApplicationClass.Fail()).Cells.Cast<RangeClass>().Select(c => (object)c.Value2).ToArray();
    }
}
