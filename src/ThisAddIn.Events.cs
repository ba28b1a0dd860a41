/*
 * Handles Excel's application events and the panel messages for the add-in. Startup hooks Excel's
 * workbook, sheet and right-click events and subscribes to the aggregator messages. Shutdown
 * unsubscribes the same messages and closes the client connection. The sheet handlers and
 * ResizeRightPanel find their per-workbook state in _workbookData under a key made of the JobID
 * and ReportTemplateID document properties joined by a dash, so "1042" and "7" give "1042-7".
 * Closing runs through BeforeClose, which may warn, ask to upload, save and prepare a subreport
 * before RemoveObject disposes the panes and drops the entry. The skipAskUpload and closeWorkbook
 * fields steer BeforeClose and are reset when it ends.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using System.Data;
using ElbeZo_Office_Plugin_Library.Properties;
using System.Security.AccessControl;
using System.Data.SqlClient;
using AutoResizer;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.View;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel.FileView;
using ElbeZo_Office_Plugin_Library.UI.Document_Upload.Model.ThreadParams;

namespace TalvaVex
{
    public partial class ThisAddIn : IOfficePlugin
    {

        /// <summary>
        /// Registered in ThisAddIn_Startup for AppDomain.UnhandledException. It only logs the
        /// exception and a termination note, so it cannot stop the process from ending.
        /// </summary>
        private static void CrashHandler(object sender, UnhandledExceptionEventArgs args)
        {
            VPLogger.Error((Exception)args.ExceptionObject);
            VPLogger.Debug("Excel terminated");
        }



        /// <summary>
        /// Rebuilds the cell context menu on every right-click. A special menu is set up only when
        /// a single-row selection starts inside one of the workbook's tracked "so_" table ranges on
        /// that sheet.
        /// </summary>
        private void Application_SheetBeforeRightClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
   
            // Runs before any early exit, so a menu customised by an earlier click never carries
            // over to an unrelated sheet or workbook.
            ResetCellMenu();

            Excel.Worksheet sheet = (Excel.Worksheet)Sh;
            Excel.Workbook wkb = Globals.ThisAddIn.Application.ActiveWorkbook;



            string jobID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            string templateId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            string tjIdPrefix = jobID + "-" + templateId;

            // Workbooks that the add-in does not track keep the menu exactly as ResetCellMenu left
            // it.
            if (_workbookData.ContainsKey(tjIdPrefix))
            {


                WorkbookData wbData = _workbookData[tjIdPrefix];

                string shName = GetSheetCodeName(sheet);

                // VPSoRanges is keyed by sheet code name, so renaming the sheet tab does not
                // change the lookup.
                if (wbData.VPSoRanges.ContainsKey(shName))
                {
                    // Insert and delete are removed for every selection on a sheet with tracked
                    // ranges, even one that spans several rows and so gets no table menu.
                    RemoveInsertDelete();

                    if (Target.Rows.Count == 1)
                    {
                        // Only the top-left cell is tested. A one-row selection of, say, B5:F5
                        // matches when B5 lies in a range, whatever the other cells hold.
                        Excel.Range topLeftCell = Target[1, 1];
                        foreach(var range in wbData.VPSoRanges[shName])
                        {

                            try
                            {
                                var intersection = Globals.ThisAddIn.Application.Intersect(range.Key, topLeftCell);
                                // Among the ranges that intersect, only those whose table name
                                // starts with "so_" qualify. The break keeps the first match in
                                // dictionary order.
                                if (intersection != null && range.Value.TblName.StartsWith("so_"))
                                {
                                    SetUpVPOCtxMenu(range.Value.TblName, range.Value, wbData);
                                    break;
                                }
                            }
                            catch { }
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Holds the dispatcher of the thread that ran ThisAddIn_Startup, which is Excel's add-in
        /// thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Wires the add-in's lifetime. Startup connects and subscribes, and Shutdown reverses the
        /// subscriptions.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        /// <summary>
        /// Connects to the hub, hooks Excel's events and subscribes to the panels' messages;
        /// ThisAddIn_Shutdown undoes the subscriptions.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // CurrentDispatcher is read on the startup thread, so later callers can marshal work
            // back onto the thread Excel uses for the add-in.
            Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            AppDomain.CurrentDomain.UnhandledException += CrashHandler;

            _client = new ExcelClient();
            // The client is created before any Excel event is hooked, so handlers that touch
            // _client never find it null.
            ClientReconnect();

            Application.WorkbookOpen += Application_WorkbookOpen;
            // Workbooks.Add (a generated report) raises NewWorkbook, not WorkbookOpen.
            ((Excel.AppEvents_Event)Application).NewWorkbook += Application_WorkbookOpen;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.WindowActivate += Application_WindowActivate;
            // SheetChange, SheetSelectionChange and SheetCalculate are application-wide, so they
            // fire for every open workbook. The handlers filter by the active workbook's key.
            Application.SheetChange += CurrentExcelDoc_SheetChange;
            Application.SheetSelectionChange += CurrentExcelDoc_SheetSelectionChange;
            Application.SheetCalculate += CurrentExcelDoc_SheetCalculate;
            Application.SheetBeforeRightClick += Application_SheetBeforeRightClick;

            // Every Subscribe here has a matching Unsubscribe in ThisAddIn_Shutdown. Add or remove
            // both together.
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Subscribe(this.ValueChanged);
            EventAggregator.ev.GetEvent<ImageDraggedMessage>().Subscribe(this.ImageDragged);
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Subscribe(this.EmptyNodeSelected);
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Subscribe(this.NonEmptyNodeSelected);
            EventAggregator.ev.GetEvent<JobMessage<int>>().Subscribe(this.ResizeRightPanel);
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Subscribe(this.SignalRClientReconnect);
            EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Subscribe(this.SetShowOrHide);
            // ImageDragged handles both the single-image and the multiple-image messages.
            EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Subscribe(this.ImageDragged);
            EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Subscribe(this.FileUploadError);
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {

            VPLogger.Info("ThisAddIn_Shutdown");

            // The ribbon is shut down outside the try block, so an exception there skips the
            // unsubscriptions and the connection close below.
            var ribbon = GetMainRibbonShared();

            ribbon.Shutdown();


            try
            {
                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();

                EventAggregator.ev.GetEvent<ValueChangedMessage>().Unsubscribe(this.ValueChanged);
                EventAggregator.ev.GetEvent<ImageDraggedMessage>().Unsubscribe(this.ImageDragged);
                EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Unsubscribe(this.EmptyNodeSelected);
                EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Unsubscribe(this.NonEmptyNodeSelected);
                EventAggregator.ev.GetEvent<JobMessage<int>>().Unsubscribe(this.ResizeRightPanel);
                EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Unsubscribe(this.SignalRClientReconnect);
                EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Unsubscribe(this.SetShowOrHide);
                EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Unsubscribe(this.ImageDragged);
                EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Unsubscribe(this.FileUploadError);
                if (_client != null)
                {
                    // Passes true to close the connection to the hub while the add-in unloads.
                    _client.ForceCloseConnection(true);
                }

                // Two rounds of collection and finalization let COM wrappers that are only freed
                // by finalizers be released in the second pass, so Excel can let go of its objects
                // and exit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex);
            }

        }

        /// <summary>
        /// Also handles NewWorkbook, so generated reports and opened files both go through
        /// DocumentOpen with its second argument false.
        /// </summary>
        private void Application_WorkbookOpen(Excel.Workbook workbook)
        {
            DocumentOpen(workbook, false);
        }

        private void Application_WorkbookBeforeClose(Excel.Workbook workbook, ref bool cancel)
        {
            // ProcessClose is cleared by SyncJobAfterStatusChanged while it closes a workbook
            // itself. This keeps BeforeClose from running a second time for that close.
            if (ProcessClose)
            {
                BeforeClose(workbook, ref cancel);
            }
        }

        /// <summary>
        /// Closes the workbook of a job whose status changed. When shouldUpload is true, the upload
        /// question is skipped and the upload path runs. When it is false, closeWorkbook makes
        /// BeforeClose skip uploading entirely.
        /// </summary>
        public void SyncJobAfterStatusChanged(int jobId, bool shouldUpload)
        {
            skipAskUpload = shouldUpload;
            closeWorkbook = !shouldUpload;
            // The key's part before the dash is compared with the job id. "1042-7".Split('-')[0]
            // gives "1042", so any template of job 1042 matches, and the first one found is
            // closed.
            var elem = _workbookData.Where(w => w.Key.Split('-')[0] == jobId.ToString()).FirstOrDefault();
            // With no match, FirstOrDefault returns a default pair whose Value is null, and
            // nothing is closed.
            if (elem.Value == null)
                return;
            bool cancel = false;
            Globals.ThisAddIn.BeforeClose(elem.Value.Workbook, ref cancel);
            // A cancel from BeforeClose, such as the user declining the sync warning, leaves the
            // workbook open. BeforeClose's finally has already reset both flags.
            if (cancel)
                return;

            // BeforeClose has already run, so the event-driven call is turned off while Close
            // fires WorkbookBeforeClose. It is turned back on straight after.
            Globals.ThisAddIn.ProcessClose = false;
            elem.Value.Workbook.Close();
            Globals.ThisAddIn.ProcessClose = true;

            skipAskUpload = false;
            closeWorkbook = false;
        }

        /// <summary>
        /// Sends the new status of a job as a field value. The field id of Valuations.StatusID is
        /// looked up in the local database first.
        /// </summary>
        public void UpdateJobStatus(int jobId, int statusId)
        {
            string sqlStatusID = "select top 1 fieldid from fields where FieldName = 'StatusID' and [Table] = 'Valuations'";
            string StatusId = "";

            try
            {
                // A null result or a failed query leaves StatusId empty, and the send below still
                // happens with that empty id.
                object Result = SqlCeHelper._ExecScalar(sqlStatusID);
                if (Result != null)
                {
                    StatusId = Result.ToString();
                }
            }
            catch (Exception exc)
            {
                VPLogger.Error(exc);
            }
            _client.SendValues(jobId.ToString(), "Valuations", "JobID", "StatusID", StatusId, "Number", statusId.ToString());
        }

        /// <summary>
        /// Runs when a tracked workbook closes. It resets the document flags, warns about
        /// unsynchronised updates, may ask to upload and save, and when not cancelled drops the
        /// workbook's state and marks it saved.
        /// </summary>
        public void BeforeClose(Workbook workbook, ref bool cancel)
        {
            VPLogger.Info("Application_WorkbookBeforeClose");
            var ribbon = Globals.Ribbons.MainRibbon;
            var reOpen = Utils.ConvertToBoolean(DocumentHelper.ReadDocumentProperty(workbook, "IsReOpenDoc"));
            var isToolBarRender = Utils.ConvertToBoolean(DocumentHelper.ReadDocumentProperty(workbook, "IsToolBarRender"));
            int templateId = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(workbook, "ReportTemplateID"));
            int jobId = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(workbook, "JobID"));
            // The key is built before the JobID check, but it is only used after that check
            // passes. A JobID that converts to 0 returns before any flag or dialog is touched.
            string tjIdPrefix = jobId + "-" + templateId;
            if (jobId == 0) return;

            // Workbooks flagged to skip all add-in events only release their COM objects, dispose
            // the shared connection and drop their data. Nothing is asked or uploaded. The
            // workbook's wrapper loses only this call's reference, so a caller can still close it.
            if (DocumentHelper.GetSkipAllElbeZoEvents(workbook))
            {
                Marshal.FinalReleaseComObject(workbook.CustomDocumentProperties);
                Marshal.ReleaseComObject(workbook);
                Settings.GlobalConnection.Dispose();
                RemoveObject(tjIdPrefix);
                return;
            }

            try
            {
                // These flags are written back to "false" before anything else, so a reopened
                // workbook starts from a clean state.
                DocumentHelper.SetProperties(workbook, "IsReOpenDoc", "false");
                DocumentHelper.SetProperties(workbook, "IsToolBarRender", "false");
                DocumentHelper.SetProperties(workbook, "IsDocSavedToUploadDocuments", "false");

                UpdateFieldValue(true, jobId.ToString());

                // Choosing OK discards the pending background updates, so they are not carried
                // over after the close. Choosing Cancel sets the ref flag, and Excel keeps the
                // workbook open.
                if (ribbon.shared.HasUpdates)
                {
                    DialogResult result = MessageBox.Show("Closing the workbook before synchronisation has completed may result in lost changes.", "Warning", MessageBoxButtons.OKCancel);
                    if (result == DialogResult.Cancel)
                    {
                        cancel = true;
                        return;
                    }
                    else
                    {
                        BackgroundUpdate.ClearUpdates();
                    }
                }

                if (!closeWorkbook)
                {
                    // Runs a second time on this path because the dialog above may have let the
                    // user pause before closing.
                    UpdateFieldValue(true, jobId.ToString());

                    // The upload question comes up only for a workbook that is not a reopened
                    // document and only when the UploadDocumentsToServer setting is false.
                    if (!reOpen && !Convert.ToBoolean(Settings.GetSettingItem("UploadDocumentsToServer")))
                    {

                        DialogResult answerSync = DialogResult.None;
                        if (!skipAskUpload)
                        {
                            answerSync = MessageBox.Show(Resources.TextDoYouWishUploadVersionServer, Resources.TextUploadDocument, MessageBoxButtons.YesNoCancel);
                            if (answerSync == DialogResult.Cancel)
                            {
                                cancel = true;
                                // Cancelling the upload question resumes background updates before
                                // returning. The finally then skips removal because cancel is
                                // true.
                                BackgroundUpdate.ResumeUpdates();
                                return;
                            }
                        }

                        // This reduces to skipAskUpload or a Yes answer. A No answer closes
                        // without uploading or saving here.
                        if ((skipAskUpload) || (!skipAskUpload && answerSync == DialogResult.Yes))
                        {
                            var shared = ribbon.shared;
                            // When the ribbon is offline, it is switched online just long enough
                            // to reload the active workbook through DocumentOpen with its second
                            // argument true. The offline state and label are then restored.
                            if (!shared.Online)
                            {
                                shared.Online = true;
                                ribbon.btnOnline.Label = Resources.TextOnline;

                                if (shared.InitialJobId > 0)
                                {
                                    DocumentOpen(Application.ActiveWorkbook, true);
                                    Application.StatusBar = Resources.TextReady;
                                }

                                shared.Online = false;
                                ribbon.btnOnline.Label = Resources.TextOffline;
                            }
                            if (!isToolBarRender)
                            {
                                // Alerts are turned off so Save does not show Excel's prompts.
                                // Workbooks whose IsToolBarRender flag was set skip this save.
                                Application.DisplayAlerts = false;
                                workbook.Save();
                                Application.DisplayAlerts = true;
                            }
                            if (templateId > 0 && jobId > 0)
                            {
                                try
                                {
                                    // A failure while preparing the subreport is only logged, so
                                    // the client still leaves the job's group.
                                    RenderDataSetLoaderMin.PrepareSubreport(workbook, ref cancel);
                                }
                                catch (Exception ex)
                                {
                                    VPLogger.Error(ex);
                                }

                                _client.LeaveGroup(jobId.ToString());
                            }
                        }
                    }
                }

                ribbon.grpDataActivity.Visible = false;
                // The flag is recorded only if Excel reports no unsaved changes at this point.
                if (workbook.Saved == true)
                {
                    DocumentHelper.SetProperties(workbook, "IsDocSavedToUploadDocuments", "true");
                }
            }
            catch (Exception exc)
            {
                VPLogger.Error(exc);
            }
            finally
            {
                // Removal and marking the workbook saved happen only when the close goes ahead.
                // Setting Saved to true stops Excel from asking to save the changes made to the
                // properties above.
                if (!cancel)
                {
                    RemoveObject(tjIdPrefix);
                    workbook.Saved = true;
                }
                // Both flags are reset whatever the outcome, so one SyncJobAfterStatusChanged call
                // cannot affect a later close by the user.
                skipAskUpload = false;
                closeWorkbook = false;
            }

        }




        /// <summary>
        /// Disposes everything held for one workbook key and removes the entry. A missing key, or a
        /// null _workbookData, does nothing.
        /// </summary>
        public void RemoveObject(string key)
        {
            var ribbon = Globals.Ribbons.MainRibbon;
            if (_workbookData != null && _workbookData.ContainsKey(key))
            {
                try
                {
                    // Marking the template saved first lets Close run without a save prompt.
                    _workbookData[key].Template.Saved = true;

                    _workbookData[key].LeftTaskPane?.Dispose();
                    _workbookData[key].RightTaskPane?.Dispose();
                    _workbookData[key].EditPanelVM?.Dispose();
                    _workbookData[key].Template.Close();
                    ribbon.shared.BtnShowHide.Visible = false;
                }
                finally
                {
                    _workbookData[key].TreePanelViewModel?.Dispose();
                    _workbookData.Remove(key);
                }
            }
        }



        /// <summary>
        /// True rebuilds the client connection through ClientReconnect, and false stops it through
        /// BusStop.
        /// </summary>
        private void SignalRClientReconnect(bool reconnect)
        {
            if (reconnect)
            {
                ClientReconnect();
            }
            else
            {
                BusStop();
            }

        }
        /// <summary>
        /// Applies a width from a JobMessage to the right task pane of the active workbook's entry.
        /// </summary>
        private void ResizeRightPanel(int width)
        {
            string jobID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            string templateId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            string tjIdPrefix = jobID + "-" + templateId;
            var taskPanel = _workbookData[tjIdPrefix].RightTaskPane;
            taskPanel.Width = width;
        }
        /// <summary>
        /// The bool in the message is not read. Any upload error is shown on the active document's
        /// edit panel, if there is one.
        /// </summary>
        private void FileUploadError(bool obj)
        {
            EditPanelVM vm = GetActualDocumentDataEditPanelVM();
            if (vm != null)
            {
                vm.ShowMessageUploadServerError();
                
            }

        }

        public bool SilentSave { get; set; }

        /// <summary>
        /// While set, CurrentExcelDoc_SheetChange ignores edits, so code can write cells without
        /// them being treated as user changes.
        /// </summary>
        public bool SkipControlEvents { get; set; }

        /// <summary>
        /// Checks edits to named cells whose tags start with "AF." and stores each new value.
        /// Formula cells are also recorded in vpRightBacks, and chunk and chart updates run when
        /// the client is connected and alpha features are on.
        /// </summary>
        public void CurrentExcelDoc_SheetChange(object Sh, Excel.Range TargetRange)
        {
            VPLogger.Info("CurrentExcelDoc_SheetChange");
            var ribbon = Globals.Ribbons.MainRibbon;
            if (TargetRange == null)
            {
                return;
            }
            if (SkipControlEvents)
            {
                return;
            }
            // The key comes from the active workbook, not from the workbook that owns Sh.
            string jobID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            string templateId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            string tjIdPrefix = jobID + "-" + templateId;
            if (!_workbookData.ContainsKey(tjIdPrefix))
            {
                return;
            }

            WorkbookData wbData = _workbookData[tjIdPrefix];
            // SkipEvents lets a single workbook suppress change handling while SkipControlEvents
            // stays clear.
            if (wbData.SkipEvents)
            {
                return;
            }
            var configParamChunksUpdate = Settings.IsEnableAlphaFeatures;

            Excel.Worksheet sheet = (Excel.Worksheet)Sh;
            Excel.Workbook wkb = Application.ActiveWorkbook;

            // A structure change re-reads the named ranges when whole rows or columns moved; a
            // plain edit (any other code) has its changed cells checked and sent.
            var changeCode = wbData.WorksheetTracker.Update(sheet);

            switch (changeCode)
            {
                // STRUCTURE_CHANGED shares its block with default, so every change code takes the
                // same path. Only the size of TargetRange decides between the two branches below.
                case WorksheetProxy.STRUCTURE_CHANGED:
                default:

                    // A whole-row or whole-column target means rows or columns were inserted or
                    // deleted. Deleting row 5, for example, gives $5:$5, whose column count equals
                    // the sheet's, so the named ranges are re-read instead of checking cells.
                    if (TargetRange.Rows.Count == sheet.Rows.Count || TargetRange.Columns.Count == sheet.Columns.Count)
                    {
                        ProcessNamedRanges(wbData);
                    }
                    else
                    {
                        DebugTimer timer = new DebugTimer("Processing cell changes");

                        try
                        {
                            if (TargetRange.Cells.Count == 1)
                            {
                                VPLogger.Debug("Single cell value's changed");
                                // Reading Name throws for a cell with no defined name. That
                                // exception goes to the outer catch, so unnamed single cells are
                                // silently ignored.
                                string tagName = TargetRange.Name.Name; // cell named reference
                                // names2Tags turns an Excel name into its tag. A name with no
                                // mapping is used as the tag itself.
                                tagName = wbData.names2Tags.TryGetValue(tagName, out var s) ? s : tagName;
                                if (tagName.StartsWith("AF.") && wbData.NamedRangeValues.ContainsKey(tagName))
                                {
                                    // Cells with a comment starting "VPRightBack." are skipped, so
                                    // values written back into those cells are not treated as
                                    // edits.
                                    if (!(TargetRange.Comment != null && TargetRange.Comment.Text().StartsWith("VPRightBack."))) //rightback
                                    {
                                        string initV = wbData.NamedRangeValues[tagName];
                                        Excel.Range currentCell = TargetRange.Cells.Cells;
                                        // For a formula cell, CheckCellNUpdate is skipped when the
                                        // result is an Excel error. The cell is still recorded
                                        // below, with an empty value.
                                        if (currentCell.HasFormula)
                                        {
                                            string v = null;
                                            if (!Application.WorksheetFunction.IsError(currentCell))
                                            {
                                                v = CheckCellNUpdate(wbData, TargetRange, initV, jobID, wkb, false, tagName);
                                                if (v != null)
                                                {
                                                    wbData.NamedRangeValues[tagName] = v;
                                                }
                                            }

                                            string sheetName = GetSheetCodeName(currentCell.Worksheet);
                                            if (!wbData.vpRightBacks.ContainsKey(sheetName))
                                                wbData.vpRightBacks[sheetName] = new Dictionary<string, VPCell>();

                                            VPCell vpc = new VPCell() { CellRef = currentCell, Value = v ?? string.Empty, Name = tagName };
                                            // Only the first recording of a tag per sheet is kept,
                                            // so a later edit does not replace its VPCell.
                                            if (!wbData.vpRightBacks[sheetName].Keys.Contains(tagName)) { wbData.vpRightBacks[sheetName].Add(tagName, vpc); }
                                        }
                                        else
                                        {
                                            // A null result leaves the stored value unchanged, so
                                            // the next comparison still uses the old initial
                                            // value.
                                            string v = CheckCellNUpdate(wbData, TargetRange, initV, jobID, wkb, false, tagName);
                                            if (v != null)
                                            {
                                                wbData.NamedRangeValues[tagName] = v;
                                            }
                                        }

                                        if (_client.IsConnected && configParamChunksUpdate)
                                        {
                                            HandleChangedChunksAndCharts(wbData);
                                        }
                                    }

                                }
                            }
                            else
                            {
                                VPLogger.Debug(string.Format("{0} cell values changed", TargetRange.Cells.Count));
                                // Cells are visited row by row. Each cell's Name is read on its
                                // own, and the inner catch skips cells that have none.
                                foreach (Excel.Range row in TargetRange.Rows)
                                {
                                    foreach (Excel.Range target in row.Cells)
                                    {
                                        string tagName;
                                        try
                                        {
                                            tagName = target.Name.Name;
                                            tagName = wbData.names2Tags.TryGetValue(tagName, out var s) ? s : tagName;

                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                        if (tagName.StartsWith("AF.") && wbData.NamedRangeValues.ContainsKey(tagName))
                                        {
                                            if (target.Comment == null || !target.Comment.Text().StartsWith("VPRightBack.")) //rightback
                                            {
                                                string initV = wbData.NamedRangeValues[tagName];
                                                // The tag is split on dots, and parts 2 and 4 are
                                                // joined. For "AF.a.b.c.d" that gives "bd". A tag
                                                // with fewer than five parts throws here, and the
                                                // outer catch then ends the whole loop.
                                                var namesplit = tagName.Split('.');
                                                FieldFactory.GetField(namesplit[2] + namesplit[4], jobID);
                                                Excel.Range currentCell = target.Cells.Cells;
                                                if (currentCell.HasFormula)
                                                {
                                                    string v = null;
                                                    if (!Application.WorksheetFunction.IsError(currentCell))
                                                    {
                                                        // This call passes an extra false that the
                                                        // single-cell path does not pass.
                                                        v = CheckCellNUpdate(wbData, target, initV, jobID, wkb, false, tagName, false);
                                                        if (v != null)
                                                        {
                                                            wbData.NamedRangeValues[tagName] = v;
                                                        }
                                                    }

                                                    string sheetName = GetSheetCodeName(currentCell.Worksheet);
                                                    if (!wbData.vpRightBacks.ContainsKey(sheetName))
                                                        wbData.vpRightBacks[sheetName] = new Dictionary<string, VPCell>();

                                                    VPCell vpc = new VPCell() { CellRef = currentCell, Value = v ?? string.Empty, Name = tagName };
                                                    if (!wbData.vpRightBacks[sheetName].Keys.Contains(tagName)) { wbData.vpRightBacks[sheetName].Add(tagName, vpc); }
                                                }
                                                else
                                                {
                                                    string v = CheckCellNUpdate(wbData, target, initV, jobID, wkb, false, tagName, false);
                                                    if (v != null)
                                                    {
                                                        wbData.NamedRangeValues[tagName] = v;
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }

                                // Runs once after all the cells are processed, not once per cell.
                                if (_client.IsConnected && configParamChunksUpdate)
                                {
                                    HandleChangedChunksAndCharts(wbData);
                                }

                            }
                        }
                        catch
                        {

                        }

                        timer.Stop();
                    }

                    break;
            }

            // Runs for every change that passed the early returns, including whole-row and
            // whole-column changes.
            AddRightbackToFormulaCell(TargetRange);

            // This can run again right after the same call inside the cell branches, so one edit
            // may trigger it twice.
            if (_client.IsConnected && configParamChunksUpdate)
            {
                HandleChangedChunksAndCharts(wbData);
            }



        }
    }
}
