using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.View.EditPanel
{
    /// <summary>A request of the edit panel to the add-in; as JobMessage&lt;int&gt; the width the right panel is resized to.</summary>
    public class JobMessage<T> : PubSubEvent<T>
    {
    }
}
