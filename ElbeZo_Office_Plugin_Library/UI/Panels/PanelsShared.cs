/*
 * Sets up the two task panes of one Excel window for a job. It builds a fresh EditorModel and
 * EditPanelVMExcel, wires them to the workbook's data and tree panel, and then creates the panes
 * or reuses existing ones. The shared EditorModel is stored in WorkbookData before the editor and
 * both lists point at it, and the old EditPanelVM is disposed before the new one is stored. Pane
 * creation runs in a try, so a failure is published rather than thrown and the view models stay in
 * place; the status bar is cleared in both cases.
 */
using System;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Window = Microsoft.Office.Interop.Excel.Window;

namespace ElbeZo_Office_Plugin_Library.UI.Panels
{
    /// <summary>
    /// The two task panes of a job workbook, as the add-in's SetupPanelsOld makes them. The view
    /// models are set up first, so they are there even when the panes cannot be made.
    /// </summary>
    public class PanelsShared
    {
        private const string Title = "ElbeZo";
        private readonly int jobId, templateId;
        private readonly WorkbookData data;
        private readonly IOfficePlugin plugin;
        private readonly Window window;

        public PanelsShared(int jobId, int templateId, WorkbookData workbookData, IOfficePlugin plugin, Window wn)
        {
            this.jobId = jobId;
            this.templateId = templateId;
            data = workbookData;
            this.plugin = plugin;
            window = wn;
        }

        public void SetupPanels()
        {
            // Runs first, so panes left over from other jobs go before any pane is made or reused.
            plugin.ClearOrphanedPanes();
            string job = jobId.ToString();
            // One model for the editor, the photos and the documents, so all of them follow the
            // same current field; the Dispatcher is the plugin's.
            data.EditorModel = new EditorModel { Dispatcher = plugin.Dispatcher };
            var editPanel = new EditPanelVMExcel(job) { Plugin = plugin };
            editPanel.EditorVM.EditorModel = data.EditorModel;
            editPanel.EditorVM.ShowConvertToText = false;
            if (data.TreePanelViewModel != null)
            {
                data.TreePanelViewModel.Plugin = plugin;
                // When the workbook has no tree panel view model, the editor's TreePanelModel
                // stays null and the left pane gets a null view model.
                editPanel.EditorVM.TreePanelModel = data.TreePanelViewModel.TreePanelModel;
            }
            editPanel.PhotosVM = new PhotosVM(job, FieldFactory.GetPhotos(job).Cast<VPObject>().ToList(), editPanel)
                { EditorModel = data.EditorModel };
            // Documents reuse PhotosVM, filled with the job's document list instead of its photos.
            editPanel.DocumentsVM = new PhotosVM(job, FieldFactory.GetDocuments(job).Cast<VPObject>().ToList(), editPanel)
                { EditorModel = data.EditorModel };
            // The old panel is disposed so it stops following the shared editor model it was
            // attached to.
            data.EditPanelVM?.Dispose();
            data.EditPanelVM = editPanel;
            try
            {
                ShowPanes(editPanel);
                // Reached only when the panes were shown without an exception.
                plugin.GetMainRibbonShared().InitialJobId = jobId;
            }
            catch (Exception e)
            {
                ExceptionPublisher.PublishEx(e);
            }
            plugin.SetStatusBar("");
        }

        private void ShowPanes(EditPanelVM editPanel)
        {
            float scale = plugin.GetDisplayScaleFactor(window);
            // DefaultThreadCurrentUICulture is used when set, else the thread's UI culture; for a
            // right-to-left language the tree pane docks right and the edit pane docks left.
            bool rightToLeft = (CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture).TextInfo.IsRightToLeft;
            // The tree pane is added for this window; the edit pane passes no window and is added
            // without one.
            data.LeftTaskPane = Pane(data.LeftTaskPane, data.TreePanelViewModel, TreePanelWpfHostControl.ForTreePanel, window, scale,
                !rightToLeft);
            data.RightTaskPane = Pane(data.RightTaskPane, editPanel, TreePanelWpfHostControl.ForEditPanel, null, scale, rightToLeft);
            // Both panes are shown even when they were hidden before.
            data.LeftTaskPane.Visible = data.RightTaskPane.Visible = true;
        }

        /// <summary>
        /// A new pane (tagged "jobId-templateId" for ClearOrphanedPanes; without a window in the
        /// active one), or the existing one given the view model.
        /// </summary>
        private CustomTaskPane Pane(CustomTaskPane pane, object viewModel, Func<object, TreePanelWpfHostControl> host, Window paneWindow,
            float scale, bool left)
        {
            // An existing pane keeps its size and dock position; only its view model is replaced,
            // and a pane whose control is not a host control is returned unchanged.
            if (pane != null)
            {
                if (pane.Control is TreePanelWpfHostControl existing)
                {
                    existing.ViewDataContext = viewModel;
                }
                return pane;
            }
            TreePanelWpfHostControl control = host(viewModel);
            // Job 12 with template 3 gives the tag "12-3".
            control.Tag = jobId + "-" + templateId;
            pane = paneWindow == null ? plugin.GetCustomTaskPanes().Add(control, Title)
                : plugin.GetCustomTaskPanes().Add(control, Title, paneWindow);
            // 320 at scale 1; at a scale of 1.5 the width is 480.
            pane.Width = Convert.ToInt32(320 * scale);
            pane.DockPosition = left ? MsoCTPDockPosition.msoCTPDockPositionLeft : MsoCTPDockPosition.msoCTPDockPositionRight;
            return pane;
        }
    }
}
