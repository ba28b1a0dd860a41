/*
 * Wraps a TreeNode<VPObject> tree in TreeNodeViewModel nodes once, at construction, and keeps
 * selection, QA counts and cell linkage on them. A user pick, and the first failure found by
 * CheckConflictsQA, go through SelectionChanged. It marks that node selected, publishes a field
 * message and asks the plugin to select the field's first cell. The other direction is a change on
 * TreePanelModel, which only marks the node owning the current cell. CheckConflictsQA recomputes
 * every node's messages and counts from a list of compliance checks. Dispose unhooks the model and
 * plugin and empties the top level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.View;
using ElbeZo_Office_Plugin_Library.UI.ValidationRules;

namespace ElbeZo_Office_Plugin_Library.UI.ViewModel
{
    /// <summary>
    /// The tree panel. Selecting a node publishes NonEmptyFieldSelectedMessage (a field, whose
    /// first cell is selected) or EmptyFieldSelectedMessage; the view sets LastKey ("UP"/"DOWN")
    /// on arrow keys. A selected cell (TreePanelModel.CurControlId) selects its field's node.
    /// </summary>
    public class TreePanelViewModel : ObservableObject, IDisposable
    {
        private TreePanelModel treePanelModel;
        private bool showQACount, qaServiceDisabled;

        public TreePanelViewModel(TreeNode<VPObject> root)
        {
            RootNode = new TreeNodeViewModel(root, null, this);
        }

        public TreeNodeViewModel RootNode { get; }

        /// <summary>Set by PanelsShared.</summary>
        public IOfficePlugin Plugin { get; set; }

        public string LastKey { get; set; }

        public bool ShowQACount
        {
            get { return showQACount; }
            set { Set(ref showQACount, value); }
        }

        public bool QAServiceDisabled
        {
            get { return qaServiceDisabled; }
            set { Set(ref qaServiceDisabled, value); }
        }

        /// <summary>When set, CheckConflictsQA selects the first node with a failed check.</summary>
        public bool ShouldChangeTab { get; set; }

        public TreePanelModel TreePanelModel
        {
            get { return treePanelModel; }
            set
            {
                // The old model is unhooked first, so a replaced model stops driving the
                // selection; assigning null only detaches it.
                if (treePanelModel != null)
                {
                    treePanelModel.PropertyChanged -= ControlSelected;
                }
                treePanelModel = value;
                if (treePanelModel != null)
                {
                    treePanelModel.PropertyChanged += ControlSelected;
                }
            }
        }

        /// <summary>The first node (depth first) that is a tab or record with KeyID id (byKeyId), else whose ID is id.</summary>
        public TreeNodeViewModel FindNodeByNameID(TreeNodeViewModel node, string id, bool byKeyId = true)
        {
            // Descendants starts with node itself, so the root can match too. With byKeyId only
            // non-field nodes (tabs, records) are compared, by KeyID; otherwise any node is
            // compared by ID. Returns null when node is null or nothing matches.
            return node?.Descendants().FirstOrDefault(n => byKeyId ? n.Field == null && n.Node.Value.KeyID == id : n.Node.Value.ID == id);
        }

        public void RemoveNode(string id, bool byKeyId)
        {
            TreeNodeViewModel node = FindNodeByNameID(RootNode, id, byKeyId);
            // Nothing happens when the id is not found or names the root, which has no parent to
            // remove it from.
            if (node?.Parent == null)
            {
                return;
            }
            // Removed from both the model tree and the view model list; a new list is assigned so
            // the Children setter reports the change and the tree view refreshes.
            node.Parent.Node.Children.Remove(node.Node);
            node.Parent.Children = node.Parent.Children.Where(c => c != node).ToList();
        }

        public void SelectionChanged(TreeNodeViewModel node)
        {
            Select(node);
            FieldBase field = node.Field;
            if (field == null)
            {
                EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Publish(null);
                return;
            }
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Publish(field);
            // Only the field's first control gets selected; a field with no controls still
            // publishes but selects no cell.
            string control = field.Controls.FirstOrDefault();
            if (control != null)
            {
                Plugin?.SelectCellWithNameId(control);
            }
        }

        public void SetClearTreeSelection()
        {
            Select(null);
        }

        public void CheckConflictsQA(List<ComplianceCheck> checks, int jobId)
        {
            // Keeps only failed checks of this job, comparing JobID as text. The lookup returns an
            // empty sequence for a field without failures, so such fields count 0.
            ILookup<FieldBase, ComplianceCheck> failed = checks.Where(c => !c.Passed && c.Field.JobID == jobId.ToString())
                .ToLookup(c => c.Field);
            TreeNodeViewModel first = null;
            foreach (TreeNodeViewModel node in RootNode.Descendants())
            {
                node.QAMessage = node.Field == null ? "" : string.Join(Environment.NewLine, failed[node.Field].Select(c => c.Message));
                // Descendants includes the node itself. With two failures on field A and one on
                // field B under a tab, A counts 2, B counts 1 and the tab 3.
                node.QACount = node.Descendants().Sum(n => n.Field == null ? 0 : failed[n.Field].Count());
                // Tabs and records always get an empty message, so first is the earliest field,
                // depth first, with a failed check.
                if (first == null && node.QAMessage.Length > 0)
                {
                    first = node;
                }
            }
            // One-shot: the flag is cleared before selecting, so later QA runs do not jump again.
            // When nothing failed, it stays set for the next run.
            if (ShouldChangeTab && first != null)
            {
                ShouldChangeTab = false;
                SelectionChanged(first);
            }
        }

        public void Dispose()
        {
            TreePanelModel = null;
            Plugin = null;
            RootNode.Children = new List<TreeNodeViewModel>();
        }

        /// <summary>
        /// Clears every other node, so at most one stays selected; null clears them all.
        /// </summary>
        private void Select(TreeNodeViewModel selected)
        {
            foreach (TreeNodeViewModel node in RootNode.Descendants())
            {
                node.IsSelected = node == selected;
            }
        }

        /// <summary>
        /// Runs on any property change of the model and reads CurControlId each time. The first
        /// field whose controls contain that id is marked through Select, not SelectionChanged, so
        /// nothing is published and no cell is selected back.
        /// </summary>
        private void ControlSelected(object sender, PropertyChangedEventArgs e)
        {
            string control = treePanelModel.CurControlId;
            TreeNodeViewModel node = RootNode.Descendants().FirstOrDefault(n => n.Field != null && n.Field.Controls.Contains(control));
            if (node != null)
            {
                Select(node);
            }
        }
    }
}
