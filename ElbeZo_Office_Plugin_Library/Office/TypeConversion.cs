using System;
using System.Globalization;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.Office
{
    public static class TypeConversion
    {
        /// <summary>A quoted SQL literal (quotes doubled), or NULL for null.</summary>
        public static string SqlConvertString(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }

        internal static bool IsDate(string dataType)
        {
            return dataType == "Date" || dataType == "DateTime" || dataType == "ExactDateTime";
        }

        internal static bool IsNumber(string baseDataType, string dataType)
        {
            return baseDataType == "Number" || dataType == "Number" || dataType == "Currency" || dataType == "Percentage";
        }

        internal static bool IsBoolean(string baseDataType, string dataType)
        {
            return baseDataType == "Boolean" || dataType == "CheckBox";
        }

        /// <summary>
        /// The form a field value is stored in: null for an empty value, dates as
        /// yyyy-MM-dd (with HH:mm:ss for date-times; a number is an OLE date when isOADate),
        /// numbers (read in the job's card number format mode) in invariant form, percentages as fractions, booleans as 1/0, text as is.
        /// Throws FormatException for a date or number that does not parse.
        /// </summary>
        internal static string ToDbValue(string value, string baseDataType, string dataType, bool isOADate, string cardNumberFormatMode)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (IsDate(dataType))
            {
                DateTime date;
                if (isOADate && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial))
                {
                    date = DateTime.FromOADate(serial);
                }
                else if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
                    && !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    throw new FormatException("Not a date: " + value);
                }
                return date.ToString(dataType == "Date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (IsNumber(baseDataType, dataType))
            {
                if (dataType == "Percentage")
                {
                    value = Extensions.ToStoredPercentage(value);
                }
                if (!Essential.TryParseNumber(value, cardNumberFormatMode, out double number))
                {
                    throw new FormatException("Not a number: " + value);
                }
                return number.ToString("R", CultureInfo.InvariantCulture);
            }
            if (IsBoolean(baseDataType, dataType))
            {
                return Utils.ConvertToBoolean(value) ? "1" : "0";
            }
            return value;
        }
    }
}
