using System.Drawing;

namespace ElbeZo_Office_Plugin_Library.Properties
{
    /// <summary>The library's texts and ribbon images (Show/Hide are blank placeholders).</summary>
    public static class Resources
    {
        private static Bitmap show, hide;

        public static Bitmap Show => show ?? (show = new Bitmap(32, 32));
        public static Bitmap Hide => hide ?? (hide = new Bitmap(32, 32));

        public static string TextCannotBeUsedFromProtectedModeDownload => "cannot be used in Protected View. Enable editing, save the downloaded document and open it again.";
        public static string TextCannotBeUsedFromProtectedModeOpened => "cannot be used while the document is open in Protected View.";
        public static string TextConstructingLeftRightPanels => "Constructing the left and right panels...";
        public static string TextDeleteRecord => "Delete record";
        public static string TextDeleting => "Deleting";
        public static string TextDoYouWishUploadVersionServer => "Do you wish to upload this version to the server?";
        public static string TextGenerateReport => "Generate report";
        public static string TextGettingValuerIDForJob => "Getting the valuer ID for the job...";
        public static string TextNoTemplateWasSelectedPleaseSelectOneFromList => "No template was selected. Please select one from the list.";
        public static string TextOffline => "Offline";
        public static string TextOnline => "Online";
        public static string TextProcessingNamedRangesWorkbook => "Processing the named ranges of the workbook...";
        public static string TextReadingDocumentProperties => "Reading the document properties...";
        public static string TextReady => "Ready";
        public static string TextSettingMainRibbonControls => "Setting the main ribbon controls...";
        public static string TextSpecifiedJobIsNotAvailablePleaseClickRefresh => "The specified job is not available. Please click Refresh.";
        public static string TextUploadDocument => "Upload document";
    }
}
