using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Office;
using ElbeZo_Office_Plugin_Library.RemoteSync;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>
    /// Writes field values edited in the workbook to the local database and queues each saved
    /// record (with the user log) for the server, which a background task sends in order.
    /// </summary>
    public static class BackgroundUpdate
    {
        private static readonly ConcurrentQueue<DataSet> updates = new ConcurrentQueue<DataSet>();
        // Columns of the tables written to (the capture fields), read once per table.
        private static readonly ConcurrentDictionary<string, List<string>> captureFields =
            new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static volatile bool held;
        private static readonly object sendLock = new object();

        /// <summary>Whether saved records wait to be sent to the server.</summary>
        public static bool HasUpdates
        {
            get { return !updates.IsEmpty; }
        }

        /// <summary>Discards the waiting records and holds further updates until ResumeUpdates.</summary>
        public static void ClearUpdates()
        {
            held = true;
            while (updates.TryDequeue(out _))
            {
            }
        }

        public static void ResumeUpdates()
        {
            held = false;
        }

        /// <summary>Forgets the columns read of the tables, so changed tables are read again.</summary>
        public static void ClearCaptureFields()
        {
            captureFields.Clear();
        }

        /// <summary>
        /// Saves the value of a field in the record keyField = keyValue of table (the job's row
        /// of a JobID-keyed table is created when missing), marks it updated (_Record_Action U)
        /// where the table has the mark and queues the record for the server.
        /// Nothing is written while updates are held, without write access, for a column the
        /// table lacks, or for a value that is not of the field's type.
        /// </summary>
        public static void ValidateNUpdate(string table, string keyField, string keyValue, string fieldName, string baseDataType,
            string dataType, bool hasWriteAccess, string value, string jobId, string reportTemplateId)
        {
            string what = table + "." + fieldName + " (" + keyField + " " + keyValue + ", job " + jobId
                + ", template " + reportTemplateId + ")";
            if (held || !hasWriteAccess)
            {
                VPLogger.Info("Not saved, " + (held ? "updates are held: " : "no write access: ") + what);
                return;
            }
            List<string> columns = captureFields.GetOrAdd(table, name => SqlCeHelper.GetColumns(name) ?? new List<string>());
            if (!columns.Contains(fieldName))
            {
                VPLogger.Info("Not saved, no such column: " + what);
                return;
            }
            string stored;
            try
            {
                stored = TypeConversion.ToDbValue(value, baseDataType, dataType, false, Essential.GetCardNumberFormatMode(jobId));
            }
            catch (FormatException ex)
            {
                VPLogger.Info("Not saved, " + ex.Message + ": " + what);
                return;
            }
            string quotedTable = SqlCeHelper.Quote(table), quotedKey = SqlCeHelper.Quote(keyField),
                quotedField = SqlCeHelper.Quote(fieldName);
            bool marked = columns.Contains("_Record_Action");
            int saved = SqlCeHelper.ExecNonQuery("UPDATE " + quotedTable + " SET " + quotedField + " = @value"
                + (marked ? ", [_Record_Action] = 'U'" : "") + " WHERE " + quotedKey + " = @key",
                SqlCeHelper.Param("@value", stored), SqlCeHelper.Param("@key", keyValue));
            if (saved == 0 && keyField == "JobID")
            {
                SqlCeHelper.ExecNonQuery("INSERT INTO " + quotedTable + " (JobID, " + quotedField
                    + (marked ? ", [_Record_Action]) VALUES (@key, @value, 'U')" : ") VALUES (@key, @value)"),
                    SqlCeHelper.Param("@value", stored), SqlCeHelper.Param("@key", keyValue));
            }
            else if (saved == 0)
            {
                VPLogger.Info("Not saved, no such record: " + what);
                return;
            }
            FieldBase field = FieldFactory.FindCached(fieldName, keyValue, jobId);
            if (field != null)
            {
                field.IsValueChanged = false;
            }

            DataSet record = SqlCeHelper.ExecDataSet("SELECT * FROM " + quotedTable + " WHERE " + quotedKey + " = @key",
                SqlCeHelper.Param("@key", keyValue));
            record.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());
            updates.Enqueue(record);
            VPLogger.Debug("Saved and queued: " + what);
            System.Threading.Tasks.Task.Run(() => SendUpdates());
        }

        /// <summary>Sends the waiting records in order; one the server does not take stays queued for the next update.</summary>
        private static void SendUpdates()
        {
            lock (sendLock)
            {
                while (!held && updates.TryPeek(out DataSet record))
                {
                    try
                    {
                        using (MobileWebService service = MobileWebServiceFactory.NewService())
                        {
                            VPLogger.Debug("Sent: " + service.SendMobileData(record));
                        }
                    }
                    catch (Exception ex)
                    {
                        VPLogger.Info("Not sent, kept for later: " + ex.Message);
                        return;
                    }
                    updates.TryDequeue(out _);
                }
            }
        }
    }
}
