using ElbeZo_Office_Plugin_Library.UI.Common;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel
{
    /// <summary>
    /// What the tree panel shares with its host: the control id (the counter of an AF name) of the
    /// selected cell, "-1" or "" for none.
    /// </summary>
    public class TreePanelModel : ObservableObject
    {
        private string curControlId = "";

        public string CurControlId
        {
            get { return curControlId; }
            set { Set(ref curControlId, value); }
        }
    }

    /// <summary>The tree panel model of an Excel workbook, whose controls are the AF names of its cells.</summary>
    public class TreePanelModelExcel : TreePanelModel
    {
        /// <summary>The job is not kept.</summary>
        public TreePanelModelExcel(string jobId)
        {
        }
    }
}
