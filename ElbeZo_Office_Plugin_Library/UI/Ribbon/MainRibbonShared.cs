/*
 * Drives the add-in's ribbon from the local SQL CE database: drop-downs for valuers, jobs,
 * templates and scenarios, a status menu of toggle buttons, and buttons for reports, QA, the
 * panels and online mode. The constructor subscribes the handlers and fills every list through
 * LoadAll; Shutdown removes the same subscriptions, including those of the status buttons made
 * while running. Selection flows downward: a valuer sets the job list, a job sets its scenarios,
 * its template and its checked status, and a job the user picks is also opened through the plugin.
 * Ids travel as the items' Tag text and are read back with SelectedTag and SelectedId.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Properties;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using ElbeZo_Office_Plugin_Library.UI.ValidationRules;
using Microsoft.Office.Tools.Ribbon;

namespace ElbeZo_Office_Plugin_Library.UI.Ribbon
{
    /// <summary>
    /// The logic of the add-in's ribbon, filled from the local database. Items and status
    /// buttons carry their ids as text in Tag; the templates start with a "select" item (Tag "0").
    /// </summary>
    public class MainRibbonShared
    {
        private readonly IOfficePlugin plugin;
        private readonly RibbonFactory factory;
        private readonly RibbonDropDown cboValuers, cboJobs, cboTemplate, cboScenarios;
        private readonly RibbonMenu menuStatus;
        private readonly RibbonButton btnGenerateReport, btnShowHide, btnOnline, btnQASent, btnQAReceive;
        private readonly RibbonToggleButton btnQA;
        private int sentCount, receivedCount;

        public MainRibbonShared(IOfficePlugin plugin, RibbonFactory factory, RibbonDropDown cboValuers, RibbonDropDown cboJobs,
            RibbonDropDown cboTemplate, RibbonDropDown cboScenarios, RibbonMenu menuStatus, RibbonButton btnGenerateReport,
            RibbonToggleButton btnQA, RibbonButton btnShowHide, RibbonButton btnOnline, RibbonButton btnQASent, RibbonButton btnQAReceive)
        {
            this.plugin = plugin;
            this.factory = factory;
            this.cboValuers = cboValuers;
            this.cboJobs = cboJobs;
            this.cboTemplate = cboTemplate;
            this.cboScenarios = cboScenarios;
            this.menuStatus = menuStatus;
            this.btnGenerateReport = btnGenerateReport;
            this.btnQA = btnQA;
            this.btnShowHide = btnShowHide;
            this.btnOnline = btnOnline;
            this.btnQASent = btnQASent;
            this.btnQAReceive = btnQAReceive;
            cboValuers.SelectionChanged += ValuerSelected;
            cboJobs.SelectionChanged += JobSelected;
            btnGenerateReport.Click += GenerateReport;
            btnQA.Click += QAClicked;
            btnShowHide.Click += ShowHideClicked;
            btnOnline.Click += OnlineClicked;
            // Runs after every control is stored, since it reads and fills them all; InitialJobId
            // is still 0 at this point, so the first job is selected.
            LoadAll();
        }

        /// <summary>
        /// Starts online; OnlineClicked toggles it.
        /// </summary>
        public bool Online { get; set; } = true;

        public bool HidePanels { get; set; }
        public int InitialJobId { get; set; }
        public bool HasUpdates
        {
            // Read from BackgroundUpdate on each access; nothing is cached here.
            get { return BackgroundUpdate.HasUpdates; }
        }

        public RibbonButton BtnShowHide
        {
            get { return btnShowHide; }
        }

        public string LoginUserType
        {
            // Queries the Credentials table on each access.
            get { return CredentialModel.UserType(); }
        }

        /// <summary>Fills every list again, keeping the selected valuer and template; InitialJobId is selected when listed.</summary>
        public void LoadAll()
        {
            // The valuer list has no "select" item; the current valuer stays selected while it is
            // still listed.
            Fill(cboValuers, "SELECT ValuerID, ValuerName FROM Valuers ORDER BY ValuerName, ValuerID", null, SelectedTag(cboValuers));
            Fill(cboTemplate, "SELECT ReportTemplateID, TemplateName FROM ReportTemplates ORDER BY TemplateName, ReportTemplateID",
                TextHelper.GetTranslatedTextIfCan("LBLSELECTTEMPLATE", "Select a template"), SelectedTag(cboTemplate));
            // The old buttons are unsubscribed before the menu is cleared, so discarded buttons
            // keep no handler on this object.
            UnsubscribeStatusButtons(menuStatus);
            menuStatus.Items.Clear();
            foreach (DataRow row in SqlCeHelper.ExecDataSet(
                "SELECT StatusID, StatusName FROM JobStatuses ORDER BY DisplayPosition, StatusID").Tables[0].Rows)
            {
                RibbonToggleButton button = factory.CreateRibbonToggleButton();
                button.Label = row["StatusName"].ToString();
                // The StatusID as text; CheckStatus compares against it and StatusClicked parses
                // it.
                button.Tag = row["StatusID"].ToString();
                button.Click += StatusClicked;
                menuStatus.Items.Add(button);
            }
            // With no valuer selected, "" lists the jobs that have no valuer.
            LoadJobs(SelectedTag(cboValuers) ?? "", InitialJobId);
            // With an empty job list no job row is found, so ShowJob clears the scenarios and
            // unchecks the statuses.
            ShowJob(SelectedId(cboJobs));
        }

        /// <summary>
        /// The jobs of the valuer ("" for jobs without valuer); selectedJobId is selected when
        /// listed, else the first job.
        /// </summary>
        public void LoadJobs(string valuerId, int selectedJobId = 0)
        {
            // Only the valuer condition changes; for "" the @valuer parameter is still passed but
            // not used.
            string sql = "SELECT JobID, JobName FROM Valuations WHERE "
                + (string.IsNullOrEmpty(valuerId) ? "ValuerID IS NULL" : "ValuerID = @valuer") + " ORDER BY JobID";
            // A selectedJobId of 0 or less passes no tag, so the first job is selected.
            Fill(cboJobs, sql, null, selectedJobId > 0 ? selectedJobId.ToString() : null, SqlCeHelper.Param("@valuer", valuerId));
        }

        public void LoadScenarios(int jobId)
        {
            // No "select" item here: a job without scenarios leaves the list empty, and
            // GenerateReport then passes scenario 0.
            Fill(cboScenarios, "SELECT ScenarioID, ScenarioName FROM Scenarios WHERE JobID = @job ORDER BY ScenarioID", null, null,
                SqlCeHelper.Param("@job", jobId));
        }

        public void RenameLabels()
        {
            cboValuers.Label = TextHelper.GetTranslatedTextIfCan("LBLVALUER", "Valuer");
            cboJobs.Label = TextHelper.GetTranslatedTextIfCan("LBLJOB", "Job");
            cboTemplate.Label = TextHelper.GetTranslatedTextIfCan("LBLTEMPLATE", "Template");
            cboScenarios.Label = TextHelper.GetTranslatedTextIfCan("LBLSCENARIO", "Scenario");
            menuStatus.Label = TextHelper.GetTranslatedTextIfCan("LBLSTATUS", "Status");
            btnGenerateReport.Label = TextHelper.GetTranslatedTextIfCan("LBLGENERATEREPORT", Resources.TextGenerateReport);
            btnQA.Label = TextHelper.GetTranslatedTextIfCan("LBLQA", "QA");
            btnShowHide.Label = TextHelper.GetTranslatedTextIfCan("LBLSHOWHIDE", "Show/Hide panels");
            // This label comes from resources and does not go through the translation lookup.
            btnOnline.Label = Online ? Resources.TextOnline : Resources.TextOffline;
        }

        /// <summary>
        /// Stores the job's new status, checks it in the menu, and lets the add-in close (and
        /// upload) the job's workbook when the status says so.
        /// </summary>
        public void JobStatusChanged(string jobId, int statusId)
        {
            // The status is stored whichever job the ribbon shows; the menu changes only when it
            // is this job.
            SqlCeHelper.ExecNonQuery("UPDATE Valuations SET StatusID = @status WHERE JobID = @job", SqlCeHelper.Param("@status", statusId),
                SqlCeHelper.Param("@job", jobId));
            // Both ids are compared as text, e.g. "12" against "12".
            if (SelectedTag(cboJobs) == jobId)
            {
                CheckStatus(statusId);
            }
            object[] status = SqlCeHelper.ReadOne("SELECT CloseWorkbook, UploadWorkbook FROM JobStatuses WHERE StatusID = @status",
                SqlCeHelper.Param("@status", statusId));
            // A status with no row or with CloseWorkbook false stops here; UploadWorkbook decides
            // whether the plugin also uploads.
            if (status != null && Utils.ConvertToBoolean(status[0]))
            {
                plugin.SyncJobAfterStatusChanged(Utils.ConvertToInt(jobId), Utils.ConvertToBoolean(status[1]));
            }
        }

        /// <summary>The data activity: counts values or ranges sent to the hub (sent) or received from it.</summary>
        public void UpdateLoadingStatus(bool sent, int count = 1)
        {
            if (sent)
            {
                // The compound assignment adds and yields the new total: sentCount 4 and count 3
                // give the label "Sent 7".
                btnQASent.Label = "Sent " + (sentCount += count);
            }
            else
            {
                btnQAReceive.Label = "Received " + (receivedCount += count);
            }
            // Invalidating the ribbon UI redraws every control, the received label too; before the
            // ribbon has loaded RibbonUI is null and this is skipped.
            btnQASent.RibbonUI?.Invalidate();
        }

        /// <summary>A window listing every QA check of the selected job, passed or failed.</summary>
        public void OpenLegacyQA()
        {
            // Falls back to InitialJobId while no job is selected in the drop-down.
            int jobId = SelectedId(cboJobs) > 0 ? SelectedId(cboJobs) : InitialJobId;
            var check = new ComplianceCheckVMExcel(jobId, true, null);
            // Wait blocks the calling thread until the checks have been computed.
            check.ListErrors(jobId).Wait();
            var list = new ListView { View = System.Windows.Forms.View.Details, Dock = DockStyle.Fill };
            list.Columns.Add("Field", 140);
            list.Columns.Add("Check", 300);
            list.Columns.Add("Result", 80);
            if (!check.LoadSuccessfully)
            {
                // The failure line is listed first, followed by whatever CheckList holds.
                list.Items.Add("The QA list could not be computed.");
            }
            foreach (ComplianceCheck c in check.CheckList)
            {
                list.Items.Add(new ListViewItem(new[] { c.Field.FieldName, c.Message, c.Passed ? "Passed" : "Failed" }));
            }
            var form = new Form { Text = "QA - " + jobId, Width = 560, Height = 400 };
            form.Controls.Add(list);
            // Show is not modal, so each call opens another window.
            form.Show();
        }

        public void Shutdown()
        {
            cboValuers.SelectionChanged -= ValuerSelected;
            cboJobs.SelectionChanged -= JobSelected;
            btnGenerateReport.Click -= GenerateReport;
            btnQA.Click -= QAClicked;
            btnShowHide.Click -= ShowHideClicked;
            btnOnline.Click -= OnlineClicked;
            UnsubscribeStatusButtons(menuStatus);
        }

        private void UnsubscribeStatusButtons(RibbonMenu menu)
        {
            // The cast relies on LoadAll having filled the menu only with toggle buttons.
            foreach (RibbonControl button in menu.Items)
            {
                ((RibbonToggleButton)button).Click -= StatusClicked;
            }
        }

        /// <summary>
        /// Stand-in for the company server's report renderer, which cannot be had here: a copy of
        /// the template's file in Reports/ under the root directory with the text properties
        /// JobID, ReportTemplateID, ScenarioID. The AF names of tables keyed by JobID get the
        /// job's id as their key; sub-object rows stay as the template has them.
        /// </summary>
        internal static string CreateReport(int jobId, int templateId, int scenarioId)
        {
            string template = LookupHelper.GetReportTemplatePath(templateId.ToString());
            // Job 12, template 3 and scenario 0 with a ".xlsx" template give "12-3-0.xlsx"; a
            // later report for the same three ids overwrites it.
            string path = Path.Combine(Settings.RootDirectory, "Reports",
                jobId + "-" + templateId + "-" + scenarioId + Path.GetExtension(template));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(template, path, true);
            using (SpreadsheetDocument report = SpreadsheetDocument.Open(path, true))
            {
                foreach (DefinedName name in report.WorkbookPart.Workbook.Descendants<DefinedName>())
                {
                    // The tokens are indexed only after AFTag.Test accepts the name; the fourth
                    // token names the table and the fifth is replaced with the job's id.
                    string[] tokens = name.Name.Value.Split('.');
                    if (AFTag.Test(name.Name.Value) && DataSetHelper.GetKeyFieldName(DataSetHelper.GetRealTableName(tokens[3])) == "JobID")
                    {
                        tokens[4] = jobId.ToString();
                        // Assigning Name rewrites the defined name in the workbook.
                        name.Name = string.Join(".", tokens);
                    }
                }
                // The existing part is reused; a template without one gets a new one.
                CustomFilePropertiesPart part = report.CustomFilePropertiesPart ?? report.AddCustomFilePropertiesPart();
                var properties = part.Properties ?? (part.Properties = new DocumentFormat.OpenXml.CustomProperties.Properties());
                var ids = new Dictionary<string, int> { { "JobID", jobId }, { "ReportTemplateID", templateId },
                    { "ScenarioID", scenarioId } };
                foreach (KeyValuePair<string, int> id in ids)
                {
                    // A property of the same name is removed before the new one is appended, so
                    // each of the three names appears once.
                    properties.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name == id.Key)?.Remove();
                    properties.AppendChild(new CustomDocumentProperty(new VTLPWSTR(id.Value.ToString()))
                        { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", Name = id.Key });
                }
                // Every custom property is renumbered 2, 3, 4 and so on in document order, so the
                // removed and appended ones leave no gap or duplicate id.
                int propertyId = 2;
                foreach (CustomDocumentProperty property in properties.Elements<CustomDocumentProperty>())
                {
                    property.PropertyId = propertyId++;
                }
            }
            // Leaving the using block disposes the document opened for editing, which saves the
            // changes to the file before the path is returned.
            return path;
        }

        private void ValuerSelected(object sender, RibbonControlEventArgs e)
        {
            LoadJobs(SelectedTag(cboValuers) ?? "");
            // No job id is passed, so the new valuer's first job is selected.
            ShowJob(SelectedId(cboJobs));
        }

        private void JobSelected(object sender, RibbonControlEventArgs e)
        {
            int jobId = SelectedId(cboJobs);
            ShowJob(jobId);
            if (jobId > 0)
            {
                // The plugin is asked to open the job's document only for a real job id.
                plugin.ActiveOpenedDocument(jobId);
            }
        }

        private void GenerateReport(object sender, RibbonControlEventArgs e)
        {
            int jobId = SelectedId(cboJobs), templateId = SelectedId(cboTemplate);
            // Also rejects the template's "select" item, whose Tag is "0".
            if (jobId <= 0 || templateId <= 0)
            {
                plugin.SetStatusBar(Resources.TextNoTemplateWasSelectedPleaseSelectOneFromList);
            }
            else
            {
                // The scenario id is 0 when the job has no scenarios.
                plugin.LoadAndRenderFile(CreateReport(jobId, templateId, SelectedId(cboScenarios)));
            }
        }

        private void QAClicked(object sender, RibbonControlEventArgs e)
        {
            // Passes the toggle's state as it is after the click.
            plugin.CheckQA(btnQA.Checked);
        }

        private void ShowHideClicked(object sender, RibbonControlEventArgs e)
        {
            HidePanels = !HidePanels;
            // Publishes the visible state: true means show the panels.
            EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Publish(!HidePanels);
        }

        private void OnlineClicked(object sender, RibbonControlEventArgs e)
        {
            Online = !Online;
            btnOnline.Label = Online ? Resources.TextOnline : Resources.TextOffline;
            // The new state is published so listeners reconnect or stay offline.
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(Online);
        }

        private void StatusClicked(object sender, RibbonControlEventArgs e)
        {
            int jobId = SelectedId(cboJobs);
            int statusId = Utils.ConvertToInt(((RibbonControl)sender).Tag);
            if (jobId <= 0)
            {
                return;
            }
            // The plugin is told first; then the status is stored, checked in the menu and may
            // close the workbook.
            plugin.UpdateJobStatus(jobId, statusId);
            JobStatusChanged(jobId.ToString(), statusId);
        }

        private void ShowJob(int jobId)
        {
            LoadScenarios(jobId);
            object[] job = SqlCeHelper.ReadOne("SELECT ReportTemplateID, StatusID FROM Valuations WHERE JobID = @job",
                SqlCeHelper.Param("@job", jobId));
            // The template whose Tag matches the job's ReportTemplateID is selected; with no job
            // row or no match the current selection stays.
            foreach (RibbonDropDownItem item in cboTemplate.Items)
            {
                if (job != null && item.Tag.ToString() == Utils.ConvertToString(job[0]))
                {
                    cboTemplate.SelectedItem = item;
                }
            }
            // A missing job gives 0, which checks no button unless a status has id 0.
            CheckStatus(job == null ? 0 : Utils.ConvertToInt(job[1]));
        }

        private void CheckStatus(int statusId)
        {
            // Exactly the button whose Tag matches is checked; all the others are unchecked.
            foreach (RibbonControl button in menuStatus.Items)
            {
                ((RibbonToggleButton)button).Checked = button.Tag.ToString() == statusId.ToString();
            }
        }

        /// <summary>
        /// Refills a drop-down with the rows (id, label) of the query; selects the item tagged selectedTag, else the first.
        /// </summary>
        private void Fill(RibbonDropDown dropDown, string sql, string firstLabel, string selectedTag, params SqlCeParameter[] parameters)
        {
            dropDown.Items.Clear();
            if (firstLabel != null)
            {
                dropDown.Items.Add(Item(firstLabel, "0"));
            }
            RibbonDropDownItem selected = null;
            foreach (DataRow row in SqlCeHelper.ExecDataSet(sql, parameters).Tables[0].Rows)
            {
                string id = row[0].ToString(), label = Utils.ConvertToString(row[1]);
                // A blank label shows the id instead.
                RibbonDropDownItem item = Item(label.Length > 0 ? label : id, id);
                dropDown.Items.Add(item);
                // Compared as text; a null selectedTag matches no row.
                if (id == selectedTag)
                {
                    selected = item;
                }
            }
            if (dropDown.Items.Count > 0)
            {
                // An empty drop-down is left with no selection.
                dropDown.SelectedItem = selected ?? dropDown.Items[0];
            }
        }

        private RibbonDropDownItem Item(string label, string tag)
        {
            RibbonDropDownItem item = factory.CreateRibbonDropDownItem();
            item.Label = label;
            item.Tag = tag;
            return item;
        }

        private static string SelectedTag(RibbonDropDown dropDown)
        {
            // Null when nothing is selected.
            return dropDown.SelectedItem?.Tag?.ToString();
        }

        private static int SelectedId(RibbonDropDown dropDown)
        {
            // Callers treat 0 or less as no job, template or scenario.
            return Utils.ConvertToInt(dropDown.SelectedItem?.Tag);
        }
    }
}
