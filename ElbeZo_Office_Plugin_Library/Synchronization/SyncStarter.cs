/*
 * Checks that the file exists, then sends its bytes and bare file name through a new web service
 * client, disposed after the call; a missing or empty path returns false without contacting the
 * server.
 */
using System.IO;
using ElbeZo_Office_Plugin_Library.RemoteSync;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    public static class SyncStarter
    {
        /// <summary>Uploads a saved subreport workbook; true when the server stored it.</summary>
        public static bool UploadSubreport(int jobId, int templateId, int scenarioId, string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }
            using (MobileWebService service = MobileWebServiceFactory.NewService())
            {
                return service.UploadSubreport(jobId, templateId, scenarioId, Path.GetFileName(path), File.ReadAllBytes(path));
            }
        }
    }
}
