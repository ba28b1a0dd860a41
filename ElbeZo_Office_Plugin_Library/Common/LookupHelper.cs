using System;
using System.Data;
using System.IO;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class LookupHelper
    {
        /// <summary>The data-entry template of the job, 0 when it has none.</summary>
        public static int GetDataEntryTemplateID(string jobId)
        {
            return Utils.ConvertToInt(SqlCeHelper.ExecScalar("SELECT DataEntryTemplateID FROM Valuations WHERE JobID = @id",
                SqlCeHelper.Param("@id", jobId)));
        }

        /// <summary>
        /// The data-entry template of a lease, sale or scenario record ("Lease", "Sale", "Scenario"),
        /// 0 when it has none.
        /// </summary>
        public static int GetDataEntryTemplateID(string keyValue, string parentType)
        {
            string sql;
            switch (parentType)
            {
                case "Lease":
                    sql = "SELECT DataEntryTemplateID FROM LeaseCapture WHERE LeaseCaptureID = @id";
                    break;
                case "Sale":
                    sql = "SELECT DataEntryTemplateID FROM TblSalesCapture WHERE SalesCaptureID = @id";
                    break;
                case "Scenario":
                    sql = "SELECT DataEntryTemplateID FROM Scenarios WHERE ScenarioID = @id";
                    break;
                default:
                    throw new ArgumentException("Unknown parent type " + parentType, nameof(parentType));
            }
            return Utils.ConvertToInt(SqlCeHelper.ExecScalar(sql, SqlCeHelper.Param("@id", keyValue)));
        }

        /// <summary>"name^id" of the report template, or "" when there is no such template.</summary>
        public static string GetReportTemplateName(string reportTemplateId)
        {
            object[] row = SqlCeHelper.ReadOne("SELECT TemplateName, ReportTemplateID FROM ReportTemplates WHERE ReportTemplateID = @id",
                SqlCeHelper.Param("@id", reportTemplateId));
            return row == null ? "" : row[0] + "^" + row[1];
        }

        /// <summary>The file of a report template: Templates/&lt;FileName&gt; under Settings.RootDirectory.</summary>
        public static string GetReportTemplatePath(string reportTemplateId)
        {
            string file = Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT FileName FROM ReportTemplates WHERE ReportTemplateID = @id",
                SqlCeHelper.Param("@id", reportTemplateId)));
            if (file.Length == 0)
            {
                throw new ArgumentException("No report template " + reportTemplateId + " with a file");
            }
            return Path.Combine(Settings.RootDirectory, "Templates", file);
        }

        /// <summary>The rows of a query as a table with the given name.</summary>
        public static DataTable GetTableFromQuery(string query, string tableName)
        {
            DataTable table = SqlCeHelper._ExecDataSet(query).Tables[0];
            table.TableName = tableName;
            return table;
        }
    }
}
