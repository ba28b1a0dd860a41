/*
 * Holds one open job workbook and the maps the add-in builds from its Excel names. The constructor
 * takes the highest control id from the AF names and updates WorksheetTracker for every sheet. It
 * then opens the template as a new workbook, makes the job workbook active again, and reads the
 * job's names once. ReadTableRanges uses those names together with the template's names to fill
 * vpRanges, and ReadSubObjectRecords uses them to fill VPSoRanges. Setting EditorModel hooks
 * EditorFieldChanged, which writes to SelectedRanges. CollectChuncksNCharts fills the chunk and
 * chart maps whenever it is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using AutoResizer;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>A formula or write-back cell and the value it showed.</summary>
    public class VPCell
    {
        public Range CellRef { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// An open job workbook: its template, field cells
    /// (AF.{control}.{FieldId}.{Table}.{KeyId}.{FieldName}.{DataType}), records, chunks, panes.
    /// </summary>
    public class WorkbookData
    {
        /// <summary>A record: its key, its table (as AF names write it), its table range and its blocks of cells.</summary>
        public class SubObject
        {
            /// <summary>
            /// The fourth part of the vpTable name; rangeName is its third part.
            /// </summary>
            public string id;
            /// <summary>
            /// The Table part of the first AF name on the same sheet whose cells cross the record's
            /// first range; "" when no AF cell crosses it.
            /// </summary>
            public string TblName;
            public string rangeName;
            /// <summary>
            /// One entry for each vpTable name that shares this rangeName and key.
            /// </summary>
            public List<Range> ranges = new List<Range>();
        }

        /// <summary>The names of a table range's cells in row-major order, "" for an unnamed cell.</summary>
        public class TableRange
        {
            public List<string> rangeNames = new List<string>();
        }

        /// <summary>The names of the chunks (ranges rendered for the hub) start with this.</summary>
        private const string ChunkPrefix = "vpChunk.";

        /// <summary>
        /// EditorFieldChanged searches these keys as AF names.
        /// </summary>
        public readonly Dictionary<string, string> NamedRangeValues = new Dictionary<string, string>();
        public readonly Dictionary<string, string> names2Tags = new Dictionary<string, string>();
        public readonly List<Range> VPRanges = new List<Range>();
        public readonly Dictionary<string, TableRange> vpRanges = new Dictionary<string, TableRange>();
        public readonly Dictionary<string, Dictionary<Range, SubObject>> VPSoRanges =
            new Dictionary<string, Dictionary<Range, SubObject>>();
        public readonly Dictionary<string, Dictionary<string, VPCell>> vpRightBacks = new Dictionary<string, Dictionary<string, VPCell>>();
        /// <summary>The AF names of the field cells the user selected, with their field.</summary>
        public readonly Dictionary<string, object> SelectedRanges = new Dictionary<string, object>();
        /// <summary>
        /// Keyed by chunk name; each call of CollectChuncksNCharts replaces the range.
        /// </summary>
        public readonly Dictionary<string, Range> ExcelChunks = new Dictionary<string, Range>();
        /// <summary>
        /// CollectChuncksNCharts only appends to this list; it never clears it.
        /// </summary>
        public readonly List<Chart> ExcelCharts = new List<Chart>();
        /// <summary>
        /// A chunk's values are replaced on each call. A chart's values are added only under a key
        /// not yet present, so a chunk or an earlier chart with the same key keeps its values.
        /// </summary>
        public readonly Dictionary<string, List<object>> ExcelChunkAndChartValues = new Dictionary<string, List<object>>();

        /// <summary>The highest control id of the AF names.</summary>
        public int highestCellID;

        private EditorModel editorModel;

        /// <summary>Opens the template's file as a new workbook, activates the job workbook again and reads the names.</summary>
        public WorkbookData(Workbook workbook, string jobId, string templateId)
        {
            Workbook = workbook;
            JobId = jobId;
            TemplateId = templateId;
            // The control id is the second dot-separated part of an AF name, so AF.12… and AF.7…
            // give 12. DefaultIfEmpty makes the result 0 when there are no AF names.
            highestCellID = workbook.Names.Cast<Name>().Where(n => AFTag.Test(n.Name))
                .Select(n => int.Parse(n.Name.Split('.')[1])).DefaultIfEmpty().Max();
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                WorksheetTracker.Update(sheet);
            }
            // Workbooks.Add opens a new workbook based on the template file, and that new workbook
            // becomes active; the next line activates the job workbook again.
            Template = workbook.Application.Workbooks.Add(LookupHelper.GetReportTemplatePath(templateId));
            workbook.Activate();
            // ReadTableRanges also reads Template's names, so it must run after Template is set.
            List<KeyValuePair<string, Range>> names = NamedRanges(workbook);
            ReadTableRanges(names);
            ReadSubObjectRecords(names);
        }

        public Workbook Workbook { get; }
        public Workbook Template { get; }
        public string JobId { get; }
        public string TemplateId { get; }
        public WorksheetProxy WorksheetTracker { get; } = new WorksheetProxy();
        public bool SkipEvents { get; set; }

        /// <summary>The counter of AF names added by binding cells; it is highestCellID, so ids stay unique.</summary>
        public int NumberOfAFFields
        {
            get { return highestCellID; }
            set { highestCellID = value; }
        }

        public CustomTaskPane LeftTaskPane { get; set; }
        public CustomTaskPane RightTaskPane { get; set; }
        public TreePanelViewModel TreePanelViewModel { get; set; }
        public TreePanelModel TreePanelModel { get; set; }
        public EditPanelVM EditPanelVM { get; set; }

        /// <summary>The editor's model; a field it gets for a selected cell is recorded in SelectedRanges.</summary>
        public EditorModel EditorModel
        {
            get { return editorModel; }
            set
            {
                // The old model is unhooked before the new one is hooked, so a replaced model
                // stops calling EditorFieldChanged and setting the same model again still leaves a
                // single handler.
                if (editorModel != null)
                {
                    editorModel.PropertyChanged -= EditorFieldChanged;
                }
                editorModel = value;
                if (editorModel != null)
                {
                    editorModel.PropertyChanged += EditorFieldChanged;
                }
            }
        }

        /// <summary>The chunks and charts with their values now; charts keyed as the add-in's GetChartValues keys them.</summary>
        public void CollectChuncksNCharts()
        {
            // Chunk names are matched without regard to case. A chunk's values are its cells'
            // Value2, taken row by row.
            foreach (var chunk in NamedRanges(Workbook).Where(n => n.Key.StartsWith(ChunkPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                ExcelChunks[chunk.Key] = chunk.Value;
                ExcelChunkAndChartValues[chunk.Key] = chunk.Value.Cells.Cast<Range>().Select(c => (object)c.Value2).ToList();
            }
            foreach (Worksheet sheet in Workbook.Worksheets)
            {
                foreach (object chartObject in sheet.ChartObjects())
                {
                    // ChartObjects returns untyped objects, so the chart is read dynamically; any
                    // item without a Chart is skipped.
                    if (!(((dynamic)chartObject).Chart is Chart chart))
                    {
                        continue;
                    }
                    ExcelCharts.Add(chart);
                    var values = new List<object>();
                    SeriesCollection series = chart.SeriesCollection();
                    for (int i = 1; i <= series.Count; i++)
                    {
                        // The values of all series are joined in series order into one flat list.
                        values.AddRange(((Array)series.Item(i).Values).Cast<object>());
                    }
                    int at = chart.Name.IndexOf(sheet.Name, StringComparison.Ordinal);
                    // The first occurrence of the sheet name, plus the one character after it, is
                    // removed. With sheet "Sheet1", the chart "Sheet1 Chart 1" is keyed "Chart 1";
                    // a chart name that lacks the sheet name is used as is.
                    string key = at < 0 ? chart.Name : chart.Name.Remove(at, sheet.Name.Length + 1);
                    if (!ExcelChunkAndChartValues.ContainsKey(key))
                    {
                        ExcelChunkAndChartValues[key] = values;
                    }
                }
            }
        }

        /// <summary>
        /// The template's names (not AF, vpTable, chunk) over AF-named cells; the workbook's
        /// R_{key}X{name} share {name}'s.
        /// </summary>
        private void ReadTableRanges(List<KeyValuePair<string, Range>> workbookNames)
        {
            // Maps each cell key to the name used for it. AF names always claim their top-left
            // cell, while another single-cell name claims a cell only if it is still unnamed, so
            // an AF name wins whatever the order.
            var cellNames = new Dictionary<string, string>();
            var tables = new List<KeyValuePair<string, Range>>();
            foreach (var name in NamedRanges(Template))
            {
                Range range = name.Value;
                string cell = CellKey(range.Worksheet, range.Row, range.Column);
                if (AFTag.Test(name.Key) || range.Count == 1 && !cellNames.ContainsKey(cell))
                {
                    cellNames[cell] = name.Key;
                }
                else if (range.Count > 1 && !name.Key.StartsWith("vpTable.")
                    && !name.Key.StartsWith(ChunkPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    tables.Add(name);
                }
            }
            foreach (var table in tables)
            {
                Range r = table.Value;
                int rows = r.Rows.Count, columns = r.Columns.Count;
                var names = new TableRange();
                // The cells are walked row by row. A 2×3 range at B2 gives B2, C2, D2, B3, C3, D3,
                // with "" for any cell that has no name.
                for (int row = r.Row; row < r.Row + rows; row++)
                {
                    for (int column = r.Column; column < r.Column + columns; column++)
                    {
                        names.rangeNames.Add(cellNames.TryGetValue(CellKey(r.Worksheet, row, column), out string n) ? n : "");
                    }
                }
                // A table that has no AF-named cell is not kept.
                if (names.rangeNames.Any(AFTag.Test))
                {
                    vpRanges[table.Key] = names;
                }
            }
            foreach (var name in workbookNames)
            {
                // The name is split at its first X only, so "R_12XTotals" shares the very
                // TableRange object of "Totals". A key that itself contains X splits too early and
                // matches nothing.
                string[] parts = name.Key.Split(new[] { 'X' }, 2);
                if (name.Key.StartsWith("R_") && parts.Length == 2 && vpRanges.TryGetValue(parts[1], out TableRange names))
                {
                    vpRanges[name.Key] = names;
                }
            }
        }

        /// <summary>
        /// The records vpTable.{n}.{rangeName}.{key} per sheet code name (sheets without one are
        /// left out, as by the add-in).
        /// </summary>
        private void ReadSubObjectRecords(List<KeyValuePair<string, Range>> names)
        {
            // These are the AF names of the job workbook, not of the template.
            var fieldCells = names.Where(n => AFTag.Test(n.Key)).ToList();
            var subObjects = new Dictionary<string, SubObject>();
            // The {n} part is ignored, so vpTable names that differ only in n are merged into one
            // SubObject.
            foreach (var record in names.Where(n => n.Key.StartsWith("vpTable.") && n.Key.Split('.').Length == 4))
            {
                Range range = record.Value;
                string rangeName = record.Key.Split('.')[2], key = record.Key.Split('.')[3];
                if (!subObjects.TryGetValue(rangeName + "." + key, out SubObject so))
                {
                    // The sheet names are compared first, so Intersect is only asked about ranges
                    // on the same sheet; it returns null when the ranges do not overlap.
                    string afName = fieldCells.FirstOrDefault(f => f.Value.Worksheet.Name == range.Worksheet.Name
                        && Workbook.Application.Intersect(f.Value, range) != null).Key;
                    subObjects[rangeName + "." + key] = so =
                        new SubObject { id = key, rangeName = rangeName, TblName = afName?.Split('.')[3] ?? "" };
                }
                // The range is added before the code-name check, so a record keeps the ranges on
                // sheets that are left out of VPSoRanges.
                so.ranges.Add(range);
                string sheet = SheetCodeName(range.Worksheet);
                if (sheet.Length == 0)
                {
                    continue;
                }
                if (!VPSoRanges.ContainsKey(sheet))
                {
                    VPSoRanges[sheet] = new Dictionary<Range, SubObject>();
                }
                VPSoRanges[sheet][range] = so;
            }
        }

        private void EditorFieldChanged(object sender, PropertyChangedEventArgs e)
        {
            // CurField is read before the property name is checked. The method returns for any
            // other property, when there is no field, or when the tree panel has no current
            // control.
            FieldBase field = editorModel.CurField;
            string control = TreePanelModel?.CurControlId;
            if (e.PropertyName != nameof(EditorModel.CurField) || field == null || string.IsNullOrEmpty(control))
            {
                return;
            }
            string name = NamedRangeValues.Keys.FirstOrDefault(n =>
            {
                string[] parts = n.Split('.');
                // A name matches when it has seven parts, the current control id and FieldId plus
                // KeyId joined. For example, field 15 with key 3 matches
                // AF.4.15.Jobs.3.Cost.Number when the control is 4.
                return parts.Length == 7 && parts[1] == control && parts[2] + parts[4] == field.FieldId + field.KeyId;
            });
            if (name != null)
            {
                // Selecting the same name again overwrites its field.
                SelectedRanges[name] = field;
            }
        }

        /// <summary>The names that refer to a range (not to a constant or deleted cells), with their ranges.</summary>
        private static List<KeyValuePair<string, Range>> NamedRanges(Workbook workbook)
        {
            var names = new List<KeyValuePair<string, Range>>();
            foreach (Name name in workbook.Names)
            {
                try
                {
                    // RefersToRange throws a COMException for a name that refers to a constant, a
                    // formula or deleted cells.
                    names.Add(new KeyValuePair<string, Range>(name.Name, name.RefersToRange));
                }
                catch (COMException)
                {
                    // not a range: left out
                }
            }
            return names;
        }

        private static string CellKey(Worksheet sheet, int row, int column)
        {
            // For example, "Sheet1!2,3" for row 2, column 3; the key compares cells across the
            // template and the job workbook by sheet name.
            return sheet.Name + "!" + row + "," + column;
        }

        /// <summary>The code name, else the "wID" custom property (as the add-in keys sheets).</summary>
        private static string SheetCodeName(Worksheet sheet)
        {
            // An empty result makes ReadSubObjectRecords skip the sheet.
            if (sheet.CodeName.Length > 0)
            {
                return sheet.CodeName;
            }
            foreach (CustomProperty property in sheet.CustomProperties)
            {
                if (property.Name == "wID")
                {
                    return property.Value;
                }
            }
            return "";
        }
    }
}
