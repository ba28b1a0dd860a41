using System.Collections.Generic;
using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel.FileView
{
    /// <summary>A photo or document was dragged from the edit panel onto the sheet.</summary>
    public class ImageDraggedMessage : PubSubEvent<VPObject>
    {
    }

    /// <summary>Several photos or documents were dragged onto the sheet.</summary>
    public class MultipleImageDraggedMessage : PubSubEvent<List<VPObject>>
    {
    }
}
