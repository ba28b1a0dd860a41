/*
 * Mirrors the shared EditorModel's current field for the edit panel. The EditorModel setter moves
 * the PropertyChanged subscription to the new model and refreshes at once, and each later change
 * recomputes the type, the name and the read-only state. Value reads straight from the field, so
 * it is announced again, not stored. CommitValue writes the user's text into the field and
 * publishes ValueChangedMessage, which is how an edit leaves the panel.
 */
using System.ComponentModel;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel.FieldType
{
    /// <summary>
    /// Shows the model's current field; a value the user commits publishes ValueChangedMessage.
    /// A field that is not updatable (formula and write-back cells) is read-only.
    /// </summary>
    public class EditorVM : ObservableObject
    {
        private EditorModel editorModel;
        private string editorType = "", selectedFieldName = "";
        private bool showConvertToText = true, useFormula;

        public EditorModel EditorModel
        {
            get { return editorModel; }
            set
            {
                // Unhooking the old model stops its changes from still driving this editor once it
                // has been replaced.
                if (editorModel != null)
                {
                    editorModel.PropertyChanged -= FieldChanged;
                }
                editorModel = value;
                if (editorModel != null)
                {
                    editorModel.PropertyChanged += FieldChanged;
                }
                // Called with no event args so the state matches the new model even when it is
                // null: type and name become "".
                FieldChanged(this, null);
            }
        }

        public TreePanelModel TreePanelModel { get; set; }

        /// <summary>The field's data type, "" without a field.</summary>
        public string EditorType
        {
            get { return editorType; }
            set { Set(ref editorType, value); }
        }

        public string SelectedFieldName
        {
            get { return selectedFieldName; }
            set { Set(ref selectedFieldName, value); }
        }

        public bool ShowConvertToText
        {
            get { return showConvertToText; }
            set { Set(ref showConvertToText, value); }
        }

        /// <summary>Whether the value last committed was a formula ("=...").</summary>
        public bool UseFormula
        {
            get { return useFormula; }
            private set { Set(ref useFormula, value); }
        }

        public string Value
        {
            get { return EditorModel?.CurField?.Value ?? ""; }
        }

        public bool IsReadOnly
        {
            // False without a field; CommitValue ignores that case anyway.
            get { return EditorModel?.CurField != null && !EditorModel.CurField.IsUpdatable; }
        }

        public void CommitValue(string text)
        {
            FieldBase field = EditorModel?.CurField;
            // Unchanged text returns early, so a commit on Enter followed by one on focus loss
            // publishes only once.
            if (field == null || IsReadOnly || text == field.Value)
            {
                return;
            }
            // Any text starting with "=", such as "=A1+1", counts as a formula; "12" or "" clear
            // the flag.
            UseFormula = text.StartsWith("=");
            field.Value = text;
            Raise(nameof(Value));
            // Published after the field holds the new text, so handlers read the new value from
            // the field.
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field);
        }

        private void FieldChanged(object sender, PropertyChangedEventArgs e)
        {
            FieldBase field = editorModel?.CurField;
            EditorType = field?.DataType ?? "";
            // DisplayName wins; FieldName is used when it is null or empty.
            SelectedFieldName = field == null ? "" : string.IsNullOrEmpty(field.DisplayName) ? field.FieldName : field.DisplayName;
            Raise(nameof(Value));
            Raise(nameof(IsReadOnly));
        }
    }
}
