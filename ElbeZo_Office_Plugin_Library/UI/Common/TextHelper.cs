using System.Globalization;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.UI.Common
{
    public static class TextHelper
    {
        /// <summary>The text of the key in the UI language (fieldlabels), or the given text when there is none.</summary>
        public static string GetTranslatedTextIfCan(string key, string defaultText)
        {
            string translated = Utils.ConvertToString(SqlCeHelper.ExecScalar(
                "SELECT LabelText FROM fieldlabels WHERE LabelKey = @key AND Language = @lang",
                SqlCeHelper.Param("@key", key), SqlCeHelper.Param("@lang", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)));
            return translated.Length > 0 ? translated : defaultText;
        }
    }
}
