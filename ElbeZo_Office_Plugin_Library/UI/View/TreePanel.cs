/*
 * Builds the tree panel in code. A TreeView shows each node as its label plus a bracketed
 * failed-check count, with its QA messages as tooltip, below a dark red notice bound to
 * QAServiceDisabled. Each item's IsSelected is bound two-way to its node, so selections made by
 * the view model show in the tree. Preview mouse and key handlers raise userInput around each
 * gesture. SelectedItemChanged consumes that flag and forwards only user-made selections to
 * TreePanelViewModel.SelectionChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.View
{
    /// <summary>
    /// The tree panel (DataContext: a TreePanelViewModel): the job's tabs, records and fields,
    /// each with its count of failed QA checks while ShowQACount is set, under a notice while QA
    /// is unavailable (QAServiceDisabled).
    /// </summary>
    public class TreePanel : UserControl
    {
        // Only selections the user makes (click, key) go to the view model; those made by the
        // view model or the add-in through IsSelected do not.
        private bool userInput;

        public TreePanel()
        {
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(TreeNodeViewModel.Label)));
            var count = new FrameworkElementFactory(typeof(TextBlock));
            // StringFormat turns a QACount of 3 into " (3)", placed right after the label.
            count.SetBinding(TextBlock.TextProperty, new Binding(nameof(TreeNodeViewModel.QACount)) { StringFormat = " ({0})" });
            // The item's DataContext is the node, not the panel view model, so the path reaches
            // ShowQACount through the node's ContainingTreePanelVM; false collapses the count.
            count.SetBinding(VisibilityProperty,
                new Binding("ContainingTreePanelVM.ShowQACount") { Converter = new BooleanToVisibilityConverter() });
            var node = new FrameworkElementFactory(typeof(StackPanel));
            node.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            node.SetBinding(ToolTipProperty, new Binding(nameof(TreeNodeViewModel.QAMessage)));
            node.AppendChild(label);
            node.AppendChild(count);
            var item = new Style(typeof(TreeViewItem));
            // Two-way, so a click updates the node's IsSelected and the view model's Select
            // updates the item.
            item.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty,
                new Binding(nameof(TreeNodeViewModel.IsSelected)) { Mode = BindingMode.TwoWay }));
            var tree = new TreeView
            {
                ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding(nameof(TreeNodeViewModel.Children)),
                    VisualTree = node },
                ItemContainerStyle = item,
            };
            // The root node itself is not shown; its children are the top-level items.
            tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("RootNode.Children"));
            // The flag is raised on press and dropped on release, so a selection the click makes
            // happens while it is set.
            tree.PreviewMouseLeftButtonDown += (s, e) => userInput = true;
            tree.PreviewMouseLeftButtonUp += (s, e) => userInput = false;
            tree.PreviewKeyDown += (s, e) =>
            {
                userInput = true;
                if (DataContext is TreePanelViewModel vm && (e.Key == Key.Up || e.Key == Key.Down))
                {
                    // Only Up and Down are recorded, but any key marks the next selection as the
                    // user's.
                    vm.LastKey = e.Key == Key.Up ? "UP" : "DOWN";
                }
            };
            tree.PreviewKeyUp += (s, e) => userInput = false;
            tree.SelectedItemChanged += (s, e) =>
            {
                // The flag is read once and cleared, because SelectionChanged calls Select, which
                // changes IsSelected again. That nested change then arrives with the flag down and
                // is not forwarded back.
                bool byUser = userInput;
                userInput = false;
                // NewValue is null when the selection is cleared, and nothing is forwarded then.
                if (byUser && DataContext is TreePanelViewModel vm && e.NewValue is TreeNodeViewModel node)
                {
                    vm.SelectionChanged(node);
                }
            };
            var unavailable = new TextBlock { Text = "QA is unavailable", Foreground = Brushes.DarkRed };
            unavailable.SetBinding(VisibilityProperty,
                new Binding(nameof(TreePanelViewModel.QAServiceDisabled)) { Converter = new BooleanToVisibilityConverter() });
            var panel = new DockPanel();
            DockPanel.SetDock(unavailable, Dock.Top);
            panel.Children.Add(unavailable);
            // Added last, the tree fills the space left under the docked notice.
            panel.Children.Add(tree);
            Content = panel;
        }
    }
}
