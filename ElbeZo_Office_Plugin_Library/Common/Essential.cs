using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using ElbeZo_Office_Plugin_Library.Office;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// Number formats of a job. A job's card number format mode is a culture name (e.g. en-AU,
    /// de-DE) kept in Valuations.CardNumberFormatMode; an empty mode means the current culture.
    /// </summary>
    public static class Essential
    {
        public static string GetCardNumberFormatMode(string jobId)
        {
            return Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT CardNumberFormatMode FROM Valuations WHERE JobID = @job",
                SqlCeHelper.Param("@job", jobId)));
        }

        public static string GetCurrencySymbol(string cardNumberFormatMode)
        {
            return CultureOf(cardNumberFormatMode).NumberFormat.CurrencySymbol;
        }

        /// <summary>
        /// The .NET format of a number field: grouped, with the field's decimals (shown always
        /// or only when present), e.g. "#,##0.00" or "#,##0.##"; percentages "0.00%"; "" for
        /// fields that are not numbers.
        /// </summary>
        public static string GetNumberFormatString(int decimalPlaces, bool alwaysShowDecimals, string dataType, string baseDataType)
        {
            if (!TypeConversion.IsNumber(baseDataType, dataType))
            {
                return "";
            }
            string decimals = decimalPlaces > 0 ? "." + new string(alwaysShowDecimals ? '0' : '#', decimalPlaces) : "";
            return dataType == "Percentage" ? "0" + decimals + "%" : "#,##0" + decimals;
        }

        /// <summary>A stored number written with the format in the job's mode; text that is no number stays.</summary>
        public static string ExtractNumericDatarowFieldValue(string value, string format, string cardNumberFormatMode)
        {
            return TryParseNumber(value, cardNumberFormatMode, out double number)
                ? number.ToString(format, CultureOf(cardNumberFormatMode)) : value;
        }

        /// <summary>The field labels (fieldlabels) of the culture's language, by label key.</summary>
        public static Dictionary<string, string> GetLanguageInfos(CultureInfo culture)
        {
            string language = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
            var labels = new Dictionary<string, string>();
            foreach (DataRow row in SqlCeHelper.ExecDataSet("SELECT LabelKey, LabelText FROM fieldlabels WHERE Language = @lang",
                SqlCeHelper.Param("@lang", language)).Tables[0].Rows)
            {
                labels[row["LabelKey"].ToString()] = row["LabelText"].ToString();
            }
            return labels;
        }

        /// <summary>Whether the report template's file is a macro workbook (.xlsm).</summary>
        public static bool IsMacroExcel(string reportTemplateId)
        {
            return Utils.ConvertToString(SqlCeHelper.ExecScalar("SELECT FileName FROM ReportTemplates WHERE ReportTemplateID = @id",
                SqlCeHelper.Param("@id", reportTemplateId))).EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);
        }

        internal static CultureInfo CultureOf(string cardNumberFormatMode)
        {
            if (string.IsNullOrWhiteSpace(cardNumberFormatMode))
            {
                return CultureInfo.CurrentCulture;
            }
            try
            {
                return CultureInfo.GetCultureInfo(cardNumberFormatMode.Trim());
            }
            catch (CultureNotFoundException)
            {
                VPLogger.Debug("Unknown card number format mode " + cardNumberFormatMode);
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// Reads a number as stored (invariant, no grouping) or as shown in the mode's culture
        /// (grouping, currency symbol and spaces allowed); stored form wins, so "1.5" is 1.5.
        /// </summary>
        internal static bool TryParseNumber(string text, string cardNumberFormatMode, out double number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            CultureInfo culture = CultureOf(cardNumberFormatMode);
            string t = Regex.Replace(text.Replace(culture.NumberFormat.CurrencySymbol, ""), @"[\s$€£]", "");
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, culture, out number)
                || double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number);
        }
    }
}
