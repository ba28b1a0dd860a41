/*
 * Connects an Excel add-in to a local SQL CE store, a mobile web service and a tree panel of tabs
 * and fields. A cell edit goes to ValidateNUpdate, which first runs the toolbar write-back and,
 * only while the client is online, builds save SQL for the field, runs it locally, rebuilds the
 * row against the table's full schema and sends it through InstantUpdate. Deleting a sub-object
 * record pairs DeleteSubObject, which reads the row, deletes it locally and sends it marked "D",
 * with RemoveSORows, which removes the sheet rows and shifts the row numbers held in workbook
 * names. IsValidValuerNJob drives the ribbon drop-downs in a fixed order: valuer, then job, then
 * template, then scenario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using System.Diagnostics;
using System.Windows.Forms;
using stdole;
using Microsoft.Office;
using Office = Microsoft.Office.Core;
using ElbeZo_Office_Plugin_Library.UDF;
using ElbeZo_Office_Plugin_Library.Common;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.RemoteSync;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using TalvaVex.Common;

namespace TalvaVex
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IOfficePlugin
    {
        int processedFieldUpdates = 0;
        /// <summary>
        /// Count the amount of Controls which are updating in the update process
        /// </summary>
        int ControlsUpdatingCount = 0;
        bool skipAskUpload = false;
        bool closeWorkbook = false;

        /// <summary>
        /// Its Online flag decides whether ValidateNUpdate goes past the local toolbar update to
        /// the database save and the server send.
        /// </summary>
        private ExcelClient _client;
        private int selectionChange = 0;
        int sheetFired = 0;
        static bool? hasFieldTableLabels = null;
        private Dictionary<string, string> langInfos = null;
        private int chunksUpdateSequence = 0;
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Excel.Application Application;
        public bool skipQA;
        #region ContextMenu

        private Microsoft.Office.Core.CommandBar GetCellContextMenu()
        {
            // "Cell" is Excel's right-click menu for worksheet cells, and every menu helper below
            // works on this one command bar.
            return Application.CommandBars["Cell"];
        }

        private void ResetCellMenu()
        {
            Microsoft.Office.Core.CommandBar commandBar = GetCellContextMenu();
            // Reset brings back Excel's built-in items. This removes buttons added by AddMenuItem
            // and restores items deleted by RemoveInsertDelete.
            commandBar.Reset();
        }

        private Microsoft.Office.Core.CommandBarButton AddMenuItem(int idx, string caption, Microsoft.Office.Core.MsoButtonStyle style)
        {
            Microsoft.Office.Core.CommandBar commandBar = GetCellContextMenu();

            Microsoft.Office.Core.MsoControlType buttonType =
              Microsoft.Office.Core.MsoControlType.msoControlButton;

            // Before is idx (1-based), and Temporary is true, so Office drops the button when
            // Excel closes and does not keep it in the saved menu.
            Microsoft.Office.Core.CommandBarButton buttonControl =
              (Microsoft.Office.Core.CommandBarButton)commandBar.Controls.Add(
                buttonType, missing, missing, idx, true);

            buttonControl.Style = style;
            buttonControl.Caption = caption;
            return buttonControl;
        }

        private void RemoveInsertDelete()
        {
            Microsoft.Office.Core.CommandBar commandBar = GetCellContextMenu();
            int idx;
            
            // The loop walks backwards through the 1-based collection so that deleting a control
            // does not shift the indexes still to be visited.
            for (idx = commandBar.Controls.Count; idx > 0; idx--) {
                Microsoft.Office.Core.CommandBarControl menu = commandBar.Controls[idx];
                // Captions must match exactly, including the accelerator ampersand and the
                // ellipsis. Items with any other caption are left alone.
                if (menu.Caption == "&Delete..." || menu.Caption == "&Insert...") {
                    menu.Delete();
                }
            }

        }

        private void AddMenuSeparator(int idx)
        {
            Microsoft.Office.Core.CommandBar commandBar = GetCellContextMenu();
            Microsoft.Office.Core.CommandBarControl menuItem = commandBar.Controls[idx];
            // BeginGroup draws a separator line above the control at idx.
            menuItem.BeginGroup = true;
        }

        /// <summary>
        /// Puts "Add record" and "Delete record" for the sub-object's record at the top of the cell
        /// menu, set apart from Excel's own items.
        /// </summary>
        private void SetUpVPOCtxMenu(string tblName, WorkbookData.SubObject subObject, WorkbookData wbData)
        {
            // The handler holds the context its click methods need. realName removes every "so_"
            // in the table name, so "so_Room" becomes "Room".
            SubObjectRecordMenu handler = new SubObjectRecordMenu
            {
                wbData = wbData, so = subObject, addIn = this, tblName = tblName, realName = tblName.Replace("so_", "")
            };
            // Items 1 and 2 go at the top. The separator is then set on item 3, which after the
            // two inserts is Excel's first own item.
            AddMenuItem(1, "Add record", Microsoft.Office.Core.MsoButtonStyle.msoButtonCaption).Click += handler.AddSubObjectRecord;
            AddMenuItem(2, "Delete record", Microsoft.Office.Core.MsoButtonStyle.msoButtonCaption).Click += handler.DeleteSubObjectRecord;
            AddMenuSeparator(3);
        }

        private sealed partial class SubObjectRecordMenu
        {
            /// <summary>
            /// These fields are filled by SetUpVPOCtxMenu so the Add and Delete click handlers know
            /// which workbook, sub-object and table to act on.
            /// </summary>
            internal WorkbookData wbData;
            internal WorkbookData.SubObject so;
            internal ThisAddIn addIn;
            internal string tblName;
            internal string realName;
        }

        #endregion
        /// <summary>
        /// Adds a new tab beside the node whose name ID is newid, with one child per field. It
        /// returns quietly when newid is null or no node matches, and logs any exception without
        /// rethrowing.
        /// </summary>
        public void CreateNewNode(string newid, List<FieldBase> fields, WorkbookData wbData, List<string> cellsfields)
        {
            try
            {
                string newId = newid;
                if (newId != null)
                {
                    TreePanelViewModel treePanelViewModel = wbData.TreePanelViewModel;


                    // The search starts from the root, so the node may sit anywhere in the tree.
                    TreeNodeViewModel addedToNode = treePanelViewModel.FindNodeByNameID(treePanelViewModel.RootNode, newId) as TreeNodeViewModel;
                    if (addedToNode == null)
                    {
                        return;
                    }

                    // The new tab goes after its future siblings: with 3 children under the
                    // parent, DisplayPosition is 3. Its ID comes from GetFreeID for the job, and
                    // its ParentTabID is the parent node's ID.
                    TreeNode<VPObject> TabTreeNode = TreeBuilder.ConvertToTreeNodes(FieldFactory.CreateTab(new TabOptions
                    {
                        DisplayName = "",
                        DisplayPosition = addedToNode.Parent.Children.Count,
                        ID = FieldFactory.GetFreeID(wbData.JobId),
                        ParentTabID = addedToNode.Parent.Node.Value.ID
                    }, wbData.JobId));

                    // The view model is created with addedToNode's parent as its parent, so the
                    // tab becomes a sibling of the found node, not its child.
                    TreeNodeViewModel BindTabTreeNode = new TreeNodeViewModel(TabTreeNode, addedToNode.Parent, addedToNode.ContainingTreePanelVM);

                    List<TreeNode<VPObject>> lstTabTreeNode = new List<TreeNode<VPObject>>();
                    foreach (FieldBase field in fields)
                    {
                        // Each child tab takes the field's KeyId as its ID. Its position is the
                        // tab tree node's current child count.
                        Tab sbTab = FieldFactory.CreateTab(new TabOptions
                        {
                            DisplayName = "",
                            DisplayPosition = TabTreeNode.Children.Count,
                            ID = field.KeyId,
                            ParentTabID = TabTreeNode.Value.ID
                        }, wbData.JobId);

                        sbTab.SubKeyID = field.SubKeyID;

                        TreeNode<VPObject> fvTabTreeNode = TreeBuilder.ConvertToTreeNodes(sbTab);
                        // Children is copied into a new list, and the same list is assigned back
                        // at the next steps and then appended to. The new child is therefore
                        // visible through BindTabTreeNode.Children once the loop finishes.
                        List<TreeNodeViewModel> fBindTabTreeNode =BindTabTreeNode.Children.ToList();

                        TreeNodeViewModel fv_treeNodeVMChild = new TreeNodeViewModel(fvTabTreeNode, BindTabTreeNode, addedToNode.ContainingTreePanelVM);
                        // The node's value is replaced by the field itself, so the tab built from
                        // sbTab only supplies the tree node.
                        fv_treeNodeVMChild.Node.Value = field;

                        BindTabTreeNode.Children = fBindTabTreeNode;
                        // NodeUsed is true only for fields whose FieldName is in cellsfields.
                        fv_treeNodeVMChild.NodeUsed = cellsfields.Contains(field.FieldName);
                        BindTabTreeNode.Node.Children.Add(fv_treeNodeVMChild.Node);
                        // These are overwritten on each pass, so after the loop the tab carries
                        // the last field's KeyID and SubKeyID.
                        BindTabTreeNode.Node.Value.KeyID = field.KeyId;
                        BindTabTreeNode.Node.Value.SubKeyID = field.SubKeyID;
                        lstTabTreeNode.Add(fvTabTreeNode);
                        fBindTabTreeNode.Add(fv_treeNodeVMChild);
                    }
                    // The parent's children are updated with the same copy, add and reassign
                    // pattern.
                    List<TreeNodeViewModel> _lstTreeNodeVM = addedToNode.Parent.Children.ToList();
                    _lstTreeNodeVM.Add(BindTabTreeNode);
                    addedToNode.Parent.Children = _lstTreeNodeVM;
                    // The parent is looked up again by ID, and each new field node is also added
                    // to the node children of the model it finds. Nothing is attached if the
                    // lookup returns null.
                    TreeNodeViewModel parentNodeViewModel = treePanelViewModel.FindNodeByNameID(treePanelViewModel.RootNode, addedToNode.Parent.Node.Value.ID, false);

                    if (parentNodeViewModel != null)
                    {
                        foreach (TreeNode<VPObject> _newTabTreeNode in lstTabTreeNode)
                        {
                            parentNodeViewModel.Node.Children.Add(_newTabTreeNode);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                VPLogger.Error(ex);
            }
        }
        /// <summary>
        /// Turns a DataRow into a field object. Every column becomes a string entry (DBNull becomes
        /// ""), key entries are overridden, and FieldFactory builds the result. The row must have a
        /// DataType column, or the dictionary lookup throws.
        /// </summary>
        private FieldBase AddField(string JobID, DataRow row, string keyId, string value, string subobjectID, string secondaryID, string tabId = "")
        {
            // Dirty hack because of asmx functions use DataSet
            var dict = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]).ToDictionary(k => k.Key, k => k.Value.ToString());
            string dataType = dict["DataType"];
            // An empty value is kept as is, because Convert.ToDateTime("") would throw.
            if (dataType == "Date" && value != "")
                value = Convert.ToDateTime(value).ToString("dd MMM yyyy");

            // The field ID is the row's FieldID followed by keyId, so FieldID "12" and keyId "5"
            // give "125".
            dict["ID"] = dict["FieldID"] + keyId;
            dict["KeyID"] = subobjectID;
            dict["SubKeyID"] = secondaryID;

            dict["Value"] = value;
            dict["TabID"] = tabId;
            dict["VPObjectType"] = "Field";
            dict["JobID"] = JobID;

            return (FieldBase)FieldFactory.GetVPObject(dict, JobID);
        }

        /// <summary>
        /// Each call creates its own service instance and disposes it afterwards. Timeout is 10000
        /// ms, so a send that takes longer than 10 seconds fails with an exception.
        /// </summary>
        public static string InstantUpdate(DataSet existData)
        {
            using (MobileWebService sw = MobileWebServiceFactory.NewService())
            {
                sw.Timeout = 10000;
                return sw.SendMobileData(existData);
            }
        }

        /// <summary>
        /// Uses the same per-call service and 10 second timeout as InstantUpdate, but returns the
        /// DataSet that SaveMobileRecord gives back.
        /// </summary>
        public static DataSet AddRecord(DataSet existData)
        {
            using (MobileWebService sw = MobileWebServiceFactory.NewService())
            {
                sw.Timeout = 10000;
                return sw.SaveMobileRecord(existData);
            }
        }
        /// <summary>
        /// Deletes one sub-object record from the local database and sends the deleted row to the
        /// server so it can remove it too.
        /// </summary>
        private void DeleteSubObject(WorkbookData.SubObject so)
        {
            string tblName = so.TblName;
            string idsql = "";
            string selsql, delsql;
            // Single quotes are doubled for the SQL string literal, so "a'b" becomes "a''b". A
            // null id gives "".
            string soId = (Convert.ToString(so.id) ?? "").Replace("'", "''");
            if (tblName.StartsWith("so_"))
            {
                // For "so_" tables the key column is the table name minus the prefix plus "ID".
                // For example, "so_Room" gives table [so_Room] and column [RoomID].
                idsql = tblName.Substring(3) + "ID";
                selsql = "select TOP(1) * from " + QuoteIdentifier(tblName) + " where " + QuoteIdentifier(idsql) + "='" + soId + "'";
                delsql = "delete from " + QuoteIdentifier(tblName) + " where " + QuoteIdentifier(idsql) + "='" + soId + "'";
            }
            else switch (so.TblName)
                {
                    // Any other table name not listed below returns without deleting anything.
                    default:
                        return;
                    case "SubjectLeases":
                        tblName = "LeaseCapture";
                        selsql = "select TOP(1) * from LeaseCapture where LeaseCaptureID='" + soId + "'";
                        delsql = "delete from LeaseCapture where LeaseCaptureID='" + soId + "'";
                        break;
                    case "LeasesEvidence":
                        // Both lease kinds share the LeaseCapture table and key.
                        tblName = "LeaseCapture";
                        selsql = "select TOP(1) * from LeaseCapture where LeaseCaptureID='" + soId + "'";
                        delsql = "delete from LeaseCapture where LeaseCaptureID='" + soId + "'";
                        break;
                    case "SalesEvidence":
                        // The queries use TblSalesCapture, but the DataSet table is renamed to
                        // "SalesCapture" before it is sent.
                        tblName = "SalesCapture";
                        selsql = "select TOP(1) * from TblSalesCapture where SalesCaptureID='" + soId + "'";
                        delsql = "delete from TblSalesCapture where SalesCaptureID='" + soId + "'";
                        break;
                }
            // The row is read before it is deleted so its values can still be sent. Swapping these
            // two steps would send an empty table.
            var record = SqlCeHelper._ExecDataSet(selsql);
            SqlCeHelper._ExecNonQuery(delsql);
            record.Tables[0].TableName = tblName;
            // Row 0 must exist. If the select found nothing, this throws to the caller after the
            // local delete has already run.
            record.Tables[0].Rows[0]["_Record_Action"] = "D";
            // The user log table is copied because a DataTable can belong to only one DataSet.
            record.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());

            string srvResp = InstantUpdate(record);
            VPLogger.Debug("Deleted:\n" + record.GetXml() + "\n\nServer response: " + srvResp);

        }
        private static string QuoteIdentifier(string name)
        {
            // Brackets wrap the name and any "]" inside it is doubled, so "a]b" becomes "[a]]b]"
            // and null becomes "[]".
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Deletes the sheet rows of a sub-object's ranges and removes their tree nodes, then moves
        /// later rows' names up by one.
        /// </summary>
        private void RemoveSORows(WorkbookData.SubObject so,WorkbookData wbData)
        {
            Excel.Workbook workbook = Application.ActiveWorkbook;
           
            var ids = new List<string>();
            int rowPos = 0;
            for (int i = 0; so.ranges != null && i < so.ranges.Count(); i++)
            {
                try
                {

                    // Range names are read as dot-separated parts: part 1 is the row number, part
                    // 2 an ID and part 3 the tree node to remove. A name with fewer parts throws,
                    // and the empty catch skips that range so the rest are still processed.
                    string[] names = ((string)so.ranges[i].Name.NameLocal).Split('.');
                    ids.Add(names[2]);
                    // Only the first range's row number is kept, and it becomes the threshold for
                    // renumbering below.
                    if (rowPos == 0) rowPos = names[1].ToInt();
                    // The worksheet tracker is updated before the row is deleted.
                    wbData.WorksheetTracker.Update(so.ranges[i].Worksheet);
                    so.ranges[i].EntireRow.Delete(System.Type.Missing);
                    string cmtId = names[3];
                    if (cmtId != null)
                        wbData.TreePanelViewModel.RemoveNode(cmtId, true);

                }
                catch
                {
                }
            }

       
            // The ranges are cleared because their rows no longer exist.
            so.ranges = null;

            // Optimised newly added rows' row numbers update
            foreach (Excel.Name row in workbook.Names)
            {
                string rangeName = row.Name;
                if (rangeName.StartsWith("vpTable"))
                {
                    string[] names = rangeName.Split('.');
                    // Only names that start with "vpTable", sit below rowPos and whose part 2
                    // starts with the table name are moved. Each such name moves up exactly one
                    // row: with rowPos 10, "vpTable.12.so_Room…" becomes "vpTable.11.so_Room…".
                    if (names[1].ToInt() > rowPos && names[2].StartsWith(so.TblName))
                    {
                        names[1] = (names[1].ToInt() - 1).ToString();
                        row.Name = string.Join(".", names);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the sheet's CodeName. If that is empty, it uses the "wID" custom property
        /// instead, and returns "" when neither exists.
        /// </summary>
        public static string GetSheetCodeName(Excel.Worksheet sheet)
        {
            string wID = sheet.CodeName;
            if (wID.Length == 0)
                foreach (Excel.CustomProperty _cp in sheet.CustomProperties)
                {
                    if (_cp.Name == "wID")
                    {
                        wID = _cp.Value;
                        break;
                    }
                }
            return wID;
        }
        private async void BulkUpdate(string jobId, string reportTemplateId)
        {
            SentValueChange(jobId, reportTemplateId);
        }
       
        /// <summary>
        /// The job ID is read from the active workbook's "JobID" document property on each access,
        /// so it follows whichever workbook is active.
        /// </summary>
        private string CurrentJobId
        {
            get { return DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID"); }
        }

        /// <summary>
        /// ControlsUpdatingCount is raised once here and lowered exactly once on each exit: offline
        /// return, unresolved name, normal end or outer catch. This keeps the count of in-flight
        /// updates balanced.
        /// </summary>
        private async Task ValidateNUpdate(string jobId, string rangeName, string[] tagArray, string cellValue, bool isOADate = true, bool instant = true, bool updateStatus = true)
        {
            try
            {
                ControlsUpdatingCount += 1;
                // The toolbar write-back rules run for every edit, also while offline.
                await UpdateFieldFromCell(cellValue, tagArray, rangeName, updateStatus, isOADate, jobId);
                if (!_client.Online)
                {
                    ControlsUpdatingCount -= 1;
                    return;
                }
                // In "AF.cell.field.Table.subobject-secondary.Field.n", tagArray[2] is the field id and
                // tagArray[4] "subobject-secondary"; with no dash the secondary id is empty, so
                // "7-3" gives 7 and 3 and "7" gives 7 and "".
                string subObjID = tagArray[4].Split('-')[0];
                string secondaryID = tagArray[4].Contains("-") ? tagArray[4].Split('-')[1] : "";
                string fieldID = tagArray[2];
                Excel.Workbook workbook = Application.ActiveWorkbook;
                // Field name based, supporting title too, including s.o. & sec.o.
                Tuple<string, string, string> kvp = WBFieldsIDsInfo.FieldNameFromUri(workbook, rangeName);
                // If the range name does not resolve to a field, nothing is saved or sent.
                if (kvp == null) { ControlsUpdatingCount -= 1; return; }
                string title = kvp.Item1;
                string fieldName = kvp.Item2;
                string clsSQL = CustomClassHelper.CreateSaveSql(fieldID, subObjID, fieldName, cellValue, title, isOADate, CurrentJobId, secondaryID);

                // The same SQL is run first as a query, whose first table's name and first row are
                // used below, and then as a non-query. At least one row must come back, or Rows[0]
                // throws into the outer catch.
                DataSet ds = SqlCeHelper._ExecDataSet(clsSQL);
                SqlCeHelper._ExecNonQuery(clsSQL);
                string tbl = ds.Tables[0].TableName;
                object[] rowValues = ds.Tables[0].Rows[0].ItemArray;
                // "Top 0" returns the table's columns with no rows. The saved values are added to
                // that empty schema, so the sent DataSet has the table's full column set. This
                // requires the item array to match those columns in count and order.
                ds.Tables.Clear();
                DataTable dtStructure = SqlCeHelper._ExecDataSet("select Top 0 * From " + tbl).Tables[0];
                dtStructure.Rows.Add(rowValues);
                ds.Tables.Add(dtStructure.Copy());
                // A failed send is ignored, so the local save stands and the counter is still
                // lowered.
                try
                {
                    string srvResp = InstantUpdate(ds);
                    VPLogger.Debug("NUPDATE:\n" + ds.GetXml() + "\n\nServer response: " + srvResp);
                }
                catch (Exception ex)
                {

                }
                ControlsUpdatingCount -= 1;
            }
            catch (Exception ex) { VPLogger.Error(ex); ControlsUpdatingCount -= 1; }
        }
        /// <summary>
        /// On a worker thread, this sends a caption message and then each number-in-words
        /// conversion of value, first French and then German, as fieldName, language and text. It
        /// then awaits UpdateField. Any exception is swallowed.
        /// </summary>
        public async Task ProcessInWords(string fieldName, Excel.Workbook workbook, string value, bool instant = true, bool updateStatus = true)
        {
            try
            {
                await Task.Run(() =>
                {
                    MessageBuddy generateCaptionMsg;
                    generateCaptionMsg = new MessageBuddy(MessageBuddy.MessageKey.ConvertNum);
                    generateCaptionMsg.Send("convertNumberInWords");

                    List<string> wordLangs = new List<string> { "fr", "de" };
                    UDFPlugin udf = new UDFPlugin();
                    foreach (string wordLang in wordLangs)
                    {
                        udf.WitinLanguage = wordLang;
                        string _pVal = udf.ConvertNumberWithinLanguage(value);
                        generateCaptionMsg.Send(new string[] { fieldName, wordLang, _pVal }); ;
                    }

                });
                // Then the words form is saved to the field's companion and shown in the workbook.
                await UpdateField(fieldName, workbook, value, updateStatus);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when both valuerID and jobID are found in the ribbon drop-downs. Along
        /// the way it selects the valuer, job, template and scenario.
        /// </summary>
        private bool IsValidValuerNJob(int jobID, int reportTemplateID, int scenarioID, string valuerID, bool isToolBarRender, bool getJobs = false)
        {
            MainRibbon mr = Globals.Ribbons.MainRibbon;
            
            bool isValuerAssigned = false;
            // Items are matched by Tag text. Selecting the valuer calls LoadJobs, which must run
            // before cboJobs is searched below.
            if (mr.cboValuers.Items.Count > 0)
            {
                int z = 0;
                foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem val in mr.cboValuers.Items)
                {
                    if (val.Tag.ToString() == valuerID)
                    {
                        isValuerAssigned = true;
                        mr.cboValuers.SelectedItemIndex = z;
                        mr.shared.LoadJobs(valuerID);
                        break;
                    }
                    z++;
                }
            }
            
            if (!isValuerAssigned)
            { VPLogger.Debug("No Valuer " + valuerID); return false; }
            bool isJobAssigned = false;
            if (mr.cboJobs.Items.Count > 0)
            {
                int z = 0;
                foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem val in mr.cboJobs.Items)
                {
                    if (val.Tag.ToString() == jobID.ToString())
                    {
                        isJobAssigned = true;
                        mr.cboJobs.SelectedItemIndex = z;
                        mr.cboTemplate.Enabled = true;
                        // The first branch is taken when there is no result, or when there is one
                        // table with 0 or 1 rows. Two or more rows lead to the else branch, which
                        // turns off Status and Export.
                        using (DataSet ds = SqlCeHelper._ExecDataSet(@"SELECT * FROM [Valuations] WITH (nolock) WHERE [JobID] = " + jobID))
                        {
                            if (ds == null || ds.Tables.Count == 0 || ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 0 || ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
                            {
                                Int32 JobID = Utils.ConvertToInt(mr.cboJobs.SelectedItem.Tag.ToString());
                                // The non-short-circuit "|" still gives: take this branch when not
                                // rendering the toolbar or when getJobs is set. In this branch the
                                // template is selected only while offline, while the else branch
                                // selects it in both cases.
                                if (!isToolBarRender | getJobs)
                                {
                                    bool isDirty = false;
                                    if (!mr.shared.Online)
                                    {
                                        isDirty = true;
                                    }
                                    if (isDirty)
                                    {
                                        try
                                        {
                                            mr.cboTemplate.Enabled = true;
                                            string _mVal = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
                                            if (_mVal.Length > 0)
                                            {
                                                int i =0;
                                                foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem value in mr.cboTemplate.Items)
                                                {
                                                    // The template's Tag is compared with the part after
                                                    // '^' in the looked-up name, so "Name^42" matches
                                                    // Tag "42". There is no break, so the last match
                                                    // wins.
                                                    if (value.Tag.ToString() == _mVal.Split('^')[1])
                                                    {
                                                        mr.cboTemplate.SelectedItemIndex = i;
                                                    }
                                                    i++;
                                                }

                                                // Index 0 does not count, so a template at position
                                                // 0 leaves the report buttons unchanged.
                                                if (mr.cboTemplate.SelectedItemIndex > 0)
                                                {
                                                    mr.btnGenerateReport.Enabled = true;
                                                    mr.btnQA.Enabled = true;
                                                    mr.MenuStatus.Enabled = (mr.MenuStatus.Items.Count > 0);
                                                    mr.btnExport.Enabled = true;
                                                }
                                            }

                                        }
                                        catch (Exception ex)
                                        {  SkipControlEvents = false;
                   
                                            // SkipControlEvents is cleared before the exception is
                                            // published, and the method carries on to the scenario
                                            // step.
                                            ExceptionPublisher.PublishEx(ex);
                                        }
                                    }
                                }
                                else
                                {
                                        try
                                        {
                                            mr.cboTemplate.Enabled = true;
                                            string _mVal = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
                                            if (_mVal.Length > 0)
                                            {
                                                int i =0;
                                                foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem value in mr.cboTemplate.Items)
                                                {
                                                    if (value.Tag.ToString() == _mVal.Split('^')[1])
                                                    {
                                                        mr.cboTemplate.SelectedItemIndex = i;
                                                    }
                                                    i++;
                                                }

                                                if (mr.cboTemplate.SelectedItemIndex > 0)
                                                {
                                                    mr.btnGenerateReport.Enabled = true;
                                                    mr.btnQA.Enabled = true;
                                                    mr.MenuStatus.Enabled = (mr.MenuStatus.Items.Count > 0);
                                                    mr.btnExport.Enabled = true;
                                                }
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // This matches the offline branch's handler:
                                            // SkipControlEvents is cleared and the error is
                                            // published.
                                            SkipControlEvents = false;
                   
                                            ExceptionPublisher.PublishEx(ex);
                                        }
                                }
                                
                            }
                            else
                            {
                                mr.cboTemplate.Enabled = true;
                               string _mVal = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
                                if (_mVal.Length > 0)
                                {
                                      int i =0;
                                    foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem value in mr.cboTemplate.Items)
                                    {
                                        if (value.Tag.ToString() == _mVal.Split('^')[1])
                                        {
                                            mr.cboTemplate.SelectedItemIndex = i;
                                        }
                                        i++;
                                    }

                                    if (mr.cboTemplate.SelectedItemIndex > 0)
                                    {
                                        mr.btnGenerateReport.Enabled = true;
                                        mr.btnQA.Enabled = true;

                                        // As there is no service if the job has already been edited
                                        //  then disable the other controls so user cannot confuse stuffs
                                        mr.btnQA.Checked = false;
                                        mr.MenuStatus.Enabled = false;
                                        mr.btnExport.Enabled = false;
                                    }
                                }
                            }
                        }
                        // Scenarios are loaded only after the job is chosen. A scenarioID of 0 or
                        // below leaves the selection as LoadScenarios set it.
                        mr.cboScenarios.Enabled = true;
                        mr.shared.LoadScenarios(jobID);
                        {
                            if (scenarioID > 0)
                            {
                                if (mr.cboScenarios.Items.Count > 0)
                                {
                                    int z1 = 0;
                                    foreach (Microsoft.Office.Tools.Ribbon.RibbonDropDownItem scenario in mr.cboScenarios.Items)
                                    {
                                        if (scenario.Tag.ToString() == scenarioID.ToString())
                                        {
                                            mr.cboScenarios.SelectedItemIndex = z1;
                                            break;
                                        }
                                        z1++;
                                    }

                                }
                            }
                        }
                        // The loop stops at the first job whose Tag matches.
                        break;
                    }
                    z++;
                }

                // If the job is not found, the ribbon tab is activated and a message is shown, and
                // the method returns false.
                if (!isJobAssigned)
                {
                  
                    Globals.Ribbons.MainRibbon.Tabs[0].RibbonUI.ActivateTab("VPRibbon");
                    System.Windows.MessageBox.Show(ElbeZo_Office_Plugin_Library.Properties.Resources.TextSpecifiedJobIsNotAvailablePleaseClickRefresh);
                }
            }
            return isJobAssigned;
        }

        /// <summary>
        /// Merges the job's rows from the five Valuations tables into one DataSet, querying each
        /// table in turn. Tables with no rows for the job add nothing to the result.
        /// </summary>
        public DataSet GetValuationsTablesFromLocalDb(int jobID)
        {
            string selSQL;
            DataSet valuationsDs = new DataSet();
            string[] valuationTables = { "Valuations", "Valuations2", "Valuations3", "Valuations4", "Valuations5" };
            foreach (string v in valuationTables)
            {
                selSQL = "SELECT * From [" + v + "]  with (nolock)";
                selSQL = selSQL + " Where [JobID] = " + jobID;
                valuationsDs.Merge(SqlCeHelper._ExecDataSet(selSQL));
            }
            return valuationsDs;
        }
    }
}
