/*
 * Builds and manages the Excel task panes for each job workbook: a tree pane and an edit pane,
 * both tagged with a "jobId-reportTemplateId" key that also indexes _workbookData. SetupPanelsOld
 * creates the panes for a key or rebinds existing ones to fresh view models. ClearOrphanedPanes
 * later removes panes whose job id no longer matches any open workbook, and tears down their
 * entries. The remaining methods read the JobID and ReportTemplateID document properties of the
 * active workbook to find its _workbookData entry, or activate, load and close workbooks.
 */
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.View;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Shared = ElbeZo_Office_Plugin_Library.Common;
using WindowsUtilityFunctions = ElbeZo_Office_Plugin_Library.Common.WindowsUtilityFunctions;
using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.UI.EditPanel;
using System.Windows.Controls;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View.Grid;
using Excel2 = Microsoft.Office.Tools.Excel;

namespace TalvaVex
{
    public partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Expects _workbookData to already hold an entry for the key; if it is missing, the
        /// indexer throws, and the catch below publishes the error and clears the status bar.
        /// </summary>
        public void SetupPanelsOld(int jobId, int scenarioId, int reportTemplateID, Excel.Window wn)
        {
            // When the active workbook is flagged to skip all ElbeZo events, no panes are built,
            // but the status bar is still cleared.
            if (DocumentHelper.GetSkipAllElbeZoEvents(Application.ActiveWorkbook))
            {
                Application.StatusBar = "";
                return;
            }

            try
            {
                // For jobId 12 and reportTemplateID 5 the key is "12-5". ClearOrphanedPanes splits
                // pane tags on '-' and the lookup methods rebuild keys in this same form, so the
                // format must stay in step with them.
                string key = jobId + "-" + reportTemplateID;

                var activeWorkbook = Application.ActiveWorkbook;
                var currentResources = _workbookData[key];

                // The 320-pixel pane width is scaled by this factor, so a factor of 1.5 gives 480.
                float displayScaleFactor = Shared.WindowsUtilityFunctions
                    .GetDisplayScaleFactor((IntPtr)Application.ActiveWindow.Hwnd);

                CustomTaskPane leftTaskPane = null;
                CustomTaskPane rightTaskPane = null;

                // The host and TreePanel are built on every call, but they only reach a pane when
                // a new left pane is created below.
                var hostForTree = new TreePanelWpfHostControl();

                var treePanel = new TreePanel()
                {
                    DataContext = currentResources.TreePanelViewModel
                };
                hostForTree.WpfElementHost.HostContainer.Children.Add(treePanel);
                // ClearOrphanedPanes reads this tag to match the pane to an open workbook and to
                // find the _workbookData entry to release.
                hostForTree.Tag = key;

                if (currentResources.LeftTaskPane == null)
                {
                    if (hostForTree != null)
                    {
                        // The tree pane is bound to the window wn, so it appears only with that
                        // window.
                        leftTaskPane = CustomTaskPanes.Add(hostForTree, "ElbeZo", wn);
                        leftTaskPane.Width = Convert.ToInt32(320 * displayScaleFactor);

                        //leftTaskPane
                        var isRightToLeft = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture.TextInfo.IsRightToLeft;
                        // The tree pane docks on the reading-start side: left normally, right for
                        // a right-to-left UI culture. The edit pane uses the opposite side.
                        leftTaskPane.DockPosition = isRightToLeft ? Office.MsoCTPDockPosition.msoCTPDockPositionRight : Office.MsoCTPDockPosition.msoCTPDockPositionLeft;
                        currentResources.LeftTaskPane = leftTaskPane;
                    }
                }
                else if (currentResources.LeftTaskPane != null)
                {
                    // An existing tree pane is reused and only rebound: the panel it already
                    // hosts gets the new view model.
                    if (currentResources.LeftTaskPane.Control is TreePanelWpfHostControl control)
                    {
                        // The null-conditional chain makes the comparison false when the host or
                        // its container is null, so no rebinding happens then.
                        if (control?.WpfElementHost?.HostContainer?.Children.Count > 0)
                        {
                            control.ViewDataContext = currentResources.TreePanelViewModel;
                        }
                    }
                }

                var editPanelHost = new TreePanelWpfHostControl();
                // A new EditorModel replaces any earlier one for this key. The editor, photos and
                // documents view models below all receive this same instance.
                currentResources.EditorModel = new EditorModel();
                var editPanelVm = new EditPanelVMExcel(jobId.ToString())
                {
                    EditorVM =
                    {
                        EditorModel = currentResources.EditorModel
                    },
                };
                if (editPanelVm.EditorVM != null)
                    editPanelVm.EditorVM.ShowConvertToText = false;
                editPanelVm.EditorVM.EditorModel = currentResources.EditorModel;
                currentResources.EditPanelVM = editPanelVm;

                // The tree model is shared with the editor only when both the tree view model and
                // its model exist.
                if (currentResources.TreePanelViewModel != null
                    && currentResources.TreePanelViewModel.TreePanelModel != null)
                {
                    currentResources.EditPanelVM.EditorVM.TreePanelModel = 
                        currentResources.TreePanelViewModel.TreePanelModel;
                }

                // Photos and documents both use PhotosVM, each given the job's items from
                // FieldFactory, cast to VPObject.
                editPanelVm.PhotosVM = new PhotosVM(jobId.ToString(),
                    Shared.FieldFactory.GetPhotos(jobId.ToString()).Cast<VPObject>().ToList(), editPanelVm);
                editPanelVm.PhotosVM.EditorModel = currentResources.EditorModel;

                editPanelVm.DocumentsVM = new PhotosVM(jobId.ToString(),
                    Shared.FieldFactory.GetDocuments(jobId.ToString()).Cast<VPObject>().ToList(), editPanelVm);
                editPanelVm.DocumentsVM.EditorModel = currentResources.EditorModel;

                var editPanel = new EditPanel
                {
                    DataContext = editPanelVm
                };
                currentResources.EditPanelVM = editPanelVm;
                // Gives the editor model the add-in's Dispatcher property.
                currentResources.EditorModel.Dispatcher = Dispatcher;

                //rightTaskPane
                if (currentResources.RightTaskPane == null)
                {
                    // The new EditPanel is placed in a host only when a new right pane is created.
                    // Otherwise the panel the existing host holds gets the new view model.
                    editPanelHost.WpfElementHost.HostContainer.Children.Add(editPanel);
                    editPanelHost.Tag = key;

                    // No window argument is passed, so VSTO attaches this pane to the window that
                    // is active at the time.
                    rightTaskPane = CustomTaskPanes.Add(editPanelHost, "ElbeZo");
                    rightTaskPane.Width = Convert.ToInt32(320 * displayScaleFactor);

                    var isRightToLeft = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture.TextInfo.IsRightToLeft;
                    rightTaskPane.DockPosition = isRightToLeft ? Office.MsoCTPDockPosition.msoCTPDockPositionLeft : Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                    currentResources.RightTaskPane = rightTaskPane;
                }
                else if (currentResources.RightTaskPane != null)
                {
                    if (currentResources.RightTaskPane.Control is TreePanelWpfHostControl control)
                    {
                        if (control?.WpfElementHost?.HostContainer?.Children.Count > 0)
                        {
                            control.ViewDataContext = editPanelVm;
                        }
                    }
                }

                // The panes are made visible only when both of them exist for the key.
                if (currentResources.LeftTaskPane != null
                    && currentResources.RightTaskPane != null)
                {
                    currentResources.LeftTaskPane.Visible = true;
                    currentResources.RightTaskPane.Visible = true;
                }
                Globals.Ribbons.MainRibbon.shared.InitialJobId = jobId;
                Application.StatusBar = "";
            }
            catch (Exception e)
            {
                Shared.ExceptionPublisher.PublishEx(e);
                // The status bar is cleared on the failure path too, so every path through the
                // method resets it.
                Application.StatusBar = "";
            }
        }

