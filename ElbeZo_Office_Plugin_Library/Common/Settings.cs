using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// The library's settings, read once from the plain key=value file ElbeZo.settings shipped
    /// beside the library dll; lines starting with '#' are comments.
    /// </summary>
    public static class Settings
    {
        private static readonly Dictionary<string, string> values = Load();

        public static string CurrentApp { get; set; }
        public static string AppFullName { get; set; }
        public static string Arch
        {
            get { return Environment.Is64BitProcess ? "x64" : "x86"; }
        }

        public static bool IsRTSyncEnabled
        {
            get { return Utils.ConvertToBoolean(GetSetting("rtsyncenabled")); }
        }

        public static bool IsEnableAlphaFeatures
        {
            get { return Utils.ConvertToBoolean(GetSetting("EnableAlphaFeatures")); }
        }

        /// <summary>The local folder under the user's application data, ending with a separator; created when missing.</summary>
        public static string RootDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    GetSetting("RootDirectory") ?? "ElbeZo");
                Directory.CreateDirectory(dir);
                return dir + Path.DirectorySeparatorChar;
            }
        }

        internal static string DatabasePath
        {
            get { return RootDirectory + "ElbeZo.sdf"; }
        }

        public static string ConnectionString
        {
            get { return "Data Source=" + DatabasePath; }
        }

        /// <summary>A connection to the local database, not opened: the add-in only disposes it when it lets a workbook go.</summary>
        public static SqlCeConnection GlobalConnection
        {
            get { return new SqlCeConnection(ConnectionString); }
        }

        /// <summary>The folder of the library dll (its original place, not a shadow copy).</summary>
        internal static string LibraryDirectory
        {
            get
            {
                Assembly asm = typeof(Settings).Assembly;
                string path = Uri.TryCreate(asm.CodeBase, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : asm.Location;
                return Path.GetDirectoryName(path);
            }
        }

        public static string GetSetting(string key)
        {
            return values.TryGetValue(key, out string value) ? value : null;
        }

        public static string GetConfigValue(string key)
        {
            return GetSetting(key);
        }

        public static object GetSettingItem(string key)
        {
            return GetSetting(key);
        }

        private static Dictionary<string, string> Load()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.Combine(LibraryDirectory, "ElbeZo.settings")))
            {
                int eq = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || eq < 0)
                {
                    continue;
                }
                result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }
    }
}
