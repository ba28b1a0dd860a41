using System;
using System.Data;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class DataSetHelper
    {
        private static readonly object sessionLock = new object();
        private static int sessionLogId;

        /// <summary>
        /// The database table behind a table name the workbook uses (lease and sales evidence names
        /// map to their capture tables).
        /// </summary>
        public static string GetRealTableName(string tableName)
        {
            switch (tableName)
            {
                case "SubjectLeases":
                case "LeasesEvidence":
                    return "LeaseCapture";
                case "SalesEvidence":
                case "SalesCapture":
                    return "TblSalesCapture";
                default:
                    return tableName;
            }
        }

        /// <summary>
        /// The key column of a table: JobID for the Valuations tables, otherwise the name without
        /// its "so_" or "Tbl" prefix plus "ID" (so_Rent: RentID, TblSalesCapture: SalesCaptureID).
        /// </summary>
        public static string GetKeyFieldName(string tableName)
        {
            if (tableName.StartsWith("Valuations", StringComparison.OrdinalIgnoreCase))
            {
                return "JobID";
            }
            if (tableName.StartsWith("so_") || tableName.StartsWith("Tbl"))
            {
                return tableName.Substring(3) + "ID";
            }
            return tableName + "ID";
        }

        /// <summary>The field naming a sub-object record (SubObjects.TitleFieldName, by default Title).</summary>
        public static string GetSubObjectTitleField(string tableName)
        {
            string field = Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT TitleFieldName FROM SubObjects WHERE ChildTableName = @t",
                SqlCeHelper.Param("@t", tableName)));
            return field.Length > 0 ? field : "Title";
        }

        /// <summary>The ValuerID of the job, or "" when the job is not in the local database.</summary>
        public static string GetValuerID(int jobId)
        {
            return Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT ValuerID FROM Valuations WHERE JobID = @job",
                SqlCeHelper.Param("@job", jobId)));
        }

        /// <summary>
        /// The UserLog row of this session (user, machine, application, time), written on first
        /// use with the next free id; sent with record changes.
        /// </summary>
        public static DataSet GetUserLogDataSet()
        {
            lock (sessionLock)
            {
                const string select = "SELECT * FROM UserLog WHERE UserLogID = @id";
                DataSet ds = SqlCeHelper.ExecDataSet(select, SqlCeHelper.Param("@id", sessionLogId));
                if (ds.Tables[0].Rows.Count > 0)
                {
                    return ds;
                }
                sessionLogId = Utils.ConvertToInt(SqlCeHelper.ExecScalar("SELECT MAX(UserLogID) FROM UserLog")) + 1;
                string user = Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT TOP 1 UserName FROM Credentials"));
                SqlCeHelper.ExecNonQuery(
                    "INSERT INTO UserLog (UserLogID, UserName, MachineName, AppName, LogDate) VALUES (@id, @user, @machine, @app, @date)",
                    SqlCeHelper.Param("@id", sessionLogId), SqlCeHelper.Param("@user", user),
                    SqlCeHelper.Param("@machine", Environment.MachineName),
                    SqlCeHelper.Param("@app", Settings.AppFullName ?? Settings.CurrentApp),
                    SqlCeHelper.Param("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                return SqlCeHelper.ExecDataSet(select, SqlCeHelper.Param("@id", sessionLogId));
            }
        }
    }
}
