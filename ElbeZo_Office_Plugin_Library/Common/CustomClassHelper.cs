using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using ElbeZo_Office_Plugin_Library.Office;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class CustomClassHelper
    {
        /// <summary>
        /// SQL that saves one field value into its record and returns that record, so it can be
        /// run as a query (to read the saved row) and again as a command: a batch, which
        /// SqlCeHelper runs one statement at a time. The field is found by
        /// FieldID, else by table (title) and name; its value (as TypeConversion.ToDbValue gives
        /// it) goes to the field's storage table: the job's row for tables keyed by JobID
        /// (created when missing), else the sub-object record subObjID, whose key alone
        /// identifies it (secondaryID is not needed). The record is marked updated
        /// (_Record_Action U) where the table has the mark.
        /// </summary>
        public static string CreateSaveSql(string fieldID, string subObjID, string fieldName, string cellValue, string title, bool isOADate,
            string jobId, string secondaryID)
        {
            DataRow field = FindField(fieldID, title, fieldName);
            if (field == null)
            {
                throw new ArgumentException("No field " + title + "." + fieldName + " in Fields");
            }
            string storage = FieldFactory.StorageTable(field);
            string table = SqlCeHelper.Quote(storage);
            string keyColumn = DataSetHelper.GetKeyFieldName(storage);
            string where = " WHERE " + SqlCeHelper.Quote(keyColumn) + " = "
                + TypeConversion.SqlConvertString(keyColumn == "JobID" ? jobId : subObjID);
            string value = TypeConversion.ToDbValue(cellValue, field["BaseDataType"].ToString(), field["DataType"].ToString(), isOADate,
                Essential.GetCardNumberFormatMode(jobId));
            List<string> columns = SqlCeHelper.GetColumns(storage);
            if (columns == null)
            {
                throw new ArgumentException("No table " + storage);
            }
            string action = columns.Contains("_Record_Action") ? ", [_Record_Action] = 'U'" : "";
            string sql = "UPDATE " + table + " SET " + SqlCeHelper.Quote(field["FieldName"].ToString()) + " = "
                + TypeConversion.SqlConvertString(value) + action + where + ";\n"
                + "SELECT * FROM " + table + where;
            if (keyColumn == "JobID")
            {
                sql = "INSERT INTO " + table + " (JobID) SELECT " + TypeConversion.SqlConvertString(jobId)
                    + " WHERE NOT EXISTS (SELECT 1 FROM " + table + where + ");\n" + sql;
            }
            return sql;
        }

        private static DataRow FindField(string fieldID, string table, string fieldName)
        {
            DataTable fields = SqlCeHelper.ExecDataSet(
                "SELECT * FROM Fields WHERE FieldID = @id OR ([Table] IN (@table, @real) AND FieldName = @name)"
                    + " ORDER BY CASE WHEN FieldID = @id THEN 0 ELSE 1 END",
                SqlCeHelper.Param("@id", fieldID), SqlCeHelper.Param("@table", table),
                SqlCeHelper.Param("@real", DataSetHelper.GetRealTableName(table ?? "")), SqlCeHelper.Param("@name", fieldName)).Tables[0];
            return fields.Rows.Count > 0 ? fields.Rows[0] : null;
        }
    }

    /// <summary>Names of field cells: AF.{control}.{FieldId}.{Table}.{KeyId}.{FieldName}.{DataType}.</summary>
    public static class AFTag
    {
        private static readonly Regex Pattern = new Regex(@"^AF\.\d+\.\d+\.[^.]+\.[^.]+\.[^.]+\.[^.]+$");

        public static bool Test(string name)
        {
            return name != null && Pattern.IsMatch(name);
        }
    }
}
