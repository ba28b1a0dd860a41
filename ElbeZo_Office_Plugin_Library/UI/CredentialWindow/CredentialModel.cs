using System;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.UI.CredentialWindow
{
    /// <summary>
    /// Stand-in for the company's sign-in, which cannot be had here: the user named in the
    /// settings (UserName, UserType) is stored in the Credentials table; there is no password,
    /// licence or key.
    /// </summary>
    public class CredentialModel
    {
        public void SaveCredentials()
        {
            string user = Settings.GetSetting("UserName");
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new InvalidOperationException("ElbeZo.settings names no UserName to sign in with.");
            }
            SqlCeHelper.ExecNonQuery("DELETE FROM Credentials");
            SqlCeHelper.ExecNonQuery(
                "INSERT INTO Credentials (UserName, UserType, ServerURL, SavedDate) VALUES (@user, @type, @url, @date)",
                SqlCeHelper.Param("@user", user), SqlCeHelper.Param("@type", Settings.GetSetting("UserType")),
                SqlCeHelper.Param("@url", Settings.GetSetting("MobileBaseURL")),
                SqlCeHelper.Param("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        /// <summary>The stored user's type (IsMasterUser, IsAdmin, IsValuer), "" when none is stored.</summary>
        public static string UserType()
        {
            return Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT TOP 1 UserType FROM Credentials"));
        }

        /// <summary>Whether a signed-in user is stored.</summary>
        public static bool ValidCredentials()
        {
            return Utils.ConvertToInt(SqlCeHelper.ExecScalar(
                "SELECT COUNT(*) FROM Credentials WHERE UserName IS NOT NULL AND UserName <> ''")) > 0;
        }
    }
}
