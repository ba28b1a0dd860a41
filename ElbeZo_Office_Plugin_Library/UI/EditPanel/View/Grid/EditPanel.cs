/*
 * Builds the edit panel's WPF controls in code: a column of controls bound by path to the
 * DataContext, with a drag thumb on its left edge. The handlers act only when the DataContext is
 * an EditPanelVM. Edits go one way: the text box shows EditorVM.Value through a one-way binding
 * and passes its text to EditorVM.CommitValue on Enter or when focus leaves, so the view model
 * decides what is stored. Photos and documents share one list builder, and the documents list also
 * takes dropped files. Each handler reads the view model through Vm when the event fires, so a
 * DataContext the host swaps in takes effect without rebuilding the controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.View.Grid
{
    /// <summary>
    /// The edit panel (DataContext: an EditPanelVM): the current field's editor, photos and
    /// documents, QA count while it is shown.
    /// </summary>
    public class EditPanel : UserControl
    {
        public EditPanel()
        {
            var value = new TextBox { AcceptsReturn = false };
            // One-way because EditorVM.Value has no setter; typed text reaches the field only
            // through CommitValue in the handlers below.
            value.SetBinding(TextBox.TextProperty, new Binding("EditorVM.Value") { Mode = BindingMode.OneWay });
            value.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding("EditorVM.IsReadOnly"));
            value.KeyDown += (s, e) =>
            {
                // With AcceptsReturn false, Enter inserts no line break and only commits.
                if (e.Key == Key.Enter)
                {
                    Vm?.EditorVM.CommitValue(value.Text);
                }
            };
            // Focus loss commits too; CommitValue returns early when the text equals the stored
            // value, so pressing Enter and then leaving publishes the change once.
            value.LostFocus += (s, e) => Vm?.EditorVM.CommitValue(value.Text);
            var bind = new Button { Content = "Bind to the selected cell" };
            // The cast makes the button do nothing unless the view model is an EditPanelVMExcel;
            // the control id BindSelectedCell returns is dropped.
            bind.Click += (s, e) => (Vm as EditPanelVMExcel)?.BindSelectedCell();
            var legacyQA = new Button { Content = "QA list" };
            legacyQA.Click += (s, e) => Vm?.PropertyTypeDropDownVM.OpenLegacyQA();
            var documents = Items("DocumentsVM", vm => vm.DocumentsVM);
            documents.AllowDrop = true;
            documents.Drop += (s, e) =>
            {
                // Only file drops yield a string array; any other dragged data fails the pattern
                // and is ignored.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                {
                    Vm?.AddDocuments(files);
                }
            };
            var qaCount = Text("PropertyTypeDropDownVM.QACount", Brushes.DarkRed);
            // BooleanToVisibilityConverter collapses the count while ShowQACount is false, so it
            // takes no space.
            qaCount.SetBinding(VisibilityProperty,
                new Binding("PropertyTypeDropDownVM.ShowQACount") { Converter = new BooleanToVisibilityConverter() });
            var fields = new StackPanel();
            foreach (UIElement element in new UIElement[]
            {
                Text("EditorVM.SelectedFieldName", Brushes.Black), value, bind, Text("UploadError", Brushes.Red),
                qaCount, legacyQA, Items("PhotosVM", vm => vm.PhotosVM), documents,
            })
            {
                fields.Children.Add(element);
            }
            var resize = new Thumb { Width = 4, Cursor = Cursors.SizeWE };
            // The thumb is on the left edge, so dragging left gives a negative change and widens
            // the panel: ActualWidth 320 with a change of -30 asks for 350. The width never goes
            // below 100.
            resize.DragDelta += (s, e) => Vm?.ResizePanel((int)Math.Max(100, ActualWidth - e.HorizontalChange));
            var panel = new DockPanel();
            DockPanel.SetDock(resize, Dock.Left);
            panel.Children.Add(resize);
            panel.Children.Add(fields);
            Content = panel;
        }

        private EditPanelVM Vm
        {
            // Null until an EditPanelVM is set, which is why every handler tests it with ?. or a
            // null check.
            get { return DataContext as EditPanelVM; }
        }

        private static TextBlock Text(string path, Brush brush)
        {
            var text = new TextBlock { Foreground = brush, TextWrapping = TextWrapping.Wrap };
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>Leaving the list with the mouse button down drags the selected items onto the sheet.</summary>
        private ListBox Items(string path, Func<EditPanelVM, PhotosVM> source)
        {
            // Extended selection lets Shift and Ctrl pick several items, so one drag can carry
            // many of them.
            var list = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = nameof(VPObject.DisplayName),
                MaxHeight = 200 };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(path + ".Items"));
            list.MouseLeave += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed && Vm != null && list.SelectedItems.Count > 0)
                {
                    // source chooses the PhotosVM behind this list (photos or documents); the
                    // selection is copied into a list before it is handed over.
                    source(Vm)?.DragItems(list.SelectedItems.Cast<VPObject>().ToList());
                }
            };
            return list;
        }
    }
}
