/*
 * Reads a job's photo and document rows from the local database, builds Photo and VPDocument
 * objects with resolved file paths, and hands each list to FieldFactory. Documents take two
 * queries: the document rows come first, then their pages, which are attached through a dictionary
 * keyed by document id.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;

namespace ElbeZo_Office_Plugin_Library.Helpers
{
    /// <summary>
    /// Loads a job's photos and documents from the local database into FieldFactory; their files
    /// lie in Photos/&lt;JobID&gt;/ and Documents/&lt;JobID&gt;/ under Settings.RootDirectory.
    /// </summary>
    public static class PhotoAndDocumentLoader
    {
        public static void LoadPhotos(string jobId)
        {
            var photos = new List<Photo>();
            // Photos come in DisplayPosition order, with PhotoID breaking ties; the job id is
            // passed as a parameter, not as SQL text.
            foreach (DataRow row in SqlCeHelper.ExecDataSet("SELECT * FROM Photos WHERE JobID = @job ORDER BY DisplayPosition, PhotoID",
                SqlCeHelper.Param("@job", jobId)).Tables[0].Rows)
            {
                photos.Add(new Photo
                {
                    ID = row["PhotoID"].ToString(),
                    JobID = jobId,
                    DisplayName = row["Caption"].ToString(),
                    ImagePath = FilePath("Photos", jobId, row["FileName"].ToString()),
                });
            }
            FieldFactory.SetPhotos(jobId, photos);
        }

        public static void LoadDocuments(string jobId)
        {
            var documents = new List<VPDocument>();
            // Lets each page row find its document without scanning the list.
            var byId = new Dictionary<string, VPDocument>();
            foreach (DataRow row in SqlCeHelper.ExecDataSet("SELECT * FROM Documents WHERE JobID = @job ORDER BY DocumentID",
                SqlCeHelper.Param("@job", jobId)).Tables[0].Rows)
            {
                var document = new VPDocument { ID = row["DocumentID"].ToString(), JobID = jobId, DisplayName = row["Caption"].ToString() };
                documents.Add(document);
                byId[document.ID] = document;
            }
            // Joining to Documents limits the pages to this job's documents, and ordering by
            // PageNumber within each document leaves AllPagesPaths in page order.
            const string pages = "SELECT p.DocumentID, p.FileName FROM DocumentPages p "
                + "INNER JOIN Documents d ON d.DocumentID = p.DocumentID WHERE d.JobID = @job ORDER BY p.DocumentID, p.PageNumber";
            foreach (DataRow row in SqlCeHelper.ExecDataSet(pages, SqlCeHelper.Param("@job", jobId)).Tables[0].Rows)
            {
                byId[row["DocumentID"].ToString()].AllPagesPaths.Add(FilePath("Documents", jobId, row["FileName"].ToString()));
            }
            FieldFactory.SetDocuments(jobId, documents);
        }

        private static string FilePath(string folder, string jobId, string fileName)
        {
            // A stored rooted path is used as it is; a relative name such as a.jpg for job 12
            // becomes RootDirectory\Photos\12\a.jpg.
            return Path.IsPathRooted(fileName) ? fileName : Path.Combine(Settings.RootDirectory, folder, jobId, fileName);
        }
    }
}
