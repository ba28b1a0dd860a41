using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.Model;

namespace ElbeZo_Office_Plugin_Library.UI.ViewModel
{
    /// <summary>A node of the tree panel: a tab, a record (a tab with the record's key as KeyID) or a field.</summary>
    public class TreeNodeViewModel : ObservableObject
    {
        private IList<TreeNodeViewModel> children;
        private string label;
        private bool isSelected;
        private bool? nodeUsed;
        private int qaCount;
        private string qaMessage = "";

        /// <summary>Makes view models for the node's children; it is not added to the parent's children.</summary>
        public TreeNodeViewModel(TreeNode<VPObject> node, TreeNodeViewModel parent, TreePanelViewModel containingTreePanelVM)
        {
            Node = node;
            Parent = parent;
            ContainingTreePanelVM = containingTreePanelVM;
            children = node.Children.Select(child => new TreeNodeViewModel(child, this, containingTreePanelVM)).ToList();
        }

        public TreeNode<VPObject> Node { get; }
        public TreeNodeViewModel Parent { get; }
        public TreePanelViewModel ContainingTreePanelVM { get; }
        public FieldBase Field
        {
            get { return Node.Value as FieldBase; }
        }

        public IList<TreeNodeViewModel> Children
        {
            get { return children; }
            set { Set(ref children, value); }
        }

        /// <summary>As set, else the object's name (a field's FieldName when it has no display name).</summary>
        public string Label
        {
            get { return label ?? (Field != null && string.IsNullOrEmpty(Field.DisplayName) ? Field.FieldName : Node.Value.DisplayName); }
            set
            {
                if (Set(ref label, value))
                {
                    Node.Value.DisplayName = value;
                }
            }
        }

        /// <summary>Setting it publishes nothing (SelectionChanged does).</summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        /// <summary>As set, else whether it is a field shown in cells.</summary>
        public bool NodeUsed
        {
            get { return nodeUsed ?? (Field != null && Field.Controls.Count > 0); }
            set
            {
                nodeUsed = value;
                Raise(nameof(NodeUsed));
            }
        }

        /// <summary>The failed QA checks of the fields at and below the node; QAMessage: those of its field.</summary>
        public int QACount
        {
            get { return qaCount; }
            set { Set(ref qaCount, value); }
        }

        public string QAMessage
        {
            get { return qaMessage; }
            set { Set(ref qaMessage, value); }
        }

        public TreeNodeViewModel FindSelected()
        {
            return IsSelected ? this : Children.Select(c => c.FindSelected()).FirstOrDefault(s => s != null);
        }

        internal IEnumerable<TreeNodeViewModel> Descendants()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.Descendants()));
        }
    }
}
