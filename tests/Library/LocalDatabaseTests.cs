/*
 * Rebuilds a local database with two jobs of one valuer, their fields and rent records, and tests
 * the library's data layer directly, without the add-in. JobDatabase builds that data once for the
 * test class through IClassFixture, so the theory rows and facts share and change the same
 * database. The tests cover the SQL built to save a cell's value, the per-job field cache, the
 * background update queue and template lookups. The LocalDatabase collection keeps these classes
 * from running at the same time.
 */
using System;
using System.Data;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using Xunit;

namespace TalvaVex.Tests.Library
{
    /// <summary>Test classes using the local database run one after another.</summary>
    [CollectionDefinition("LocalDatabase")]
    public class LocalDatabaseCollection
    {
    }

    /// <summary>A rebuilt local database with job 42 (en-AU) and job 43 (de-DE) of valuer 1.</summary>
    public class JobDatabase
    {
        /// <summary>
        /// Runs once for the test class; tests see each other's writes.
        /// </summary>
        public JobDatabase()
        {
            Assert.True(CreateDatabase.RebuildTheDatabase());
            foreach (string sql in new[]
            {
                "CREATE TABLE so_Rent (RentID int NOT NULL PRIMARY KEY, JobID int, LeaseID int, Title nvarchar(255), RentAmount float, _Record_Action nvarchar(1))",
                "INSERT INTO Valuers (ValuerID, ValuerName) VALUES (1, 'Ann Valuer')",
                "INSERT INTO ReportTemplates (ReportTemplateID, TemplateName, FileName) VALUES (7, 'Residential', 'Residential.xlsx')",
                "INSERT INTO Valuations (JobID, ValuerID, JobName, DataEntryTemplateID, ReportTemplateID, CardNumberFormatMode, PropertyAddress, ValuationDate, EMarketValue) VALUES (42, 1, 'Job 42', 3, 7, 'en-AU', '1 Main St', '2021-03-05', 1250000)",
                "INSERT INTO Valuations (JobID, ValuerID, JobName, CardNumberFormatMode) VALUES (43, 1, 'Job 43', 'de-DE')",
                "INSERT INTO LeaseCapture (LeaseCaptureID, JobID, DataEntryTemplateID, Title) VALUES (9, 42, 4, 'Shop 1')",
                "INSERT INTO so_Rent (RentID, JobID, LeaseID, Title, RentAmount) VALUES (5, 42, 9, 'Rent', 1000)",
                "INSERT INTO so_Rent (RentID, JobID, LeaseID, Title, RentAmount) VALUES (6, 42, 9, 'Rent 2', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (101, 'Valuations', 'Valuations', 'PropertyAddress', 'Text', 'Text', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (102, 'Valuations', 'Valuations', 'ValuationDate', 'Date', 'Date', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (103, 'Valuations', 'Valuations', 'EMarketValue', 'Number', 'Currency', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (104, 'Valuations', 'Valuations', 'MarketValueInWords', 'Text', 'Text', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, ExtendedTableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (105, 'Valuations', 'Valuations', 'Valuations2', 'RentalMarketValue', 'Number', 'Currency', 0)",
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, BaseDataType, DataType, DecimalPlaces) VALUES (106, 'so_Rent', 'so_Rent', 'RentAmount', 'Number', 'Currency', 2)",
            })
                SqlCeHelper._ExecNonQuery(sql);
            // Cached fields of both jobs are dropped so they reload from this database.
            FieldFactory.ClearJob("42");
            FieldFactory.ClearJob("43");
        }
    }

    [Collection("LocalDatabase")]
    public class LocalDatabaseTests : IClassFixture<JobDatabase>
    {
        [Theory]
        [InlineData("AF", "Valuations", "EMarketValue", "", "1,300,000", false, "Valuations", "JobID", "1300000")]
        [InlineData("102", "Valuations", "ValuationDate", "", "44261", true, "Valuations", "JobID", "2021-03-06")]
        [InlineData("AF", "Valuations", "PropertyAddress", "", "2 O'Brien St", false, "Valuations", "JobID", "2 O'Brien St")]
        [InlineData("AF", "Valuations", "RentalMarketValue", "", "52000", false, "Valuations2", "JobID", "52000")]
        [InlineData("AF", "so_Rent", "RentAmount", "6", "1250.5", false, "so_Rent", "RentID", "1250.5")]
        public void SaveSqlRunAsTheAddInSavesAndReturnsTheRecord(string fieldId, string title, string fieldName, string subObjId, string cellValue, bool isOADate, string table, string key, string stored)
        {
            string sql = CustomClassHelper.CreateSaveSql(fieldId, subObjId, fieldName, cellValue, title, isOADate, "42", "");

            // The same SQL is run as a query to get the returned record and then as a command; the
            // count below confirms one row remains.
            DataSet ds = SqlCeHelper._ExecDataSet(sql);
            SqlCeHelper._ExecNonQuery(sql);
            Assert.Equal(table, ds.Tables[0].TableName);
            Assert.Equal("U", ds.Tables[0].Rows[0]["_Record_Action"]);
            // Invariant culture keeps 1250.5 written with a dot whatever the machine's culture.
            Assert.Equal(stored, Convert.ToString(ds.Tables[0].Rows[0][fieldName], System.Globalization.CultureInfo.InvariantCulture));
            DataTable structure = SqlCeHelper._ExecDataSet("select Top 0 * From " + ds.Tables[0].TableName).Tables[0];
            // Rows.Add fails if the returned row has more values than the table has columns.
            structure.Rows.Add(ds.Tables[0].Rows[0].ItemArray);

            string keyValue = key == "JobID" ? "42" : subObjId;
            // COUNT(*) comes back as a long, hence 1L.
            Assert.Equal(1L, SqlCeHelper._ExecScalar("SELECT COUNT(*) FROM " + table + " WHERE " + key + " = " + keyValue));
            Assert.Equal(stored, Convert.ToString(SqlCeHelper._ExecScalar("SELECT " + fieldName + " FROM " + table + " WHERE " + key + " = " + keyValue), System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void FieldsAreLoadedPerJobAndCached()
        {
            FieldFactory.ClearJob("42");
            // An id is field id plus key id: "101" + "42" = "10142".
            FieldBase address = FieldFactory.GetField("10142", "42");
            Assert.Equal("PropertyAddress", address.FieldName);
            Assert.Equal("42", address.KeyId);
            Assert.False(address.IsValueChanged);
            // Lookup by name and key returns the cached instance for that id.
            Assert.Same(address, FieldFactory.GetField("PropertyAddress", "42", "42"));
            Assert.Same(FieldFactory.GetField("MarketValueInWords", "42", "42"), FieldFactory.GetField("10342", "42").AssociatedInWordsField);
            // "1065" is field 106 for RentID 5, whose amount is 1000.
            Assert.Equal("1000", FieldFactory.GetField("1065", "42").Value);
            Assert.Matches("^0[56] Mar 2021$", FieldFactory.GetField("10242", "42").Value);
            // Job 42's fields hold no address for key 43.
            Assert.Null(FieldFactory.GetField("10143", "42"));

            address.Value = "3 High St";
            Assert.True(address.IsValueChanged);
            FieldFactory.ClearJob("42");
            // Clearing the job drops the cache, so a new instance is built.
            Assert.NotSame(address, FieldFactory.GetField("10142", "42"));
        }

        [Fact]
        public void BackgroundUpdateWritesOnlyWithWriteAccessAndQueues()
        {
            BackgroundUpdate.ClearUpdates();
            // Resume comes first because ClearUpdates also holds back writes until resumed.
            BackgroundUpdate.ResumeUpdates();
            // Without write access nothing is written or queued.
            BackgroundUpdate.ValidateNUpdate("Valuations", "JobID", "43", "MarketValueInWords", "Text", "Text", false, "nope", "43", "7");
            Assert.False(BackgroundUpdate.HasUpdates);

            // Job 43 uses de-DE, where dots group thousands, so "1.250.000" reads as 1250000.
            string words = "1.250.000".ToWords(43);
            Assert.Equal("one million two hundred and fifty thousand", words);
            BackgroundUpdate.ValidateNUpdate("Valuations", "JobID", "43", "MarketValueInWords", "Text", "Text", true, words, "43", "7");
            Assert.Equal(words, SqlCeHelper._ExecScalar("SELECT MarketValueInWords FROM Valuations WHERE JobID = 43"));
            Assert.True(BackgroundUpdate.HasUpdates);

            BackgroundUpdate.ClearUpdates();
            // After ClearUpdates the write is held back: not stored and not queued.
            BackgroundUpdate.ValidateNUpdate("Valuations", "JobID", "43", "MarketValueInWords", "Text", "Text", true, "held", "43", "7");
            Assert.False(BackgroundUpdate.HasUpdates);
            Assert.Equal(words, SqlCeHelper._ExecScalar("SELECT MarketValueInWords FROM Valuations WHERE JobID = 43"));
            // Resuming leaves updates on for later tests.
            BackgroundUpdate.ResumeUpdates();
        }

        [Fact]
        public void TemplateLookups()
        {
            // Template name and id are joined by "^"; an unknown id gives "".
            Assert.Equal("Residential^7", LookupHelper.GetReportTemplateName("7"));
            Assert.Equal("", LookupHelper.GetReportTemplateName("8"));
            Assert.Equal(3, LookupHelper.GetDataEntryTemplateID("42"));
            // With "Lease", 9 is a LeaseCapture id, whose data entry template is 4.
            Assert.Equal(4, LookupHelper.GetDataEntryTemplateID("9", "Lease"));
            Assert.Equal("1", DataSetHelper.GetValuerID(42));
        }
    }
}
