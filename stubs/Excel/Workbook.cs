// Stand-in for Excel's Workbook, Sheets, Names and Name objects (Microsoft.Office.Interop.Excel):
// the workbook is kept in ClosedXML; what ClosedXML does not keep (text custom document
// properties, sheet code names and custom properties, charts) is read from and written to the package with
// DocumentFormat.OpenXml. Defined names follow inserted and deleted rows as in Excel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;
using Microsoft.Office.Core;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using SheetCustomProperties = DocumentFormat.OpenXml.Spreadsheet.CustomProperties;
using SheetCustomProperty = DocumentFormat.OpenXml.Spreadsheet.CustomProperty;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    public class WorkbookClass : Workbook
    {
        internal readonly ApplicationClass App;
        internal readonly XLWorkbook Xl;
        internal readonly List<WorksheetClass> SheetList = new List<WorksheetClass>();
        internal readonly List<NameClass> NameList = new List<NameClass>();
        internal readonly WindowClass Window;
        internal bool NamesDirty;
        private readonly DocumentPropertiesClass _properties;
        private string _path;

        /// <summary>Loads <paramref name="file"/>; as a copy it keeps no path (a new workbook).</summary>
        internal WorkbookClass(ApplicationClass app, string file, string name, bool copy)
        {
            App = app;
            Name = name;
            _path = copy ? null : file;
            Xl = new XLWorkbook(file);
            Window = new WindowClass(this);
            Names = new NamesClass(this);
            Sheets = new SheetsClass(this);
            _properties = new DocumentPropertiesClass(this, () => Saved = false);
            using (var package = SpreadsheetDocument.Open(file, false))
            {
                var custom = package.CustomFilePropertiesPart?.Properties;
                foreach (var p in custom?.Elements<CustomDocumentProperty>() ?? Enumerable.Empty<CustomDocumentProperty>())
                    _properties.Add(p.Name, false, Type.Missing, Read(p.FirstChild));
                var part = package.WorkbookPart;
                var drawings = new List<DrawingsPart>();
                foreach (var sheet in part.Workbook.Sheets.Elements<Sheet>())
                {
                    // Parts that are not worksheets, such as chart sheets, are skipped, so Sheets
                    // here holds worksheets only and its count and positions can differ from
                    // Excel, whose Sheets also lists chart sheets; this is also why Worksheets and
                    // Sheets can be one collection in this stub.
                    if (part.GetPartById(sheet.Id) is WorksheetPart sheetPart)
                    {
                        var worksheet = new WorksheetClass(this, Xl.Worksheet(sheet.Name), sheetPart.Worksheet.SheetProperties?.CodeName?.Value ?? "");
                        foreach (var property in sheetPart.Worksheet.Elements<SheetCustomProperties>().SelectMany(p => p.Elements<SheetCustomProperty>()))
                            using (var reader = new StreamReader(sheetPart.GetPartById(property.Id).GetStream(), Encoding.Unicode))
                                worksheet.CustomProperties.Add(property.Name, reader.ReadToEnd());
                        SheetList.Add(worksheet);
                        drawings.Add(sheetPart.DrawingsPart);
                    }
                }
                for (int i = 0; i < SheetList.Count; i++)
                    SheetList[i].Charts = ReadCharts(SheetList[i], drawings[i]);
            }
            ActiveSheetClass = SheetList.FirstOrDefault(s => s.Xl.TabActive) ?? SheetList.First(s => s.Xl.Visibility == XLWorksheetVisibility.Visible);
            // Only the workbook's own DefinedNames are read; ClosedXML keeps names scoped to a
            // sheet on that worksheet, so such names are absent here, unlike Excel, whose Names
            // also lists them.
            foreach (var dn in Xl.DefinedNames)
                NameList.Add(new NameClass(this, dn.Name, Resolve(dn.RefersTo), dn.RefersTo));
            SortNames();
            Saved = true;
        }

        public string Name { get; private set; }

        /// <summary>The file's full path, or the name while the workbook was never saved.</summary>
        public string FullName => _path ?? Name;

        public dynamic ActiveSheet => ActiveSheetClass;
        public Application Application => App;
        public dynamic CustomDocumentProperties => _properties;
        public Names Names { get; }
        public bool Saved { get; set; }
        public Sheets Sheets { get; }
        public Windows Windows => Window;
        public Sheets Worksheets => Sheets;
        internal WorksheetClass ActiveSheetClass { get; set; }
        internal RangeClass Selection => ActiveSheetClass.Selection;

        public void Activate() => App.Activate(this, false);

        /// <summary>
        /// With SaveChanges omitted, this stub closes without saving, unlike Excel, which asks the
        /// user when there are unsaved changes; RouteWorkbook is ignored.
        /// </summary>
        public void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook) => CloseWorkbook(SaveChanges, Filename);

        internal bool CloseWorkbook(object saveChanges, object filename)
        {
            if (!App.Close(this))
                return false;
            if (saveChanges is bool save && save)
                Write(filename as string ?? _path ?? DefaultPath, true);
            return true;
        }

        /// <summary>A workbook never saved goes to the current folder under its name, as Excel does.</summary>
        public void Save() => Write(_path ?? DefaultPath, true);

        /// <summary>
        /// Every argument but Filename is ignored, so the file is written by ClosedXML in its own
        /// format whatever FileFormat, the passwords or the other options say, unlike Excel, which
        /// applies them.
        /// </summary>
        public void SaveAs([Optional] object Filename, [Optional] object FileFormat, [Optional] object Password, [Optional] object WriteResPassword,
            [Optional] object ReadOnlyRecommended, [Optional] object CreateBackup, [Optional] XlSaveAsAccessMode AccessMode,
            [Optional] object ConflictResolution, [Optional] object AddToMru, [Optional] object TextCodepage, [Optional] object TextVisualLayout, [Optional] object Local) =>
            Write(Path.GetFullPath((string)Filename), true);

        public void SaveCopyAs([Optional] object Filename) => Write(Path.GetFullPath((string)Filename), false);

        private string DefaultPath => Path.Combine(Environment.CurrentDirectory, Name + ".xlsx");

        private void Write(string file, bool rename)
        {
            SyncNames();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Xl.SaveAs(file);
            using (var package = SpreadsheetDocument.Open(file, true))
            {
                if (package.CustomFilePropertiesPart != null)
                    package.DeletePart(package.CustomFilePropertiesPart);
                var properties = new Properties();
                int id = 2;
                foreach (DocumentPropertyClass p in _properties)
                {
                    var property = new CustomDocumentProperty { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = id++, Name = p.Name };
                    property.AppendChild(Variant((object)p.Value));
                    properties.AppendChild(property);
                }
                package.AddCustomFilePropertiesPart().Properties = properties;
                var part = package.WorkbookPart;
                foreach (var sheet in part.Workbook.Sheets.Elements<Sheet>())
                {
                    WorksheetClass sheetClass = SheetList.First(s => s.Name == sheet.Name.Value);
                    if (part.GetPartById(sheet.Id) is WorksheetPart sheetPart)
                    {
                        var worksheet = sheetPart.Worksheet;
                        if (sheetClass.CodeName.Length > 0)
                            (worksheet.SheetProperties ?? worksheet.InsertAt(new SheetProperties(), 0)).CodeName = sheetClass.CodeName;
                        WriteCustomProperties(sheetPart, sheetClass);
                    }
                }
            }
            if (rename)
            {
                _path = file;
                Name = Path.GetFileName(file);
                Saved = true;
            }
        }

        // As Excel saves them: the sheet's customProperties element names each property and the
        // part holding its value as UTF-16 text.
        private static void WriteCustomProperties(WorksheetPart sheetPart, WorksheetClass sheet)
        {
            sheetPart.Worksheet.RemoveAllChildren<SheetCustomProperties>();
            sheetPart.DeleteParts(sheetPart.GetPartsOfType<CustomPropertyPart>().ToList());
            var properties = new SheetCustomProperties();
            foreach (CustomPropertyClass property in sheet.CustomProperties)
            {
                var part = sheetPart.AddNewPart<CustomPropertyPart>("application/vnd.openxmlformats-officedocument.spreadsheetml.customProperty", null);
                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(property.Value, CultureInfo.InvariantCulture));
                using (var stream = part.GetStream(FileMode.Create))
                    stream.Write(value, 0, value.Length);
                properties.AppendChild(new SheetCustomProperty { Name = property.Name, Id = sheetPart.GetIdOfPart(part) });
            }
            if (properties.HasChildren)
                sheetPart.Worksheet.AddChild(properties, true);
        }

        private static object Read(DocumentFormat.OpenXml.OpenXmlElement value)
        {
            string text = value?.InnerText;
            switch (value)
            {
                case VTInt32 _:
                case VTInteger _:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case VTDouble _:
                case VTFloat _:
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case VTBool _:
                    return text == "true" || text == "1";
                case VTFileTime _:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                default:
                    return text;
            }
        }

        private static DocumentFormat.OpenXml.OpenXmlElement Variant(object value)
        {
            switch (value)
            {
                case int i:
                    return new VTInt32(i.ToString(CultureInfo.InvariantCulture));
                case double d:
                    return new VTDouble(d.ToString("R", CultureInfo.InvariantCulture));
                case bool b:
                    return new VTBool(b ? "true" : "false");
                case DateTime t:
                    return new VTFileTime(t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                default:
                    return new VTLPWSTR(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>The embedded charts of a sheet, each with the ranges of its series' values
        /// (which move with inserted and deleted rows, as in Excel).</summary>
        private List<ChartObjectClass> ReadCharts(WorksheetClass sheet, DrawingsPart drawings)
        {
            var charts = new List<ChartObjectClass>();
            foreach (var frame in drawings?.WorksheetDrawing?.Descendants<Xdr.GraphicFrame>() ?? Enumerable.Empty<Xdr.GraphicFrame>())
            {
                var reference = frame.Descendants<C.ChartReference>().FirstOrDefault();
                if (reference == null || !(drawings.GetPartById(reference.Id) is ChartPart part))
                    continue;
                var series = part.ChartSpace.Descendants<C.Formula>()
                    .Where(f => f.Parent?.Parent is C.Values || f.Parent?.Parent is C.YValues).Select(f => f.Text).ToList();
                string name = frame.NonVisualGraphicFrameProperties?.NonVisualDrawingProperties?.Name?.Value;
                charts.Add(new ChartObjectClass(new ChartClass(sheet.Name + " " + name, series.Select(s => new SeriesClass(Resolve(s))).ToList())));
            }
            return charts;
        }

        internal WorksheetClass Sheet(string name) =>
            SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw ApplicationClass.Fail();

        /// <summary>The range a reference such as "Sheet1!$B$2:$C$4" names, or null (#REF!, a
        /// constant, several areas).</summary>
        internal RangeClass Resolve(string reference)
        {
            int bang = reference.LastIndexOf('!');
            if (bang < 0 || !RangeClass.TryParse(reference.Substring(bang + 1), out int r1, out int c1, out int r2, out int c2))
                return null;
            var sheet = SheetList.FirstOrDefault(s => s.Name == reference.Substring(0, bang).TrimStart('=').Trim('\'').Replace("''", "'"));
            return sheet == null ? null : new RangeClass(sheet, r1, c1, r2, c2);
        }

        /// <summary>Names the range: an existing name (in any case) now refers to it, else a new name.</summary>
        internal void SetName(string name, RangeClass range)
        {
            var existing = NameList.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                existing.Target = range.Clone();
            else
                NameList.Add(new NameClass(this, name, range.Clone(), null));
            SortNames();
        }

        /// <summary>Excel's Names collection is in alphabetical order.</summary>
        internal void SortNames()
        {
            NameList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            NamesDirty = true;
            Saved = false;
        }

        /// <summary>Gives ClosedXML the names as they are now, before it evaluates or saves.</summary>
        internal void SyncNames()
        {
            if (!NamesDirty)
                return;
            NamesDirty = false;
            Xl.DefinedNames.DeleteAll();
            foreach (var name in NameList)
                Xl.DefinedNames.Add(name.Name, name.RefersTo);
        }

        internal void Recalculate()
        {
            SyncNames();
            Xl.RecalculateAllFormulas();
        }

        internal void MoveSheet(WorksheetClass sheet, int index)
        {
            SheetList.Remove(sheet);
            SheetList.Insert(Math.Min(index, SheetList.Count), sheet);
            for (int i = 0; i < SheetList.Count; i++)
                SheetList[i].Xl.Position = i + 1;
            Saved = false;
        }

        /// <summary>Selects the range (a single cell of a merged area selects the area) and makes
        /// its sheet active: SheetSelectionChange.</summary>
        internal void Select(RangeClass range)
        {
            if (range.R1 == range.R2 && range.C1 == range.C2)
            {
                var merged = range.Sheet.Xl.MergedRanges.Select(m => m.RangeAddress)
                    .FirstOrDefault(a => a.FirstAddress.RowNumber <= range.R1 && a.LastAddress.RowNumber >= range.R1 && a.FirstAddress.ColumnNumber <= range.C1 && a.LastAddress.ColumnNumber >= range.C1);
                if (merged != null)
                    range = new RangeClass(range.Sheet, merged.FirstAddress.RowNumber, merged.FirstAddress.ColumnNumber, merged.LastAddress.RowNumber, merged.LastAddress.ColumnNumber);
            }
            ActiveSheetClass = range.Sheet;
            range.Sheet.Selection = range;
            App.SelectionChanged(range);
        }
    }

    public class SheetsClass : Sheets
    {
        private readonly WorkbookClass _book;

        internal SheetsClass(WorkbookClass book) => _book = book;

        public int Count => _book.SheetList.Count;

        /// <summary>By 1-based position or by name; anything else throws.</summary>
        public dynamic this[object Index] => Index is string name ? _book.Sheet(name)
            : Convert.ToInt32(Index) is int i && i >= 1 && i <= Count ? _book.SheetList[i - 1] : throw ApplicationClass.Fail();

        public IEnumerator GetEnumerator() => _book.SheetList.ToList().GetEnumerator();
    }

    public class NamesClass : Names
    {
        private readonly WorkbookClass _book;

        internal NamesClass(WorkbookClass book) => _book = book;

        public int Count => _book.NameList.Count;

        /// <summary>By 1-based position or by name; a missing name throws COMException.</summary>
        public Name Item([Optional] object Index, [Optional] object IndexLocal, [Optional] object RefersTo)
        {
            // The RefersTo argument is ignored, unlike Excel, where it finds a name by the
            // reference the name refers to.
            var key = RangeClass.IsMissing(Index) ? IndexLocal : Index;
            if (key is string name)
                return _book.NameList.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw ApplicationClass.Fail();
            int i = Convert.ToInt32(key);
            return i >= 1 && i <= Count ? _book.NameList[i - 1] : throw ApplicationClass.Fail();
        }

        public IEnumerator GetEnumerator() => _book.NameList.ToList().GetEnumerator();
    }

    public class NameClass : Name
    {
        private readonly WorkbookClass _book;
        private readonly string _formula;
        private string _name;

        internal NameClass(WorkbookClass book, string name, RangeClass target, string formula)
        {
            _book = book;
            _name = name;
            Target = target;
            _formula = formula;
        }

        /// <summary>The range the name refers to (it moves with inserted and deleted rows); null
        /// when it refers to no range.</summary>
        internal RangeClass Target { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                // Only a duplicate name is refused here; Excel also rejects a name that is not
                // valid as a defined name, such as one containing a space, which this stub
                // accepts.
                if (_book.NameList.Any(n => n != this && string.Equals(n.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw ApplicationClass.Fail();
                _name = value;
                _book.SortNames();
            }
        }

        public string NameLocal => Name;

        /// <summary>Throws when the name refers to no range, e.g. after its rows were deleted.</summary>
        public Range RefersToRange => Target == null || Target.Gone ? throw ApplicationClass.Fail() : Target.Clone();

        /// <summary>The reference as Excel shows it, e.g. "=Sheet1!$B$2".</summary>
        public string Value => "=" + RefersTo;

        internal string RefersTo => Target == null ? _formula : Target.Sheet.Reference + "!" + (Target.Gone ? "#REF!" : Target.AbsoluteAddress);
    }
}
