using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.Common.ViewModel
{
    /// <summary>
    /// The QA part of the edit panel: whether the count of failed QA checks shows, the count, and
    /// the way to the legacy QA list.
    /// </summary>
    public class PropertyTypeDropDownVM : ObservableObject
    {
        private readonly EditPanelVM owner;
        private bool showQACount;
        private int qaCount;

        public PropertyTypeDropDownVM(EditPanelVM owner)
        {
            this.owner = owner;
        }

        public bool ShowQACount
        {
            get { return showQACount; }
            set { Set(ref showQACount, value); }
        }

        public int QACount
        {
            get { return qaCount; }
            set { Set(ref qaCount, value); }
        }

        public void OpenLegacyQA()
        {
            owner.Plugin?.SwitchToLegacyQA();
        }
    }
}
