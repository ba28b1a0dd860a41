/*
 * Holds the edit panel's state for one job: an EditorVM for the current field, two PhotosVM lists
 * (photos and documents), and the QA part, which reaches back to this object for Plugin. Plugin
 * and the two lists are set from outside after construction, so the members that use them test for
 * null. AddDocuments copies dropped files into the job's document folder, adds their database rows
 * and reloads the documents list; file errors go out as FileUploadErrorMessage, and
 * ShowMessageUploadServerError sets the UploadError text the view shows. Dispose detaches the
 * editor from the shared EditorModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Helpers;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.Common.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Document_Upload.Model.ThreadParams;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel.FieldType;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel
{
    /// <summary>The edit panel of a job workbook: the editor, the job's photos and documents, and the QA count.</summary>
    public class EditPanelVM : ObservableObject, IDisposable
    {
        private string uploadError = "";

        public EditPanelVM(string jobId)
        {
            JobId = jobId;
            EditorVM = new EditorVM();
            // The QA part gets this object so OpenLegacyQA reads Plugin when clicked, after
            // PanelsShared has set it.
            PropertyTypeDropDownVM = new PropertyTypeDropDownVM(this);
        }

        public string JobId { get; }

        /// <summary>Set by PanelsShared.</summary>
        public IOfficePlugin Plugin { get; set; }

        public EditorVM EditorVM { get; set; }
        public PhotosVM PhotosVM { get; set; }
        public PhotosVM DocumentsVM { get; set; }
        public PropertyTypeDropDownVM PropertyTypeDropDownVM { get; }

        public string UploadError
        {
            get { return uploadError; }
            private set { Set(ref uploadError, value); }
        }

        public void ShowMessageUploadServerError()
        {
            // The English text is used when the key has no translation.
            UploadError = TextHelper.GetTranslatedTextIfCan("ERRUPLOAD", "The document could not be uploaded. Please try again.");
        }

        public void ResizePanel(int width)
        {
            // The width comes from the view's drag, already held at 100 or more.
            EventAggregator.ev.GetEvent<JobMessage<int>>().Publish(width);
        }

        /// <summary>
        /// Uploads dropped files into the job's one-page documents (Documents/&lt;JobID&gt;/); a
        /// failure publishes FileUploadErrorMessage.
        /// </summary>
        public void AddDocuments(IEnumerable<string> paths)
        {
            // The path is built once; the folder is created inside the loop, so a failure to
            // create it is handled per file like any copy error.
            string folder = Path.Combine(Settings.RootDirectory, "Documents", JobId);
            foreach (string path in paths)
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(folder);
                    string name = Path.GetFileName(path);
                    // Overwrite is on, so a dropped file with the same name as one already in the
                    // folder replaces it.
                    File.Copy(path, Path.Combine(folder, name), true);
                    // The new id is the highest DocumentID plus one, e.g. 41 when the highest is
                    // 40.
                    int id = Utils.ConvertToInt(SqlCeHelper.ExecScalar("SELECT MAX(DocumentID) FROM Documents")) + 1;
                    SqlCeHelper.ExecNonQuery("INSERT INTO Documents (DocumentID, JobID, Caption) VALUES (@id, @job, @caption)",
                        SqlCeHelper.Param("@id", id), SqlCeHelper.Param("@job", JobId),
                        SqlCeHelper.Param("@caption", Path.GetFileNameWithoutExtension(path)));
                    // Each dropped file becomes a document with a single page, page 1, naming the
                    // copied file.
                    SqlCeHelper.ExecNonQuery("INSERT INTO DocumentPages (DocumentID, PageNumber, FileName) VALUES (@id, 1, @file)",
                        SqlCeHelper.Param("@id", id), SqlCeHelper.Param("@file", name));
                }
                catch (Exception ex)
                {
                    // Only I/O and access errors are logged and reported, and the loop goes on
                    // with the next file; any other exception, database errors included, is
                    // rethrown and ends the loop before the list reloads.
                    if (!(ex is IOException || ex is UnauthorizedAccessException))
                    {
                        throw;
                    }
                    VPLogger.Error(ex);
                    EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Publish(true);
                }
            }
            // Runs after every file, even when some failed, so the list shows what was stored.
            PhotoAndDocumentLoader.LoadDocuments(JobId);
            if (DocumentsVM != null)
            {
                // DocumentsVM is null before PanelsShared sets it; the list is then not refreshed.
                DocumentsVM.Items = FieldFactory.GetDocuments(JobId).Cast<VPObject>().ToList();
            }
        }

        public void Dispose()
        {
            // Going through the EditorModel setter unhooks FieldChanged from the shared model, so
            // a disposed panel stops following field changes; PanelsShared disposes the old panel
            // before storing a new one.
            EditorVM.EditorModel = null;
            Plugin = null;
        }
    }

    /// <summary>The edit panel of an Excel workbook, whose cells fields are bound to.</summary>
    public class EditPanelVMExcel : EditPanelVM
    {
        public EditPanelVMExcel(string jobId) : base(jobId)
        {
        }

        /// <summary>The add-in names the selected cell for the current field; the new control id, or "".</summary>
        public string BindSelectedCell()
        {
            FieldBase field = EditorVM.EditorModel?.CurField;
            // Returns "" when no field is current or no plugin is set.
            return field == null || Plugin == null ? "" : Plugin.AddField(field);
        }
    }
}
