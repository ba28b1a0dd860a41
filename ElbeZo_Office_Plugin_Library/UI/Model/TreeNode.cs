using System.Collections.Generic;

namespace ElbeZo_Office_Plugin_Library.UI.Model
{
    /// <summary>A node of the data-entry tree: a value (a tab or a field) and its child nodes.</summary>
    public class TreeNode<T>
    {
        public T Value { get; set; }
        public List<TreeNode<T>> Children { get; } = new List<TreeNode<T>>();
    }
}
