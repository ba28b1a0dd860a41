using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel
{
    /// <summary>The field the editor shows and the one before it; Dispatcher is the add-in's (the panels' thread).</summary>
    public class EditorModel : ObservableObject
    {
        private FieldBase curField;

        /// <summary>Announced even for the same field (its value may be new).</summary>
        public FieldBase CurField
        {
            get { return curField; }
            set
            {
                curField = value;
                Raise(nameof(CurField));
            }
        }

        public FieldBase PreviousField { get; set; }
        public Dispatcher Dispatcher { get; set; }
    }
}
