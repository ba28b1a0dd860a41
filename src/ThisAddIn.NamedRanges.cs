/*
 * Keeps Excel named ranges that are bound to job fields in step with the cells they name.
 * ProcessNamedRanges walks the names tracked for a workbook and caches their Name objects per
 * workbook in _namedRanges. Where the cell text conflicts with the stored text, it copies the cell
 * text into the field, revalidates it and refreshes in-words values; it drops names whose range no
 * longer resolves. The selection-change and calculate handlers collapse bursts of Excel events
 * with a counter and a 200 ms delay before working on the dispatcher. CheckCellNUpdate does the
 * same field update for one cell, and AddRightbackToFormulaCell tags named formula cells with a
 * comment.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using System.Data;
using System.Windows.Forms;
using System.Reflection;

using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI;

using System.Xml;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using Microsoft.Office.Tools.Ribbon;

using Microsoft.Office.Tools;
using System.IO;
using System.ComponentModel;
using TalvaVex.Common;

using DataTable = System.Data.DataTable;
using Application = Microsoft.Office.Interop.Excel.Application;
using Name = Microsoft.Office.Interop.Excel.Name;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using System.Web.Services.Description;
using Microsoft.AspNet.SignalR.Client;
using System.Diagnostics;
using System.IO.Packaging;
using System.Windows.Interop;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TalvaVex
{
    #region

    public sealed partial class ThisAddIn : AddInBase, IOfficePlugin
    {
        /// <summary>
        /// Every name in wbData.NamedRangeValues is checked, but only names also in SelectedRanges
        /// are compared and written back. Names whose field is unknown are left untouched. Names
        /// whose Name is null or whose range cannot be read lose their control and are removed from
        /// NamedRangeValues.
        /// </summary>
        private void ProcessNamedRanges(WorkbookData wbData)
        {
            string[] rangeNames = wbData.NamedRangeValues.Keys.ToArray();

            string jobId = wbData.JobId;
            var currentWorkbook = wbData.Workbook;
            try
            {
                string cardMode = Essential.GetCardNumberFormatMode(jobId);
                List<string> rangesToDelete = new List<string>();
                // The per-workbook cache is created on the first pass, so later passes reuse Name
                // objects already looked up instead of asking the workbook again.
                Dictionary<string, Name> nrDict = null;
                if (_namedRanges.ContainsKey(currentWorkbook))
                    nrDict = _namedRanges[currentWorkbook];
                else
                {
                    nrDict = new Dictionary<string, Name>();
                    _namedRanges.Add(currentWorkbook, nrDict);
                }

                var wbNamedRanges = currentWorkbook.Names;
                foreach (string name in rangeNames)
                {
                    bool rangeDeleted = true;
                    var nameParts = name.Split('.');
                    // Named ranges are dot-separated and at least six parts long; parts 2 and 4
                    // together form the field key, part 1 is the control id and part 5 drives the
                    // in-words lookup. A shorter name throws here and is caught by the outer
                    // handler; a name whose field is not found for the job is skipped.
                    FieldBase field = FieldFactory.GetField(nameParts[2] + nameParts[4], jobId);
                    if (field == null)
                        continue;

                    Name nr;
                    if(nrDict.ContainsKey(name))
                    {
                        nr = nrDict[name];
                    }
                    else
                    {
                        // Once cached, a Name is reused on later passes. If it no longer resolves,
                        // reading RefersToRange below throws while rangeDeleted is still true, so
                        // the name is treated as deleted.
                        nr = wbNamedRanges.Item(name);
                        nrDict.Add(name, nr);
                    }
                    
                    if (nr != null)
                    {
                        try
                        {
                            // A throw here leaves rangeDeleted true, so the catch logs nothing and
                            // the name falls through to the removal branch.
                            var nrRange = nr.RefersToRange;
                            // This is reached only once the range still resolves; any later
                            // exception in this block is logged and the entry is kept.
                            rangeDeleted = false;
                            string docText = wbData.NamedRangeValues[name];
                            string cellCaption = PrepareDocTextForConflictCheck(nrRange, field);
                            // The inner if has no braces of its own. A selected name with no
                            // conflict, or a name that is not selected, keeps its entry unchanged.
                            if (wbData.SelectedRanges.Keys.Contains(name)) // update
                                if (ConflictFinder.IsConflict(cellCaption, docText, field, cardMode))
                                {
                                    // Formula-backed fields skip SetCellValue, but the stored text
                                    // and field.Value still take the cell caption.
                                    if (!field.hasFormula)
                                        SetCellValue(jobId, field.Table, field.KeyId, field.FieldName, cellCaption, false);
                                    wbData.NamedRangeValues[name] = cellCaption;
                                    field.Value = cellCaption;
                                    // For the three date types, validation gets the raw Value2
                                    // instead of the caption. In Excel that is usually the serial
                                    // date number rather than the formatted text.
                                    if (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime")
                                        cellCaption = (nrRange.Value2 == null ? "" : nrRange.Value2.ToString());
                                    // Wait blocks until validation finishes, so the in-words
                                    // update sees the validated state.
                                    ValidateNUpdate(jobId, name, nameParts, cellCaption, true, false, true).Wait();
                                    ProcessInWords(nameParts[5], currentWorkbook, cellCaption, false).Wait();
                                    var inWordsField = field.AssociatedInWordsField;
                                    if (inWordsField != null)
                                    {
                                        // The in-words text is built from field.Value, which is
                                        // already the new caption. A jobId that is not an integer
                                        // makes Convert.ToInt32 throw, and the inner catch logs
                                        // it.
                                        inWordsField.Value = field.Value.ToWords(Convert.ToInt32(jobId));
                                        SetCellValue(inWordsField.JobID, inWordsField.Table, inWordsField.KeyId, inWordsField.FieldName, inWordsField.Value, false);
                                    }
                                }

                        }
                        catch (Exception ex)
                        {
                            if (!rangeDeleted)
                                VPLogger.Error(ex);
                        }
                    }
                    if (rangeDeleted)
                    {
                        // After the control is removed, the tree panel selection is reset to "-1"
                        // and the editor field is cleared, so nothing keeps pointing at the
                        // dropped range.
                        field.RemoveControl(nameParts[1]);
                        wbData.TreePanelModel.CurControlId = "-1";
                        wbData.EditorModel.CurField = null;
                        rangesToDelete.Add(name);
                    }
                }
                // Removal runs after the loop because NamedRangeValues is not being enumerated
                // here, yet rangeNames was copied up front so it stays consistent either way.
                foreach (string rangeToDelete in rangesToDelete)
                {
                    wbData.NamedRangeValues.Remove(rangeToDelete);
                }
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex);
            }
        }

        /// <summary>
        /// Events are ignored when the active workbook is flagged to skip them or lacks a JobID or
        /// ReportTemplateID property.
        /// </summary>
        private async void CurrentExcelDoc_SheetSelectionChange(object sh, Range targetRange)
        {
            VPLogger.Info("CurrentExcelDoc_SheetSelectionChange");

            if (Common.DocumentHelper.GetSkipAllElbeZoEvents(this.Application.ActiveWorkbook))
                return;
            Worksheet sheet = (Worksheet)sh;
            Workbook excelDoc = Application.ActiveWorkbook;
            string jobID = Common.DocumentHelper.ReadDocumentProperty(excelDoc, "JobID");
            string reportTemplateID = Common.DocumentHelper.ReadDocumentProperty(excelDoc, "ReportTemplateID");
            if (jobID == null || reportTemplateID == null)
                return;
            // Each call bumps selectionChange and remembers its own number. After 200 ms, only the
            // call whose number is still current goes on. For three clicks within 200 ms, only the
            // third maps its selection.
            selectionChange++;
            int selectionStatus = selectionChange;
            await Task.Delay(200);
            if (selectionStatus != selectionChange)
                return;
            // The selection is mapped to its field on the dispatcher thread, which owns the WPF
            // controls.
            Dispatcher.Invoke(() => {
                SelectionChangedEvent(targetRange, jobID, reportTemplateID);
            });
        }


        /// <summary>
        /// Every firing first records its sheet under its workbook in WorksheetsToProcess, with no
        /// duplicate sheets. It then debounces on sheetFired the same way, so sheets from skipped
        /// firings stay queued for the one that runs.
        /// </summary>
        public async void CurrentExcelDoc_SheetCalculate(object sh)
        {

            Worksheet Sheet = (Worksheet)sh;
            Workbook wb = (Workbook)Sheet.Parent;
            if(!WorksheetsToProcess.ContainsKey(wb))
            {
                WorksheetsToProcess.Add(wb, new List<Worksheet>());
            }
            if (!WorksheetsToProcess[wb].Contains(Sheet))
                WorksheetsToProcess[wb].Add(Sheet);

            sheetFired++;
            int calcStatus = sheetFired;
            await Task.Delay(200);
            if (calcStatus != sheetFired)
                return;
            // While more than one control update is in progress, the parameterless recalculation
            // is not started. The queued sheets remain in WorksheetsToProcess.
            if (ControlsUpdatingCount > 1)
                return;
            Dispatcher.Invoke(CurrentExcelDoc_SheetCalculate);

        }

        /// <summary>
        /// Returns the new caption when the cell text differs from oldval. It also returns it when
        /// formula editing is on, the cell is the active cell and its caption equals the editor's
        /// current value. Otherwise it returns null. With readOnly left true, SetCellValue is not
        /// called. With instant left true, the validation and in-words tasks are started without
        /// waiting.
        /// </summary>
        private string CheckCellNUpdate(WorkbookData wbData, Range cell, string oldval, string jobID, Workbook workbook, bool readOnly = true, string cellName = null, bool instant = true, bool updateStatus = true)
        {
            if (cellName == null)
            {
                try
                {
                    // Reading Range.Name on an unnamed cell throws in Excel interop, and the catch
                    // turns that into a null result.
                    cellName = cell.Name.Name;
                }
                catch
                {
                    return null;
                }
            }

            // Names that pass AFTag.Test are split like those in ProcessNamedRanges: parts 2 and 4
            // form the field key and part 5 goes to the in-words step. Unlike that method, a
            // missing field throws here.
            if (cellName == null || !AFTag.Test(cellName)) return null;
            var parsedName = cellName.Split('.');
            FieldBase field = FieldFactory.GetField(parsedName[2] + parsedName[4], jobID);
            if (field == null)
                throw new Exception("No field");
            
            string cellCaption = PrepareDocTextForConflictCheck(cell, field);
            var editor = wbData.EditPanelVM.EditorVM;

            // Both addresses are external references that include workbook and sheet, so the same
            // cell address on another sheet does not count as the active cell.
            if (oldval != cellCaption || (editor.UseFormula && Application?.ActiveCell.Address[true, true, XlReferenceStyle.xlA1, true] ==
                cell.Address[true, true, XlReferenceStyle.xlA1, true] && editor.EditorModel.CurField.Value == cellCaption))
            {
                field.Value = cellCaption;
                UpdateTabs(field, wbData);
                var fieldDataType = field.DataType;
                if(!readOnly)
                    SetCellValue(jobID, field.Table, field.KeyId, field.FieldName, cellCaption, false);

                if (fieldDataType == "Date" || fieldDataType == "DateTime" || fieldDataType == "ExactDateTime")
                {
                    // Date fields are validated with the raw Value2, and other fields with the
                    // caption. Either way the method returns the caption.
                    string value = (cell.Value2 == null ? "" : cell.Value2.ToString());
                    var task = ValidateNUpdate(jobID, cellName, parsedName, value, true, instant, updateStatus);
                    if (!instant) task.Wait();
                }
                else
                {
                    var task = ValidateNUpdate(jobID, cellName, parsedName, cellCaption, true, instant, updateStatus);
                    if(!instant) task.Wait();
                }
                var inWordsTask = ProcessInWords(parsedName[5], workbook, cellCaption, instant, updateStatus);
                if (!instant) inWordsTask.Wait();
                return cellCaption;
            }
            else
                return null;
        }

        /// <summary>
        /// Clears every custom document property on an Aspose.Cells workbook. Any exception is
        /// swallowed, so the caller continues either way.
        /// </summary>
        private void RemoveCustomProperties(Aspose.Cells.Workbook currentWorkbook)
        {
            try
            {
                currentWorkbook.CustomDocumentProperties.Clear();
            }
            catch
            {
            }

        }


        public void DocumentOpen(Workbook workbook, bool getJobs = false)
        {
            // Passes straight through to RunOpenDocument with the same arguments.
            RunOpenDocument(workbook, getJobs);
        }

        public void UpdateStatusBar(string status)
        {
            // Writes the text to the Excel status bar; Excel keeps it until it is set again.
            Application.StatusBar = status;
        }

        



        private static void AddRightbackToFormulaCell(Range TargetRange)
        {
            // A cell whose comment already starts with VPRightBack is skipped, so repeated runs do
            // not tag it twice.
            foreach (Range cell in TargetRange.Cells)
            {
                var cmt = cell.Comment;
                if (cmt != null && cmt.Text().StartsWith("VPRightBack"))
                    continue;
                try
                {
                    // Reading Name throws for unnamed cells; the catch then goes on with the
                    // next cell.
                    if (!cell.Name.Name.StartsWith("AF.")) continue;
                    // Only cells named with the AF. prefix whose formula text starts with "=" are
                    // tagged. A constant cell's Formula is its value text, so it fails this check.
                    if (!cell.Formula.StartsWith("=")) continue;
                    string[] parsedName = cell.Name.Name.Split('.');

                    // Parts 3 and 5 of the name build the tag. For example, AF.1.x.Orders.y.Total
                    // gives VPRightBack.Orders.Total. A name with fewer than six parts throws here
                    // and is skipped by the catch.
                    string table = parsedName[3];
                    string field = parsedName[5];
                    cell.AddComment($"VPRightBack.{table}.{field}");

                }
                catch
                {
                    continue;
                }


            }
        }
    }
    #endregion

}
