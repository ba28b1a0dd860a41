using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Common;
using ElbeZo_Office_Plugin_Library.UI.EditPanel;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel.FileView;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel.ViewModel
{
    /// <summary>The photos or the documents of a job, which the user drags onto the sheet.</summary>
    public class PhotosVM : ObservableObject
    {
        private List<VPObject> items;

        /// <summary>The job and the owning edit panel are not kept.</summary>
        public PhotosVM(string jobId, List<VPObject> items, EditPanelVM owner)
        {
            this.items = items;
        }

        public EditorModel EditorModel { get; set; }

        public List<VPObject> Items
        {
            get { return items; }
            set { Set(ref items, value); }
        }

        public void DragItems(IList<VPObject> dragged)
        {
            if (dragged.Count == 1)
            {
                EventAggregator.ev.GetEvent<ImageDraggedMessage>().Publish(dragged[0]);
            }
            else if (dragged.Count > 1)
            {
                EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Publish(dragged.ToList());
            }
        }
    }
}
