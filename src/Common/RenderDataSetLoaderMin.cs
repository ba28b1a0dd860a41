/*
 * Prepares Excel workbooks for report rendering and sends finished subreports to an uploader.
 * LoadRenderFile creates a workbook from a template file. LoadRenderFileVariables then shows its
 * sheets, switches the ribbon and builds the add-in's side panels. PopulateTableWithNamedRanges
 * turns workbook names that begin with "AF" into rows of a merge-field table. PrepareSubreport
 * reads job details from the workbook's custom properties, saves a copy through AutoSave and
 * reports through its cancel flag whether the upload failed. Two add-in flags, SkipControlEvents
 * and SilentSave, are shared state: each is set just around the panel build or the save it covers.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Data;
using System.Linq;
using DataTable = System.Data.DataTable;

namespace TalvaVex.Common
{
    public class RenderDataSetLoaderMin

    {
        /// <summary>
        /// Puts an already created workbook into a usable state. When getJobs is true, the first
        /// sheet is not selected, so whichever sheet is active stays active.
        /// </summary>
        public static void LoadRenderFileVariables(Microsoft.Office.Interop.Excel.Workbook currentExcelDoc, int JobId, int ScenarioId, int ReportTemplateID, DataTable DocMergeFieldsDataTable, bool getJobs)
        {
            // If activation fails, the error is logged and the rest of the method still runs on
            // the workbook that was passed in.
            try { currentExcelDoc.Activate(); } catch (Exception e1) { ElbeZo_Office_Plugin_Library.Common.VPLogger.Error(e1); }


            foreach (Microsoft.Office.Interop.Excel.Worksheet xlWorkSheet in currentExcelDoc.Sheets.Cast<Worksheet>().ToList())
            {
                // Sheets named "MAIN BLANK SHEET" or "BLANK SHEET", in any case, are moved to the
                // end of the workbook before being made visible; the sheets were listed first, so
                // a move skips none of them.
                if (xlWorkSheet.Name.ToUpper() == "MAIN BLANK SHEET" || xlWorkSheet.Name.ToUpper() == "BLANK SHEET")
                { xlWorkSheet.Move(After: currentExcelDoc.Sheets[currentExcelDoc.Sheets.Count]); }

                // This runs for every sheet, so sheets that were hidden or very hidden become
                // visible.
                xlWorkSheet.Visible = XlSheetVisibility.xlSheetVisible;
            }
            try
            {
                // Sheets is 1-based, so index 1 is the leftmost sheet. Any failure to select it is
                // logged and does not stop the method.
                if (!getJobs)
                    currentExcelDoc.Sheets[1].select();
            }
            catch (Exception e2)
            {
                ElbeZo_Office_Plugin_Library.Common.VPLogger.Error(e2);
            }

            MainRibbon Ribbon = Globals.Ribbons.MainRibbon;

            // A failure to switch ribbon tabs is swallowed without logging.
            try { Ribbon.Tabs[0].RibbonUI.ActivateTab("VPRibbon"); }
            catch { }

            Ribbon.btnShowHide.Visible = true;
            Ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Show;

            Globals.ThisAddIn.SkipControlEvents = true;
            Globals.ThisAddIn.Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextConstructingLeftRightPanels;
            // The panels are built for the active window, which is this workbook's window if
            // activation succeeded above.
            Globals.ThisAddIn.SetupPanels(JobId, ScenarioId, ReportTemplateID, Globals.ThisAddIn.Application.ActiveWindow);
            Globals.ThisAddIn.SkipControlEvents = false;
            // SilentSave is reset here even if an earlier call set it.
            Globals.ThisAddIn.SilentSave = false;

        }

        public static Microsoft.Office.Interop.Excel.Workbook LoadRenderFile(string RenderFilePath)
        {

            // Workbooks.Add with a file path creates a new, unsaved workbook based on that file,
            // so the template file itself stays unchanged.
            return Globals.ThisAddIn.Application.Workbooks.Add(RenderFilePath);


        }

        /// <summary>
        /// Only names with at least seven dot-separated parts are read. The first part must be
        /// "AF", the second and third give the row and column, the fourth the table and the sixth
        /// the field. Each matching name adds seven values, in order, to docMergeFieldsDataTable,
        /// so its columns must match. For example, "AF.2.3.Clients.x.Name.y" referring to
        /// =Data!$B$4 adds row 2, column 3, the name, the cell value, "Data", "B4" and "$B$4".
        /// </summary>
        public static void PopulateTableWithNamedRanges(Microsoft.Office.Interop.Excel.Workbook currentExcelDoc, DataSet dsMerge, ref DataTable docMergeFieldsDataTable)
        {
            foreach (Name namedRange in currentExcelDoc.Names)
            {
                var SplitArray = namedRange.Name.Split(Convert.ToChar("."));
                if (SplitArray.Length >= 7)
                {
                    // The "AF" prefix must match exactly, including case.
                    if (SplitArray[0] == "AF")
                    {
                        var Rows = SplitArray[1];
                        var Columns = SplitArray[2];
                        var TableName = SplitArray[3];
                        var FieldName = SplitArray[5];
                        string RealTableName = "";
                        // "valuations" is matched in any case, and its table is found from the
                        // field's column in dsMerge rather than from a fixed mapping.
                        if (TableName.ToLower() == "valuations")
                        { RealTableName = GetValuationTableName(FieldName, dsMerge); }
                        else
                        { RealTableName = ElbeZo_Office_Plugin_Library.Common.DataSetHelper.GetRealTableName(TableName); }
                        ElbeZo_Office_Plugin_Library.Common.DataSetHelper.GetKeyFieldName(RealTableName);

                        try
                        {
                            if (namedRange.RefersToRange != null)
                            {
                                string mergeFieldValue = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToString(namedRange.RefersToRange.Value);
                                int row = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToInt(Rows);
                                int col = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToInt(Columns);

                                // A row is added only when both the row and the column convert to
                                // values greater than zero.
                                if (row > 0 && col > 0)
                                {
                                    // The reference text loses its "=" and the "$" of absolute
                                    // references, then splits on "!" into sheet and address. A
                                    // reference without "!" throws, and that name is logged and
                                    // skipped.
                                    var rngSplit = namedRange.Value.Replace("=", "").Replace("$", "").Split('!');

                                    // The last value is split from the raw reference, so it keeps
                                    // the "$" signs.
                                    docMergeFieldsDataTable.Rows.Add(row, col, namedRange.Name.ToString(), mergeFieldValue, rngSplit[0], rngSplit[1], namedRange.Value.Split('!')[1]);
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            ElbeZo_Office_Plugin_Library.Common.VPLogger.Debug("Unable to process named range: " + namedRange.Name);
                            ElbeZo_Office_Plugin_Library.Common.VPLogger.Error(e1);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Reads the "ReportTemplateID", "JobID" and "ScenarioID" custom properties; each one that
        /// is missing stays 0. Without a JobID the method returns and cancel is left unchanged.
        /// Otherwise cancel becomes true when the upload returns false or anything throws.
        /// </summary>
        public static void PrepareSubreport(Workbook currentExcelDoc, ref bool cancel)
        {
            try
            {
                int SubreportTemplateID = 0;
                int JobId = 0;
                int ScenarioId = 0;
                foreach (DocumentProperty docProps in currentExcelDoc.CustomDocumentProperties)
                {
                    switch (docProps.Name)
                    {
                        case "ReportTemplateID":
                            SubreportTemplateID = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToInt(docProps.Value);
                            break;
                        case "JobID":
                            JobId = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToInt(docProps.Value);
                            break;
                        case "ScenarioID":
                            ScenarioId = ElbeZo_Office_Plugin_Library.Common.Utils.ConvertToInt(docProps.Value);
                            break;
                    }
                }

                // no valid subreport data found, no reason to continue
                if (JobId == 0)
                    return;

                Globals.ThisAddIn.SilentSave = true;
                // AutoSave returns an empty string if the save fails, and that value is still
                // passed on to the upload.
                string subreportFilePath = AutoSave(currentExcelDoc, SubreportTemplateID.ToString(), ElbeZo_Office_Plugin_Library.Common.Settings.RootDirectory + "UploadDocuments");
                Globals.ThisAddIn.SilentSave = false;

                cancel = !ElbeZo_Office_Plugin_Library.Synchronization.SyncStarter.UploadSubreport(JobId, SubreportTemplateID, ScenarioId, subreportFilePath);

            }
            catch (Exception e1)
            {
                ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(e1);
                cancel = true;
            }
        }


        /// <summary>
        /// The folder is created outside the try block, so a failure to create it propagates to the
        /// caller. The workbook is saved under a new GUID as "&lt;guid&gt;.XLSM" for macro
        /// templates or "&lt;guid&gt;.XLSX" otherwise. The method returns the full path, or "" on
        /// any save error.
        /// </summary>
        public static string AutoSave(Workbook currentExcel, string ReportTemplateID, string fullPath)
        {
            if (!System.IO.Directory.Exists(fullPath))
            {
                System.IO.Directory.CreateDirectory(fullPath);
            }
            try
            {
                fullPath = System.IO.Path.Combine(fullPath, System.Guid.NewGuid().ToString());

                if (!string.IsNullOrEmpty(ReportTemplateID) && ElbeZo_Office_Plugin_Library.Common.Essential.IsMacroExcel(ReportTemplateID))
                {
                    fullPath = fullPath + ".XLSM";

                    // The macro-enabled Open XML format is used so the workbook's macros are kept
                    // in the saved copy.
                    currentExcel.SaveAs(fullPath, XlFileFormat.xlOpenXMLWorkbookMacroEnabled,
                            System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                            System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);

                }

                else
                {

                    fullPath = fullPath + ".XLSX";

                    currentExcel.SaveAs(fullPath, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                       Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                }



                return fullPath;

            }
            catch (Exception ep)
            {
                ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(ep);
                return "";
            }
        }

        /// <summary>
        /// Returns the name of the first dataset table whose name contains "Valuations"
        /// (case-sensitive) and that has the given column. If no table matches, it returns
        /// "Valuations". For example, with tables "Valuations1" and "Valuations2" and the field
        /// only in the second, it returns "Valuations2".
        /// </summary>
        private static string GetValuationTableName(string ColumnName, DataSet Tables)
        {
            string tableName = "Valuations";
            foreach (DataTable table in Tables.Tables)
            {
                if (table.TableName.Contains("Valuations"))
                {
                    if (table.Columns.Count > 0)
                    {
                        if (table.Columns[ColumnName] != null)
                        {
                            tableName = table.TableName;
                            break;
                        }
                    }
                }
            }

            return tableName;
        }

    }
}
