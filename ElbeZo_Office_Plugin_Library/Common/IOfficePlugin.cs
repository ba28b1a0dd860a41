/*
 * Lists what the library needs from the hosting add-in: the dispatcher, task panes, ribbon and
 * status bar, cell selection and adding fields, QA checks, opening and rendering files, and job
 * status changes with their sync.
 */
using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using Microsoft.Office.Tools;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>The add-in as the library's panels and ribbon call it back.</summary>
    public interface IOfficePlugin
    {
        Dispatcher Dispatcher { get; }
        CustomTaskPaneCollection GetCustomTaskPanes();
        /// <summary>
        /// The window is dynamic, so the type of the argument is checked only at run time.
        /// </summary>
        float GetDisplayScaleFactor(dynamic window);
        void SetStatusBar(string status);
        MainRibbonShared GetMainRibbonShared();
        void ClearOrphanedPanes();
        void SelectCellWithNameId(string id);
        string AddField(FieldBase field);
        void CheckQA(bool sync);
        void SwitchToLegacyQA();
        bool ActiveOpenedDocument(int currentJob);
        void LoadAndRenderFile(string filename);
        void UpdateJobStatus(int jobId, int statusId);
        void SyncJobAfterStatusChanged(int jobId, bool shouldUpload);
    }
}
