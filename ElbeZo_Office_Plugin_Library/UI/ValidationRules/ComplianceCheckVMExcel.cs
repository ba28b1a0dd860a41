/*
 * Runs the QARules against the fields of a job's tree and collects the results as ComplianceCheck
 * entries. ListErrors does the work on a background task, either on the tree it was given or on
 * one built from the local database. Each rule is applied to every field in the tree that has the
 * rule's FieldID. A field passes when it is empty and the rule does not require a value, or when
 * it is a number within every bound the rule sets. Afterwards the number of failed checks is
 * passed to the edit panel, if one is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.ValidationRules
{
    /// <summary>One QA rule applied to one field of a job.</summary>
    public class ComplianceCheck
    {
        public FieldBase Field { get; set; }
        public string Message { get; set; }
        public bool Passed { get; set; }
    }

    /// <summary>
    /// A job's QA list: the QARules (a value required, a number within MinValue..MaxValue)
    /// applied to the fields of the job's tree; with listPassed also the checks passed.
    /// </summary>
    public class ComplianceCheckVMExcel
    {
        private readonly bool listPassed;
        /// <summary>
        /// Null means each run builds a fresh tree; when set, this tree is checked and is also
        /// flagged when the QA service fails.
        /// </summary>
        private readonly TreePanelViewModel tree;

        /// <summary>tree null: the job's tree is built from the local database; the job is the one ListErrors is given.</summary>
        public ComplianceCheckVMExcel(int jobId, bool listPassed, TreePanelViewModel tree)
        {
            this.listPassed = listPassed;
            this.tree = tree;
        }

        public IEnumerable<ComplianceCheck> CheckList { get; private set; } = new List<ComplianceCheck>();
        public bool LoadSuccessfully { get; private set; }

        public EditPanelVM EditPanel { get; set; }

        /// <summary>A failure is logged and leaves LoadSuccessfully false.</summary>
        public async Task ListErrors(int jobId)
        {
            // Reset first, so a run that throws reports failure; in that case CheckList keeps the
            // list from the previous successful run.
            LoadSuccessfully = false;
            try
            {
                CheckList = await Task.Run(() => Checks(jobId.ToString())).ConfigureAwait(false);
                LoadSuccessfully = true;
                if (EditPanel != null)
                {
                    // The count covers failed checks only, even when listPassed also adds passed
                    // checks to CheckList.
                    EditPanel.PropertyTypeDropDownVM.QACount = CheckList.Count(c => !c.Passed);
                }
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex);
                if (tree != null)
                {
                    // Only a tree given to the constructor is flagged; a tree built inside Checks
                    // is not reachable here.
                    tree.QAServiceDisabled = true;
                }
            }
        }

        private List<ComplianceCheck> Checks(string job)
        {
            TreePanelViewModel checkedTree = tree ?? new TreeBuilder(job).BuildTree(LookupHelper.GetDataEntryTemplateID(job));
            // Distinct removes repeated field entries, and ToLookup groups the rest by FieldId, so
            // one rule can match several records' copies of the same field.
            ILookup<string, FieldBase> fields = checkedTree.RootNode.Descendants().Select(n => n.Field).Where(f => f != null)
                .Distinct().ToLookup(f => f.FieldId);
            string mode = Essential.GetCardNumberFormatMode(job);
            var checks = new List<ComplianceCheck>();
            foreach (DataRow rule in SqlCeHelper.ExecDataSet("SELECT * FROM QARules ORDER BY QARuleID").Tables[0].Rows)
            {
                // A rule whose FieldID matches no field in the tree adds no check.
                foreach (FieldBase field in fields[rule["FieldID"].ToString()])
                {
                    string value = (field.Value ?? "").Trim(), custom = Utils.ConvertToString(rule["Message"]);
                    bool passed = Passes(rule, value, mode);
                    if (!passed || listPassed)
                    {
                        checks.Add(new ComplianceCheck { Field = field, Passed = passed,
                            Message = custom.Length > 0 ? custom : Name(field) + " (" + value + "): " + Describe(rule) });
                    }
                }
            }
            return checks;
        }

        private static bool Passes(DataRow rule, string value, string mode)
        {
            // An empty or blank value passes unless the rule is Required, whatever bounds the rule
            // sets.
            if (value.Length == 0)
            {
                return !Utils.ConvertToBoolean(rule["Required"]);
            }
            bool isNumber = Essential.TryParseNumber(value, mode, out double number);
            // A missing bound always passes; if the rule sets any bound, a value that does not
            // parse in the job's format mode fails, so "abc" with MinValue 0 fails.
            return (rule["MinValue"] is DBNull || isNumber && number >= Convert.ToDouble(rule["MinValue"]))
                && (rule["MaxValue"] is DBNull || isNumber && number <= Convert.ToDouble(rule["MaxValue"]));
        }

        private static string Name(FieldBase field)
        {
            return string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;
        }

        private static string Bound(DataRow rule, string column)
        {
            return rule[column] is DBNull ? "" : Convert.ToDouble(rule[column]).ToString(CultureInfo.InvariantCulture);
        }

        private static string Describe(DataRow rule)
        {
            string range = Bound(rule, "MinValue") + ".." + Bound(rule, "MaxValue");
            // Required with only MinValue 1 gives "required, within 1.."; a rule that is not
            // required and has no bounds gives "within ..".
            return Utils.ConvertToBoolean(rule["Required"]) ? "required" + (range == ".." ? "" : ", within " + range) : "within " + range;
        }
    }
}
