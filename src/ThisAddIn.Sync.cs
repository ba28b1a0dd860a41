using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Report;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI;
using ElbeZo_Office_Plugin_Library.UI.ValidationRules;
using VisualStudio = Microsoft.VisualStudio.Tools.Applications;
using Office = Microsoft.Office.Core;
using System.Data.OleDb;
using ElbeZo_Office_Plugin_Library.Common;
using System.Threading.Tasks;
using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using System.Drawing;
using System.Reflection;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        private Dictionary<string, string> inWordsFields = new Dictionary<string, string> {
            {"EMarketValue", "MarketValueInWords"},
            {"FinalValueAdopted", "FinalValueAdoptedInWords"},
            {"StrataMarketValue", "StratamarketValueInWords"},
            {"TBEMarketValue", "TBEMarketValueInWords"},
            {"RentalMarketValue", "RentalValueInWords"},
        };

        private object updateFieldLock = new object();
        private readonly Dictionary<string, WorkbookData> _workbookData = new Dictionary<string,WorkbookData>();

        public bool ProcessClose = true;

        private Dictionary<Workbook, List<Worksheet>> WorksheetsToProcess = new Dictionary<Workbook, List<Worksheet>>();

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        private object missing = System.Type.Missing;

        private void HandleChangedChunksAndCharts(WorkbookData wbData)
        {
            int curChunksSequence = Interlocked.Increment(ref chunksUpdateSequence);
            
            if (!Settings.IsRTSyncEnabled)
            {
                return;
            }

            var debugTimer = new DebugTimer(curChunksSequence + " Checking chunks' changes");

            List<string> names;
            try
            {
                names = CheckExcelChartChanges(wbData.Workbook, wbData.ExcelCharts, wbData.ExcelChunkAndChartValues);
            } catch
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited on exception (1)");
                debugTimer.Stop();
                return;
            }

            if (curChunksSequence < chunksUpdateSequence)
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited, knoked out by next call (2)");
                debugTimer.Stop();
                return;
            }

            List<string> chunkNames;
            try
            {
                chunkNames = CheckExcelChunkChanges(wbData);
            }
            catch
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited on exception (3)");
                debugTimer.Stop();
                return;
            }

            if (curChunksSequence < chunksUpdateSequence)
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited, knoked out by next call (4)");
                debugTimer.Stop();
                return;
            }
            

            List<string> sendArray = chunkNames.Concat(names).ToList();

            if (sendArray.Count < 1)
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited, nothing to update (5)");
                debugTimer.Stop();
                return;
            }

            if (curChunksSequence < chunksUpdateSequence)
            {
                VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- exited, knoked out by next call (6)");
                debugTimer.Stop();
                return;
            }


            VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- sending " + sendArray.Count + " chunks");
            SendChunkCharts(sendArray, wbData.Workbook, wbData.JobId);
            VPLogger.Debug(curChunksSequence + " Checking chunks' changes -- finished updating nicely");
            debugTimer.Stop();

        }


        private void Application_WindowActivate(Workbook workbook, Window Wn)
        {
            int cultureId = Application.LanguageSettings.get_LanguageID(Office.MsoAppLanguageID.msoLanguageIDUI);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureId);
            Thread.CurrentThread.CurrentUICulture.DateTimeFormat.Calendar = new GregorianCalendar();
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(cultureId);
            CultureInfo.DefaultThreadCurrentUICulture.DateTimeFormat.Calendar = new GregorianCalendar();
            SetupMainRibbon(Application.ActiveWorkbook);
        }


        public void UpdateFieldValue(bool updateCurrentFieldValue, string jobId)
        {
            {
                var wbData = _workbookData.Values.First(a => a.JobId == jobId);
                if (updateCurrentFieldValue && wbData.EditorModel.PreviousField != null && wbData.EditorModel.PreviousField.IsValueChanged)
                {
                    UpdateTabs(wbData.EditorModel.PreviousField, wbData);
                    DoUpdateField(wbData.EditorModel.PreviousField);
                }
                else
                {
                    if (wbData.EditorModel.PreviousField == null)
                    {
                        wbData.EditorModel.PreviousField = wbData.EditorModel.CurField;
                    }
                    else
                        if (wbData.EditorModel.PreviousField != null && wbData.EditorModel.PreviousField != wbData.EditorModel.CurField)
                        {
                            if (wbData.EditorModel.PreviousField.IsValueChanged)
                            {
                                UpdateTabs(wbData.EditorModel.PreviousField, wbData);
                                DoUpdateField(wbData.EditorModel.PreviousField);
                            }
                            wbData.EditorModel.PreviousField = wbData.EditorModel.CurField;
                        }
                }
            }
        }

        public void DoUpdateField(FieldBase field)
        {
            Dispatcher.Invoke((Action)delegate
            {
                EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field);
            });
        }

        public bool AnyVpDocumentsOpened()
        {
            if (_workbookData != null && _workbookData.Count > 0)
            {
                return true;
            }
            return false;
        }

        public void SetShowOrHide(bool showPanels)
        {
            var jobId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            var templateId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            var ribbon = Globals.Ribbons.MainRibbon;
            var wbData = _workbookData[jobId + "-" + templateId];
            var leftPane = wbData.LeftTaskPane;
            var rightPane = wbData.RightTaskPane;

            leftPane.Visible = showPanels;
            rightPane.Visible = showPanels;
            if (showPanels)
            {
                ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Show;
            }
            else
            {
                ribbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Hide;
            }
        }
        
        public void SetCellValue(string jobId, string tableName, string keyValue, string fieldName, string value, bool isSignalR = false)
        {
            var field = FieldFactory.GetField(fieldName, keyValue, jobId);
            if (field == null)
            {
                return;
            }
            field.Value = value;
            var wbData = _workbookData.Values.FirstOrDefault(x => x.JobId == jobId);
            if (wbData?.Workbook == null)
            {
                return;
            }

            UpdateTabs(field, wbData);

            if (wbData.EditorModel?.CurField == field)
            {
                wbData.EditorModel.CurField = field;
            }

            SkipControlEvents = true;
            var cells = GetCellsByField(field);

            var isInWordsField = inWordsFields.Any(a => a.Value != null && a.Value == fieldName);

            ControlsUpdatingCount += cells.Count;
            // Handle money decimal values migration/localisation
            if (field.BaseDataType == "Number" && field.DataType != "Percentage")
            {
                string cardNumberFormatMode = Essential.GetCardNumberFormatMode(jobId);
                string format = Essential.GetNumberFormatString(field.DecimalPlaces.ConvertToInt(), field.AlwaysShowDecimals.ConvertToBoolean(), field.DataType.ConvertToString(), field.BaseDataType.ConvertToString());
                value = Essential.ExtractNumericDatarowFieldValue(value, format, cardNumberFormatMode);
            }
            else if (field.DataType == "Date" || field.DataType == "DateTime")
            {
                value = DateTime.Parse(field.Value).ToOADate().ToString();
            }
            foreach (Range cell in cells)
            {
                /* If it has more than 1 cell, then it's a combobox field
                 * replace the cell's content according to the combobox
                 * instead of replacing the formula 
                 */
                if (cells.Count > 1 || isSignalR || isInWordsField)
                {
                    // must explicit use Cell.Value to set when cell has formula
                    if (cell.HasFormula == false)
                    {
                        cell.Value = value;
                    }
                }
                ControlsUpdatingCount--;
            }

            if (isSignalR && Settings.IsEnableAlphaFeatures)
            {
                Task.Run(() =>
                {
                    HandleChangedChunksAndCharts(wbData);
                });
            }

            SkipControlEvents = false;           
        }

        public List<string> CheckExcelChartChanges(Workbook workbook, List<Chart> excelCharts, Dictionary<string, List<object>> cachedValues)
        {
            int curChunksSequence = chunksUpdateSequence;
            var names = new List<string>();
            var chartValues = GetChartValues(workbook, excelCharts);
            
            foreach (var name in chartValues.Keys)
            {
                if (curChunksSequence < chunksUpdateSequence)
                {
                    throw new Exception();
                }

                bool isValueChanged = CheckIfCachedValuesDiffer(chartValues[name], cachedValues, name);               
                if (isValueChanged)
                {
                    names.Add(name);
                }
            }

            return names;
        }

        private List<string> CheckExcelChunkChanges(WorkbookData wbData)
        {
            int curChunksSequence = chunksUpdateSequence;
            var cachedValues = wbData.ExcelChunkAndChartValues;

            var chunkNames = new List<string>();
            var chunks = wbData.ExcelChunks;
            foreach (var pair in chunks)
            {
                if (curChunksSequence < chunksUpdateSequence)
                {
                    throw new Exception();
                }

                string name = pair.Key;
                var chunk = pair.Value;
                try
                {
                    var curValues = chunk.Cells.Cast<Range>().Select(x => x.Value2).ToList();

                    bool isValueChanged = CheckIfCachedValuesDiffer(curValues, cachedValues, name);
                    if (isValueChanged)
                    {
                        chunkNames.Add(name);
                    }
                }
                catch (Exception e)
                {
                    VPLogger.Error(e);
                }
            }
            return chunkNames;
        }

        private bool CheckIfCachedValuesDiffer(List<object> curValues, Dictionary<string, List<object>> cachedValues, string name)
        {
            bool isValueChanged = false;
            if (cachedValues.ContainsKey(name))
            {
                isValueChanged = !Enumerable.SequenceEqual(cachedValues[name], curValues);
                if (isValueChanged)
                {

                    cachedValues[name] = curValues;
                }
            }
            return isValueChanged;
        }

        public void SendChunkCharts(List<string> names, Workbook workbook, string jobId)
        {
            var ribbon = Globals.Ribbons.MainRibbon;
            if (names.Count > 0)
            {
                Task.Run(() =>
                {
                    try
                    {
                        string tempFilename = Path.Combine(Settings.RootDirectory, "RenderCache", (Guid.NewGuid()) + ".xlsx");
                        workbook.SaveCopyAs(tempFilename);

                        var chartNames = new ArrayList();
                        var unableToRenderChartNames = new ArrayList();
                        var stream = HubChunk.PreRender(tempFilename, names, ref chartNames, ref unableToRenderChartNames);
                        ribbon.shared.UpdateLoadingStatus(true, 1);
                        _client.SendRanges(jobId, stream);
                    }
                    catch (Exception e)
                    {
                        VPLogger.Error(e);
                    }
                });
            }
        }

        public void ClientReconnect()
        {
            if (_client != null && !_client.IsConnected)
            {
                string sha256Client = BusClient.GetSha256FromString(Settings.GetConfigValue("MobileBaseURL"));
                _client.SetupConnection(Settings.GetSetting("OfficeHub URL"), sha256Client);
            }
        }

        private static Dictionary<Workbook, Dictionary<string, Microsoft.Office.Interop.Excel.Name>> _namedRanges = new Dictionary<Workbook, Dictionary<string, Microsoft.Office.Interop.Excel.Name>>();

        public override void BeginInit()
        {
            Settings.CurrentApp = "Excel";

            // Added to distinguish appfullname to decide word 2016 x86 and x64 mspwd files. If Arch variable is not added, We cannot identify the versions differently.
            Settings.AppFullName = string.Format("{0} {1} {2} {3}", Application.Name, Application.Version, Settings.Arch, Application.Build);

            /* REBUILD DATABASE code */
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string rebuildFile = appData + @"\ValueProOffice\rebuild";

            if (File.Exists(rebuildFile)) //rebuild DB calling from Version class
            {
                if (CreateDatabase.RebuildTheDatabase())
                {
                   File.Delete(rebuildFile);
                   return;
                }
            }
            else if (!CreateDatabase.DBFileExists())
            {
                CreateDatabase.BuildTheDatabase();
                CredentialModel credentialModel = new CredentialModel();
                credentialModel.SaveCredentials();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, System.IServiceProvider serviceProvider) :
                base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if (this.DataHost == null)
            {
                return;
            }
            if (this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            ((IDisposable)this.VstoSmartTags).Dispose();
            ((IDisposable)this.CustomTaskPanes).Dispose();
            base.OnShutdown();
        }

        private void SentValueChange(string jobId, string templateId)
        {
            var wbData = _workbookData[jobId + "-" + templateId];
            if (wbData.TreePanelViewModel != null && wbData.TreePanelViewModel.ShowQACount)
            {
                CheckQA(true);
            }
        }

        public async void CheckQA(bool sync)
        {
            if (skipQA)
            {
                return;
            }

            skipQA = true;
            var _jobId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            var templateId = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            var wbData = _workbookData[_jobId + "-" + templateId];

            if (wbData.TreePanelViewModel != null)
            {
                wbData.TreePanelViewModel.QAServiceDisabled = false;
            }


            if (wbData.TreePanelViewModel != null)
            {
                if (!wbData.TreePanelViewModel.ShowQACount)
                {
                    wbData.TreePanelViewModel.ShouldChangeTab = true;
                }

                wbData.TreePanelViewModel.ShowQACount = sync;
                wbData.EditPanelVM.PropertyTypeDropDownVM.ShowQACount = wbData.TreePanelViewModel.ShowQACount;
                if (wbData.TreePanelViewModel.ShowQACount)
                {
                    var context = new ComplianceCheckVMExcel(int.Parse(_jobId), false, wbData.TreePanelViewModel);
                    context.EditPanel = wbData.EditPanelVM;
                    context.EditPanel.PropertyTypeDropDownVM.ShowQACount = true;
                    await context.ListErrors(int.Parse(_jobId));
                    if (context.LoadSuccessfully)
                    {
                        var results = context.CheckList;
                        Dispatcher.Invoke(() =>
                        {
                            wbData.TreePanelViewModel.CheckConflictsQA(results.ToList(), Int32.Parse(_jobId));
                        });
                        }
                    }
                }
            skipQA = false;
        }


        #region IOfficePlugin

        public void SwitchToLegacyQA()
        {
            Globals.Ribbons.MainRibbon.shared.OpenLegacyQA();
        }
        #endregion



    }
}
