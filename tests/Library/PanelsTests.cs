/*
 * Tests the data-entry tree, its QA marking and the ribbon lists against a local database that
 * PanelsDatabase seeds once for the class. Each tree test rebuilds job 42's tree from template 3
 * through Tree(), which first clears the job's cached fields, so every node's field is a fresh
 * object that FieldFactory.GetField then returns as the same instance. RecordingPlugin takes the
 * add-in's place and records each call it receives as text, so tests can assert which calls the
 * view models and MainRibbonShared made and in what order. Handlers subscribed on the shared
 * EventAggregator are removed in finally blocks so they don't outlive their test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.View;
using ElbeZo_Office_Plugin_Library.UI.ValidationRules;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Xunit;

namespace TalvaVex.Tests.Library
{
    /// <summary>Job 42's data-entry tree (template 3, leases with template 4 holding rents), QA rules, valuers, jobs, scenarios and statuses.</summary>
    public class PanelsDatabase : JobDatabase
    {
        /// <summary>
        /// Runs after the JobDatabase constructor and executes each statement on its own. Tab 2
        /// ties template 3 to sub-object 1 (leases keyed by JobID), and tab 3 ties template 4 to
        /// sub-object 2 (rents keyed by LeaseID), which is how a lease node gets a Rents child. The
        /// TabFields order 101, 103, 102 sets the order of the Property tab's children.
        /// </summary>
        public PanelsDatabase()
        {
            foreach (string sql in new[]
            {
                "INSERT INTO Fields (FieldID, [Table], TableName, FieldName, FriendlyFieldName, BaseDataType, DataType, MasterUserOnly) VALUES (107, 'SubjectLeases', 'LeaseCapture', 'TenantName', 'Tenant', 'Text', 'Text', 1)",
                "UPDATE LeaseCapture SET TenantName = 'Bakery' WHERE LeaseCaptureID = 9",
                "INSERT INTO so_Rent (RentID, JobID, LeaseID, Title, RentAmount) VALUES (7, 0, 9, 'Rent 3', 250)",
                "INSERT INTO SubObjects (SubObjectID, ChildTableName, ParentKeyColumnName, TitleFieldName) VALUES (1, 'LeaseCapture', 'JobID', 'Title')",
                "INSERT INTO SubObjects (SubObjectID, ChildTableName, ParentKeyColumnName, TitleFieldName) VALUES (2, 'so_Rent', 'LeaseID', 'Title')",
                "INSERT INTO Tabs (TabID, DataEntryTemplateID, DisplayName, DisplayPosition) VALUES (1, 3, 'Property', 1)",
                "INSERT INTO Tabs (TabID, DataEntryTemplateID, SubObjectID, DisplayName, DisplayPosition) VALUES (2, 3, 1, 'Leases', 2)",
                "INSERT INTO Tabs (TabID, DataEntryTemplateID, SubObjectID, DisplayName, DisplayPosition) VALUES (3, 4, 2, 'Rents', 1)",
                "INSERT INTO TabFields (TabID, FieldID, DisplayPosition) VALUES (1, 101, 1), (1, 103, 2), (1, 102, 3), (2, 107, 1), (3, 106, 1)",
                "INSERT INTO QARules (QARuleID, FieldID, Required) VALUES (1, 101, 1), (2, 107, 1)",
                "INSERT INTO QARules (QARuleID, FieldID, MinValue, MaxValue) VALUES (3, 103, 0, 1000000)",
                "INSERT INTO QARules (QARuleID, FieldID, MinValue, Message) VALUES (4, 106, 1, 'No rent')",
                "INSERT INTO Valuers (ValuerID, ValuerName) VALUES (2, 'Bob Valuer')",
                "INSERT INTO Valuations (JobID, ValuerID, JobName) VALUES (44, 2, 'Job 44')",
                "INSERT INTO Valuations (JobID, JobName) VALUES (45, 'Unassigned')",
                "INSERT INTO Scenarios (ScenarioID, JobID, ScenarioName) VALUES (1, 42, 'Base'), (2, 42, 'Alternative'), (3, 43, 'Other')",
                "INSERT INTO JobStatuses (StatusID, StatusName, DisplayPosition, CloseWorkbook, UploadWorkbook) VALUES (1, 'In progress', 1, 0, 0), (2, 'Submitted', 2, 1, 1)",
            })
                SqlCeHelper._ExecNonQuery(sql);
        }
    }

    /// <summary>The add-in's calls back, recorded.</summary>
    public class RecordingPlugin : IOfficePlugin
    {
        /// <summary>
        /// Each call from the code under test is appended as text, e.g. CheckQA(true) adds "qa
        /// True" and SelectCellWithNameId("3") adds "select 3".
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public System.Windows.Threading.Dispatcher Dispatcher => null;
        /// <summary>
        /// Members the tests don't expect to be used throw NotSupportedException, so an unexpected
        /// call fails the test.
        /// </summary>
        public CustomTaskPaneCollection GetCustomTaskPanes() => throw new NotSupportedException();
        public float GetDisplayScaleFactor(dynamic window) => 1;
        public void SetStatusBar(string status) => Calls.Add("status " + status);
        public MainRibbonShared GetMainRibbonShared() => throw new NotSupportedException();
        public void ClearOrphanedPanes() => Calls.Add("clear");
        public void SelectCellWithNameId(string id) => Calls.Add("select " + id);
        public string AddField(FieldBase field) => throw new NotSupportedException();
        public void CheckQA(bool sync) => Calls.Add("qa " + sync);
        public void SwitchToLegacyQA() => Calls.Add("legacy");
        public bool ActiveOpenedDocument(int currentJob)
        {
            Calls.Add("activate " + currentJob);
            return false;
        }

        public void LoadAndRenderFile(string filename) => Calls.Add("render " + filename);
        public void UpdateJobStatus(int jobId, int statusId) => Calls.Add("status " + jobId + " " + statusId);
        public void SyncJobAfterStatusChanged(int jobId, bool shouldUpload) => Calls.Add("sync " + jobId + " " + shouldUpload);
    }

    /// <summary>
    /// Being in the LocalDatabase collection makes xUnit run these tests one at a time with the
    /// collection's other classes, and IClassFixture builds one PanelsDatabase before the first
    /// test here.
    /// </summary>
    [Collection("LocalDatabase")]
    public class PanelsTests : IClassFixture<PanelsDatabase>
    {
        /// <summary>
        /// Clearing job 42's cached fields before the build keeps controls or values that earlier
        /// tests gave those fields out of the new tree.
        /// </summary>
        private static TreePanelViewModel Tree()
        {
            FieldFactory.ClearJob("42");
            return new TreeBuilder("42").BuildTree(3);
        }

        private static string[] Labels(TreeNodeViewModel node) => node.Children.Select(c => c.Label).ToArray();

        [Fact]
        public void TreeHoldsTabsFieldsAndRecordsFoundByKeyOrId()
        {
            TreePanelViewModel vm = Tree();
            Assert.Equal(new[] { "Property", "Leases" }, Labels(vm.RootNode));
            Assert.Equal(new[] { "PropertyAddress", "EMarketValue", "ValuationDate" }, Labels(vm.RootNode.Children[0]));
            // A field ID joins the field number and the record key: field 101 on job 42 is
            // "10142", and the tree node holds that same instance.
            Assert.Same(FieldFactory.GetField("10142", "42"), vm.RootNode.Children[0].Children[0].Field);

            // FindNodeByNameID matches a record key by default; lease 9 sits under the Leases tab,
            // with its Tenant field from tab 2 and a Rents node from template 4's tab.
            TreeNodeViewModel lease = vm.FindNodeByNameID(vm.RootNode, "9");
            Assert.Equal("Shop 1", lease.Label);
            Assert.Same(vm.RootNode.Children[1], lease.Parent);
            Assert.Equal(new[] { "Tenant", "Rents" }, Labels(lease));
            Assert.Equal("Bakery", lease.Children[0].Field.Value);
            Assert.Equal(new[] { "Rent", "Rent 2", "Rent 3" }, Labels(lease.Children[1]));
            FieldBase rent3 = vm.FindNodeByNameID(vm.RootNode, "7").Children.Single().Field;
            // Field 106 on rent 7 gets ID "1067", key "7" and the RentAmount value 250 that the
            // fixture inserted.
            Assert.Equal(new[] { "1067", "7", "250" }, new[] { rent3.ID, rent3.KeyId, rent3.Value });
            // With false the lookup matches a tab ID instead, so "2" finds the Leases tab rather
            // than any record with key 2.
            Assert.Same(vm.RootNode.Children[1], vm.FindNodeByNameID(vm.RootNode, "2", false));

            // Removing rent 6 drops it from both the view-model children and the underlying Node's
            // children, and later searches no longer find it.
            vm.RemoveNode("6", true);
            Assert.Equal(new[] { "Rent", "Rent 3" }, Labels(lease.Children[1]));
            Assert.Equal(2, lease.Children[1].Node.Children.Count);
            Assert.Null(vm.FindNodeByNameID(vm.RootNode, "6"));
        }

        [Fact]
        public void FieldQueryOfSubObjectLeavesOutMasterUserFieldsForOthers()
        {
            var builder = new TreeBuilder("42");
            // GetUserType reports a master user here, while CreateFieldQuery's third argument
            // decides whether master-only fields are listed: true returns TenantName (field 107,
            // MasterUserOnly 1), false returns no rows for sub-object 1 on template 3.
            Assert.Equal("IsMasterUser", builder.GetUserType());
            Assert.Equal("TenantName", LookupHelper.GetTableFromQuery(builder.CreateFieldQuery("1", 3, true, false), "t").Rows.Cast<System.Data.DataRow>().Single()["FieldName"]);
            Assert.Empty(LookupHelper.GetTableFromQuery(builder.CreateFieldQuery("1", 3, false, false), "t").Rows);
            // Sub-object 2 on template 4 yields RentAmount, which has no master-only flag.
            Assert.Equal("RentAmount", LookupHelper.GetTableFromQuery(builder.CreateFieldQuery("2", 4, false, false), "t").Rows[0]["FieldName"]);
        }

        [Fact]
        public void SelectingNodesTellsTheAddInWhatArrowKeysMoveAlong()
        {
            TreePanelViewModel vm = Tree();
            var plugin = new RecordingPlugin();
            vm.Plugin = plugin;
            vm.TreePanelModel = new TreePanelModelExcel("42");
            var selected = new List<string>();
            Action<FieldBase> empty = f => selected.Add("empty " + f?.FieldName), nonEmpty = f => selected.Add("field " + f.FieldName);
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Subscribe(empty);
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Subscribe(nonEmpty);
            try
            {
                TreeNodeViewModel property = vm.RootNode.Children[0], address = property.Children[0];
                // Giving the address field a control with ID 3 makes its node the only used one in
                // the Property tab.
                address.Field.AddControl("3");
                Assert.Equal(new[] { true, false, false }, property.Children.Select(c => c.NodeUsed));

                // Selecting a field node publishes NonEmptyFieldSelectedMessage and asks the
                // add-in to select cell 3; selecting the tab node then publishes
                // EmptyFieldSelectedMessage with a null field, logged as "empty ", and deselects
                // the address.
                vm.SelectionChanged(address);
                Assert.Same(address, vm.RootNode.FindSelected());
                vm.SelectionChanged(property);
                Assert.Same(property, vm.RootNode.FindSelected());
                Assert.False(address.IsSelected);
                Assert.Equal(new[] { "field PropertyAddress", "empty " }, selected);
                Assert.Equal(new[] { "select 3" }, plugin.Calls);

                // Setting the model's current control ID selects the matching node without
                // publishing another message, so the count stays at two.
                vm.TreePanelModel.CurControlId = "3";
                Assert.Same(address, vm.RootNode.FindSelected());
                Assert.Equal(2, selected.Count);
                vm.SetClearTreeSelection();
                Assert.Null(vm.RootNode.FindSelected());
            }
            finally
            {
                // EventAggregator.ev is reached through the type itself, so handlers left
                // subscribed would keep firing in later tests.
                EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Unsubscribe(empty);
                EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Unsubscribe(nonEmpty);
            }
        }

        [Fact]
        public void QAListChecksTheTreesFieldsAndMarksTheirNodes()
        {
            TreePanelViewModel vm = Tree();
            // With false only failing checks are listed: EMarketValue on job 42 is 1250000,
            // outside rule 3's range of 0 to 1000000, and rent 6's RentAmount fails rule 4
            // (minimum 1) and carries that rule's message.
            var qa = new ComplianceCheckVMExcel(42, false, vm);
            qa.ListErrors(42).Wait();
            Assert.True(qa.LoadSuccessfully);
            Assert.Equal(new[] { "EMarketValue 42", "RentAmount 6" }, qa.CheckList.Select(c => c.Field.FieldName + " " + c.Field.KeyId).OrderBy(s => s));
            Assert.Equal("No rent", qa.CheckList.Single(c => c.Field.KeyId == "6").Message);

            // With true passing checks are listed too: six in all, four of them passed.
            var all = new ComplianceCheckVMExcel(42, true, vm);
            all.ListErrors(42).Wait();
            Assert.Equal(6, all.CheckList.Count());
            Assert.Equal(4, all.CheckList.Count(c => c.Passed));

            // ShouldChangeTab lets CheckConflictsQA move the selection to the failing EMarketValue
            // node; QACount sums failures upward, giving two at the root and one on the Property
            // tab, and a passing node's message stays empty.
            vm.ShouldChangeTab = true;
            vm.CheckConflictsQA(all.CheckList.ToList(), 42);
            Assert.Equal(2, vm.RootNode.QACount);
            Assert.Equal(1, vm.RootNode.Children[0].QACount);
            TreeNodeViewModel value = vm.RootNode.Children[0].Children[1];
            Assert.Equal("EMarketValue (1250000): within 0..1000000", value.QAMessage);
            Assert.Same(value, vm.RootNode.FindSelected());
            Assert.Equal("", vm.RootNode.Children[0].Children[0].QAMessage);
        }

        [Fact]
        public void RibbonListsComeFromTheDatabase()
        {
            // Building MainRibbonShared fills every drop-down and the status menu from the
            // database at once, before any Load call.
            var factory = new RibbonFactory();
            var plugin = new RecordingPlugin();
            RibbonDropDown valuers = factory.CreateRibbonDropDown(), jobs = factory.CreateRibbonDropDown(), templates = factory.CreateRibbonDropDown(), scenarios = factory.CreateRibbonDropDown();
            RibbonMenu status = factory.CreateRibbonMenu();
            var shared = new MainRibbonShared(plugin, factory, valuers, jobs, templates, scenarios, status, factory.CreateRibbonButton(), factory.CreateRibbonToggleButton(),
                factory.CreateRibbonButton(), factory.CreateRibbonButton(), factory.CreateRibbonButton(), factory.CreateRibbonButton());
            string[] Tags(RibbonDropDown d) => d.Items.Select(i => i.Tag.ToString()).ToArray();

            Assert.Equal(new[] { "Ann Valuer", "Bob Valuer" }, valuers.Items.Select(i => i.Label));
            Assert.Equal(new[] { "1", "2" }, Tags(valuers));
            Assert.Equal(new[] { "42", "43" }, Tags(jobs));
            Assert.Equal(new[] { "1", "2" }, Tags(scenarios));
            // Templates list a "0" item before template 7, and the constructor selects index 1,
            // template 7.
            Assert.Equal(new[] { "0", "7" }, Tags(templates));
            Assert.Equal(1, templates.SelectedItemIndex);
            Assert.Equal(new[] { "In progress", "Submitted" }, status.Items.Select(i => i.Label));

            // LoadJobs lists one valuer's jobs and selects the given job ID; valuer 2 has only job
            // 44, and an empty valuer with job 0 lists the unassigned job 45.
            shared.LoadJobs("1", 43);
            Assert.Equal("43", jobs.SelectedItem.Tag);
            shared.LoadJobs("2");
            Assert.Equal(new[] { "44" }, Tags(jobs));
            shared.LoadJobs("", 0);
            Assert.Equal(new[] { "45" }, Tags(jobs));
            // Scenarios are filtered by job, so job 43 shows only scenario 3.
            shared.LoadScenarios(43);
            Assert.Equal(new[] { "3" }, Tags(scenarios));

            shared.LoadJobs("1");
            // Status 2 is saved to job 42's Valuations row, ticks the second menu toggle and,
            // because its UploadWorkbook is 1, leads to SyncJobAfterStatusChanged(42, true); the
            // scalar must come back as a long for the boxed comparison to pass.
            shared.JobStatusChanged("42", 2);
            Assert.Equal(2L, SqlCeHelper._ExecScalar("SELECT StatusID FROM Valuations WHERE JobID = 42"));
            Assert.Equal(new[] { false, true }, status.Items.Select(i => ((RibbonToggleButton)i).Checked));
            Assert.Equal(new[] { "sync 42 True" }, plugin.Calls);
            // Status 1 has CloseWorkbook and UploadWorkbook both 0, and the add-in receives no
            // call.
            shared.JobStatusChanged("43", 1);
            Assert.Single(plugin.Calls);
            // LoadAll and Shutdown are only run to completion; an exception from either fails the
            // test.
            shared.LoadAll();
            shared.Shutdown();
        }
    }
}
