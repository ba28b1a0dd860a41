using System;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.UDF;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class Utils
    {
        /// <summary>Whether value is one of the '#'-separated items of list.</summary>
        public static bool CheckList(string value, string list)
        {
            return value != null && list.Split('#').Contains(value);
        }

        /// <summary>The number in English words, or "" when the text is not a number.</summary>
        public static string ConvertNumberToWords(string value)
        {
            return new UDFPlugin { WitinLanguage = "en" }.ConvertNumberWithinLanguage(value);
        }

        /// <summary>True for true, a non-zero number, or the text true/yes/y/on/1/-1 in any case.</summary>
        public static bool ConvertToBoolean(object value)
        {
            if (value is bool b)
            {
                return b;
            }
            if (value is string s)
            {
                s = s.Trim().ToLowerInvariant();
                return s == "true" || s == "yes" || s == "y" || s == "on" || s == "1" || s == "-1";
            }
            if (value is IConvertible c && !(value is DBNull))
            {
                return c.ToDouble(CultureInfo.InvariantCulture) != 0;
            }
            return false;
        }

        /// <summary>The value as an int (a fractional number is truncated), or 0 when it is none.</summary>
        public static int ConvertToInt(object value)
        {
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (value is string s)
            {
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    return i;
                }
                return Essential.TryParseNumber(s, null, out double d) ? (int)d : 0;
            }
            return value is IConvertible c ? (int)c.ToDouble(CultureInfo.InvariantCulture) : 0;
        }

        public static string ConvertToString(object value)
        {
            return value == null || value is DBNull ? "" : Convert.ToString(value);
        }

        /// <summary>A check-box value as "Yes" or "No".</summary>
        public static string ConvertToYesNoBoolean(string value)
        {
            return ConvertToBoolean(value) ? "Yes" : "No";
        }
    }

    public static class Extensions
    {
        public static bool ConvertToBoolean(this object value)
        {
            return Utils.ConvertToBoolean(value);
        }

        public static int ConvertToInt(this object value)
        {
            return Utils.ConvertToInt(value);
        }

        public static string ConvertToString(this object value)
        {
            return Utils.ConvertToString(value);
        }

        public static int ToInt(this string value)
        {
            return int.TryParse(value, out int i) ? i : 0;
        }

        /// <summary>
        /// A percentage in the form it is stored and put in cells: "5%" becomes "0.05"; a value
        /// without '%' is already a fraction and stays.
        /// </summary>
        public static string ToStoredPercentage(string value)
        {
            string text = (value ?? "").Trim();
            if (!text.EndsWith("%") || !Essential.TryParseNumber(text.TrimEnd('%'), null, out double percent))
            {
                return value;
            }
            return (percent / 100).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>The number in English words, read in the job's card number format mode; "" when not a number.</summary>
        public static string ToWords(this string value, int jobId)
        {
            return Essential.TryParseNumber(value, Essential.GetCardNumberFormatMode(jobId.ToString()), out double number)
                ? UDFPlugin.ToWords(number, "en")
                : "";
        }
    }
}
