using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.UI
{
    /// <summary>The ribbon's show/hide button: true shows the panels, false hides them.</summary>
    public class RibbonShowHideMessage : PubSubEvent<bool>
    {
    }
}
