using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Office;

namespace ElbeZo_Office_Plugin_Library.UI
{
    /// <summary>
    /// Finds cells of a workbook whose text differs from the field value in the database and
    /// lets the user pick the fields whose database value is written back.
    /// </summary>
    public class ConflictFinder
    {
        private readonly List<KeyValuePair<FieldBase, string>> conflicts = new List<KeyValuePair<FieldBase, string>>();

        /// <summary>
        /// Whether a cell's text and a stored value differ as values of the field's type: numbers
        /// (read in the card number format mode) at the field's decimals, percentages as
        /// fractions, dates by day (date-times by minute), booleans by truth, text exactly
        /// (line ends aside). Blank against a value is a conflict.
        /// </summary>
        public static bool IsConflict(string cellText, string storedValue, FieldBase field, string cardNumberFormatMode)
        {
            string cell = (cellText ?? "").Trim(), stored = (storedValue ?? "").Trim();
            if (cell == stored)
            {
                return false;
            }
            if (TypeConversion.IsNumber(field.BaseDataType, field.DataType))
            {
                bool percentage = field.DataType == "Percentage";
                if (!Essential.TryParseNumber(percentage ? Extensions.ToStoredPercentage(cell) : cell, cardNumberFormatMode, out double a)
                    || !Essential.TryParseNumber(percentage ? Extensions.ToStoredPercentage(stored) : stored, cardNumberFormatMode,
                        out double b))
                {
                    return true;
                }
                int decimals = Math.Min(15, Math.Max(0, field.DecimalPlaces) + (percentage ? 2 : 0));
                return Math.Round(a, decimals, MidpointRounding.AwayFromZero) != Math.Round(b, decimals, MidpointRounding.AwayFromZero);
            }
            if (TypeConversion.IsDate(field.DataType))
            {
                if (!TryDate(cell, out DateTime a) || !TryDate(stored, out DateTime b))
                {
                    return true;
                }
                return field.DataType == "Date" ? a.Date != b.Date : a.AddSeconds(-a.Second) != b.AddSeconds(-b.Second);
            }
            if (TypeConversion.IsBoolean(field.BaseDataType, field.DataType))
            {
                return Utils.ConvertToBoolean(cell) != Utils.ConvertToBoolean(stored);
            }
            return cell.Replace("\r\n", "\n") != stored.Replace("\r\n", "\n");
        }

        /// <summary>Notes the field when the document's text differs from its value (once per field).</summary>
        public void FindConflict(string documentText, FieldBase field, string cardNumberFormatMode)
        {
            if (IsConflict(documentText, field.Value, field, cardNumberFormatMode) && !conflicts.Any(c => c.Key == field))
            {
                conflicts.Add(new KeyValuePair<FieldBase, string>(field, documentText));
            }
        }

        /// <summary>
        /// Shows the job's conflicts in a dialog owned by the window hwnd and returns the fields
        /// whose database value the user chose to write back; none, without a dialog, when
        /// there is no conflict or the user cancels.
        /// </summary>
        public IEnumerable<FieldBase> TriggerWindow(string jobId, int hwnd)
        {
            var jobConflicts = conflicts.Where(c => c.Key.JobID == jobId).ToList();
            if (jobConflicts.Count == 0)
            {
                return new List<FieldBase>();
            }
            using (var form = new Form { Text = "ElbeZo - workbook values differ from the database", Width = 720, Height = 380,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                    RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Use database value", FillWeight = 40 });
                grid.Columns.Add("Field", "Field");
                grid.Columns.Add("Workbook", "Workbook value");
                grid.Columns.Add("Database", "Database value");
                // Each row keeps its field, as a click on a column header sorts the rows.
                foreach (var conflict in jobConflicts)
                {
                    grid.Rows[grid.Rows.Add(true, string.IsNullOrEmpty(conflict.Key.DisplayName) ? conflict.Key.FieldName
                        : conflict.Key.DisplayName, conflict.Value, conflict.Key.Value)].Tag = conflict.Key;
                }
                for (int i = 1; i < grid.Columns.Count; i++)
                {
                    grid.Columns[i].ReadOnly = true;
                }

                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right, Width = 90 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right, Width = 90 };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                var text = new Label { Dock = DockStyle.Top, Height = 40, Text = "These cells differ from the database. "
                    + "Tick the fields whose database value is written back into the workbook; the others keep the workbook value." };
                form.Controls.AddRange(new Control[] { grid, buttons, text });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog(new WindowOwner((IntPtr)hwnd)) != DialogResult.OK)
                {
                    return new List<FieldBase>();
                }
                grid.EndEdit();
                return grid.Rows.Cast<DataGridViewRow>().Where(r => Equals(r.Cells[0].Value, true)).Select(r => (FieldBase)r.Tag).ToList();
            }
        }

        private static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private class WindowOwner : IWin32Window
        {
            public WindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
