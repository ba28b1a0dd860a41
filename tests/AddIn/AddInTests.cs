/*
 * Runs the add-in against a local database rebuilt with the demo job before each test, and checks
 * ribbon, hub, edit, save, upload and worksheet behaviour end to end. The static Excel class owns
 * one shared application and one lazily created add-in for every test. It rebuilds the demo data,
 * opens private copies of the job workbook and registers their state by hand where Mono stops the
 * add-in's own handlers. Tests then drive cells, ribbon controls, event-aggregator messages and
 * hub clients, and read results back from the local database, the server's request log and its
 * uploaded files. Private add-in members are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using TalvaVex.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvaVex.Tests.AddIn
{
    /// <summary>The add-in loaded into the Excel stand-in as the example host loads it, on the demo job.</summary>
    internal static class Excel
    {
        /// <summary>
        /// Four levels up from the test output directory is the example folder, which holds
        /// demo.sql, the job workbooks and the Residential template used below.
        /// </summary>
        public static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
        /// <summary>
        /// One application instance is shared by the add-in and by every test, so workbooks opened
        /// by one test are visible to the next unless closed.
        /// </summary>
        public static readonly ApplicationClass App = new ApplicationClass();
        /// <summary>
        /// Created on the first AddIn access and reused by every later test.
        /// </summary>
        private static ThisAddIn addIn;

        public static ThisAddIn AddIn
        {
            get
            {
                // The add-in's async void handlers that reach WPF fail under Mono before they can
                // report completion, which xunit's test context would wait for forever.
                SynchronizationContext.SetSynchronizationContext(null);
                // RunLoader runs only once; later accesses hand back the same add-in, its ribbon
                // and its connections.
                if (addIn == null)
                {
                    addIn = new ThisAddIn(new ApplicationFactoryClass(App), null);
                    addIn.RunLoader();
                }
                return addIn;
            }
        }

        /// <summary>A new local database with the demo job, as ExcelHost --demo builds it.</summary>
        public static void LoadDemo()
        {
            // The rebuild must succeed before the demo rows are inserted, or the inserts would
            // land in a half-built database.
            Assert.True(CreateDatabase.RebuildTheDatabase());
            // A statement ends at a semicolon followed by a newline; RemoveEmptyEntries drops the
            // empty piece after the last one, and a semicolon inside a line does not split.
            foreach (string statement in File.ReadAllText(Path.Combine(Example, "demo.sql")).Split(new[] { ";\n" }, StringSplitOptions.RemoveEmptyEntries))
                SqlCeHelper._ExecNonQuery(statement);
            // The template goes into the root's Templates folder; the overwrite flag lets every
            // test copy it again over the previous test's copy.
            Directory.CreateDirectory(Settings.RootDirectory + "Templates");
            File.Copy(Path.Combine(Example, "Templates/Residential.xlsx"), Settings.RootDirectory + "Templates/Residential.xlsx", true);
            // Dropping the cached fields of job 42 makes the next lookups read the rebuilt
            // database rather than values left by an earlier test.
            FieldFactory.ClearJob("42");
        }

        /// <summary>
        /// Reads the add-in's private workbook map; OpenJob registers under "42-7", the job id and
        /// template id joined by a dash.
        /// </summary>
        public static Dictionary<string, WorkbookData> Books =>
            (Dictionary<string, WorkbookData>)typeof(ThisAddIn).GetField("_workbookData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddIn);

        /// <summary>
        /// Opens a copy of the demo job's workbook. Under Mono the add-in's open stops where WPF
        /// is called (IsValidValuerNJob), so its workbook state is set up here as RunOpenDocument
        /// does, then the add-in's own SetupPanels runs.
        /// </summary>
        public static WorkbookData OpenJob(string file = "Job42.xlsx")
        {
            ThisAddIn addIn = AddIn;
            // Each call opens its own uniquely named copy, so edits and saves never touch the
            // example file.
            string copy = Path.Combine(Path.GetTempPath(), "Job42-" + Guid.NewGuid().ToString("N") + ".xlsx");
            File.Copy(Path.Combine(Example, file), copy);
            Workbook workbook = App.OpenFile(copy);
            // Binds the workbook to job 42 and template 7, the same ids as the "42-7" key below.
            var data = new WorkbookData(workbook, "42", "7");
            data.TreePanelViewModel = new ElbeZo_Office_Plugin_Library.UI.TreePanel.TreeBuilder("42").BuildTree(3);
            data.TreePanelModel = new ElbeZo_Office_Plugin_Library.UI.TreePanel.TreePanelModelExcel("42");
            data.TreePanelViewModel.TreePanelModel = data.TreePanelModel;
            // Only names that AFTag accepts are bound to fields; any other name is skipped.
            foreach (Name name in workbook.Names)
                if (AFTag.Test(name.Name))
                {
                    // For "AF.6.108.Valuations.42.RentalMarketValue.Currency" the tokens give
                    // control "6", and field id "108" + "42" = "10842".
                    string[] tokens = name.Name.Split('.');
                    Range cell = name.RefersToRange;
                    // Text is the cell's formatted display, so a number is stored as shown, with
                    // its separators.
                    data.NamedRangeValues[name.Name] = cell.Text;
                    FieldBase field = FieldFactory.GetField(tokens[2] + tokens[4], "42");
                    field.AddControl(tokens[1]);
                    if (cell.HasFormula)
                    {
                        string sheet = ThisAddIn.GetSheetCodeName(cell.Worksheet);
                        // The inner map for a sheet's code name is made on its first formula cell;
                        // Add throws if the same name is recorded twice.
                        if (!data.vpRightBacks.ContainsKey(sheet))
                            data.vpRightBacks[sheet] = new Dictionary<string, VPCell>();
                        data.vpRightBacks[sheet].Add(name.Name, new VPCell { CellRef = cell, Value = cell.Text, Name = name.Name });
                        // Formula cells get non-updatable fields;
                        // TheEditPanelLeavesAFieldThatIsNotUpdatableAsItIs shows the edit panel
                        // then leaves the cell alone.
                        field.hasFormula = true;
                        field.IsUpdatable = false;
                    }
                }
            data.CollectChuncksNCharts();
            // Stored under the add-in's own key so its handlers find this data for the workbook.
            Books["42-7"] = data;
            addIn.SetupPanels(42, 1, 7, App.ActiveWindow);
            return data;
        }

        /// <summary>
        /// A copy of the demo job's workbook with a second sheet, Rental, whose B1 (=Report!B2/25)
        /// is bound to the rental value and whose chart "Chart 1" shows Report!B2.
        /// </summary>
        public static string JobWithRentalSheet()
        {
            // Unique name, so tests never share or overwrite each other's rental workbook.
            string book = Path.Combine(Path.GetTempPath(), "Rental-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var xl = new ClosedXML.Excel.XLWorkbook(Path.Combine(Example, "Job42.xlsx")))
            {
                // Rental!B1 follows Report!B2: with B2 at 1500000 it gives 1500000 / 25 = 60000.
                xl.AddWorksheet("Rental").Cell("B1").FormulaA1 = "Report!B2/25";
                // The tag binds control 11 to field 108 of job 42, so OpenJob treats B1 as a
                // formula cell with a field.
                xl.DefinedNames.Add("AF.11.108.Valuations.42.RentalMarketValue.Currency", xl.Worksheet("Rental").Range("B1"));
                xl.SaveAs(book);
            }
            // The package is edited only after ClosedXML has saved and disposed its workbook.
            using (var package = SpreadsheetDocument.Open(book, true))
            {
                // ClosedXML writes the job's ids as numbers; Excel keeps them as text.
                foreach (var property in package.CustomFilePropertiesPart.Properties.Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>())
                {
                    // Each property keeps its text but becomes a string variant: a job id written
                    // as the number 42 becomes the text "42".
                    string text = property.InnerText;
                    property.RemoveAllChildren();
                    property.AppendChild(new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR(text));
                }
                WorkbookPart workbook = package.WorkbookPart;
                // Single fails unless exactly one sheet is named Rental.
                var sheet = (WorksheetPart)workbook.GetPartById(workbook.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single(s => s.Name == "Rental").Id);
                DrawingsPart drawing = sheet.AddNewPart<DrawingsPart>();
                // The part id rId1 must match the r:id in the drawing below; the series takes its
                // value from Report!$B$2.
                Feed(drawing.AddNewPart<ChartPart>("rId1"), "<c:chartSpace xmlns:c='http://schemas.openxmlformats.org/drawingml/2006/chart'><c:chart><c:plotArea><c:barChart>"
                    + "<c:ser><c:val><c:numRef><c:f>Report!$B$2</c:f></c:numRef></c:val></c:ser></c:barChart></c:plotArea></c:chart></c:chartSpace>");
                // Anchor columns and rows are zero-based: columns 3 to 8 and rows 1 to 15 cover D2
                // to I16; the frame's name "Chart 1" is the one the chart test looks up.
                Feed(drawing, "<xdr:wsDr xmlns:xdr='http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main'"
                    + " xmlns:c='http://schemas.openxmlformats.org/drawingml/2006/chart' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><xdr:twoCellAnchor>"
                    + "<xdr:from><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
                    + "<xdr:to><xdr:col>8</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>15</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
                    + "<xdr:graphicFrame macro=''><xdr:nvGraphicFramePr><xdr:cNvPr id='2' name='Chart 1'/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>"
                    + "<xdr:xfrm><a:off x='0' y='0'/><a:ext cx='0' cy='0'/></xdr:xfrm><a:graphic><a:graphicData uri='http://schemas.openxmlformats.org/drawingml/2006/chart'>"
                    + "<c:chart r:id='rId1'/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>");
            }
            return book;
        }

        /// <summary>
        /// Writes the UTF-8 bytes of the XML as the whole content of the part.
        /// </summary>
        private static void Feed(OpenXmlPart part, string xml) => part.FeedData(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));

        public static void Eventually(Func<bool> condition, string what)
        {
            // Polls every 100 ms; the check only runs while the condition is false, and fails with
            // the message once SyncTests.Wait has passed.
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
                Assert.True(watch.Elapsed < SyncTests.Wait, what);
        }

        /// <summary>
        /// Reads one value from the add-in's local database.
        /// </summary>
        public static object Stored(string sql) => SqlCeHelper._ExecScalar(sql);
    }

    /// <summary>
    /// Tests sharing the Server collection get the same ServerFixture and its request log; the
    /// assembly attribute already keeps all tests from running in parallel.
    /// </summary>
    [Collection("Server")]
    public class AddInTests
    {
        private readonly ServerFixture server;

        /// <summary>
        /// xunit builds a new instance for each test, so each test starts from freshly loaded demo
        /// data.
        /// </summary>
        public AddInTests(ServerFixture server)
        {
            this.server = server;
            // The add-in reads its ribbon's lists when it starts, so the database comes first.
            Excel.LoadDemo();
            // The first access builds the add-in; later ones only clear the synchronization
            // context.
            Assert.NotNull(Excel.AddIn);
        }

        /// <summary>
        /// The server keeps each uploaded table as tables/&lt;name&gt;.xml under its data folder.
        /// </summary>
        private string Uploaded(string table) => File.ReadAllText(Path.Combine(server.Data, "tables", table + ".xml"));

        [Fact]
        public void TheHostStartsTheAddInWhichBuildsItsDatabaseAndLeavesTheHubOnShutdown()
        {
            // A fresh home keeps the host's database and log apart from the shared one used by the
            // other tests.
            string home = Path.Combine(Path.GetTempPath(), "talvavex-home-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("mono", "ExcelHost.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The host looks for its configuration under XDG_CONFIG_HOME, which is where the
            // database and log are checked below.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            // Aborts from earlier tests are counted first, so only the ones from this host's run
            // are compared.
            int aborts = server.Requests.ToString().Split('\n').Count(l => l.Contains("/signalr/abort"));
            using (Process host = Process.Start(start))
            {
                // "quit" is sent before reading, and ReadToEnd returns once the host closes its
                // output on exit.
                host.StandardInput.WriteLine("quit");
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Contains("Excel started with TalvaVex.ThisAddIn", output);
                Assert.Contains("Excel closed", output);
            }
            Assert.True(File.Exists(Path.Combine(home, "ElbeZo", "ElbeZo.sdf")));
            Assert.Contains("ThisAddIn_Shutdown", File.ReadAllText(Path.Combine(home, "ElbeZo", "ElbeZo.log")));
            // Shutdown must leave the hub with exactly one abort request.
            Assert.Equal(aborts + 1, server.Requests.ToString().Split('\n').Count(l => l.Contains("/signalr/abort")));
            // The temporary home is removed only when every assertion above has passed.
            Directory.Delete(home, true);
        }

        [Fact]
        public void OpeningAJobsWorkbookJoinsTheJobsGroupAndSelectsItsValuerAndJob()
        {
            Excel.OpenJob();

            MainRibbon ribbon = Globals.Ribbons.MainRibbon;
            // Tags carry the ids: valuer 1 and job 42 must be selected after the open.
            Assert.Equal("1", ribbon.cboValuers.SelectedItem.Tag.ToString());
            Assert.Equal("42", ribbon.cboJobs.SelectedItem.Tag.ToString());
            // The property holds the text "false", not a boolean.
            Assert.Equal("false", Excel.App.ActiveWorkbook.CustomDocumentProperties["IsDocSavedToUploadDocuments"].Value);
            // Every request the server saw is a line of Requests; the join must name group 42.
            Assert.Contains(server.Requests.ToString().Split('\n'), l => l.Contains("JoinGroup") && l.Contains("42"));
        }

        [Fact]
        public void AGeneratedReportOpensAsAJobsWorkbookWithTheJobsIdInItsNames()
        {
            MainRibbon ribbon = Globals.Ribbons.MainRibbon;
            // Fills the ribbon as a user would: jobs of valuer 1, scenarios of job 42, then
            // template 7.
            ribbon.shared.LoadJobs("1", 42);
            ribbon.shared.LoadScenarios(42);
            ribbon.cboTemplate.SelectedItem = ribbon.cboTemplate.Items.Single(i => i.Tag.ToString() == "7");
            // Joins are counted before and after, because opening the job earlier in the run may
            // already have joined group 42.
            Func<int> joins = () => server.Requests.ToString().Split('\n').Count(l => l.Contains("JoinGroup") && l.Contains("42"));
            int before = joins();

            // Under Mono LoadAndRenderFile fails before its first line (its catch names WPF's
            // MessageBox), so the report the click made is opened as that line opens it.
            Assert.Throws<FileNotFoundException>(() => ribbon.btnGenerateReport.PerformClick());
            // Opens the report the click produced, stored in Reports as "42-7-1.xlsx".
            RenderDataSetLoaderMin.LoadRenderFile(Path.Combine(Settings.RootDirectory, "Reports", "42-7-1.xlsx"));

            string[] names = Excel.App.ActiveWorkbook.Names.Cast<Name>().Select(n => n.Name).ToArray();
            Assert.Contains("AF.1.101.Valuations.42.PropertyAddress.Text", names);
            Assert.Contains("AF.7.110.so_Rent.0.Title.Text", names);
            // The opened report must cause exactly one more join of group 42.
            Excel.Eventually(() => joins() == before + 1, "the report's job group not joined");
        }

        [Fact]
        public void ASheetsIdPropertyIsSavedWithTheWorkbook()
        {
            Workbook job = Excel.OpenJob().Workbook;
            string copy = Path.Combine(Path.GetTempPath(), "Job42-" + Guid.NewGuid().ToString("N") + ".xlsx");

            // SaveCopyAs writes a copy and leaves the open workbook as it is.
            job.SaveCopyAs(copy);

            // A separate application reads the saved file, so the code name comes from disk and
            // not from the open workbook.
            Workbook saved = new ApplicationClass().OpenFile(copy);
            // Single also checks that the saved copy has exactly one sheet.
            Assert.Equal("Report", ThisAddIn.GetSheetCodeName(saved.Worksheets.Cast<Worksheet>().Single()));
        }

        [Fact]
        public void TheEditPanelLeavesAFieldThatIsNotUpdatableAsItIs()
        {
            WorkbookData data = Excel.OpenJob();
            FieldBase value = FieldFactory.GetField("EMarketValue", "42", "42");
            string shown = Excel.App.GetRange("Report!B2").Text;
            // As RunOpenDocument marks the fields of formula and write-back cells.
            value.IsUpdatable = false;
            data.EditorModel.CurField = value;

            // The commit is attempted even though the field is not updatable; the cell text must
            // stay as it was read above.
            data.EditPanelVM.EditorVM.CommitValue("1400000");

            Assert.True(data.EditPanelVM.EditorVM.IsReadOnly);
            Assert.Equal(shown, Excel.App.GetRange("Report!B2").Text);
        }

        [Fact]
        public void EditingBoundCellsSavesThemLocallyAndOnTheServer()
        {
            Excel.OpenJob();
            // With no toolbar write-back for the rent, only the edit's own save can store it.
            SqlCeHelper._ExecNonQuery("UPDATE Fields SET AllowWriteBackFromOfficeToolBar = 0 WHERE FieldID = 111");

            // B10 is rent 6's amount, whose field had write-back turned off above.
            Excel.App.TypeValue("Report!B10", "4500");
            Excel.App.TypeValue("Report!B1", "2 Side St");
            // B9 is rent 5's amount; "abc" is not a number and must not be saved, so rent 5 keeps
            // 48000.
            Excel.App.TypeValue("Report!B9", "abc");

            // Saves happen in the background, hence polling instead of reading once.
            Excel.Eventually(() => Excel.Stored("SELECT RentAmount FROM so_Rent WHERE RentID = 6").ToString() == "4500", "so_Rent 6 not saved");
            Excel.Eventually(() => Excel.Stored("SELECT PropertyAddress FROM Valuations WHERE JobID = 42").ToString() == "2 Side St", "address not saved");
            Assert.Equal("48000", Excel.Stored("SELECT RentAmount FROM so_Rent WHERE RentID = 5").ToString());
            // Both values must also reach the server's uploaded table files.
            Excel.Eventually(() => Uploaded("so_Rent").Contains("4500") && Uploaded("Valuations").Contains("2 Side St"), "not uploaded");
        }

        [Fact]
        public void ActivatingAJobsWindowSetsUpTheRibbonForItsJob()
        {
            string job = ((dynamic)Excel.OpenJob().Workbook).Name;
            MainRibbon ribbon = Globals.Ribbons.MainRibbon;
            // The template is not a job workbook, so opening it hides the tools group.
            Excel.App.OpenFile(Path.Combine(Excel.Example, "Templates/Residential.xlsx"));
            Assert.False(ribbon.grpTools.Visible);
            // Moving the job selection away means activation has to set job 42 again.
            ribbon.cboJobs.SelectedItemIndex = 1;

            Excel.App.ActivateWorkbook(job);

            Assert.Equal("42", ribbon.cboJobs.SelectedItem.Tag.ToString());
            Assert.Equal("1", ribbon.cboScenarios.SelectedItem.Tag.ToString());
            Assert.True(ribbon.grpTools.Visible && ribbon.btnGenerateReport.Enabled);
        }

        [Fact]
        public void AHubUpdateWritesTheFieldsCellsAndAStatusUpdateTheRibbon()
        {
            Excel.OpenJob();
            // A second client in group 42 acts as another user of the job.
            var other = new BusClient();
            other.SetupConnection(Settings.GetSetting("OfficeHub URL"), SyncTests.Hash);
            other.JoinGroup("42");
            try
            {
                // Rent 5's RentAmount becomes 51000, which Report!B9 must show formatted as
                // "51,000".
                other.SendValues("42", "so_Rent", "5", "RentAmount", "Amount", "Currency", "51000");
                Excel.Eventually(() => Excel.App.GetRange("Report!B9").Text == "51,000", "cell not written");

                // A status update has no cell; it is checked in the local database instead.
                other.SendValues("42", "Valuations", "42", "StatusID", "Status", "Number", "2");
                Excel.Eventually(() => Excel.Stored("SELECT StatusID FROM Valuations WHERE JobID = 42").ToString() == "2", "status not stored");
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving the extra connection
                // open.
                other.ForceCloseConnection(true);
            }
        }

        [Fact]
        public void AJobStatusIsSentToTheOtherClientsOfTheJob()
        {
            var other = new Listener();
            other.SetupConnection(Settings.GetSetting("OfficeHub URL"), SyncTests.Hash);
            other.JoinGroup("42");
            try
            {
                Excel.AddIn.UpdateJobStatus(42, 3);

                // Wait returns false after SyncTests.Wait, so a missing message fails the test
                // instead of blocking it.
                Assert.True(other.Got.Task.Wait(SyncTests.Wait), "no status");
                Assert.Equal(("StatusID", "3"), (other.Got.Task.Result.FieldName, other.Got.Task.Result.Value));
            }
            finally
            {
                other.ForceCloseConnection(true);
            }
        }

        /// <summary>
        /// Records the first values update it receives.
        /// </summary>
        private class Listener : BusClient
        {
            public readonly System.Threading.Tasks.TaskCompletionSource<UpdateValueData> Got = new System.Threading.Tasks.TaskCompletionSource<UpdateValueData>();

            /// <summary>
            /// TrySetResult keeps only the first update; later ones are ignored instead of
            /// throwing.
            /// </summary>
            public override void ValuesUpdated(UpdateValueData data) => Got.TrySetResult(data);
        }

        /// <summary>
        /// Reads the add-in's private hub client.
        /// </summary>
        private static BusClient Client => (BusClient)typeof(ThisAddIn).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Excel.AddIn);

        [Fact]
        public void PanelMessagesWriteTheFieldsCellsAndSwitchTheHubConnection()
        {
            Excel.OpenJob();
            FieldBase value = FieldFactory.GetField("EMarketValue", "42", "42");
            value.Value = "1400000";

            EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(value);
            // The published value is written to its cell and shown formatted: 1400000 appears as
            // "1,400,000".
            Assert.Equal("1,400,000", Excel.App.GetRange("Report!B2").Text);
            FieldBase final = FieldFactory.GetField("FinalValueAdopted", "42", "42");
            final.Value = "1000000";
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(final);
            // B5 is a formula cell, so its formula survives the published value of 1000000.
            Assert.Equal("=B2*0.98", Excel.App.GetRange("Report!B5").Formula);

            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(false);
            // A false reconnect message disconnects the client and a true one connects it again.
            Assert.False(Client.IsConnected);
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(true);
            Assert.True(Client.IsConnected);
        }

        [Fact]
        public void AFieldFindsAndSelectsItsCellsAndACellGivesItsFieldsTag()
        {
            Excel.OpenJob();
            FieldBase rent = FieldFactory.GetField("RentalMarketValue", "42", "42");

            // Single also checks that the field has exactly one cell.
            Range cell = Excel.AddIn.GetCellsByField(rent).Single();
            Assert.Equal("$B$6", cell.Address[true, true, XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);
            // "6" is the second token of B6's name, the control id OpenJob registered.
            Excel.AddIn.SelectCellWithNameId("6");
            Assert.True(cell.Equals(Excel.App.ActiveCell));
            Assert.Equal("AF.6.108.Valuations.42.RentalMarketValue.Currency", Excel.AddIn.GetAFTagFromRange(cell));
            // A cell without a tagged name gives an empty tag.
            Assert.Equal("", Excel.AddIn.GetAFTagFromRange(Excel.App.GetRange("Report!D3")));
        }

        [Fact]
        public void TheLegacyQAWindowListsTheJobsChecks()
        {
            Excel.OpenJob();

            Excel.AddIn.SwitchToLegacyQA();

            // The window's title carries the job id; Single also fails if there is not exactly one
            // such form.
            System.Windows.Forms.Form form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Single(f => f.Text == "QA - 42");
            // Each row becomes the first and third subitem texts joined by a space, such as
            // "EMarketValue Failed".
            var rows = ((System.Windows.Forms.ListView)form.Controls[0]).Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[2].Text).ToList();
            // The form is closed before the assertions, so a failure leaves no window for later
            // tests.
            form.Close();
            Assert.Contains("EMarketValue Failed", rows);
            Assert.Contains("PropertyAddress Passed", rows);
        }

        [Fact]
        public void ANumberIsSavedInWordsToItsCompanionFieldAndShown()
        {
            Excel.OpenJob();

            // Wait blocks until both the save and the cell write have finished.
            Excel.AddIn.ProcessInWords("EMarketValue", Excel.App.ActiveWorkbook, "1300000").Wait();

            Assert.Equal("one million three hundred thousand", Excel.Stored("SELECT MarketValueInWords FROM Valuations WHERE JobID = 42"));
            Assert.Equal("one million three hundred thousand", Excel.App.GetRange("Report!B3").Text);
        }

        [Fact]
        public void OfflineEditsAreSavedOnlyForFieldsWrittenBackFromTheToolbar()
        {
            Excel.OpenJob();
            // Field 110 (rent title) loses toolbar write-back and field 101 (address) becomes
            // read-only before going offline.
            SqlCeHelper._ExecNonQuery("UPDATE Fields SET AllowWriteBackFromOfficeToolBar = 0 WHERE FieldID = 110");
            SqlCeHelper._ExecNonQuery("UPDATE Fields SET ReadOnly = 1 WHERE FieldID = 101");
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(false);
            try
            {
                Excel.App.TypeValue("Report!B10", "4500");
                Excel.App.TypeValue("Report!A10", "Garage");
                Excel.App.TypeValue("Report!B4", "46000");
                Excel.App.TypeValue("Report!B1", "2 Side St");
            }
            finally
            {
                // Reconnecting in finally keeps later tests connected even when typing fails.
                EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(true);
            }

            // Rent amount's field still allows write-back, so its offline edit is saved.
            Assert.Equal("4500", Excel.Stored("SELECT RentAmount FROM so_Rent WHERE RentID = 6").ToString());
            // The title field lost write-back, so "Garage" is not saved and the demo title
            // remains.
            Assert.Equal("Parking", Excel.Stored("SELECT Title FROM so_Rent WHERE RentID = 6"));
            // The read-only address keeps its demo value despite the typed "2 Side St".
            Assert.Equal("1 Main St", Excel.Stored("SELECT PropertyAddress FROM Valuations WHERE JobID = 42"));
            // The B4 entry must leave ValuationDate at its demo value.
            Assert.StartsWith("2025-12-09", Excel.Stored("SELECT ValuationDate FROM Valuations WHERE JobID = 42").ToString());
        }

        [Fact]
        public void TheLocalValuesFillTheNamedRangesTableAndTheJobsWorkbookIsActivated()
        {
            Workbook job = Excel.OpenJob().Workbook;
            // Opening the template makes it the active workbook.
            Excel.App.OpenFile(Path.Combine(Excel.Example, "Templates/Residential.xlsx"));
            var table = new System.Data.DataTable();
            // The table needs these columns before it is filled.
            foreach (string column in new[] { "Id", "FieldID", "RangeName", "RangeValue", "SheetName", "CellLocation", "ExactCell" })
                table.Columns.Add(column);

            // Named ranges get values from the local database tables of job 42, not from the
            // cells.
            RenderDataSetLoaderMin.PopulateTableWithNamedRanges(job, Excel.AddIn.GetValuationsTablesFromLocalDb(42), ref table);

            var values = table.Rows.Cast<DataRow>().ToDictionary(r => r["RangeName"].ToString(), r => r["RangeValue"].ToString());
            Assert.Equal("1 Main St", values["AF.1.101.Valuations.42.PropertyAddress.Text"]);
            Assert.Equal("52000", values["AF.6.108.Valuations.42.RentalMarketValue.Currency"]);
            // True for an open job 42 workbook, which becomes active; the next line proves it by
            // reading JobID from the active workbook.
            Assert.True(Excel.AddIn.ActiveOpenedDocument(42));
            Assert.Equal("42", DocumentHelper.ReadDocumentProperty(Excel.App.ActiveWorkbook, "JobID"));
            // No open workbook belongs to job 43.
            Assert.False(Excel.AddIn.ActiveOpenedDocument(43));
        }

        [Fact]
        public void EditingARecordsTitleRenamesItsTabInTheTree()
        {
            WorkbookData data = Excel.OpenJob();

            // A9 is rent 5's title; its tab node has name id "5".
            Excel.App.TypeValue("Report!A9", "Shop rent");

            Assert.Equal("Shop rent", data.TreePanelViewModel.FindNodeByNameID(data.TreePanelViewModel.RootNode, "5", true).Label);
        }

        [Fact]
        public void RecordsAndValuesGoStraightToTheService()
        {
            DataSet rent = SqlCeHelper._ExecDataSet("SELECT * FROM so_Rent WHERE RentID = 5");
            // "A" marks the copied row as a new record.
            rent.Tables[0].Rows[0]["_Record_Action"] = "A";

            int first = Convert.ToInt32(ThisAddIn.AddRecord(rent).Tables[0].Rows[0]["NewKey"]);
            int second = Convert.ToInt32(ThisAddIn.AddRecord(rent).Tables[0].Rows[0]["NewKey"]);
            // Two adds of the same row get consecutive new keys.
            Assert.Equal(first + 1, second);

            DataSet job = Excel.AddIn.GetValuationsTablesFromLocalDb(42);
            // Only Valuations and Valuations2 have exactly one row for job 42.
            Assert.Equal(new[] { "Valuations", "Valuations2" }, job.Tables.Cast<DataTable>().Where(t => t.Rows.Count == 1).Select(t => t.TableName).ToArray());
            job.Tables["Valuations2"].Rows[0]["RentalMarketValue"] = 53000;
            // The change to Valuations2 must be sent and appear in the server's uploaded file.
            Assert.NotEmpty(ThisAddIn.InstantUpdate(job));
            Assert.Contains("53000", Uploaded("Valuations2"));
        }

        [Fact]
        public void ACompletedJobsWorkbookIsUploadedAndClosed()
        {
            WorkbookData data = Excel.OpenJob();

            // Status 3 completes the job, which uploads the workbook, closes it and leaves the
            // group.
            Globals.Ribbons.MainRibbon.shared.JobStatusChanged("42", 3);

            Assert.DoesNotContain(data.Workbook, Excel.App.Workbooks.Cast<Workbook>());
            Assert.False(Excel.Books.ContainsKey("42-7"));
            // The upload's files start with job, template and "1" joined by underscores.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.Data, "subreports"), "42_7_1_*"));
            Assert.Contains(server.Requests.ToString().Split('\n'), l => l.Contains("LeaveGroup"));
        }

        [Fact]
        public void AnEditedChunkIsRenderedAndSentToTheHub()
        {
            Excel.OpenJob();

            // B6 is the rental value, which the open job's chunk data covers.
            Excel.App.TypeValue("Report!B6", "53000");

            Excel.Eventually(() => server.Requests.ToString().Contains("UpdateRenderRanges"), "no chunk sent");
            // The QA button's label counts what was sent.
            Excel.Eventually(() => Globals.Ribbons.MainRibbon.btnQASent.Label.StartsWith("Sent "), "not counted");
        }

        /// <summary>
        /// Finds a private instance method by the runtime types of the arguments, so no argument
        /// may be null; no arguments selects the parameterless overload.
        /// </summary>
        private static object Call(string method, params object[] args) =>
            typeof(ThisAddIn).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(Excel.AddIn, args);

        [Fact]
        public void SelectingACellPutsItsFieldInTheEditorAndAnyOtherNameClearsIt()
        {
            WorkbookData data = Excel.OpenJob();
            // "Notes" is an ordinary name that AFTag does not accept.
            Excel.App.GetRange("Report!D3").Name = "Notes";

            // Under Mono the selection handler stops at Dispatcher.Invoke, so its call is made here.
            Call("SelectionChangedEvent", Excel.App.GetRange("Report!B2"), "42", "7");
            Assert.Equal("EMarketValue", data.EditorModel.CurField.FieldName);
            Call("SelectionChangedEvent", Excel.App.GetRange("Report!D3"), "42", "7");
            // Selecting a cell with a non-tag name clears the current field.
            Assert.Null(data.EditorModel.CurField);
        }

        [Fact]
        public void ARecalculationSendsTheNewValuesOfTheFormulaCellsOfEverySheet()
        {
            WorkbookData data = Excel.OpenJob(Excel.JobWithRentalSheet());
            Excel.App.TypeValue("Report!B2", "1500000");

            // Under Mono the recalculation stops at Dispatcher.Invoke, so the sheets it queues and
            // its call are given here.
            var pending = (Dictionary<Workbook, List<Worksheet>>)typeof(ThisAddIn).GetField("WorksheetsToProcess", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Excel.AddIn);
            // Every sheet is queued, so the Rental sheet's formula cell is processed with Report.
            pending[data.Workbook] = data.Workbook.Worksheets.Cast<Worksheet>().ToList();
            Call("CurrentExcelDoc_SheetCalculate");

            // B5 is =B2*0.98, so 1500000 * 0.98 = 1470000.
            Assert.Equal("1470000", Excel.Stored("SELECT FinalValueAdopted FROM Valuations WHERE JobID = 42").ToString());
            // Rental!B1 is =Report!B2/25, so 1500000 / 25 = 60000 goes to Valuations2.
            Assert.Equal("60000", Excel.Stored("SELECT RentalMarketValue FROM Valuations2 WHERE JobID = 42").ToString());
        }

        [Fact]
        public void TheChartsOfASheetThatIsNotActiveAreKnownByTheirOwnNames()
        {
            WorkbookData data = Excel.OpenJob(Excel.JobWithRentalSheet());

            Assert.Contains("Chart 1", data.ExcelChunkAndChartValues.Keys);
            // The chart is found by its own name even with an empty list of charts passed in.
            Assert.Contains("Chart 1", Excel.AddIn.GetChartValues(data.Workbook, new List<Chart>()).Keys);
        }

        [Fact]
        public void DeletingARecordsRowDropsItsNamesThoughAnotherNameHasLostItsField()
        {
            WorkbookData data = Excel.OpenJob();
            // Another user deleted rent 5: the names of its cells find no field any more.
            SqlCeHelper._ExecNonQuery("DELETE FROM so_Rent WHERE RentID = 5");
            FieldFactory.ClearJob("42");

            // Row 10 holds rent 6, whose title name must be dropped despite rent 5's unresolved
            // names.
            Excel.App.GetRange("Report!A10").EntireRow.Delete();

            Assert.DoesNotContain("AF.9.110.so_Rent.6.Title.Text", data.NamedRangeValues.Keys);
        }

        [Fact]
        public void AChangedRangeTagsItsNamedFormulaCellsForWriteBack()
        {
            Excel.OpenJob();
            Range row = Excel.App.GetRange("Report!A5:B5");

            // The change handler is called directly with the row's sheet and range.
            Excel.AddIn.CurrentExcelDoc_SheetChange(row.Worksheet, row);

            // The formula cell B5 gets a comment naming its table and field for write-back.
            Assert.Equal("VPRightBack.Valuations.FinalValueAdopted", Excel.App.GetRange("Report!B5").Comment.Text());
        }

        [Fact]
        public void RightClickingARecordRowOffersToAddOrDeleteTheRecord()
        {
            WorkbookData data = Excel.OpenJob();
            Func<string[]> captions = () =>
            {
                // Command bar controls are numbered from 1.
                var controls = Excel.App.CommandBars["Cell"].Controls;
                return Enumerable.Range(1, controls.Count).Select(i => controls[i].Caption).ToArray();
            };

            Assert.True(Excel.App.RightClick("Report!A10"));
            // A record row puts both record commands first in the cell menu.
            Assert.Equal(new[] { "Add record", "Delete record" }, captions().Take(2));
            Assert.True(Excel.App.RightClick("Report!A2"));
            // A2 is not a record row, so no add command is offered.
            Assert.DoesNotContain("Add record", captions());

            // The record is gone from the local database already; its rows still go, and the
            // workbook's events come back on.
            SqlCeHelper._ExecNonQuery("DELETE FROM so_Rent WHERE RentID = 6");
            Excel.App.RightClick("Report!A10");
            // A Forms timer ticks through the message loop, which the modal dialog keeps running,
            // so it can answer the dialog that the delete opens.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Modal);
                if (form != null)
                {
                    timer.Stop();
                    // Setting DialogResult closes the modal form and confirms with OK.
                    form.DialogResult = System.Windows.Forms.DialogResult.OK;
                }
            };
            timer.Start();
            Assert.True(Excel.App.ClickCellMenu("Delete record"));
            // The record's row is gone even though its record was already deleted locally.
            Assert.Equal("", Excel.App.GetRange("Report!A10").Text);
            // The workbook's events must be switched back on after the delete.
            Assert.False(data.SkipEvents);
        }
    }
}
