using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.View
{
    /// <summary>The tree panel (DataContext: a TreePanelViewModel): the job's tabs, records and fields.</summary>
    public class TreePanel : UserControl
    {
        // Only selections the user makes (click, key) go to the view model; those made by the
        // view model or the add-in through IsSelected do not.
        private bool userInput;

        public TreePanel()
        {
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding(nameof(TreeNodeViewModel.Label)));
            label.SetBinding(ToolTipProperty, new Binding(nameof(TreeNodeViewModel.QAMessage)));
            var item = new Style(typeof(TreeViewItem));
            item.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new Binding(nameof(TreeNodeViewModel.IsSelected)) { Mode = BindingMode.TwoWay }));
            var tree = new TreeView
            {
                ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding(nameof(TreeNodeViewModel.Children)), VisualTree = label },
                ItemContainerStyle = item,
            };
            tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("RootNode.Children"));
            tree.PreviewMouseLeftButtonDown += (s, e) => userInput = true;
            tree.PreviewMouseLeftButtonUp += (s, e) => userInput = false;
            tree.PreviewKeyDown += (s, e) =>
            {
                userInput = true;
                if (DataContext is TreePanelViewModel vm && (e.Key == Key.Up || e.Key == Key.Down))
                    vm.LastKey = e.Key == Key.Up ? "UP" : "DOWN";
            };
            tree.PreviewKeyUp += (s, e) => userInput = false;
            tree.SelectedItemChanged += (s, e) =>
            {
                bool byUser = userInput;
                userInput = false;
                if (byUser && DataContext is TreePanelViewModel vm && e.NewValue is TreeNodeViewModel node)
                    vm.SelectionChanged(node);
            };
            Content = tree;
        }
    }
}
