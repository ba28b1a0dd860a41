/*
 * Links the add-in's field model to Excel cells through workbook-level defined names of the form
 * AF.<control>.<FieldId>.<Table>.<KeyId>.<FieldName>.<type>. Per-workbook state lives in
 * _workbookData, keyed "JobID-ReportTemplateID" from the active workbook's document properties, so
 * most methods re-read those two properties before doing anything. AddField creates a name and
 * records its control number in field.Controls; GetCellsByField rebuilds names from those numbers,
 * and ValueChanged writes edited values back to the cells. The shared SkipControlEvents flag and
 * ControlsUpdatingCount counter coordinate these writes with the workbook event handlers. The rest
 * serves the panels: tree arrow-key navigation, editor reset, tab renaming, ribbon connection
 * state and panel setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using TalvaVex.Common;
using Excel = Microsoft.Office.Interop.Excel;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using System.Reflection;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Common;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using System.Drawing;
using ElbeZo_Office_Plugin_Library.UI.Panels;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.Common.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel.FieldType;
using System.Globalization;
using System.Resources;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

using Aspose.Cells;

using System.Windows;
using System.Windows.Controls;

using IO = System.IO;
using W = System.Windows;
using WF = System.Windows.Forms;
using WPF = System.Windows.Controls;
using WpfGrid = System.Windows.Controls.DataGrid;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;

namespace TalvaVex
{
    public partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Pushes an edited field value into every cell bound to the field, or into the system-wide
        /// update when no cell is bound, then refreshes any linked "in words" field. The value is
        /// converted first so cells receive what Excel expects.
        /// </summary>
        private void ValueChanged(VPObject obj)
        {
            FieldBase field = (FieldBase)obj;
            string jobID = field.JobID;
            List<Microsoft.Office.Interop.Excel.Range> ranges = GetCellsByField(field);

            // The stored form replaces field.Value itself, so the cell write and the in-words
            // conversion below both see the converted value.
            if (field.DataType == "Percentage")
            {
                field.Value = ElbeZo_Office_Plugin_Library.Common.Extensions.ToStoredPercentage(field.Value);
            }

            string value = field.Value;
            // Date fields are written as an OLE Automation serial number string, so Excel stores a
            // date serial rather than text. DateTime.Parse uses the current culture and throws on
            // text it cannot parse.
            if (field.DataType == "Date" || field.DataType == "DateTime")
                value = DateTime.Parse(field.Value).ToOADate().ToString();
            //2022/08/24 only disable events for multi cells
            if (ranges.Count > 0)
            {
                // The counter is raised once per bound cell before any write. In the multi-cell
                // branch each loop pass lowers it again, including passes for formula cells that
                // are not written.
                this.ControlsUpdatingCount += ranges.Count;
                // With several cells, events are suppressed during the bulk write so the handlers
                // don't react once per cell. The first writable cell is then written again below
                // with events on.
                if (ranges.Count > 1)
                {
                    this.SkipControlEvents = true;
                    foreach (Microsoft.Office.Interop.Excel.Range range in ranges)
                    {
                        if (!range.HasFormula)
                        {
                            range.Value2 = value;
                        }

                        // Decremented whether or not the cell was written, so after the loop the
                        // count is back to its value before the increment.
                        this.ControlsUpdatingCount--;
                    }
                    this.SkipControlEvents = false;
                }
                // Every path that finds cells ends by writing the first cell that has no formula,
                // with events on, so the normal update path runs for it; formula cells keep their
                // formulas.
                Microsoft.Office.Interop.Excel.Range top = ranges.FirstOrDefault(r => !r.HasFormula);
                // Null when every bound cell holds a formula. In that case nothing is written with
                // events on.
                if (top != null)
                {
                    top.Value2 = value;
                }
            }
            else //2022/08/24 added the else back, because if user has a few cells selected in excel with same id but different values, we reset the top cell to the entered value, then we skip system wide update
            {
                // Rebuilds the name-shaped tag from obj.ID, so that splitting on '.' gives the
                // parts ValidateNUpdate expects. A segment that itself contains a dot would shift
                // the later parts.
                string id = "AF." + obj.ID + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.DataType;
                // The returned task is not awaited, so this method returns before the update
                // finishes. The first boolean is false only for Date, DateTime and ExactDateTime.
                ValidateNUpdate(jobID, id, id.Split('.'), value, field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime" ? false : true, true, true).ConfigureAwait(false);
            }

            // The linked field gets the words form of the converted value, using jobID parsed as
            // an int. It is written through SetCellValue by table, key and field name rather than
            // through its own names.
            FieldBase inWord = field.AssociatedInWordsField;
            if (inWord != null)
            {
                inWord.Value = ElbeZo_Office_Plugin_Library.Common.Extensions.ToWords(field.Value, Convert.ToInt32(jobID));

                SetCellValue(inWord.JobID, inWord.Table, inWord.KeyId, inWord.FieldName, inWord.Value);
            }

        }

        #region IOfficePlugin Implementation

        /// <summary>
        /// Resolves a field's cells by rebuilding one defined name per entry in field.Controls and
        /// asking Excel for the range it refers to. A null field or unresolvable names give an
        /// empty list, never null.
        /// </summary>
        public List<Microsoft.Office.Interop.Excel.Range> GetCellsByField(FieldBase field)
        {
            List<Microsoft.Office.Interop.Excel.Range> ranges = new List<Microsoft.Office.Interop.Excel.Range>();
            if (field == null)
            {
                return ranges;
            }

            // Iterates a snapshot of Controls, so adding to the collection while the loop runs
            // does not affect it.
            foreach (string fieldControl in field.Controls.ToList())
            {
                // First attempt uses BaseDataType as the last segment. For control 3 of a field
                // with FieldId 12, Table so_x, KeyId 7, FieldName Title and base type Number, this
                // gives "AF.3.12.so_x.7.Title.Number".
                string id = "AF." + fieldControl + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.BaseDataType;
                try
                {
                    Microsoft.Office.Interop.Excel.Range range = this.Application.Names.Item(id).RefersToRange;
                    if (range != null)
                    {
                        ranges.Add(range);
                    }
                }
                catch (COMException)
                {
                    // Excel raises a COMException for an unknown name. The name is then retried
                    // with DataType as the last segment, which is the suffix AddField writes. A
                    // second failure is ignored, so that control contributes no cell.
                    try
                    {
                        id = "AF." + fieldControl + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.DataType;
                        Microsoft.Office.Interop.Excel.Range range = this.Application.Names.Item(id).RefersToRange;
                        if (range != null)
                        {
                            ranges.Add(range);
                        }
                    }
                    catch { }

                }
                catch (Exception ex)
                {
                    continue;
                }
            }

            return ranges;
        }

        /// <summary>
        /// Selects the first AF name in the active workbook whose control segment equals id. If no
        /// name matches, nothing happens.
        /// </summary>
        public void SelectCellWithNameId(string id)
        {
            foreach (Microsoft.Office.Interop.Excel.Name name in this.Application.ActiveWorkbook.Names)
            {
                // Segment 1 of an AF name is the control number that AddField stores in
                // field.Controls.
                if (name.Name.StartsWith("AF.") && name.Name.Split('.')[1] == id)
                {
                    // The sheet is activated first, because Excel cannot select a range on a sheet
                    // that is not active.
                    name.RefersToRange.Worksheet.Select();
                    name.RefersToRange.Select();
                    return;
                }
            }
        }

        /// <summary>
        /// Binds the currently selected range to the field by naming it with a new AF tag, writing
        /// the value and formatting the cell. It returns the control number as a string, or "" when
        /// nothing was bound.
        /// </summary>
        public string AddField(FieldBase field)
        {
            // int.Parse throws if either document property is missing or not numeric. That happens
            // before SkipControlEvents is set, so the finally block is not involved.
            int reportID = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID"));
            int jobID = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID"));
            string cardNbFormatMode = Essential.GetCardNumberFormatMode(jobID.ToString());

            // Events stay suppressed while the cell is written and named. The finally block clears
            // the flag on every exit path, including exceptions.
            SkipControlEvents = true;
            string fieldName = "";
            try
            {
                Microsoft.Office.Interop.Excel.Workbook workbook = this.Application.ActiveWorkbook;
                Microsoft.Office.Interop.Excel.Range range;

                range = this.Application.Selection as Microsoft.Office.Interop.Excel.Range;
                if (range != null)
                {
                    var workbookData = _workbookData[jobID + "-" + reportID];
                    // The counter advances before the duplicate check, so a rejected add still
                    // consumes a number and numbers are never reused.
                    int index = ++workbookData.NumberOfAFFields;

                    List<Microsoft.Office.Interop.Excel.Range> rCollection = new List<Microsoft.Office.Interop.Excel.Range>();
                    // Collects tracked ranges that share the selection's sheet name and A1
                    // address. A tracked range that fails to answer, for example one that was
                    // deleted, is skipped.
                    if (workbookData.VPRanges.Count > 0)
                    {
                        foreach (Microsoft.Office.Interop.Excel.Range item in workbookData.VPRanges.ToArray())
                        {
                            try
                            {
                                if (item.Worksheet.Name == range.Worksheet.Name && item.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]
                                == range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing])
                                {
                                    rCollection.Add(item);
                                }
                            }
                            catch { }
                        }
                    }

                    // Binding proceeds when zero or one tracked range sits at the same address.
                    // Two or more gives the "already a Field" warning.
                    if (rCollection != null && rCollection.Count() <= 1)
                    {
                        range.Value2 = field.Value;
                        // The name ends in DataType. GetCellsByField tries BaseDataType first and
                        // falls back to this form.
                        string rangeName = string.Format("AF.{0}.{1}.{2}.{3}.{4}.{5}", index, field.FieldId, field.Table, field.KeyId, field.FieldName, field.DataType);
                        range.Name = rangeName;

                        workbookData.VPRanges.Add(range);

                        //Set the cell format
                        if (field.BaseDataType == "Number")
                        {
                            string tempFormat = "#,##0";
                            // For DecimalPlaces 2, ".".PadRight(3, '0') gives ".00", so the format
                            // becomes "#,##0.00". With zero places it stays "#,##0". The switch
                            // below may overwrite this.
                            range.NumberFormat = field.DecimalPlaces > 0 ? tempFormat + ".".PadRight(field.DecimalPlaces + 1, '0') : tempFormat;
                        }
                        // A DataType listed here overrides the Number format above. Currency
                        // reuses the same decimal padding after a quoted symbol chosen from the
                        // job's card-number format mode.
                        switch (field.DataType)
                        {
                            case "Percentage":
                                range.NumberFormat = "###,##.##%";
                                break;
                            case "Currency":
                                var currencyF = string
                                    .Format("\"{0}\"#,##0", Essential.GetCurrencySymbol(cardNbFormatMode));
                                range.NumberFormat = field.DecimalPlaces > 0 ? currencyF + ".".PadRight(field.DecimalPlaces + 1, '0') : currencyF;
                                break;
                            case "Date":
                                range.NumberFormat = "dd-MMM-yy";
                                break;
                            case "DateTime":
                                range.NumberFormat = "dd-MMM-yy HH:mm";
                                break;
                        }
                        // Re-reads the counter, which still holds the value assigned to index
                        // above.
                        index = workbookData.NumberOfAFFields;
                        fieldName = index.ToString();

                        // Records what the cell now holds under its name, overwriting any earlier
                        // entry; an empty cell is stored as null.
                        if (range.Value2 != null)
                        {
                            if (_workbookData[jobID + "-" + reportID].NamedRangeValues.ContainsKey(rangeName))
                            {
                                _workbookData[jobID + "-" + reportID].NamedRangeValues[rangeName] = range.Value2.ToString();
                            }
                            else
                            {
                                _workbookData[jobID + "-" + reportID].NamedRangeValues.Add(rangeName, range.Value2.ToString());
                            }
                        }
                        else
                        {
                            _workbookData[jobID + "-" + reportID].NamedRangeValues[rangeName] = null;
                        }

                        // Storing the control number here is what lets GetCellsByField and
                        // ValueChanged find this cell later.
                        field.Controls.Add(fieldName);

                        // Events are re-enabled before the manual selection-change call, so that
                        // handler runs its normal path for the new field.
                        this.SkipControlEvents = false;

                        // Runs the selection handler directly so the panels reflect the newly
                        // bound cell without waiting for Excel to raise the event.
                        CurrentExcelDoc_SheetSelectionChange(range.Worksheet, range);
                        return fieldName;
                    }
                    else
                    {
                        try
                        {

                            // The message box and the Undo are wrapped together; if Undo fails,
                            // the error is swallowed and "" is still returned.
                            MessageBox.Show(TextHelper.GetTranslatedTextIfCan("ERR0332", "Range selected is already a Field"), "ElbeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                            //undo add attempt
                            this.Application.Undo();
                        }
                        catch
                        {
                        }
                        return fieldName;
                    }
                }

                // Reached only when the selection is not a Range, such as a shape or chart.
                try
                {
                    MessageBox.Show(TextHelper.GetTranslatedTextIfCan("ERR0333", "No Range selected!"), "ElbeZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.Application.Undo();
                }
                catch
                {
                }
            }
            finally
            {
                this.SkipControlEvents = false;
            }

            return fieldName;
        }

        /// <summary>
        /// Returns the editor view model of the active workbook's entry, looked up by the
        /// JobID-ReportTemplateID key.
        /// </summary>
        public EditorVM GetWorkbookEditorVM()
        {
            int jobId = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID"));
            int reportTemplateId = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID"));
            return _workbookData[jobId + "-" + reportTemplateId].EditPanelVM.EditorVM;
        }

        /// <summary>
        /// Maps a range to its AF tag. AF names are returned as they are; any other name is
        /// translated through the workbook's names2Tags map. A range with no name gives "".
        /// </summary>
        public string GetAFTagFromRange(Microsoft.Office.Interop.Excel.Range range, WorkbookData wbData = null)
        {
            string id = "";
            Microsoft.Office.Interop.Excel.Workbook workbook = this.Application.ActiveWorkbook;
            string name = "";
            try
            {
                // Reading Name on an unnamed range throws, which is why the failure returns "".
                name = range.Name.Name;
            }
            catch { return ""; }
            if (name.StartsWith("AF."))
            {
                id = range.Name.Name;
            }
            else
            {
                // wbData is loaded from the active workbook's properties only when the caller did
                // not supply it.
                if (wbData == null)
                {
                    string jobId = DocumentHelper.ReadDocumentProperty(workbook, "JobID");
                    string reportTemplateId = DocumentHelper.ReadDocumentProperty(workbook, "ReportTemplateID");
                    wbData = _workbookData[jobId + "-" + reportTemplateId];
                }
                // When the name is not in names2Tags, the result is whatever TryGetValue leaves in
                // id.
                wbData.names2Tags.TryGetValue(name, out id); // 2022/01/17 normal name -> AF.id.

            }
            return id;
        }

        /// <summary>
        /// Removes every tablet device from WPF's tablet collection through non-public members
        /// reached by reflection. Nothing is done when no tablet is present.
        /// </summary>
        internal static void DisableWPFTabletSupport()
        {
            // Get a collection of the tablet devices for this window.
            TabletDeviceCollection devices = System.Windows.Input.Tablet.TabletDevices;

            // Reads the non-public StylusLogic property of InputManager.Current. If a framework
            // lacks any of these members, InvokeMember throws.
            if (devices.Count > 0)
            {
                // Get the Type of InputManager.
                Type inputManagerType = typeof(InputManager);

                // Call the StylusLogic method on the InputManager.Current instance.
                object stylusLogic = inputManagerType.InvokeMember("StylusLogic",
                    BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, InputManager.Current, null);

                if (stylusLogic != null)
                {
                    // Get the type of the tablet device collection.
                    Type devicesType = devices.GetType();

                    // Loop until there are no more devices to remove.
                    int tabletDeviceCount = devices.Count;
                    // Always removes index 0. tabletDeviceCount tracks the expected count, so each
                    // pass must shrink the collection by exactly one.
                    while (devices.Count > 0)
                    {
                        // Remove the first tablet device in the devices collection.
                        devicesType.InvokeMember("HandleTabletRemoved",
                            BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic,
                            null, devices, new object[] { (uint)0 });

                        // Remove the tablet device from the devices collection.
                        --tabletDeviceCount;

                        // If a removal does not lower the count, the method throws instead of
                        // looping forever.
                        if (devices.Count != tabletDeviceCount)
                        {
                            throw new System.ComponentModel.Win32Exception("Unable to remove real-time stylus support.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the lookup synchronously on the dispatcher thread, so editPanel
        /// is assigned before it is returned.
        /// </summary>
        public EditPanelVM GetActualDocumentDataEditPanelVM()
        {
            EditPanelVM editPanel = null;
            //get the right editpanel model
            this.Dispatcher.Invoke(() =>
            {
                string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
                string reportTemplateId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
                WorkbookData workbookData = _workbookData[jobId + "-" + reportTemplateId];
                editPanel = workbookData.EditPanelVM;
            });
            return editPanel;
        }

        public TreePanelViewModel GetActualDocumentDataTreePanelViewModel()
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
            // A workbook without either property gives null here, instead of a failed dictionary
            // lookup.
            if (jobId == null || reportTemplateId == null)
                return null;
            return _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel;
        }

        /// <summary>
        /// Blanks the editor type and selected field name so the edit panel shows no field.
        /// </summary>
        public void ClearEditPanel()
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
            WorkbookData workbookData = _workbookData[jobId + "-" + reportTemplateId]; // selected worksheet     
            workbookData.EditPanelVM.EditorVM.EditorType = "";
            workbookData.EditPanelVM.EditorVM.SelectedFieldName = "";
        }

        /// <summary>
        /// Makes the field current and, when the last tree key was UP or DOWN, moves the tree
        /// selection to the nearest used leaf sibling in that direction. This lets arrow keys skip
        /// over empty fields.
        /// </summary>
        private void EmptyNodeSelected(FieldBase field)
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");

            // The current field is set before navigating, so it is the empty field even when the
            // selection then moves.
            _workbookData[jobId + "-" + reportTemplateId].EditorModel.CurField = field;

            // Implement UP and Down button Arrow for empty Fields
            string last = _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.LastKey;
            // The currently selected node is the starting point. Its position among its parent's
            // children gives the index.
            TreeNodeViewModel treeNodeToSelect = _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.RootNode.FindSelected();

            TreePanelViewModel treePanelViewModel = _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel;
            TreeNodeViewModel selNode = null;
            if (last != null)
            {
                int index = treeNodeToSelect.Parent.Children.ToList<TreeNodeViewModel>().IndexOf(treeNodeToSelect);

                // Example: siblings A, B (selected), C with children and D, a used leaf. DOWN from
                // B scans B, then C (skipped, it has children), then selects D. The last sibling
                // is selected even when unused.
                if (last == "DOWN")
                {
                    for (int i = index; i < treeNodeToSelect.Parent.Children.Count; i++)
                    {
                        TreeNodeViewModel child = treeNodeToSelect.Parent.Children.ElementAt(i);
                        child.IsSelected = false;
                        // Each visited sibling is deselected before it is tested, so only the
                        // chosen node ends up selected.
                        if ((child.Children.Count == 0 && child.NodeUsed) || i == treeNodeToSelect.Parent.Children.Count - 1)
                        {
                            if (index >= treeNodeToSelect.Parent.Children.Count - 1)
                            {
                                //if this is the last element reached through down, stop moving down
                                //also reached when user clicks down twice at the end of the list (which would move selection in the node above
                                _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.LastKey = null;
                            }
                            child.IsSelected = true;
                            selNode = child;
                            break;
                        }

                    }
                    // LastKey is cleared after a DOWN move in every case, so one key press moves
                    // at most once.
                    _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.LastKey = null;
                }
                else if (last == "UP")
                {
                    // Scans backwards from the current node and stops at the first used leaf, or
                    // at index 0 as the fallback.
                    for (int i = index; i >= 0; i--)
                    {
                        TreeNodeViewModel child = treeNodeToSelect.Parent.Children.ElementAt(i);
                        child.IsSelected = false;

                        if (index == 0)
                        {
                            //if this is the first element reached through up, stop moving up
                            _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.LastKey = null;
                        }
                        if (child.Children.Count == 0 && child.NodeUsed || i == 0)
                        {
                            if (!child.IsSelected)
                            {
                                child.IsSelected = true;
                                selNode = child;
                                break;
                            }
                        }
                    }

                    // Once the new node is the selected one, LastKey is cleared so the same UP
                    // press is not applied again.
                    if (treePanelViewModel.RootNode.FindSelected() == selNode)
                    {
                        _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.LastKey = null;
                    }
                }
                // Passes the new node to the tree view model's selection handler; nothing happens
                // when no node was chosen.
                if (selNode != null)
                {
                    _workbookData[jobId + "-" + reportTemplateId].TreePanelViewModel.SelectionChanged(selNode);
                }
            }
        }

        /// <summary>
        /// Sets the current field only; no arrow-key navigation happens for nodes with data.
        /// </summary>
        private void NonEmptyNodeSelected(FieldBase field)
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");

            _workbookData[jobId + "-" + reportTemplateId].EditorModel.CurField = field;
        }

        /// <summary>
        /// Builds the culture from Office's UI language ID, which is an LCID.
        /// </summary>
        public CultureInfo GetCurrentCulture()
        {
            return new CultureInfo(this.Application.LanguageSettings.get_LanguageID(Office.MsoAppLanguageID.msoLanguageIDUI));
        }

        /// <summary>
        /// Updates the ribbon's QA send and receive buttons to reflect the connection state. When
        /// real-time sync is off, the buttons are hidden and nothing else changes.
        /// </summary>
        public void SetDataActivityToOffline(bool connected, bool signalR)
        {
            MainRibbon ribbon = Globals.Ribbons?.MainRibbon;
            try
            {
                if (Globals.Ribbons == null)
                {
                    return;
                }
                if (ribbon == null)
                {
                    return;
                }

                if (!Settings.IsRTSyncEnabled)
                {
                    ribbon.btnQASent.Visible = false;
                    ribbon.btnQAReceive.Visible = false;
                    return;
                }

                // The buttons are shown only when SignalR and the connection are both up. In any
                // other case their visibility is left as it was.
                if (signalR && connected && Settings.IsRTSyncEnabled)
                {
                    ribbon.btnQASent.Visible = true;
                    ribbon.btnQAReceive.Visible = true;
                }

                string imagesPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
                // The image for the state is loaded from a file beside the add-in on every call;
                // a missing file throws and is logged, leaving the ribbon as it was.
                Image image = Image.FromFile(System.IO.Path.Combine(imagesPath, connected ? "Loading_0.png" : "Loading_offline.png"));
                ribbon.btnQASent.Image = image;
                ribbon.btnQAReceive.Image = image;
                // Invalidating the ribbon makes Office redraw it, so the new images appear.
                ribbon.btnQASent.RibbonUI.Invalidate();
            }
            catch (Exception e)
            {
                VPLogger.Error(e);
            }
        }
        #endregion

        /// <summary>
        /// Renames a tab only when the field is the title field of a sub-object table, which are
        /// the tables prefixed "so_".
        /// </summary>
        public void UpdateTabs(FieldBase field, WorkbookData wbData)
        {
            if (field.Table.StartsWith("so_") && DataSetHelper.GetSubObjectTitleField(field.Table) == field.FieldName)
            {
                //rename tab
                TabRename(wbData, field.KeyId, field.Value);
            }
        }

        /// <summary>
        /// Finds the tree node whose name ID equals tabId and sets its label to title. An unknown
        /// tabId does nothing.
        /// </summary>
        public void TabRename(WorkbookData wbData, string tabId, string title)
        {
            var vm = wbData.TreePanelViewModel;
            var selNode = vm.FindNodeByNameID(vm.RootNode, tabId, true);
            if (selNode == null)
                return;
            // The label is assigned only when it differs, so an unchanged title causes no update.
            if (selNode.Label != title)
                selNode.Label = title;
        }

        /// <summary>
        /// Builds the shared panels for the workbook entry keyed by jobId and reportTemplateID,
        /// then shows them in the given window.
        /// </summary>
        public void SetupPanels(int jobId, int scenarioId, int reportTemplateID, Microsoft.Office.Interop.Excel.Window wn)
        {
            // The skip flag is read from the active workbook, not from the workbook of the window
            // passed in. When the flag is set, the status bar is cleared and no panels are built.
            if (DocumentHelper.GetSkipAllElbeZoEvents(Application.ActiveWorkbook))
            {
                Application.StatusBar = "";
                return;
            }
            var workbookData = _workbookData[jobId + "-" + reportTemplateID];
            var panels = new PanelsShared(jobId, reportTemplateID, workbookData, this, wn);
            panels.SetupPanels();
        }
    }
}
