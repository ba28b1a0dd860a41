/*
 * Adds and deletes sub-object records, both in the database and on the worksheet. Adding inserts a
 * row into the sub-object's table and gets its new key. It then builds field objects from the
 * field query. For each of the sub-object's named ranges, it inserts rows below the range, copies
 * a template-sized block into them, renames the block's cells with fresh IDs and the new key, and
 * registers everything in the workbook's tracking collections. Deleting asks for confirmation,
 * then removes the rows and the sub-object. Both methods set SkipEvents during their worksheet
 * edits, clear it in finally, and only then call HandleChangedChunksAndCharts.
 */
namespace TalvaVex
{
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows.Forms;
    using TalvaVex.Common;
    using ElbeZo_Office_Plugin_Library.Common;
    using ElbeZo_Office_Plugin_Library.Model;
    using ElbeZo_Office_Plugin_Library.Properties;
    using ElbeZo_Office_Plugin_Library.UI.TreePanel;

    public sealed partial class ThisAddIn : AddInBase, IOfficePlugin
    {
        private sealed partial class SubObjectRecordMenu
        {
            /// <summary>
            /// Creates one new record for the current sub-object's table and appends its worksheet
            /// block under every range of the sub-object.
            /// </summary>
            internal void AddSubObjectRecord(CommandBarButton Ctrl, ref bool CancelDefault)
            {
                // Keyed by template name; a duplicate name makes Add throw, and the outer catch
                // then logs the error and skips that range.
                Dictionary<string, Range> originalRanges = new Dictionary<string, Range>();
                // Events stay off while rows are inserted and cells renamed, so change handlers
                // don't fire on half-built ranges; they come back on however the method ends.
                this.wbData.SkipEvents = true;
                try
                {
                    // The query only supplies the table's column schema: its rows are cleared and
                    // a single blank row is filled in instead.
                    DataSet ds = SqlCeHelper._ExecDataSet("Select top 1 * from [" + SqlIdentifier(this.so.TblName) + "]");
                    ds.Tables[0].TableName = this.so.TblName;
                    ds.Tables[0].Rows.Clear();
                    DataRow item = ds.Tables[0].NewRow();
                    ds.Tables[0].Rows.Add(item);
                    // Takes the newest SubObjects entry for this child table, the highest
                    // SubObjectID. An empty column name means the table has no parent key.
                    string parentKeyColumn = SqlCeHelper._ExecScalar("SELECT TOP 1 ParentKeyColumnName FROM SubObjects WITH(NOLOCK) where ChildTableName = '" + SqlLiteral(this.so.TblName) + "' ORDER BY SubObjectID DESC").ToString();
                    string parentKeyValue = "0";
                    if (parentKeyColumn.Length > 0)
                    {
                        // Takes the text before the first 'X' and strips "R_", so "R_42XRent"
                        // gives "42". Replace removes every "R_", not only the prefix.
                        parentKeyValue = this.so.rangeName.Split(new char[] { 'X' }, 2)[0].Replace("R_", "");
                        // Lease, sale and scenario parents store the parent key with JobID 0; any
                        // other parent column stores the workbook's job ID.
                        switch (parentKeyColumn)
                        {
                            case "LeaseID":
                                ds.Tables[0].Rows[0]["LeaseID"] = parentKeyValue;
                                ds.Tables[0].Rows[0]["JobID"] = "0";
                                break;
                            case "SalesItemNo":
                                ds.Tables[0].Rows[0]["SalesItemNo"] = parentKeyValue;
                                ds.Tables[0].Rows[0]["JobID"] = "0";
                                break;
                            case "ScenarioID":
                                ds.Tables[0].Rows[0]["ScenarioID"] = parentKeyValue;
                                ds.Tables[0].Rows[0]["JobID"] = "0";
                                break;
                            default:
                                ds.Tables[0].Rows[0]["JobID"] = this.wbData.JobId;
                                break;
                        }
                        // Only parented tables get a Title, set from the table name with "so_"
                        // removed, so "so_Rent" becomes "Rent".
                        if (ds.Tables[0].Columns.Contains("Title"))
                        {
                            ds.Tables[0].Rows[0]["Title"] = this.so.TblName.Replace("so_", "");
                        }
                    }
                    else
                    {
                        ds.Tables[0].Rows[0]["JobID"] = this.wbData.JobId;
                    }
                    // Marks the row as an add and tags it with a fresh GUID. The GUID is reused
                    // below for the "so_" insert.
                    ds.Tables[0].Rows[0]["_Record_Action"] = "A";
                    string subObjectGuid = Guid.NewGuid().ToString();
                    ds.Tables[0].Rows[0]["SubObjectGUID"] = subObjectGuid;
                    // The user-log table travels as a second table in the same DataSet passed to
                    // AddRecord.
                    ds.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());
                    // The new record's key comes back in the NewKey column of the first result row
                    // and is used for every ID and name below.
                    int key = ThisAddIn.AddRecord(ds).Tables[0].Rows[0]["NewKey"].ToString().ToInt();
                    // Collects each copied block with the new sub-object so the blocks can be
                    // registered per sheet after the range loop.
                    Dictionary<Range, WorkbookData.SubObject> dictionary = new Dictionary<Range, WorkbookData.SubObject>();
                    WorkbookData.SubObject newSubObject = new WorkbookData.SubObject {
                        id = key.ToString(),
                        TblName = this.so.TblName,
                        rangeName = this.so.rangeName
                    };
                    if (this.so.TblName.StartsWith("so_"))
                    {
                        string idColumn = this.so.TblName.Substring(3) + "ID";
                        // Tables prefixed "so_" also get a row keyed by "<rest of name>ID", using the
                        // same key and GUID. A JobID parent, or none, stores the job ID; any other parent
                        // stores JobID 0 plus the parent key, so "so_Rent" fills RentID.
                        SqlCeHelper._ExecNonQuery(string.Concat(new object[] { "insert into [", SqlIdentifier(this.so.TblName), "] ([", SqlIdentifier(idColumn), "], [SubObjectGUID] ", ((parentKeyColumn.Length == 0) || parentKeyColumn.Equals("JobID")) ? ", [JobID]" : (", [JobID], [" + SqlIdentifier(parentKeyColumn) + "]"), ") values ('", key.ToString(), "','", subObjectGuid, "'", ((parentKeyColumn.Length == 0) || parentKeyColumn.Equals("JobID")) ? (", '" + this.wbData.JobId + "'") : (", 0, '" + SqlLiteral(parentKeyValue) + "'"), ")" }));
                    }
                    // The SubObjectID of this table's SubObjects row becomes the parent in the
                    // field query; it stays empty when no row is found.
                    DataTable tableFromQuery = LookupHelper.GetTableFromQuery(string.Format("select top 1 * from subobjects where childTableName='{0}'", SqlLiteral(this.so.TblName)), this.so.TblName);
                    TreeBuilder builder = new TreeBuilder(this.wbData.JobId);
                    string parentSubObjectId = "";
                    if ((tableFromQuery != null) && (tableFromQuery.Rows.Count > 0))
                    {
                        parentSubObjectId = tableFromQuery.Rows[0]["SubObjectID"].ToString();
                    }
                    string userType = builder.GetUserType();
                    bool isMasterUser = userType == "IsMasterUser";
                    bool isAdmin = userType == "IsAdmin";
                    // Defaults to the job's data-entry template. Lease, sale and scenario parents
                    // replace it with the template looked up by the parent key and type.
                    int dataEntryTemplateID = LookupHelper.GetDataEntryTemplateID(this.wbData.JobId);
                    if (parentKeyColumn.Length > 0)
                    {
                        if (!(parentKeyColumn == "LeaseID"))
                        {
                            if (parentKeyColumn == "SalesItemNo")
                            {
                                dataEntryTemplateID = LookupHelper.GetDataEntryTemplateID(parentKeyValue, "Sale");
                            }
                            else if (parentKeyColumn == "ScenarioID")
                            {
                                dataEntryTemplateID = LookupHelper.GetDataEntryTemplateID(parentKeyValue, "Scenario");
                            }
                        }
                        else
                        {
                            dataEntryTemplateID = LookupHelper.GetDataEntryTemplateID(parentKeyValue, "Lease");
                        }
                    }
                    DataTable table = LookupHelper.GetTableFromQuery(builder.CreateFieldQuery(parentSubObjectId, dataEntryTemplateID, isMasterUser, isAdmin), this.tblName);
                    List<FieldBase> fields = new List<FieldBase>();
                    List<string> nodeIds = new List<string>();
                    // Every field row becomes a FieldBase, with the new record key passed as its
                    // ID arguments.
                    foreach (DataRow row in table.Rows)
                    {
                        string id = key.ToString();
                        FieldBase field = this.addIn.AddField(this.wbData.JobId, row, id, "", id, id, "");
                        fields.Add(field);
                    }
                    // Each range is handled on its own: a failure in one range is caught and the
                    // loop moves on to the next.
                    for (int rangeIndex = 0; rangeIndex < this.so.ranges.Count<Range>(); rangeIndex++)
                    {
                        try
                        {
                            Name name = this.so.ranges[rangeIndex].Name;
                            string originalName = name.Name;
                            string rangeName = name.Name;
                            // Block names built at the end of this loop take the form
                            // "vpTable.<rows>.<rangeName>.<key>", so part 2 of
                            // "vpTable.5.R_42XRent.57" is "R_42XRent".
                            if (originalName.StartsWith("vpTable."))
                            {
                                rangeName = rangeName.Split(new char[] { '.' }, 4)[2];
                                originalName = rangeName;
                            }
                            if (rangeName.StartsWith("R_"))
                            {
                                // Per-record names take the form "R_<key>X<templateName>"; the part
                                // after the first 'X' is the name the template workbook defines. A
                                // name without an 'X' makes index 1 throw, and the outer catch logs
                                // and skips that range.
                                originalName = rangeName.Split(new char[] { 'X' }, 2)[1];
                            }
                            Range sourceRange = name.RefersToRange;
                            originalRanges.Add(originalName, sourceRange);
                            try
                            {
                                // The template's named range sets the height and width of the new
                                // block; a failure here or below shows its message and moves on to
                                // the next range.
                                Range refersToRange = this.wbData.Template.Names.Item(originalName, Type.Missing, Type.Missing).RefersToRange;
                                int rowCount = refersToRange.Rows.Count;
                                // The block goes directly under the source range: a range spanning
                                // rows 10–12 gives insertRow 13, and a 2-row template fills rows
                                // 13–14.
                                int insertRow = sourceRange.Row + sourceRange.Rows.Count;
                                for (int i = 0; i < rowCount; i++)
                                {
                                    // One row is inserted per loop pass, so all the template's rows are
                                    // inserted before its block is copied and named once.
                                    sourceRange.Worksheet.Rows[insertRow].Insert(XlInsertShiftDirection.xlShiftDown);
                                    // The tracker is refreshed after each single-row insert so it
                                    // follows the shifted rows.
                                    this.wbData.WorksheetTracker.Update(sourceRange.Worksheet);
                                }
                                // The target block starts in the template's column, while the
                                // copied source block starts at the top-left of the source range;
                                // both take the template's size.
                                Range firstCell = sourceRange.Worksheet.Cells[insertRow, refersToRange.Column];
                                Range lastCell = sourceRange.Worksheet.Cells[(insertRow + refersToRange.Rows.Count) - 1, (refersToRange.Column + refersToRange.Columns.Count) - 1];
                                Range to = sourceRange.Worksheet.Cells.Range[firstCell, lastCell];
                                Range sourceFirstCell = sourceRange.Worksheet.Cells[sourceRange.Row, sourceRange.Column];
                                Range sourceLastCell = sourceRange.Worksheet.Cells[(sourceFirstCell.Row + refersToRange.Rows.Count) - 1, (sourceRange.Column + refersToRange.Columns.Count) - 1];
                                sourceRange.Worksheet.Cells.Range[sourceFirstCell, sourceLastCell].Copy(to);
                                newSubObject.ranges.Add(to);
                                dictionary.Add(to, newSubObject);
                                // One ID is used for the block; each named cell takes a further ID
                                // below.
                                this.wbData.highestCellID++;
                                int cellIndex = 0;
                                foreach (Range cell in to)
                                {
                                    // Placeholder names are matched by cell position in the block,
                                    // so the names list must hold one entry per cell in
                                    // enumeration order.
                                    string placeHolderName = this.wbData.vpRanges[rangeName].rangeNames[cellIndex];
                                    // Constant values are blanked so the new record starts empty;
                                    // formulas and unnamed cells keep what was copied.
                                    if (!cell.HasFormula && (placeHolderName.Length > 0))
                                    {
                                        cell.set_Value(Type.Missing, "");
                                    }
                                    if (placeHolderName.Length > 0)
                                    {
                                        // Placeholder names are dot-separated; part 1 becomes the
                                        // new cell ID and part 4 the new record key, for example
                                        // "AF.7.F3.x.9.n" becomes "AF.58.F3.x.57.n".
                                        char[] separator = new char[] { '.' };
                                        string[] nameParts = placeHolderName.Split(separator);
                                        this.wbData.highestCellID++;
                                        nameParts[1] = this.wbData.highestCellID.ToString();
                                        nameParts[4] = key.ToString();
                                        placeHolderName = string.Join(".", nameParts);
                                        cell.Name = placeHolderName;
                                        // Only "AF." names are tracked. Their current value is
                                        // stored, null counts as "", and a name already in
                                        // NamedRangeValues makes Add throw.
                                        if (placeHolderName.StartsWith("AF."))
                                        {
                                            dynamic cellValue = cell.Value2;
                                            if (cellValue == null)
                                            {
                                                cellValue = "";
                                            }
                                            this.wbData.NamedRangeValues.Add(placeHolderName, cellValue.ToString());
                                            foreach (FieldBase field in fields)
                                            {
                                                // Part 2 of the name is the field ID, and the field
                                                // records the cell's new ID (part 1) as one of its
                                                // controls.
                                                if (field.FieldId == nameParts[2])
                                                {
                                                    field.Controls.Add(placeHolderName.Split(new char[] { '.' })[1]);
                                                }
                                            }
                                            this.wbData.VPRanges.Add(cell);
                                            // Part 5 is the node ID. The list is not reset between
                                            // ranges, so later ranges pass along earlier ranges'
                                            // node IDs as well.
                                            nodeIds.Add(nameParts[5]);
                                        }
                                    }
                                    cellIndex++;
                                }
                                if (fields.Count > 0)
                                {
                                    // A node is created once per range processed, and only when
                                    // the field query returned fields.
                                    this.addIn.CreateNewNode(this.so.id, fields, this.wbData, nodeIds);
                                }
                                Range namedRange = this.wbData.Workbook.Names.Item(rangeName, Type.Missing, Type.Missing).RefersToRange;
                                // The table's named range grows by the block's rows, and the new
                                // block's vpTable name records that row count as its index.
                                namedRange = namedRange.Resize[namedRange.Rows.Count + rowCount, Type.Missing];
                                // Assigning the name again points it at the resized range.
                                namedRange.Name = rangeName;
                                to.Name = "vpTable." + namedRange.Rows.Count + "." + rangeName + "." + key;
                            }
                            catch (Exception exception)
                            {
                                System.Windows.MessageBox.Show(exception.Message);
                            }
                        }
                        catch (Exception exception)
                        {
                            VPLogger.Error(exception);
                        }
                    }
                    // Blocks on sheets with an empty code name are left out of VPSoRanges.
                    foreach (KeyValuePair<Range, WorkbookData.SubObject> pair in dictionary)
                    {
                        string sheetCodeName = ThisAddIn.GetSheetCodeName(pair.Key.Worksheet);
                        if (sheetCodeName.Length > 0)
                        {
                            this.wbData.VPSoRanges[sheetCodeName].Add(pair.Key, pair.Value);
                        }
                    }
                }
                finally
                {
                    // Runs whether or not the add succeeded, so events are never left off.
                    this.wbData.SkipEvents = false;
                }
                // Called only after events are back on and the add did not throw.
                this.addIn.HandleChangedChunksAndCharts(this.wbData);
            }

