/*
 * Sends edited values from the Excel add-in into stored report fields. UpdateFieldFromCell takes a
 * cell's text and its tag parts, reads the field's metadata from the local SQL CE Fields table,
 * works out write access from that metadata and the logged-in user type, turns date serial numbers
 * into date text, and passes the value to the real-time sync client (when enabled) and to
 * BackgroundUpdate.ValidateNUpdate. UpdateField does the same for fields listed in inWordsFields:
 * it stores the number converted to words against the workbook's JobID and writes that text back
 * through SetCellValue. Both methods share processedFieldUpdates under updateFieldLock. Each
 * raises the counter before its work, lowers it afterwards and shows the count on Excel's status
 * bar, which goes back to Ready at zero.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using Microsoft.Office.Interop.Excel;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Office;
using ElbeZo_Office_Plugin_Library.Synchronization;

namespace TalvaVex
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// The method has no await, so its whole body runs synchronously on the caller's thread,
        /// and the returned task is already complete when the call returns. Once a tag passes the
        /// checks below, tagArray must hold at least six entries: index 3 is the table alias, index
        /// 4 the record id and index 5 the field name.
        /// </summary>
        public async Task UpdateFieldFromCell(string cellValue, string[] tagArray, string rangeName, bool updateStatus, bool isOADate, string jobId)
        {
            var ribbon = Globals.Ribbons.MainRibbon;
            // A tag whose table part is valuer or office, in any letter case, is ignored
            // completely, and so is a range name that lacks AF.; neither case touches the counter
            // or the status bar.
            if (!tagArray[3].Equals("valuer", StringComparison.OrdinalIgnoreCase) && !tagArray[3].Equals("office", StringComparison.OrdinalIgnoreCase))
            {
                // string.Contains is an ordinal, case-sensitive match, so af. does not qualify.
                if (rangeName.Contains("AF."))
                {
                    if (updateStatus)
                    {
                        // The counter is raised here and lowered after the work, so it counts the
                        // status-tracked updates still in progress across concurrent calls. A
                        // failure to set the status bar is swallowed so that the update itself
                        // still runs.
                        lock (updateFieldLock)
                        {
                            processedFieldUpdates += 1;
                            try
                            {
                                Globals.ThisAddIn.Application.StatusBar =
                                    "Processing " + processedFieldUpdates + " Field updates";
                            }
                            catch
                            {
                                //  no propper handling
                            }
                        }
                    }
                    // The template id comes from whichever workbook is active, not from a workbook
                    // passed in. UpdateField reads it from its workbook argument instead.
                    string reportTemplateID =
                        Globals.ThisAddIn.Application.ActiveWorkbook.CustomDocumentProperties[
                            "ReportTemplateID"].Value;

                    string value = cellValue;

                    // Field Table, Field Name, TableID and/or Field ID
                    string fieldTable = tagArray[3];
                    // tableId is the record id; it is sent unchanged to both the sync client and
                    // ValidateNUpdate.
                    string tableId = tagArray[4];
                    string fieldName = tagArray[5];

                    // get database table name
                    string tableName = DataSetHelper.GetRealTableName(fieldTable);

                    // get database keyfield name
                    string keyField = DataSetHelper.GetKeyFieldName(tableName);

                    // The query reads one row of ten columns, and the index positions used below
                    // follow the order of this select list. If no row matches, the result is null,
                    // so nothing is sent or stored, but the counter is still lowered further down.
                    Object[] dataReaderField =
                        SqlCeHelper._ReadOne(
                            "Select TOP 1 BaseDataType,DataType,ExtendedTableName,FriendlyFieldName,AllowWriteBackFromOfficeToolBar,ReadOnly,MasterUserOnly,MasterUserOnlyUpdate,NoAdminView,NoAdminUpdate" +
                            " From Fields WITH (NOLOCK) " +
                            " Where [Table] = " + TypeConversion.SqlConvertString(tableName) +
                            " AND FieldName = " + TypeConversion.SqlConvertString(fieldName));

                    if (dataReaderField != null)
                    {
                        // base datatype
                        string baseDatatype = Utils.ConvertToString(dataReaderField[0]);
                        // datatype
                        string dataTypeValue = Utils.ConvertToString(dataReaderField[1]);
                        // extended table name
                        string originalTableName = Utils.ConvertToString(dataReaderField[2]);
                        // An empty ExtendedTableName falls back to the table name resolved from
                        // the alias. Only ValidateNUpdate uses this name; the sync client gets the
                        // raw alias.
                        if (originalTableName.Length == 0)
                            originalTableName = tableName;

                        // friendly field name
                        string friendlyFieldName = Utils.ConvertToString(dataReaderField[3]);
                        // has see view write back
                        bool allowWriteBackFromOfficeToolBarValue = Utils.ConvertToBoolean(dataReaderField[4]);
                        // readonly
                        bool readonlyValue = Utils.ConvertToBoolean(dataReaderField[5]);
                        // master user only
                        bool masterUserOnly = Utils.ConvertToBoolean(dataReaderField[6]);
                        // master user only on update
                        bool masterUserOnlyUpdate = Utils.ConvertToBoolean(dataReaderField[7]);
                        // no valuer view
                        bool noValuerView = Utils.ConvertToBoolean(dataReaderField[8]);
                        // no valuer update
                        bool noValuerUpdate = Utils.ConvertToBoolean(dataReaderField[9]);


                        // For example, a field that allows write-back, is not read-only and is
                        // master-user-only gives false for any login type other than IsMasterUser.
                        // The result is passed to ValidateNUpdate; the live send below does not
                        // consult it.
                        bool hasWriteAccess = true;

                        if (!allowWriteBackFromOfficeToolBarValue)
                            hasWriteAccess = false;
                        else
                        {
                            hasWriteAccess = true;
                            // Read-only, master-only and no-valuer rules can only remove access
                            // granted by AllowWriteBackFromOfficeToolBar; they never grant it.
                            if (readonlyValue)
                                hasWriteAccess = false;
                            if ((masterUserOnly || masterUserOnlyUpdate) &&
                                ribbon.shared.LoginUserType != "IsMasterUser")
                                hasWriteAccess = false;
                            // Columns 8 and 9 (NoAdminView, NoAdminUpdate) feed the valuer check.
                            if ((noValuerView || noValuerUpdate) &&
                                ribbon.shared.LoginUserType == "IsValuer")
                                hasWriteAccess = false;
                        }

                        // A date that cannot be read is neither sent nor written, but the status
                        // counter is still lowered below.
                        bool validValue = true;
                        // A null or empty value skips the date handling and is passed on as it is.
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Only these three DataType strings are treated as dates; any other
                            // type passes through untouched.
                            if (dataTypeValue == "Date" || dataTypeValue == "DateTime" ||
                                dataTypeValue == "ExactDateTime")
                            {
                                try
                                {
                                    // With isOADate false, date text is passed on unchanged, even
                                    // when it is a bare number.
                                    if (isOADate)
                                    {
                                        DateTime tmpDate = new DateTime();
                                        // If parsing fails, tmpDate keeps the default value whose
                                        // Ticks is 0, which marks the text as a possible OLE
                                        // Automation serial number. If parsing succeeds, the
                                        // original text is kept as it is.
                                        DateTime.TryParse(value, out tmpDate);

                                        if (tmpDate.Ticks <= 0)
                                        {
                                            value = DateTime.FromOADate(Convert.ToDouble(value)).ToString();
                                        }
                                    }
                                }
                                catch
                                {
                                    // A date field whose value is neither a parsable date nor a
                                    // number is neither sent live nor written for this cell.
                                    validValue = false;
                                }
                            }
                        }


                        // The live send uses the table alias and raw field name from the tag, plus
                        // the friendly name and data type from the metadata row.
                        if (validValue && Settings.IsRTSyncEnabled)
                        {
                            _client.SendValues(jobId, fieldTable, tableId, fieldName, friendlyFieldName, dataTypeValue, value);
                        }
                        // The stored update uses the resolved table and key field, and it receives
                        // the access flag so that the update can be validated there.
                        if (validValue)
                            BackgroundUpdate.ValidateNUpdate(originalTableName, keyField, tableId,
                                fieldName, baseDatatype, dataTypeValue, hasWriteAccess, value, jobId, reportTemplateID);
                            
                    }
                    // This block sits outside the metadata null check, so every call with
                    // updateStatus raises and lowers the counter exactly once.
                    if (updateStatus)
                    {
                        lock (updateFieldLock)
                        {
                            processedFieldUpdates -= 1;
                        }
                        // For example, with two updates in progress, one finishing leaves 1, so
                        // the bar shows "Processing 1 Field updates"; the last one to finish sets
                        // it to Ready.
                        if (Globals.ThisAddIn.processedFieldUpdates == 0)
                        {
                            try
                            {
                                Globals.ThisAddIn.Application.StatusBar = "Ready";
                            }
                            catch
                            {
                                //  no propper handling
                            }
                        }
                        else
                        {
                            try
                            {
                                Globals.ThisAddIn.Application.StatusBar =
                                    "Processing " + processedFieldUpdates + " Field updates";
                            }
                            catch
                            {
                                //  no propper handling
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like UpdateFieldFromCell, this method has no await and runs synchronously. fieldName
        /// must be a key of inWordsFields; the mapped value is the name of the stored field that
        /// receives the value in words.
        /// </summary>
        public async Task UpdateField(string fieldName, Workbook workbook, string value, bool updateStatus)
        {
            var ribbon = Globals.Ribbons.MainRibbon;

            if (Globals.ThisAddIn.inWordsFields.ContainsKey(fieldName))
            {
                // The lookup filters on FieldName only, with no table condition, and top (1) means
                // the loop below runs at most once.
                var query = "select top (1) * from Fields where FieldName=" + TypeConversion.SqlConvertString(Globals.ThisAddIn.inWordsFields[fieldName]);

                using (var reader = SqlCeHelper.ExecuteReader(Settings.ConnectionString, CommandType.Text, query, false))
                {
                    while (reader.Read())
                    {
                        lock (updateFieldLock)
                        {
                            // Unlike UpdateFieldFromCell, the counter is raised and lowered for every row
                            // whether or not updateStatus is set, so the count stays balanced
                            // either way.
                            processedFieldUpdates += 1;
                            try
                            {
                                Globals.ThisAddIn.Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                            }
                            catch
                            {
                                //  no propper handling
                            }
                        }

                        // Base data type
                        string baseDatatype = Utils.ConvertToString(reader["BaseDataType"]);
                        // Datatype
                        string dataTypeValue = Utils.ConvertToString(reader["DataType"]);
                        // Exended table name
                        string originalTableName = Utils.ConvertToString(reader["ExtendedTableName"]);
                        // An empty ExtendedTableName falls back to the row's TableName column.
                        if (originalTableName.Length == 0)
                            originalTableName = Utils.ConvertToString(reader["TableName"]);

                        // key field
                        string keyField = "JobID";
                        // table id
                        string tableId = workbook.CustomDocumentProperties["JobID"].Value;
                        // The template id comes from the given workbook rather than the active
                        // one.
                        string reportTemplateId = workbook.CustomDocumentProperties["ReportTemplateID"].Value;
                        string scenarioId = workbook.CustomDocumentProperties["ScenarioID"].Value;

                        // has see view write back
                        bool allowWriteBackFromOfficeToolBarValue = Utils.ConvertToBoolean(reader["AllowWriteBackFromOfficeToolBar"]);
                        // Readonly
                        bool readonlyValue = Utils.ConvertToBoolean(reader["ReadOnly"]);
                        // master user only
                        bool masterUserOnly = Utils.ConvertToBoolean(reader["MasterUserOnly"]);
                        // master user only on update
                        bool masterUserOnlyUpdate = Utils.ConvertToBoolean(reader["MasterUserOnlyUpdate"]);
                        // no valuer view
                        bool noValuerView = Utils.ConvertToBoolean(reader["NoAdminView"]);
                        // no valuer update
                        bool noValuerUpdate = Utils.ConvertToBoolean(reader["NoAdminUpdate"]);

                        bool hasWriteAccess = true;

                        if (!allowWriteBackFromOfficeToolBarValue)
                            hasWriteAccess = false;
                        else
                        {
                            hasWriteAccess = true;
                            if (readonlyValue)
                                hasWriteAccess = false;
                            if ((masterUserOnly || masterUserOnlyUpdate) && ribbon.shared.LoginUserType != "IsMasterUser")
                                hasWriteAccess = false;
                            if ((noValuerView || noValuerUpdate) && ribbon.shared.LoginUserType == "IsValuer")
                                hasWriteAccess = false;
                        }

                        // The same converted text is both stored and written back to the cells, so
                        // the two stay consistent.
                        var convertedValue = Utils.ConvertNumberToWords(value);

                        BackgroundUpdate.ValidateNUpdate(originalTableName, keyField, tableId, Globals.ThisAddIn.inWordsFields[fieldName], baseDatatype, dataTypeValue, hasWriteAccess, convertedValue, tableId, reportTemplateId);
                        // The counter is lowered before the cell write-back below, so the status
                        // text does not wait for that write.
                        lock (updateFieldLock)
                        {
                            processedFieldUpdates -= 1;
                        }
                        // With updateStatus false, the bar keeps the Processing text set above
                        // until a later call refreshes it.
                        if (updateStatus)
                        {
                            if (Globals.ThisAddIn.processedFieldUpdates == 0)
                            {
                                try
                                {
                                    Globals.ThisAddIn.Application.StatusBar = "Ready";
                                }
                                catch
                                {
                                    //  no propper handling
                                }
                            }
                            else
                            {
                                try
                                {
                                    Globals.ThisAddIn.Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                                }
                                catch
                                {
                                    //  no propper handling
                                }
                            }
                        }

                        try
                        {
                                // Any exception from the lookup or the cell write is swallowed, so
                                // a failed write-back leaves the stored update in place.
                                string originalFieldName = Globals.ThisAddIn.inWordsFields[fieldName];

                                Globals.ThisAddIn.SetCellValue(tableId, originalTableName, tableId, originalFieldName, convertedValue, true);

                        }
                        catch { }
                    }
                }
            }
        }
    }
}
