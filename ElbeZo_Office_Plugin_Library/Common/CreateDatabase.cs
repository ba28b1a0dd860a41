using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Text.RegularExpressions;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Creates the local database from the schema script ElbeZo.sql shipped beside the library.</summary>
    public static class CreateDatabase
    {
        public static bool DBFileExists()
        {
            return File.Exists(Settings.DatabasePath);
        }

        public static void BuildTheDatabase()
        {
            string script = File.ReadAllText(Path.Combine(Settings.LibraryDirectory, "ElbeZo.sql"));
            using (var engine = new SqlCeEngine(Settings.ConnectionString))
                engine.CreateDatabase();
            using (var conn = new SqlCeConnection(Settings.ConnectionString))
            {
                conn.Open();
                // SQL CE runs one statement per command: the script is cut at each ';' ending a line.
                foreach (string statement in Regex.Split(script, @";\s*$", RegexOptions.Multiline))
                {
                    if (Regex.Replace(statement, @"--.*$", "", RegexOptions.Multiline).Trim().Length == 0)
                    {
                        continue;
                    }
                    using (var cmd = new SqlCeCommand(statement, conn))
                        cmd.ExecuteNonQuery();
                }
            }
            // The add-in saves copies of its workbooks here to render their chunks for the hub.
            Directory.CreateDirectory(Settings.RootDirectory + "RenderCache");
            VPLogger.Info("Local database built: " + Settings.DatabasePath);
        }

        /// <summary>
        /// Deletes the local database and builds it again with the credentials the settings hold;
        /// false when the old file cannot be removed or the build fails.
        /// </summary>
        public static bool RebuildTheDatabase()
        {
            try
            {
                File.Delete(Settings.DatabasePath);
                BuildTheDatabase();
                new CredentialModel().SaveCredentials();
                return true;
            }
            catch (Exception ex)
            {
                VPLogger.Error(ex);
                return false;
            }
        }
    }
}