            /// <summary>
            /// Removes the current sub-object once the user confirms. Cancel leaves both the sheet
            /// and the data unchanged.
            /// </summary>
            internal void DeleteSubObjectRecord(CommandBarButton Ctrl, ref bool CancelDefault)
            {
                if (MessageBox.Show(Resources.TextDeleting + " " + this.realName, Resources.TextDeleteRecord, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    this.wbData.SkipEvents = true;
                    try
                    {
                        // The sub-object's rows are removed from the workbook before the
                        // sub-object itself is deleted.
                        this.addIn.RemoveSORows(this.so, this.wbData);
                        this.addIn.DeleteSubObject(this.so);
                    }
                    finally
                    {
                        this.wbData.SkipEvents = false;
                    }
                    // Called only after events are back on and the delete did not throw.
                    this.addIn.HandleChangedChunksAndCharts(this.wbData);
                }
            }

            /// <summary>
            /// Doubles single quotes so the value can sit inside a '…' SQL literal: "O'Neil"
            /// becomes "O''Neil". Null is returned unchanged.
            /// </summary>
            private static string SqlLiteral(string value)
            {
                return value == null ? null : value.Replace("'", "''");
            }

            /// <summary>
            /// Doubles closing brackets so the value can sit inside […] as an identifier: "a]b"
            /// becomes "a]]b". Null is returned unchanged.
            /// </summary>
            private static string SqlIdentifier(string value)
            {
                return value == null ? null : value.Replace("]", "]]");
            }
        }
    }
}
