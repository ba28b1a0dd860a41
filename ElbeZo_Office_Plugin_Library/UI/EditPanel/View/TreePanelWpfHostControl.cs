/*
 * Wraps a WPF view in a WinForms ElementHost so it can serve as a task pane's control.
 * ForTreePanel and ForEditPanel build the view with its view model already set, and
 * ViewDataContext lets an existing pane be reused with another view model.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using EditPanelView = ElbeZo_Office_Plugin_Library.UI.EditPanel.View.Grid.EditPanel;
using TreePanelView = ElbeZo_Office_Plugin_Library.UI.View.TreePanel;
using UserControl = System.Windows.Forms.UserControl;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.View
{
    /// <summary>The WinForms control of a task pane, hosting a WPF panel.</summary>
    public class TreePanelWpfHostControl : UserControl
    {
        public TreePanelWpfHostControl()
        {
            WpfElementHost = new ElementHost { Dock = DockStyle.Fill };
            Controls.Add(WpfElementHost);
        }

        public ElementHost WpfElementHost { get; }

        /// <summary>The view model of the hosted panel.</summary>
        public object ViewDataContext
        {
            // Requires a control made by ForTreePanel or ForEditPanel, which put the view as the
            // host container's first child.
            set { ((FrameworkElement)WpfElementHost.HostContainer.Children[0]).DataContext = value; }
        }

        public static TreePanelWpfHostControl ForTreePanel(object viewModel)
        {
            return Host(new TreePanelView { DataContext = viewModel });
        }

        public static TreePanelWpfHostControl ForEditPanel(object viewModel)
        {
            return Host(new EditPanelView { DataContext = viewModel });
        }

        private static TreePanelWpfHostControl Host(UIElement view)
        {
            var host = new TreePanelWpfHostControl();
            // The view is added to the host's own container rather than set as a replacement
            // content, so ViewDataContext finds it at index 0.
            host.WpfElementHost.HostContainer.Children.Add(view);
            return host;
        }
    }
}
