/*
 * Builds the tree that a job's data-entry panel shows, starting from a root tab named after the
 * job. BuildTree first records the user's role, then walks a template's Tabs from the top level
 * down. A tab linked to a sub-object gets one child node per matching record. Every other tab gets
 * its fields, then its child tabs. Each record node repeats the sub-object tab's fields and child
 * tabs using that record's key, so nested sub-objects are filtered by the record above them. A
 * template's tab rows and field rows are read once and cached, so one builder reuses them across
 * the whole walk.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Office;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel
{
    /// <summary>
    /// A job's data-entry tree: a template's Tabs (by ParentTabID) with their TabFields. A
    /// sub-object tab holds one node per record below the parent record (the job at the top),
    /// with the tab's fields and child tabs and the tabs of the record's own template.
    /// </summary>
    public class TreeBuilder
    {
        /// <summary>
        /// Job given to every FieldFactory call; it is also the key that top-level records are
        /// filtered by.
        /// </summary>
        private readonly string jobId;
        /// <summary>
        /// Cache keyed by template id: index 0 holds the template's Tabs rows, index 1 holds its
        /// visible field rows joined with their TabID.
        /// </summary>
        private readonly Dictionary<int, DataTable[]> templates = new Dictionary<int, DataTable[]>();
        /// <summary>
        /// BuildTree sets these before the first Template call, because the cached field rows are
        /// filtered by them when first read.
        /// </summary>
        private bool isMasterUser, isAdmin;

        public TreeBuilder(string jobId)
        {
            this.jobId = jobId;
        }

        /// <summary>
        /// Wraps an object in a new tree node that has no children yet.
        /// </summary>
        public static TreeNode<VPObject> ConvertToTreeNodes(VPObject obj)
        {
            return new TreeNode<VPObject> { Value = obj };
        }

        public string GetUserType()
        {
            return CredentialModel.UserType();
        }

        public TreePanelViewModel BuildTree(int dataEntryTemplateId)
        {
            string userType = GetUserType();
            // Only these exact strings set the flags; any other user type leaves both false, which
            // hides MasterUserOnly fields and keeps NoAdminView fields.
            isMasterUser = userType == "IsMasterUser";
            isAdmin = userType == "IsAdmin";
            string jobName = Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT JobName FROM Valuations WHERE JobID = @job",
                SqlCeHelper.Param("@job", jobId)));
            // The root is a plain tab with ID "0" and the job's name; it has no fields of its own.
            TreeNode<VPObject> root = ConvertToTreeNodes(new Tab { ID = "0", JobID = jobId, DisplayName = jobName });
            // An empty parent tab id selects the template's top-level tabs, and the job id is the
            // key for first-level records.
            AddTabs(root, dataEntryTemplateId, "", jobId);
            return new TreePanelViewModel(root);
        }

        /// <summary>
        /// SQL selecting the Fields rows (and TabID) of a sub-object's tabs, without MasterUserOnly
        /// fields for others and NoAdminView ones for admins.
        /// </summary>
        public string CreateFieldQuery(string parentSubObjectId, int dataEntryTemplateId, bool isMasterUser, bool isAdmin)
        {
            // Reuses the visibility filter of FieldQuery, narrowed to the tabs of one sub-object.
            return FieldQuery(dataEntryTemplateId, " AND t.SubObjectID = " + TypeConversion.SqlConvertString(parentSubObjectId),
                isMasterUser, isAdmin);
        }

        /// <summary>
        /// A field of a record not stored under the job's JobID, read by table, name and key; null
        /// when there is no such field.
        /// </summary>
        public FieldBase LoadSpecialField(string fieldName, string keyId, string subKeyId, string table)
        {
            // The field definition is matched by name and by either the given table or its real
            // table name, in the Table or TableName column.
            DataTable fields = SqlCeHelper.ExecDataSet(
                "SELECT * FROM Fields WHERE FieldName = @name AND ([Table] = @table OR [Table] = @real OR TableName = @real)",
                SqlCeHelper.Param("@name", fieldName), SqlCeHelper.Param("@table", table),
                SqlCeHelper.Param("@real", DataSetHelper.GetRealTableName(table))).Tables[0];
            if (fields.Rows.Count == 0)
            {
                return null;
            }
            // When several definitions match, the first row is used.
            DataRow definition = fields.Rows[0];
            string storage = FieldFactory.StorageTable(definition), keyColumn = DataSetHelper.GetKeyFieldName(storage);
            List<string> columns = SqlCeHelper.GetColumns(storage);
            // The value is read only when the storage table has both the field's column and a key
            // column; otherwise it stays null and is shown through DisplayValue like an empty
            // value.
            object stored = columns != null && columns.Contains(fieldName) && columns.Contains(keyColumn)
                ? SqlCeHelper.ExecScalar("SELECT " + SqlCeHelper.Quote(fieldName) + " FROM " + SqlCeHelper.Quote(storage)
                    + " WHERE " + SqlCeHelper.Quote(keyColumn) + " = @key", SqlCeHelper.Param("@key", keyId))
                : null;
            // Every column of the definition row becomes a string entry; the entries below then
            // override or add the per-record parts.
            Dictionary<string, string> values = fields.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => Utils.ConvertToString(definition[c]));
            // The ID joins the field id and the key as text, so field "12" of record "345" gets
            // "12345", the same form AddFields looks up.
            values["ID"] = values["FieldID"] + keyId;
            values["KeyID"] = keyId;
            values["SubKeyID"] = subKeyId;
            values["Value"] = FieldFactory.DisplayValue(stored, values["BaseDataType"], values["DataType"]);
            return (FieldBase)FieldFactory.GetVPObject(values, jobId);
        }

        private static string FieldQuery(int dataEntryTemplateId, string condition, bool isMasterUser, bool isAdmin)
        {
            // Inner joins keep only fields placed on a tab of this template; ordering by TabID and
            // DisplayPosition makes AddFields add each tab's fields in display order.
            return "SELECT f.*, tf.TabID FROM Fields f INNER JOIN TabFields tf ON tf.FieldID = f.FieldID"
                + " INNER JOIN Tabs t ON t.TabID = tf.TabID"
                + " WHERE t.DataEntryTemplateID = " + TypeConversion.SqlConvertString(dataEntryTemplateId.ToString()) + condition
                + (isMasterUser ? "" : " AND (f.MasterUserOnly IS NULL OR f.MasterUserOnly = 0)")
                + (isAdmin ? " AND (f.NoAdminView IS NULL OR f.NoAdminView = 0)" : "")
                + " ORDER BY tf.TabID, tf.DisplayPosition";
        }

        private DataTable[] Template(int id)
        {
            // The first call for a template queries both tables; later calls, including those from
            // record templates, return the cached rows.
            if (!templates.TryGetValue(id, out DataTable[] template))
            {
                templates[id] = template = new[]
                {
                    SqlCeHelper.ExecDataSet("SELECT * FROM Tabs WHERE DataEntryTemplateID = @id ORDER BY DisplayPosition, TabID",
                        SqlCeHelper.Param("@id", id)).Tables[0],
                    SqlCeHelper.ExecDataSet(FieldQuery(id, "", isMasterUser, isAdmin)).Tables[0],
                };
            }
            return template;
        }

        private void AddTabs(TreeNode<VPObject> parent, int templateId, string parentTabId, string key)
        {
            foreach (DataRow row in Template(templateId)[0].Rows)
            {
                string parentTab = Utils.ConvertToString(row["ParentTabID"]);
                // At the top level a tab whose ParentTabID reads as "" or "0" counts as top-level;
                // deeper levels need an exact match.
                if (parentTab != parentTabId && !(parentTabId == "" && parentTab == "0"))
                {
                    continue;
                }
                string tabId = row["TabID"].ToString();
                TreeNode<VPObject> node = ConvertToTreeNodes(FieldFactory.CreateTab(new TabOptions
                {
                    ID = tabId,
                    DisplayName = row["DisplayName"].ToString(),
                }, jobId));
                parent.Children.Add(node);
                // A sub-object tab gets no fields or child tabs of its own; these are repeated
                // under each of its record nodes instead.
                if (Utils.ConvertToInt(row["SubObjectID"]) > 0)
                {
                    AddRecords(node, templateId, Utils.ConvertToInt(row["SubObjectID"]), key);
                }
                else
                {
                    AddFields(node, templateId, tabId, key);
                    AddTabs(node, templateId, tabId, key);
                }
            }
        }

        private void AddRecords(TreeNode<VPObject> tabNode, int templateId, int subObjectId, string parentKey)
        {
            object[] so = SqlCeHelper.ReadOne("SELECT ChildTableName, ParentKeyColumnName FROM SubObjects WHERE SubObjectID = @id",
                SqlCeHelper.Param("@id", subObjectId));
            // An unknown sub-object leaves its tab node without children.
            if (so == null)
            {
                return;
            }
            string table = so[0].ToString(), parentColumn = Utils.ConvertToString(so[1]);
            string keyColumn = DataSetHelper.GetKeyFieldName(table), titleColumn = DataSetHelper.GetSubObjectTitleField(table);
            // An empty parent key column falls back to JobID; records come in key order, so record
            // nodes follow that order.
            string sql = "SELECT * FROM " + SqlCeHelper.Quote(table) + " WHERE "
                + SqlCeHelper.Quote(parentColumn.Length > 0 ? parentColumn : "JobID") + " = @parent ORDER BY "
                + SqlCeHelper.Quote(keyColumn);
            DataTable records = SqlCeHelper.ExecDataSet(sql, SqlCeHelper.Param("@parent", parentKey)).Tables[0];
            string tabId = tabNode.Value.ID;
            foreach (DataRow record in records.Rows)
            {
                string key = record[keyColumn].ToString();
                string title = records.Columns.Contains(titleColumn) ? Utils.ConvertToString(record[titleColumn]) : "";
                // Record nodes get fresh IDs from GetFreeID, so they do not clash with template
                // tab IDs; without a title the name is the tab's name plus the key, for example
                // "Rooms 5".
                Tab recordTab = FieldFactory.CreateTab(new TabOptions
                {
                    ID = FieldFactory.GetFreeID(jobId),
                    DisplayName = title.Length > 0 ? title : tabNode.Value.DisplayName + " " + key,
                }, jobId);
                recordTab.KeyID = key;
                TreeNode<VPObject> node = ConvertToTreeNodes(recordTab);
                tabNode.Children.Add(node);
                // The sub-object tab's own id is used here, so each record shows that tab's fields
                // and child tabs, keyed to the record.
                AddFields(node, templateId, tabId, key);
                AddTabs(node, templateId, tabId, key);
                int recordTemplate = records.Columns.Contains("DataEntryTemplateID")
                    ? Utils.ConvertToInt(record["DataEntryTemplateID"]) : 0;
                // A record can carry its own template; that template's top-level tabs are appended
                // below the record unless it is the template already being walked.
                if (recordTemplate > 0 && recordTemplate != templateId)
                {
                    AddTabs(node, recordTemplate, "", key);
                }
            }
        }

        private void AddFields(TreeNode<VPObject> node, int templateId, string tabId, string key)
        {
            foreach (DataRow row in Template(templateId)[1].Rows)
            {
                if (row["TabID"].ToString() != tabId)
                {
                    continue;
                }
                // Fields are looked up by field id plus record key; LoadSpecialField is the
                // fallback, with the key passed as both KeyID and SubKeyID. A field found by
                // neither route is left out of the tree.
                FieldBase field = FieldFactory.GetField(row["FieldID"] + key, jobId)
                    ?? LoadSpecialField(row["FieldName"].ToString(), key, key, row["Table"].ToString());
                if (field != null)
                {
                    node.Children.Add(ConvertToTreeNodes(field));
                }
            }
        }
    }
}
