using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel.View
{
    /// <summary>A tree node without a field (a tab or a record) was selected; the payload is null.</summary>
    public class EmptyFieldSelectedMessage : PubSubEvent<FieldBase>
    {
    }

    /// <summary>A tree node holding a field was selected.</summary>
    public class NonEmptyFieldSelectedMessage : PubSubEvent<FieldBase>
    {
    }
}
