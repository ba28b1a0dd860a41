/*
 * Lays out the add-in's ribbon in code: one tab with three groups holding drop-downs, buttons, a
 * toggle and a menu, all made by the ribbon factory. The controls get only labels here. When the
 * ribbon loads, they are handed with ThisAddIn and the factory to MainRibbonShared. The
 * constructor reads Globals.Factory, which must already be set.
 */
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using Microsoft.Office.Tools.Ribbon;

namespace TalvaVex
{
    /// <summary>
    /// The add-in's ribbon tab "VPRibbon" as the ribbon designer lays it out; what its controls do
    /// is the library's MainRibbonShared, made when the ribbon loads.
    /// </summary>
    public partial class MainRibbon : RibbonBase
    {
        internal RibbonTab VPRibbon;
        internal RibbonGroup grpJobs;
        internal RibbonGroup grpTools;
        internal RibbonGroup grpDataActivity;
        internal RibbonDropDown cboValuers;
        internal RibbonDropDown cboJobs;
        internal RibbonDropDown cboTemplate;
        internal RibbonDropDown cboScenarios;
        internal RibbonButton btnGenerateReport;
        internal RibbonToggleButton btnQA;
        internal RibbonMenu MenuStatus;
        internal RibbonButton btnExport;
        internal RibbonButton btnShowHide;
        internal RibbonButton btnOnline;
        internal RibbonButton btnQASent;
        internal RibbonButton btnQAReceive;
        internal MainRibbonShared shared;

        public MainRibbon() : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.VPRibbon = this.Factory.CreateRibbonTab();
            this.grpJobs = this.Factory.CreateRibbonGroup();
            this.grpTools = this.Factory.CreateRibbonGroup();
            this.grpDataActivity = this.Factory.CreateRibbonGroup();
            this.cboValuers = this.Factory.CreateRibbonDropDown();
            this.cboJobs = this.Factory.CreateRibbonDropDown();
            this.cboTemplate = this.Factory.CreateRibbonDropDown();
            this.cboScenarios = this.Factory.CreateRibbonDropDown();
            this.btnGenerateReport = this.Factory.CreateRibbonButton();
            this.btnQA = this.Factory.CreateRibbonToggleButton();
            this.MenuStatus = this.Factory.CreateRibbonMenu();
            this.btnExport = this.Factory.CreateRibbonButton();
            this.btnShowHide = this.Factory.CreateRibbonButton();
            this.btnOnline = this.Factory.CreateRibbonButton();
            this.btnQASent = this.Factory.CreateRibbonButton();
            this.btnQAReceive = this.Factory.CreateRibbonButton();

            this.VPRibbon.Name = "VPRibbon";
            this.VPRibbon.Label = "ElbeZo";
            this.VPRibbon.Groups.Add(this.grpJobs);
            this.VPRibbon.Groups.Add(this.grpTools);
            this.VPRibbon.Groups.Add(this.grpDataActivity);

            this.grpJobs.Label = "Jobs";
            this.grpJobs.Items.Add(this.cboValuers);
            this.grpJobs.Items.Add(this.cboJobs);
            this.grpJobs.Items.Add(this.cboTemplate);
            this.grpJobs.Items.Add(this.cboScenarios);
            this.grpJobs.Items.Add(this.btnGenerateReport);
            this.cboValuers.Label = "Valuer";
            this.cboJobs.Label = "Job";
            this.cboTemplate.Label = "Template";
            this.cboScenarios.Label = "Scenario";
            this.btnGenerateReport.Label = "Generate Report";

            this.grpTools.Label = "Tools";
            this.grpTools.Items.Add(this.btnQA);
            this.grpTools.Items.Add(this.MenuStatus);
            this.grpTools.Items.Add(this.btnExport);
            this.grpTools.Items.Add(this.btnShowHide);
            this.btnQA.Label = "QA";
            this.MenuStatus.Label = "Status";
            this.btnExport.Label = "Export";
            this.btnShowHide.Label = "Show/Hide";

            this.grpDataActivity.Label = "Data Activity";
            this.grpDataActivity.Items.Add(this.btnOnline);
            this.grpDataActivity.Items.Add(this.btnQASent);
            this.grpDataActivity.Items.Add(this.btnQAReceive);
            this.btnOnline.Label = "Online";
            this.btnQASent.Label = "Sent";
            this.btnQAReceive.Label = "Received";

            this.Name = "MainRibbon";
            this.Tabs.Add(this.VPRibbon);
            this.Load += new RibbonUIEventHandler(this.MainRibbon_Load);
        }

        private void MainRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            // Kept in a field so the shared handler lives as long as the ribbon.
            shared = new MainRibbonShared(Globals.ThisAddIn, this.Factory, cboValuers, cboJobs, cboTemplate, cboScenarios,
                MenuStatus, btnGenerateReport, btnQA, btnShowHide, btnOnline, btnQASent, btnQAReceive);
        }
    }
}
