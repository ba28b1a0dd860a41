/*
 * Builds an in-memory .xlsx from a saved workbook for a list of names. PreRender copies the cells
 * of each single-range defined name to the same address in a new ClosedXML workbook. Any other
 * name is looked up among the charts, which ReadCharts collects once through the Open XML SDK and
 * Values turns into cell values. Chart data land on new sheets named by SheetName, and each name
 * is sorted into one of the caller's two lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace ElbeZo_Office_Plugin_Library.Report
{
    /// <summary>
    /// Renders the changed chunks (defined names) and charts of a saved workbook copy into a
    /// small .xlsx sent through the hub.
    /// </summary>
    public static class HubChunk
    {
        /// <summary>
        /// A chunk's values keep their sheet and address and its defined name; a chart gets a
        /// sheet of its own with one row per series (name, then values). Chart names rendered
        /// go to chartNames; names that are neither go to unableToRenderChartNames.
        /// </summary>
        public static byte[] PreRender(string xlsxPath, List<string> names, ref ArrayList chartNames,
            ref ArrayList unableToRenderChartNames)
        {
            using (var source = new XLWorkbook(xlsxPath))
            using (var target = new XLWorkbook())
            {
                // Stays null until a name is not a usable defined name, so a workbook with only
                // chunk names never has its chart parts read.
                Dictionary<string, List<KeyValuePair<string, List<XLCellValue>>>> charts = null;
                foreach (string name in names)
                {
                    IXLDefinedName definedName = FindName(source, name);
                    // A missing, invalid or multi-range name is not a chunk and falls through to
                    // the chart lookup below.
                    if (definedName != null && definedName.IsValid && definedName.Ranges.Count == 1)
                    {
                        IXLRange range = definedName.Ranges.First();
                        // Chunks from the same source sheet share one target sheet, so each keeps
                        // its own address beside the others.
                        IXLWorksheet sheet = target.Worksheets.TryGetWorksheet(range.Worksheet.Name, out var ws)
                            ? ws : target.AddWorksheet(range.Worksheet.Name);
                        foreach (IXLCell cell in range.Cells())
                        {
                            // Only the value is copied, at the same row and column; styles are
                            // not.
                            sheet.Cell(cell.Address.RowNumber, cell.Address.ColumnNumber).Value = cell.Value;
                        }
                        // The address is taken without its sheet part and resolved on the target
                        // sheet, so the new name points at the copied cells.
                        target.DefinedNames.Add(name, sheet.Range(range.RangeAddress.ToString(XLReferenceStyle.A1, false)));
                        continue;
                    }
                    charts = charts ?? ReadCharts(xlsxPath, source);
                    if (charts.TryGetValue(name, out var series))
                    {
                        IXLWorksheet sheet = target.AddWorksheet(SheetName(target, name));
                        // Example: series ("Sales", [3, 5]) and ("Cost", [2, 4]) give A1 Sales, B1
                        // 3, C1 5 and A2 Cost, B2 2, C2 4.
                        for (int row = 0; row < series.Count; row++)
                        {
                            sheet.Cell(row + 1, 1).Value = series[row].Key;
                            for (int i = 0; i < series[row].Value.Count; i++)
                            {
                                sheet.Cell(row + 1, i + 2).Value = series[row].Value[i];
                            }
                        }
                        chartNames.Add(name);
                    }
                    else
                    {
                        unableToRenderChartNames.Add(name);
                    }
                }
                // ClosedXML cannot save a workbook without worksheets, so when no name rendered an
                // empty sheet is added.
                if (target.Worksheets.Count == 0)
                {
                    target.AddWorksheet("Empty");
                }
                using (var stream = new MemoryStream())
                {
                    target.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Workbook-scoped names come first; otherwise the first sheet-scoped name of that text in
        /// sheet order wins. The comparison is exact and case-sensitive.
        /// </summary>
        private static IXLDefinedName FindName(XLWorkbook workbook, string name)
        {
            return workbook.DefinedNames.FirstOrDefault(n => n.Name == name)
                ?? workbook.Worksheets.SelectMany(w => w.DefinedNames).FirstOrDefault(n => n.Name == name);
        }

        private static string SheetName(XLWorkbook workbook, string name)
        {
            // Drops the characters Excel forbids in sheet names and keeps at most 31, the length
            // Excel allows; "Q1/Q2: Sales" becomes "Q1Q2 Sales".
            string sheetName = new string(name.Where(ch => "[]:*?/\\'".IndexOf(ch) < 0).Take(31).ToArray());
            // An empty or taken name falls back to "Chart" plus one more than the sheet count,
            // e.g. "Chart3" when two sheets exist.
            return sheetName.Length == 0 || workbook.Worksheets.Contains(sheetName) ? "Chart" + (workbook.Worksheets.Count + 1) : sheetName;
        }

        /// <summary>Each chart's series (name, values) by its drawing name; the first chart of a name wins.</summary>
        private static Dictionary<string, List<KeyValuePair<string, List<XLCellValue>>>> ReadCharts(string xlsxPath, XLWorkbook source)
        {
            var charts = new Dictionary<string, List<KeyValuePair<string, List<XLCellValue>>>>();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(xlsxPath, false))
            {
                foreach (WorksheetPart sheetPart in document.WorkbookPart.WorksheetParts)
                {
                    DrawingsPart drawings = sheetPart.DrawingsPart;
                    if (drawings == null)
                    {
                        continue;
                    }
                    // Every graphic frame of a sheet's drawing is a candidate; its chart part is
                    // found through the frame's relationship id.
                    foreach (Xdr.GraphicFrame frame in drawings.WorksheetDrawing.Descendants<Xdr.GraphicFrame>())
                    {
                        string name = frame.NonVisualGraphicFrameProperties?.NonVisualDrawingProperties?.Name?.Value;
                        C.ChartReference reference = frame.Descendants<C.ChartReference>().FirstOrDefault();
                        // Frames without a name or a chart reference are skipped, and a name
                        // already seen on an earlier sheet part is not overwritten.
                        if (name == null || reference == null || charts.ContainsKey(name))
                        {
                            continue;
                        }
                        var chart = (ChartPart)drawings.GetPartById(reference.Id);
                        // Series are matched by the local name "ser", so any chart type is read.
                        // The series name joins its text values into one string, and the data come
                        // from val, or yVal for charts with x and y values.
                        charts[name] = chart.ChartSpace.Descendants<OpenXmlCompositeElement>()
                            .Where(e => e.LocalName == "ser")
                            .Select(ser => new KeyValuePair<string, List<XLCellValue>>(
                                string.Concat(Values(source, ser.GetFirstChild<C.SeriesText>()).Select(v => v.ToString())),
                                Values(source, (OpenXmlElement)ser.GetFirstChild<C.Values>() ?? ser.GetFirstChild<C.YValues>())))
                            .ToList();
                    }
                }
            }
            return charts;
        }

        /// <summary>A series part's values: the cells its formula names, else its cached points.</summary>
        private static List<XLCellValue> Values(XLWorkbook source, OpenXmlElement part)
        {
            // A series without that part yields no values, and a missing series text gives the
            // name "".
            if (part == null)
            {
                return new List<XLCellValue>();
            }
            string formula = part.Descendants<C.Formula>().FirstOrDefault()?.Text;
            IXLRange range = formula == null ? null : source.Range(formula);
            if (range != null)
            {
                return range.Cells().Select(c => c.Value).ToList();
            }
            var values = new List<XLCellValue>();
            // Each cached point gives one value. Its text is read as a number with the invariant
            // culture, as chart XML stores numbers with a dot. Otherwise the text itself is kept,
            // and "" is used when the point has none.
            foreach (OpenXmlElement point in part.Descendants().Where(e => e.LocalName == "pt"))
            {
                string text = point.Descendants<C.NumericValue>().FirstOrDefault()?.Text;
                values.Add(double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : (XLCellValue)(text ?? ""));
            }
            return values;
        }
    }
}
