/*
 * Turns cell values into text that can be compared with field values and collects chart series
 * values by chart name. It also sets the main ribbon's controls from IDs stored in the workbook
 * and inserts dropped picture files into the sheet. SetupMainRibbon reads the report template, job
 * and scenario IDs and picks one of two ribbon states, full or reduced. It calls LoadJobs before
 * it searches the job dropdown and LoadScenarios before it searches the scenario dropdown. Ribbon
 * setup reads the shared _workbookData map, and BusStop uses the shared _client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Office.Tools.Ribbon;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using Excel = Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Returns the cell's value as text. Date types are rendered as formatted dates and Boolean
        /// fields are normalised, which changes field.Value and can also write to the cell.
        /// </summary>
        private string PrepareDocTextForConflictCheck(Excel.Range docRange,FieldBase field)
        {
            string docText = docRange.Value2?.ToString() ?? "";

            if (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime")
            {
                // A raw serial of exactly 1 is turned into 2, so the text reads 01 Jan 1900
                // instead of 31 Dec 1899, which is what DateTime.FromOADate(1) gives.
                docText = (docText == "1") ? "2" : docText;

                if (Double.TryParse(docText, out Double res))
                {
                    // If the cell shows no text, the result is empty even when Value2 parsed as a
                    // number. Otherwise the serial becomes "dd MMM yyyy", or with a 12-hour time
                    // for the two date-time types.
                    docText = (docRange.Text == "")
                        ? ""
                        : ((field.DataType == "DateTime" || field.DataType == "ExactDateTime") ? DateTime.FromOADate(res).ToString("dd MMM yyy hh:mm tt") : DateTime.FromOADate(res).ToString("dd MMM yyyy"));
                }
                
            }
            if (field.BaseDataType == "Boolean")
            {
                // field.Value is rewritten in place: null, "", "false" or "null", in any letter
                // case, become "False", and "true" in any case becomes "True". Any other value is
                // left as it is.
                if (field.Value == null || field.Value.ToLower() == "false" || field.Value == ""|| field.Value.ToLower() == "null")
                {
                    field.Value = "False";
                }
                else if (field.Value.ToLower() == "true")
                {
                    field.Value = "True";
                }
            }
            // An empty Boolean cell is filled with the normalised field value, so a null field
            // writes "False" into the worksheet and the method returns "False".
            if (field.BaseDataType == "Boolean" && docText == "")
            {
                docRange.Value2 = field.Value;
                docText = field.Value;
            }
            return docText;
        }

        /// <summary>
        /// Works like the date step of PrepareDocTextForConflictCheck but handles only Date and
        /// DateTime. ExactDateTime is not covered, serial 1 is not remapped, Boolean fields are not
        /// touched and the cell is never written.
        /// </summary>
        private string ChangeDateFormat(Excel.Range docRange, FieldBase field)
        {
            string docText = docRange.Value2?.ToString() ?? "";

            if (field.DataType == "Date" || field.DataType == "DateTime")
            {
                
                if (Double.TryParse(docText, out Double res))
                {
                    docText = (docRange.Text == "")
                        ? ""
                        : (field.DataType == "DateTime" ? DateTime.FromOADate(res).ToString("dd MMM yyy hh:mm tt") : DateTime.FromOADate(res).ToString("dd MMM yyyy"));
                }

            }
            return docText;
        }
        /// <summary>
        /// Visits the embedded chart objects on every worksheet. Each chart found is added to the
        /// caller's charts list if it is not already there, and its series values are mapped under
        /// a name derived from the chart name.
        /// </summary>
        public Dictionary<String, List<object>> GetChartValues(Excel.Workbook workbook, List<Excel.Chart> charts)
        {
            Dictionary<string, List<object>> chartLst = new Dictionary<string, List<object>>();
            foreach (Excel.Worksheet worksheet in workbook.Worksheets)
            {
                foreach (object cht in worksheet.ChartObjects())
                {
                    // ChartObjects() yields plain objects, so the Chart property is reached
                    // through dynamic and kept only if it is an Excel.Chart.
                    if (((dynamic)cht).Chart is Excel.Chart chart)
                    {
                        if (!charts.Contains(chart))
                        {
                            charts.Add(chart);
                        }
                        List<object> targetList = new List<object>();
                        Excel.SeriesCollection series = chart.SeriesCollection();
                        // SeriesCollection is 1-based. The values of all series are added to one
                        // flat list in series order, so two series of 3 points give a list of 6.
                        for (int j = 1; j <= series.Count; j++)
                        {
                            foreach (object item in (Array)series.Item(j).Values)
                            {
                                targetList.Add(item);
                            }
                        }
                        // The chart's own sheet name is removed, where it occurs in the chart
                        // name, together with the one character after it.
                        int id = chart.Name.IndexOf(worksheet.Name, StringComparison.Ordinal);
                        // Example: sheet "Sheet1" and chart name "Sheet1 Chart 1" give "Chart 1".
                        // Only the first occurrence of the sheet name is removed.
                        string chartName = id < 0 ? chart.Name : chart.Name.Remove(id, worksheet.Name.Length + 1);
                        // When two charts end up with the same name, the first one keeps the entry
                        // and later ones are dropped, though they are still added to the charts
                        // list.
                        if (!chartLst.ContainsKey(chartName))
                        {
                            chartLst.Add(chartName, targetList);
                        }
                    }

                }
            }
            return chartLst;
        }


        public void SetupMainRibbon(Excel.Workbook workbook)
        {
            MainRibbon ribbon = Globals.Ribbons.MainRibbon;
            // If RenameLabels fails on the MainRibbon accessor, the error is logged and the call
            // is retried on the first registered ribbon, but only when that ribbon's type name is
            // TalvaVex.MainRibbon.
            try
            {
                ribbon.shared.RenameLabels();
            }
            catch (Exception e)
            {
                VPLogger.Error(e);
                if (Globals.Ribbons.Base.Count > 0)
                {
                    if (Globals.Ribbons.Base[0].GetType().FullName == "TalvaVex.MainRibbon")
                    {
                        MainRibbon mnRibbon = (MainRibbon)Globals.Ribbons.Base[0];
                        mnRibbon.shared.RenameLabels();
                    }
                }
            }
           
            int reportTemplateID = Utils.ConvertToInt(TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook, "ReportTemplateID"));
            int jobID = Utils.ConvertToInt(TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook, "JobID"));
            int scenarioID = Utils.ConvertToInt(TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook, "ScenarioID"));

            string valuerID = DataSetHelper.GetValuerID(jobID);

            WorkbookData wbData = null;
            // Workbook data is keyed as "jobID-reportTemplateID", for example job 42 with template
            // 7 gives "42-7".
            if (_workbookData.ContainsKey(jobID + "-" + reportTemplateID))
            {
                wbData = _workbookData[jobID + "-" + reportTemplateID];
            }

            if (reportTemplateID > 0)
            {
                if (jobID > 0)
                {
                    // With a valuer ID, the dropdown item whose Tag matches is selected and jobs
                    // are loaded for it. If none matches, nothing is selected or loaded. With an
                    // empty valuer ID, the first item is selected and jobs are loaded with the
                    // empty ID.
                    if (ribbon.cboValuers.Items.Count > 0)
                    {
                        if (valuerID.Length > 0)
                        {
                            int x = 0;
                            foreach (RibbonDropDownItem item in ribbon.cboValuers.Items)
                            {
                                if (item.Tag.ToString() == valuerID)
                                {
                                    ribbon.cboValuers.SelectedItemIndex = x;                                    
                                    ribbon.shared.LoadJobs(valuerID, 0);
                                    break;
                                }
                                x++;
                            }
                        }
                        else
                        {
                            ribbon.cboValuers.SelectedItemIndex = 0;                           
                            ribbon.shared.LoadJobs(valuerID, 0);
                        }


                    }
                    // This loop has no break, so if several job items match, the last one stays
                    // selected. The template dropdown is enabled only when a match is found.
                    int j = 0;
                    foreach (RibbonDropDownItem item in ribbon.cboJobs.Items)
                    {
                        if (item.Tag.ToString() == jobID.ToString())
                        {
                            ribbon.cboJobs.SelectedItemIndex = j;
                            ribbon.cboTemplate.Enabled = true;
                        }
                        j++;
                    }

                    string reportTemplateName = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
                    if (reportTemplateName.Length > 0)
                    {
                        if (ribbon.cboTemplate.Items.Count > 0)
                        {
                            int l = 0;
                            foreach (RibbonDropDownItem item in ribbon.cboTemplate.Items)
                            {
                                // reportTemplateName must contain a '^'. The text between the
                                // first and second caret is compared with the item Tag, for
                                // example "Name^15" matches Tag "15".
                                if (item.Tag.ToString() == reportTemplateName.Split('^')[1])
                                {
                                    ribbon.cboTemplate.SelectedItemIndex = l;
                                }
                                l++;
                            }
                        }
                    }

                    ribbon.btnGenerateReport.Enabled = true;
                    ribbon.btnQA.Enabled = true;
                    ribbon.btnQA.Checked = false;
                    // The status menu is enabled only when it has items.
                    ribbon.MenuStatus.Enabled = ribbon.MenuStatus.Items.Count > 0 ? true : false;
                    ribbon.cboScenarios.Enabled = true;
                    ribbon.btnExport.Enabled = true;
                    
                    ribbon.shared.LoadScenarios(jobID);
                    // Scenarios are loaded for the job before the stored scenario ID is looked up
                    // in the dropdown. A scenario ID of 0 or less leaves the selection as
                    // LoadScenarios set it.
                    if (scenarioID > 0)
                    {
                        if (ribbon.cboScenarios.Items.Count > 0)
                        {
                            int n = 0;
                            foreach (RibbonDropDownItem item in ribbon.cboScenarios.Items)
                            {
                                if (item.Tag.ToString() == scenarioID.ToString())
                                {
                                    ribbon.cboScenarios.SelectedItemIndex = n;
                                    break;
                                }
                                n++;
                            }
                        }
                    }
                    
                    ribbon.grpJobs.Visible = true;
                    ribbon.btnShowHide.Visible = true;
                    try
                    {
                        // Only when both task panes of this workbook are visible does the button
                        // show the Show image with HidePanels false. Missing workbook data, a
                        // hidden pane or an exception while reading the panes all lead to the Hide
                        // state.
                        if (wbData != null && wbData.LeftTaskPane.Visible && wbData.RightTaskPane.Visible)
                        {
                            ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Show;
                            ribbon.shared.HidePanels = false;
                        }
                        else
                        {
                            ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Hide;
                            ribbon.shared.HidePanels = true;
                        }
                    }
                    catch (Exception e)
                    {
                        VPLogger.Error(e);
                        ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Hide;
                        ribbon.shared.HidePanels = true;
                    }
                }
            }
            else
            {
                // With no report template, report actions are disabled. When the template ID is
                // positive but the job ID is not, the branch above changes nothing except the
                // tools group below.
                ribbon.grpJobs.Visible = true;
                ribbon.btnGenerateReport.Enabled = false;
                ribbon.btnQA.Enabled = false;
                ribbon.btnQA.Checked = false;
                ribbon.MenuStatus.Enabled = false;
                ribbon.cboScenarios.Enabled = false;
                ribbon.btnShowHide.Visible = false;
                ribbon.btnExport.Enabled = false;
                // With no job, jobs are reloaded for the valuer currently selected. Every dropdown
                // with items is reset to its first entry, and the template and scenario dropdowns
                // are disabled.
                if (jobID == 0)
                {
                    if (ribbon.cboValuers.Items.Count > 0)
                    {
                        valuerID = ribbon.cboValuers.SelectedItem.Tag.ToString();
                        ribbon.shared.LoadJobs(valuerID, 0);
                    }
                    if (ribbon.cboJobs.Items.Count > 0)
                    {
                        ribbon.cboJobs.SelectedItemIndex = 0;
                    }
                    if (ribbon.cboTemplate.Items.Count > 0)
                    {
                        ribbon.cboTemplate.SelectedItemIndex = 0;
                    }
                    if (ribbon.cboScenarios.Items.Count > 0)
                    {
                        ribbon.cboScenarios.SelectedItemIndex = 0;
                    }
                    ribbon.btnGenerateReport.Enabled = false;
                    ribbon.cboTemplate.Enabled = false;
                    ribbon.cboScenarios.Enabled = false;
                    ribbon.btnQA.Enabled = false;
                    ribbon.MenuStatus.Enabled = false;
                    ribbon.btnExport.Enabled = false;
                  
                }
                else
                {
                    // With a job but no template, an existing selection at index 1 or higher is
                    // kept. Only an index of 0 or below is set to the first item.
                    if(ribbon.cboJobs.Items.Count>0 && ribbon.cboJobs.SelectedItemIndex <= 0)
                    {
                        ribbon.cboJobs.SelectedItemIndex = 0;
                    }
                    if (ribbon.cboTemplate.Items.Count > 0 && ribbon.cboTemplate.SelectedItemIndex <= 0)
                    {
                        ribbon.cboTemplate.SelectedItemIndex = 0;
                    }
                    if (ribbon.cboScenarios.Items.Count > 0 && ribbon.cboScenarios.SelectedItemIndex <= 0)
                    {
                        ribbon.cboScenarios.SelectedItemIndex = 0;
                    }
                }
            }
            // The tools group is shown only when both the template ID and the job ID are positive.
            if (reportTemplateID > 0 && jobID > 0)
            {
                ribbon.grpTools.Visible = true;
            }
            else
            {
                ribbon.grpTools.Visible = false;
            }
        }

        /// <summary>
        /// Goes offline only when a client exists and reports itself connected. Otherwise it does
        /// nothing.
        /// </summary>
        public void BusStop()
        {
            if (_client != null && _client.IsConnected)
            {
                _client.GoOffline();
            }
        }

        public void InsertImage(string path, Range range)
        {
            // The file is decoded only to read the pixel size of its first frame. OnLoad reads the
            // image fully while decoding.
            BitmapDecoder decoder = BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            // The picture is embedded rather than linked and placed at the range's top-left
            // corner. Pixel counts are passed as the width and height in points, so a 200×100
            // pixel image becomes a 200×100 point shape.
            range.Worksheet.Shapes.AddPicture(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoCTrue, range.Left, range.Top, decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight);
        }

        private void ImageDragged(VPObject obj)
        {
            // Images go to the current selection of the active window, not to a range taken from
            // the dragged object.
            Excel.Range range = Application.ActiveWindow.RangeSelection;
            // A photo is inserted only if its file exists. Document page paths are inserted
            // without that check, and every page is placed at the same top-left corner, so the
            // pages stack on top of each other.
            if (obj is Photo b && File.Exists(b.ImagePath))
            {
                InsertImage(b.ImagePath, range);
            }
            if (obj is VPDocument document)
            {
                foreach (var path in document.AllPagesPaths)
                {
                    InsertImage(path, range);
                }
            }
        }
        /// <summary>
        /// Handles each object in list order through the single-object overload, so all of them go
        /// to the same selection.
        /// </summary>
        private void ImageDragged(List<VPObject> obj)
        {
            foreach (VPObject o in obj)
            {
                ImageDragged(o);
            }
        }

    }
}
