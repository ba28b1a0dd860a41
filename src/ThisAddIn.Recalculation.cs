/*
 * Handles edited cells and sheet recalculation for workbooks tied to a job and a report template.
 * CellChanged finds the defined name, or its mapped tag, of each edited cell. For names starting
 * with "AF." that already have a stored value, it runs CheckCellNUpdate, saves any returned value
 * and registers formula cells per sheet code name in vpRightBacks. CurrentExcelDoc_SheetCalculate
 * later rechecks those registered cells on pending sheets and calls BulkUpdate once per workbook
 * when any value changed. AxHostConverter converts between Image and OLE picture objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AxHost = System.Windows.Forms.AxHost;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;


namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Carries everything one change run needs, so CellChanged takes a single argument passed
        /// by reference.
        /// </summary>
        private struct CellChangeContext
        {
            public Range TargetRange;
            public WorkbookData wbData;
            public string jobID;
            public Workbook workbook;
            /// <summary>
            /// When true and the client is connected, a change run ends with a
            /// HandleChangedChunksAndCharts call on the workbook data.
            /// </summary>
            public bool configParamChunksUpdate;
        }

        /// <summary>
        /// A one-cell range takes the first branch, and a larger range is walked row by row and
        /// cell by cell. Any exception, such as reading Name on an unnamed single cell, ends the
        /// call silently through the outer catch.
        /// </summary>
        private void CellChanged(ref CellChangeContext context)
        {
            string tagName;
            try
            {

                if (context.TargetRange.Cells.Count == 1)
                {
                    VPLogger.Debug("Single cell value's changed");
                    string cellName = context.TargetRange.Name.Name;
                    // A name found in names2Tags is replaced by its tag, so the checks below and
                    // the stored values are keyed by the tag.
                    if (context.wbData.names2Tags.TryGetValue(cellName, out tagName))
                    {
                        cellName = tagName;
                    }


                    // Only tracked cells go further: the key must start with "AF." and already
                    // have a stored value. Any other single cell leaves the method without an
                    // update or a chunk refresh.
                    if (cellName.StartsWith("AF.") && context.wbData.NamedRangeValues.ContainsKey(cellName))
                    {
                        // A cell whose comment text starts with "VPRightBack." is left untouched
                        // here.
                        if (context.TargetRange.Comment != null && context.TargetRange.Comment.Text(Type.Missing, Type.Missing, Type.Missing).StartsWith("VPRightBack."))
                            return;

                        string origValue = context.wbData.NamedRangeValues[cellName];
                        Range theRange = context.TargetRange.Cells.Cells;

                        // A formula cell is checked only when it does not evaluate to an error,
                        // but it is registered for the recalculation pass either way.
                        if (theRange.HasFormula)
                        {
                            string checkedValue = null;
                            if (!Application.WorksheetFunction.IsError(theRange))
                            {
                                checkedValue = CheckCellNUpdate(context.wbData, context.TargetRange, origValue,
                                    context.jobID, context.workbook, false, cellName, true, true);
                                if (checkedValue != null)
                                {
                                    context.wbData.NamedRangeValues[cellName] = checkedValue;
                                }
                            }

                            string ssCodeName = GetSheetCodeName(theRange.Worksheet);
                            // The per-sheet table is created on first use and keyed by the sheet's
                            // code name, as the recalculation pass looks it up.
                            if (!context.wbData.vpRightBacks.ContainsKey(ssCodeName))
                                context.wbData.vpRightBacks[ssCodeName] = new Dictionary<string, VPCell>();

                            // Value is "" when the cell was an error or the check returned null.
                            // The recalculation pass passes this stored value back to
                            // CheckCellNUpdate.
                            VPCell c = new VPCell
                            {
                                CellRef = theRange,
                                Value = checkedValue ?? "",
                                Name = cellName
                            };

                            // The first registration for a name is kept, so a later edit of the
                            // same cell does not replace its CellRef or Value.
                            if (
                                !context.wbData.vpRightBacks[ssCodeName].Keys.Contains(cellName))
                                context.wbData.vpRightBacks[ssCodeName].Add(cellName, c);
                        }
                        else
                        {
                            string checkedValue = CheckCellNUpdate(context.wbData, context.TargetRange, origValue,
                                        context.jobID, context.workbook, false, cellName, true, true);
                            if (checkedValue != null)
                            {
                                context.wbData.NamedRangeValues[cellName] = checkedValue;
                            }
                        }

                        // Chunks and charts are refreshed only for a tracked cell, after its value
                        // has been stored.
                        if (_client.IsConnected & context.configParamChunksUpdate)
                        {
                            HandleChangedChunksAndCharts(context.wbData);
                        }
                        return;
                    }
                }
                else
                {
                    
                    VPLogger.Debug(string.Format("{0} cell values changed", context.TargetRange.Cells.Count));
                    // Unlike the single-cell branch, a cell that fails the checks only moves on to
                    // the next cell, and it does not end the run.
                    foreach (Range cRowRange in context.TargetRange.Rows)
                    {
                        foreach (Range cCellRange in cRowRange.Cells)
                        {
                            string cellName;
                            try
                            {
                                // Reading Name on a cell without a defined name throws, so unnamed
                                // cells are skipped.
                                cellName = cCellRange.Name.Name;
                                if (context.wbData.names2Tags.TryGetValue(cellName, out tagName))
                                {
                                    cellName = tagName;
                                }
                            }
                            catch
                            {
                                continue;
                            }

                            if (cellName.StartsWith("AF.") && context.wbData.NamedRangeValues.ContainsKey(cellName))
                            {
                                if (cCellRange.Comment != null && cCellRange.Comment.Text(Type.Missing, Type.Missing, Type.Missing).StartsWith("VPRightBack."))
                                    continue;

                                string origValue = context.wbData.NamedRangeValues[cellName];
                                // The name must have at least five dot-separated parts. Otherwise
                                // the index throws and the outer catch ends the whole run,
                                // including the chunk refresh.
                                var nameParts = cellName.Split(new[] {"."}, StringSplitOptions.None);
                                FieldFactory.GetField(nameParts[2] + nameParts[4], context.jobID);

                                if (cCellRange.HasFormula)
                                {
                                    string checkedValue = null;
                                    if (!Application.WorksheetFunction.IsError(cCellRange))
                                    {
                                        // The same call as in the single-cell branch, except that
                                        // the eighth argument is false.
                                        checkedValue = CheckCellNUpdate(context.wbData, cCellRange, origValue, context.jobID, context.workbook, false, cellName, false, true);
                                        if (checkedValue != null)
                                        {
                                            context.wbData.NamedRangeValues[cellName] = checkedValue;
                                        }
                                    }

                                    string ssCodeName = GetSheetCodeName(cCellRange.Worksheet);
                                    if (!context.wbData.vpRightBacks.ContainsKey(ssCodeName))
                                        context.wbData.vpRightBacks[ssCodeName] = new Dictionary<string, VPCell>();

                                    VPCell c = new VPCell
                                    {
                                        CellRef = cCellRange,
                                        Value = checkedValue ?? "",
                                        Name = cellName
                                    };

                                    if (
                                        !context.wbData.vpRightBacks[ssCodeName].Keys.Contains(cellName))
                                        context.wbData.vpRightBacks[ssCodeName].Add(cellName, c);
                                }
                                else
                                {
                                    string checkedValue = CheckCellNUpdate(context.wbData, cCellRange, origValue, context.jobID, context.workbook, false, cellName, false, true);
                                    if (checkedValue != null)
                                    {
                                        context.wbData.NamedRangeValues[cellName] = checkedValue;
                                    }
                                }
                            }
                        }
                    }
                    // Runs once after the whole range, whether or not any cell in it was tracked.
                    if (_client.IsConnected & context.configParamChunksUpdate)
                    {
                        HandleChangedChunksAndCharts(context.wbData);
                    }
                }
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Rechecks the registered write-back cells of each pending sheet and pushes changes for
        /// each workbook with one BulkUpdate. ControlsUpdatingCount is reset afterwards.
        /// </summary>
        private void CurrentExcelDoc_SheetCalculate()
        {
            VPLogger.Info("CurrentExcelDoc_SheetCalculate");
       
            foreach (Workbook cWorkbook in WorksheetsToProcess.Keys)
            {
                int values2Update = 0;
                string jobID = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(cWorkbook, "JobID");
                
                WorkbookData cWbData;
                string repTempID;
                try
                {
                    // Both document properties are required. A workbook missing either one is
                    // skipped.
                    repTempID = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(cWorkbook, "ReportTemplateID");

                    if (repTempID == null || jobID == null)
                        continue;

                    // The key joins the two IDs with a dash: JobID "J1" and template "R2" give
                    // "J1-R2". An unknown key throws and the workbook is skipped.
                    cWbData = _workbookData[jobID + "-" + repTempID];
                    if (cWbData.SkipEvents) continue;
                }
                catch (Exception excep)
                {

                    continue;
                }

                for (int i = 0; i < WorksheetsToProcess[cWorkbook].Count; i++)
                {
                    Worksheet sheet = WorksheetsToProcess[cWorkbook][i];
                   
                    try
                    {
                        // Only checks that the sheet still exists by name. A sheet that cannot be
                        // found is skipped but stays in the pending list.
                        Worksheet wbWorkSheet = cWorkbook.Worksheets[sheet.Name];
                    }
                    catch
                    {
                        continue;
                    }

                    string ssCodeName = GetSheetCodeName(sheet);
                    
                    if (cWbData.vpRightBacks.ContainsKey(ssCodeName))
                    {
                        // The keys are copied first, so entries can be reassigned inside the loop
                        // without enumerating the live key collection.
                        string[] rbKeys = cWbData.vpRightBacks[ssCodeName].Keys.ToArray();
                        for (int k = 0; k < rbKeys.Length; k++)
                        {
                            VPCell c = cWbData.vpRightBacks[ssCodeName][rbKeys[k]];
                            try
                            {

                                // A formula cell that evaluates to an error keeps its stored value
                                // and is not counted.
                                if (c.CellRef.Formula.ToString().StartsWith("=") &&
                                    Application.WorksheetFunction.IsError(c.CellRef))
                                    continue;

                                // The sixth argument is true only on this pass. The stored value
                                // is passed as the value to compare against.
                                string checkedValue = CheckCellNUpdate(cWbData, c.CellRef, c.Value,
                                jobID, cWorkbook, true, c.Name, false, false);

                                if (checkedValue != null)
                                {
                                    // The updated entry is written back under the same key, and
                                    // the count decides whether BulkUpdate runs.
                                    c.Value = checkedValue;
                                    cWbData.vpRightBacks[ssCodeName][rbKeys[k]] = c;
                                    values2Update += 1;
                                }
                            }
                            catch (Exception exception)
                            {
                                // A failure on one cell is logged, and the remaining cells are
                                // still checked.
                                VPLogger.Error(exception);
                            }
                        }
                        // After its write-back cells have been rechecked, the sheet is dropped
                        // from the pending list, and the next sheet takes its index.
                        WorksheetsToProcess[cWorkbook].Remove(sheet);
                        i--;
                        }
                }


                // One bulk update per workbook covers all sheets whose write-back values changed
                // in this pass.
                if (values2Update > 0)
                {
                    BulkUpdate(jobID, repTempID);
                }
            }

            // Reset after every pending workbook has been handled, including skipped ones.
            ControlsUpdatingCount = 0;
        }

        /// <summary>
        /// Subclasses AxHost only to reach its protected static picture conversions. The private
        /// constructor keeps it from being instantiated.
        /// </summary>
        internal class AxHostConverter : AxHost
        {
            private AxHostConverter() : base(String.Empty) { }
            public static stdole.IPictureDisp ImageToPictureDisp(Image image)
            {
                // Converts a System.Drawing image into an OLE IPictureDisp by casting the object
                // AxHost returns.
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }

            public static Image PictureDispToImage(stdole.IPictureDisp pictureDisp)
            {
                // Converts in the other direction, from an OLE picture back to an Image.
                return GetPictureFromIPicture(pictureDisp);
            }
        }

    }
}