        /// <summary>
        /// Keeps every pane whose tag's job id equals the JobID property of some open workbook, and
        /// removes all other panes. For example, a tag "12-5" is kept while any workbook has JobID
        /// "12", whatever its template id.
        /// </summary>
        public void ClearOrphanedPanes()
        {
            // Panes are removed from a separate copy here and from CustomTaskPanes only in the
            // second loop, so the collection is not changed while it is being enumerated.
            var panesToDelete = CustomTaskPanes.ToList();

            if (CustomTaskPanes != null)
            {
                foreach (CustomTaskPane tempPane in CustomTaskPanes)
                {
                    foreach (object wb in Application.Workbooks)
                    {
                        var tempWorkbook = wb as Excel.Workbook;
                        var jobID = DocumentHelper.ReadDocumentProperty(tempWorkbook, "JobID");

                        try
                        {
                            if (tempPane.Control != null)
                            {
                                // Only the job id segment is compared. Report template ids play no
                                // part in whether a pane is kept.
                                if (tempPane?.Control.Tag.ToString().Split('-')[0] == jobID)
                                {
                                    panesToDelete.Remove(tempPane);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Shared.VPLogger.Error(ex);
                        }
                    }
                }
            }

            // A pane whose Control or Tag is null throws at the next step; the error is logged and
            // that pane stays in the collection.
            foreach (var cpPane in panesToDelete)
            {
                try
                {
                    var id = cpPane.Control.Tag.ToString();

                    CustomTaskPanes.Remove(cpPane);
                    // Both panes of one key carry the same tag. The first pane processed releases
                    // the _workbookData entry; for the second, ContainsKey is false, so only the
                    // pane removal, ClearJob and Dispose run.
                    Shared.FieldFactory.ClearJob(id.Split('-')[0]);

                    if (_workbookData.ContainsKey(id))
                    {
                        var resources = _workbookData[id];
                        if (resources != null)
                        {
                            // The tree model's control id is reset and the view model disposed
                            // before the entry is dropped.
                            resources.TreePanelModel.CurControlId = "";
                            resources.TreePanelViewModel.Dispose();
                            resources.TreePanelModel = null;
                            _workbookData.Remove(id);
                        }
                    }

                    cpPane.Dispose();

                }
                catch (Exception ex)
                {
                    Shared.VPLogger.Error(ex);
                }
            }
        }

        public void ClearTreeSelection(string jobId)
        {
            // First throws when no entry has this JobId. When several templates share a job, only
            // the first matching entry is cleared.
            _workbookData.Values.First(a => a.JobId == jobId).TreePanelViewModel.SetClearTreeSelection();
            UpdateFieldValue(true, jobId);
        }

        public EditPanelVM GetWorkbookEditPanelVM()
        {
            // int.Parse throws when a property is not an integer text. Parsing also normalizes the
            // key, so "012" becomes "12".
            int reportTemplateId = int.Parse(DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID"));
            var key = int.Parse(DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID")) + "-" + reportTemplateId;

            if (_workbookData.ContainsKey(key))
            {
                return _workbookData[key].EditPanelVM;
            }
            return null;
        }

        /// <summary>
        /// The new view model is not stored in _workbookData; callers own the returned object.
        /// </summary>
        public object GetExtendedEditPanelVM(string jobId, EditorModel editorModel)
        {
            return new EditPanelVMExcel(jobId)
            {
                EditorVM =
                        {
                            EditorModel = editorModel
                        }
            };
        }

        /// <summary>
        /// window is dynamic, so Hwnd is resolved at run time and a missing member throws only
        /// then.
        /// </summary>
        public float GetDisplayScaleFactor(dynamic window)
        {
            return WindowsUtilityFunctions.
                GetDisplayScaleFactor((IntPtr)window.Hwnd);
        }

        public CustomTaskPaneCollection GetCustomTaskPanes()
        {
            return CustomTaskPanes;
        }

        public dynamic GetCurrentWorkingArea()
        {
            var jobID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            var reportTemplateID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            // The raw property strings form the key here without integer parsing, so text such as
            // "012" would not match a "12-..." entry. The indexer throws when no entry exists.
            return _workbookData[jobID + "-" + reportTemplateID];
        }

        public MainRibbonShared GetMainRibbonShared()
        {
            return Globals.Ribbons.MainRibbon.shared;
        }

        public void SetStatusBar(string status)
        {
            Application.StatusBar = status;
        }

        public bool ActiveOpenedDocument(int currentJob)
        {            
            Shared.VPLogger.Info("ActiveOpenedDocument - Excel");

            var result = false;
            // Activates the first open workbook whose JobID property converts to currentJob, and
            // returns true only in that case.
            foreach (Excel.Workbook activeDocument in Globals.ThisAddIn.Application.Workbooks)
            {
                try
                {
                    // A workbook whose Names collection is empty is skipped. One that lacks a
                    // JobID property throws; it is logged and the loop moves on to the next
                    // workbook.
                    if (activeDocument.CustomDocumentProperties != null)
                        if (activeDocument.CustomDocumentProperties.Parent.Names.Count > 0)
                            if (Utils.ConvertToInt(activeDocument.CustomDocumentProperties["JobID"].Value) == currentJob)
                            {
                                activeDocument.Activate();
                                result = true;
                                break;
                            }
                }
                catch (Exception ex)
                {
                    Shared.VPLogger.Error(ex);
                }
            }

            return result;
        }

        public void ActiveWorkbook()
        {
            // Closes the active workbook, and does nothing else.
            Globals.ThisAddIn.Application.ActiveWorkbook.Close();
        }

        public void LoadAndRenderFile(string filename)
        {
            try
            {
                // After loading, the window-activation handler is rerun for the now active
                // workbook so that its panes are set up.
                RenderDataSetLoaderMin.LoadRenderFile(filename);
                Application_WindowActivate(Application.ActiveWorkbook, Application.ActiveWindow);
            }
            catch (Exception ex)
            {
                Shared.VPLogger.Error(ex);
                System.Windows.MessageBox.Show(ElbeZo_Office_Plugin_Library.Properties.Resources.TextNoTemplateWasSelectedPleaseSelectOneFromList + " \"" + ElbeZo_Office_Plugin_Library.Properties.Resources.TextGenerateReport + "\"");
            }

            // The ribbon tab is activated whether or not the load succeeded.
            Globals.Ribbons.MainRibbon.RibbonUI.ActivateTab("VPRibbon");
        }

        public bool CloseActiveDocument()
        {
            Excel.Workbook activeWorkbook = Application.ActiveWorkbook;

            int dataTemplateId = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(activeWorkbook, "ReportTemplateID"));

            string key = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(activeWorkbook, "JobID")) + "-" + dataTemplateId;

            // The template is read before Close, because the entry is looked up again only after
            // the workbook has closed.
            Excel.Workbook template = _workbookData[key].Template;

            activeWorkbook.Close();

            var result = _workbookData.ContainsKey(key);
            // When the entry is gone after Close, the template is marked saved so that Excel does
            // not prompt, and its first window (1-based) is closed without saving. The method then
            // returns true; otherwise it returns false.
            if (!result)
            {
                try
                {
                    template.Saved = true;
                    template.Windows[1].Close(false);
                }
                catch (Exception ex)
                {
                    Shared.VPLogger.Error(ex);
                }
            }

            return !result;
        }

    }
}
