/*
 * Keeps a cache of field, tab, photo and document objects for each job, which creates a job's
 * entry on first use under a lock on the shared dictionary. Field lookups go through LoadedJob. On
 * its first call for a job it reads every Fields definition, fetches the job's rows from each
 * storage table once, and builds one FieldBase per definition and record through GetVPObject,
 * which stores it with Keep. Each JobCache instance is the lock for its own fields and tabs.
 * ClearJob drops a job, so the next lookup builds and loads it again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Helpers;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Office;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// The objects of each job, cached per job: fields (keyed by ID = FieldID + KeyID, loaded
    /// from the local database on first use), tabs, photos and documents.
    /// </summary>
    public static class FieldFactory
    {
        /// <summary>Fields whose value is also kept in words, and the field holding the words.</summary>
        internal static readonly Dictionary<string, string> InWordsFields = new Dictionary<string, string>
        {
            { "EMarketValue", "MarketValueInWords" },
            { "FinalValueAdopted", "FinalValueAdoptedInWords" },
            { "StrataMarketValue", "StratamarketValueInWords" },
            { "TBEMarketValue", "TBEMarketValueInWords" },
            { "RentalMarketValue", "RentalValueInWords" },
        };

        /// <summary>
        /// One job's objects. The instance itself is the lock that guards Fields and Tabs.
        /// </summary>
        private class JobCache
        {
            /// <summary>
            /// Keyed by FieldID followed directly by the record key, so FieldID "12" in record
            /// "345" is stored under "12345".
            /// </summary>
            public readonly Dictionary<string, FieldBase> Fields = new Dictionary<string, FieldBase>();
            public readonly List<Tab> Tabs = new List<Tab>();
            /// <summary>
            /// Set only after a whole load has finished. If a load throws, the next call loads
            /// again and skips the fields already kept.
            /// </summary>
            public bool FieldsLoaded;
            /// <summary>
            /// Null means not loaded yet. An empty list means loaded with nothing in it.
            /// </summary>
            public List<Photo> Photos;
            public List<VPDocument> Documents;
        }

        /// <summary>
        /// Shared by all threads and locked on itself. Only Job, ClearJob and FindCached read or
        /// change it.
        /// </summary>
        private static readonly Dictionary<string, JobCache> jobs = new Dictionary<string, JobCache>();

        /// <summary>
        /// Objects already handed out stay usable. Later lookups get fresh ones built from the
        /// database.
        /// </summary>
        public static void ClearJob(string jobId)
        {
            lock (jobs)
                jobs.Remove(jobId);
        }

        /// <summary>The field with the key FieldID + KeyID, or null.</summary>
        public static FieldBase GetField(string fieldKey, string jobId)
        {
            // Loads the job's fields on the first call, so the lookup also sees fields that were
            // never kept by hand.
            JobCache job = LoadedJob(jobId);
            lock (job)
                return job.Fields.TryGetValue(fieldKey, out FieldBase field) ? field : null;
        }

        /// <summary>The field of that name in the record with that key, or null.</summary>
        public static FieldBase GetField(string fieldName, string keyValue, string jobId)
        {
            // A linear scan that returns the first match in dictionary order. The name is compared
            // ignoring case and the key exactly.
            JobCache job = LoadedJob(jobId);
            lock (job)
                return job.Fields.Values.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)
                    && f.KeyId == keyValue);
        }

        private static string Column(Dictionary<string, string> columns, string key)
        {
            // A missing column and a null value both give "", so no property of the new field is
            // null.
            return columns.TryGetValue(key, out string v) ? v ?? "" : "";
        }

        /// <summary>
        /// Builds a field from the columns of its row plus ID, KeyID, SubKeyID and Value, and
        /// keeps it as the job's object with that ID.
        /// </summary>
        public static VPObject GetVPObject(Dictionary<string, string> columns, string jobId)
        {
            var obj = new FieldBase
            {
                FieldId = Column(columns, "FieldID"),
                FieldName = Column(columns, "FieldName"),
                Table = Column(columns, "Table"),
                DataType = Column(columns, "DataType"),
                BaseDataType = Column(columns, "BaseDataType"),
                DecimalPlaces = Utils.ConvertToInt(Column(columns, "DecimalPlaces")),
                AlwaysShowDecimals = Utils.ConvertToBoolean(Column(columns, "AlwaysShowDecimals")),
                IsExcludeConflict = Utils.ConvertToBoolean(Column(columns, "IsExcludeConflict")),
                DisplayName = Column(columns, "FriendlyFieldName"),
                Value = Column(columns, "Value"),
            };
            // Cleared after the initializer has set Value, so a field built from stored data
            // starts as unchanged.
            obj.IsValueChanged = false;
            obj.ID = Column(columns, "ID");
            obj.KeyID = Column(columns, "KeyID");
            obj.SubKeyID = Column(columns, "SubKeyID");
            obj.JobID = jobId;
            // Replaces any field the job already holds with the same ID.
            Keep(jobId, obj);
            return obj;
        }

        public static Tab CreateTab(TabOptions options, string jobId)
        {
            var tab = new Tab { ID = options.ID, DisplayName = options.DisplayName, JobID = jobId };
            // Keep drops any earlier tab with this ID before adding this one.
            Keep(jobId, tab);
            return tab;
        }

        /// <summary>A tab id used neither in the Tabs table nor by the job's tabs: the highest plus one.</summary>
        public static string GetFreeID(string jobId)
        {
            // Starts from the highest TabID in the database and raises it to the highest id among
            // the job's cached tabs: 7 in Tabs and a cached tab 9 give "10".
            int max = Utils.ConvertToInt(SqlCeHelper.ExecScalar("SELECT MAX(TabID) FROM Tabs"));
            // Uses Job rather than LoadedJob, because tabs do not need the fields loaded.
            JobCache job = Job(jobId);
            lock (job)
                foreach (Tab tab in job.Tabs)
                {
                    max = Math.Max(max, Utils.ConvertToInt(tab.ID));
                }
            return (max + 1).ToString();
        }

        public static IEnumerable<Photo> GetPhotos(string jobId)
        {
            // The loader runs only while the list is null. The list returned is read again
            // afterwards, so it is whatever SetPhotos last stored.
            if (Job(jobId).Photos == null)
            {
                PhotoAndDocumentLoader.LoadPhotos(jobId);
            }
            return Job(jobId).Photos;
        }

        public static IEnumerable<VPDocument> GetDocuments(string jobId)
        {
            if (Job(jobId).Documents == null)
            {
                PhotoAndDocumentLoader.LoadDocuments(jobId);
            }
            return Job(jobId).Documents;
        }

        /// <summary>
        /// Creates the job's entry when it is missing. The list is kept as given.
        /// </summary>
        internal static void SetPhotos(string jobId, List<Photo> photos)
        {
            Job(jobId).Photos = photos;
        }

        internal static void SetDocuments(string jobId, List<VPDocument> documents)
        {
            Job(jobId).Documents = documents;
        }

        /// <summary>A cached field of a job, without loading the job.</summary>
        internal static FieldBase FindCached(string fieldName, string keyValue, string jobId)
        {
            // Uses TryGetValue rather than Job, so an unknown job is neither created nor loaded.
            JobCache job;
            lock (jobs)
                if (!jobs.TryGetValue(jobId, out job))
                {
                    return null;
                }
            lock (job)
                return job.Fields.Values.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)
                    && f.KeyId == keyValue);
        }

        /// <summary>The table holding a field's value: its extension table, else its table.</summary>
        internal static string StorageTable(DataRow fieldRow)
        {
            // The first non-empty column wins. A row with empty ExtendedTableName and TableName
            // "so_Rent" gives so_Rent. With both empty, a Table of "SalesEvidence" maps to
            // TblSalesCapture.
            foreach (string column in new[] { "ExtendedTableName", "TableName" })
            {
                string table = Utils.ConvertToString(fieldRow[column]);
                if (table.Length > 0)
                {
                    return table;
                }
            }
            return DataSetHelper.GetRealTableName(Utils.ConvertToString(fieldRow["Table"]));
        }

        private static JobCache Job(string jobId)
        {
            lock (jobs)
            {
                // The check and the insert happen under one lock, so two threads asking for a new
                // job share a single JobCache.
                if (!jobs.TryGetValue(jobId, out JobCache job))
                {
                    jobs[jobId] = job = new JobCache();
                }
                return job;
            }
        }

        private static void Keep(string jobId, VPObject obj)
        {
            JobCache job = Job(jobId);
            lock (job)
            {
                if (obj is FieldBase field)
                {
                    job.Fields[field.ID] = field;
                }
                else if (obj is Tab tab)
                {
                    // Removing before adding keeps one tab per id, with the newest one at the end.
                    job.Tabs.RemoveAll(t => t.ID == tab.ID);
                    job.Tabs.Add(tab);
                }
            }
        }

        /// <summary>
        /// Loads every field of the Fields table for each record of the job in the field's table
        /// (records with the job's JobID); objects already kept for the job stay.
        /// </summary>
        private static JobCache LoadedJob(string jobId)
        {
            JobCache job = Job(jobId);
            // The whole load runs under the job's lock. A concurrent caller waits, then sees
            // FieldsLoaded and returns at once.
            lock (job)
            {
                if (job.FieldsLoaded)
                {
                    return job;
                }
                // One result per storage table, with names compared ignoring case. Null marks a
                // table that cannot be filtered by job, so it is not queried again.
                var records = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow definition in SqlCeHelper.ExecDataSet("SELECT * FROM Fields").Tables[0].Rows)
                {
                    string table = StorageTable(definition);
                    string fieldName = definition["FieldName"].ToString();
                    string keyColumn = DataSetHelper.GetKeyFieldName(table);
                    if (!records.TryGetValue(table, out DataTable rows))
                    {
                        List<string> columns = SqlCeHelper.GetColumns(table);
                        // Only tables that have both a JobID column and their key column are read,
                        // and only the rows of this job.
                        rows = columns != null && columns.Contains("JobID") && columns.Contains(keyColumn)
                            ? SqlCeHelper.ExecDataSet("SELECT * FROM " + SqlCeHelper.Quote(table) + " WHERE JobID = @job",
                                SqlCeHelper.Param("@job", jobId)).Tables[0]
                            : null;
                        records[table] = rows;
                    }
                    // A definition whose column is missing from its table gets no field objects.
                    if (rows == null || !rows.Columns.Contains(fieldName))
                    {
                        continue;
                    }
                    foreach (DataRow record in rows.Rows)
                    {
                        string key = record[keyColumn].ToString();
                        // A field already kept under this ID wins over the database value and is
                        // not rebuilt.
                        if (job.Fields.ContainsKey(definition["FieldID"] + key))
                        {
                            continue;
                        }
                        // Every column of the definition row becomes a string entry, so
                        // GetVPObject finds FieldName, DataType and the other columns by name.
                        Dictionary<string, string> columnValues = definition.Table.Columns.Cast<DataColumn>()
                            .ToDictionary(c => c.ColumnName, c => Utils.ConvertToString(definition[c]));
                        columnValues["ID"] = definition["FieldID"] + key;
                        columnValues["KeyID"] = key;
                        // The stored value is turned into its display form: a date column gives
                        // "dd MMM yyyy", and a boolean gives "True" or "False".
                        columnValues["Value"] = DisplayValue(record[fieldName], columnValues["BaseDataType"], columnValues["DataType"]);
                        GetVPObject(columnValues, jobId);
                    }
                }
                job.FieldsLoaded = true;
                return job;
            }
        }

        /// <summary>A stored value as the add-in shows it: dates "dd MMM yyyy", booleans True/False, numbers invariant.</summary>
        internal static string DisplayValue(object stored, string baseDataType, string dataType)
        {
            if (stored == null || stored is DBNull)
            {
                return "";
            }
            // Only a field with DataType "Date" whose value parses invariantly is reformatted. Any
            // other value falls through to the checks below.
            if (dataType == "Date" && DateTime.TryParse(stored.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None,
                out DateTime date))
            {
                return date.ToString("dd MMM yyyy");
            }
            if (TypeConversion.IsBoolean(baseDataType, dataType))
            {
                return Utils.ConvertToBoolean(stored) ? "True" : "False";
            }
            // Numbers use the invariant culture, so 1234.5 becomes "1234.5" with no grouping.
            return Convert.ToString(stored, CultureInfo.InvariantCulture);
        }
    }
}
