/*
 * Checks rules that work on values alone: spelled-out numbers in three languages, whether a
 * workbook value conflicts with a stored one for each data type, the conflict dialog's result
 * after a sort, and number and currency formatting. The dialog test answers the modal window from
 * a WinForms timer, because TriggerWindow does not return until the dialog closes.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UDF;
using ElbeZo_Office_Plugin_Library.UI;
using Xunit;

namespace TalvaVex.Tests.Library
{
    /// <summary>Rules that need no database: numbers in words, conflicts per data type, number formats.</summary>
    public class RulesTests
    {
        [Theory]
        [InlineData("fr", "71", "soixante et onze")]
        [InlineData("fr", "80", "quatre-vingts")]
        [InlineData("fr", "1281", "mille deux cent quatre-vingt-un")]
        [InlineData("fr", "200000", "deux cent mille")]
        [InlineData("fr", "2000000", "deux millions")]
        [InlineData("fr", "21.5", "vingt et un virgule cinq")]
        [InlineData("de", "21", "einundzwanzig")]
        [InlineData("de", "101", "einhunderteins")]
        [InlineData("de", "1234", "eintausendzweihundertvierunddreißig")]
        [InlineData("de", "1000000", "eine Million")]
        [InlineData("de", "2500000", "zwei Millionen fünfhunderttausend")]
        [InlineData("en", "1005", "one thousand and five")]
        [InlineData("en", "1250000", "one million two hundred and fifty thousand")]
        [InlineData("en", "-42.05", "minus forty-two point zero five")]
        [InlineData("de", "n/a", "")]
        public void NumbersInWords(string language, string number, string words)
        {
            // The language is set on UDFPlugin before converting; English results are also checked
            // against Utils.ConvertNumberToWords, so both converters must agree, and text that is
            // not a number gives an empty string.
            Assert.Equal(words, new UDFPlugin { WitinLanguage = language }.ConvertNumberWithinLanguage(number));
            if (language == "en")
                Assert.Equal(words, Utils.ConvertNumberToWords(number));
        }

        /// <summary>
        /// Each row gives base type, display type, decimals, workbook text, stored text, culture
        /// and the expected result. With two decimals "12.5" against "12.51" conflicts, while
        /// "0.05" matches "5%"; an empty cell conflicts with "0"; DateTime ignores seconds, so
        /// 02:30 PM matches 14:30:59; text ignores CRLF against LF and a trailing space but not
        /// case.
        /// </summary>
        [Theory]
        [InlineData("Number", "Currency", 0, "1250000", "1250000", "en-AU", false)]
        [InlineData("Number", "Currency", 2, "$1,250,000.00", "1250000", "en-AU", false)]
        [InlineData("Number", "Number", 0, "1.250.000", "1250000", "de-DE", false)]
        [InlineData("Number", "Number", 2, "12.5", "12.51", "", true)]
        [InlineData("Number", "Number", 0, "", "0", "", true)]
        [InlineData("Number", "Percentage", 2, "0.05", "5%", "", false)]
        [InlineData("Date", "Date", 0, "05 Mar 2021", "2021-03-05", "", false)]
        [InlineData("Date", "Date", 0, "06 Mar 2021", "2021-03-05", "", true)]
        [InlineData("Date", "DateTime", 0, "05 Mar 2021 02:30 PM", "2021-03-05 14:30:59", "", false)]
        [InlineData("Boolean", "CheckBox", 0, "Yes", "True", "", false)]
        [InlineData("Boolean", "Boolean", 0, "False", "1", "", true)]
        [InlineData("Text", "Text", 0, "a\r\nb ", "a\nb", "", false)]
        [InlineData("Text", "Text", 0, "Abc", "abc", "", true)]
        public void ConflictRulesPerDataType(string baseDataType, string dataType, int decimals, string cell, string stored, string mode, bool conflict)
        {
            var field = new FieldBase { BaseDataType = baseDataType, DataType = dataType, DecimalPlaces = decimals };
            Assert.Equal(conflict, ConflictFinder.IsConflict(cell, stored, field, mode));
        }

        [Fact]
        public void TheConflictDialogGivesTheFieldsOfTheTickedRowsAfterASort()
        {
            var finder = new ConflictFinder();
            // Each field stores "database" while the workbook holds "workbook", so all three are
            // collected as conflicts for job 42.
            foreach (string name in new[] { "Alpha", "Beta", "Gamma" })
                finder.FindConflict("workbook", new FieldBase { JobID = "42", FieldName = name, BaseDataType = "Text", DataType = "Text", Value = "database" }, "");
            // A WinForms timer ticks on the UI thread while the modal dialog pumps messages; it
            // polls every 50 ms until a modal form is open, then stops so it acts only once.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (form == null)
                    return;
                timer.Stop();
                DataGridView grid = form.Controls.OfType<DataGridView>().Single();
                // The expected Beta, Alpha shows that the descending sort puts Gamma in row 0,
                // which is then unticked, and that ticked rows still map to their own fields after
                // sorting.
                grid.Sort(grid.Columns[1], ListSortDirection.Descending);
                grid.Rows[0].Cells[0].Value = false;
                form.AcceptButton.PerformClick();
            };
            timer.Start();

            Assert.Equal(new[] { "Beta", "Alpha" }, finder.TriggerWindow("42", 0).Select(f => f.FieldName));
        }

        [Fact]
        public void NumberAndCurrencyFormats()
        {
            // The format depends on decimals, zero padding and display type: two padded decimals
            // give "#,##0.00", unpadded ones "#,##0.##", a percentage "0.0%", and text no format.
            Assert.Equal("#,##0.00", Essential.GetNumberFormatString(2, true, "Currency", "Number"));
            Assert.Equal("#,##0.##", Essential.GetNumberFormatString(2, false, "Number", "Number"));
            Assert.Equal("#,##0", Essential.GetNumberFormatString(0, true, "Number", "Number"));
            Assert.Equal("0.0%", Essential.GetNumberFormatString(1, true, "Percentage", "Number"));
            Assert.Equal("", Essential.GetNumberFormatString(2, true, "Text", "Text"));

            // Separators follow the culture, and text that is not a number comes back unchanged.
            Assert.Equal("1.250.000,50", Essential.ExtractNumericDatarowFieldValue("1250000.5", "#,##0.00", "de-DE"));
            Assert.Equal("1,250,000.50", Essential.ExtractNumericDatarowFieldValue("1250000.5", "#,##0.00", "en-AU"));
            Assert.Equal("n/a", Essential.ExtractNumericDatarowFieldValue("n/a", "#,##0.00", "en-AU"));

            Assert.Equal("€", Essential.GetCurrencySymbol("de-DE"));
            Assert.Equal("£", Essential.GetCurrencySymbol("en-GB"));
            // ToStoredPercentage turns "12.5%" into the fraction "0.125".
            Assert.Equal("0.125", Extensions.ToStoredPercentage("12.5%"));
        }
    }
}
