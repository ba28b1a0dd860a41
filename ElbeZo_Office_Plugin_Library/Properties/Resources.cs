/*
 * Provides the library's fixed English interface texts and two ribbon images, Show and Hide, which
 * are blank 32×32 bitmaps created on first use.
 */
using System.Drawing;

namespace ElbeZo_Office_Plugin_Library.Properties
{
    /// <summary>The library's texts and ribbon images (Show/Hide are blank placeholders).</summary>
    public static class Resources
    {
        /// <summary>
        /// Cache the bitmaps so that each getter hands back the same instance after the first call.
        /// </summary>
        private static Bitmap show, hide;

        public static Bitmap Show
        {
            // The first get creates a 32×32 bitmap in the default 32-bit ARGB format, with all
            // pixels zero and so fully transparent, and stores it for later calls.
            get { return show ?? (show = new Bitmap(32, 32)); }
        }

        public static Bitmap Hide
        {
            get { return hide ?? (hide = new Bitmap(32, 32)); }
        }

        /// <summary>
        /// Begins in lower case with no subject, so it reads as the rest of a sentence; unlike the
        /// Opened text, it tells the user how to get out of Protected View.
        /// </summary>
        public static string TextCannotBeUsedFromProtectedModeDownload
        {
            get { return "cannot be used in Protected View. Enable editing, save the downloaded document and open it again."; }
        }

        public static string TextCannotBeUsedFromProtectedModeOpened
        {
            get { return "cannot be used while the document is open in Protected View."; }
        }

        public static string TextConstructingLeftRightPanels
        {
            // Progress texts such as this one end in an ellipsis, while Ready, Online and Offline
            // are single words.
            get { return "Constructing the left and right panels..."; }
        }

        public static string TextDeleteRecord
        {
            get { return "Delete record"; }
        }

        public static string TextDeleting
        {
            get { return "Deleting"; }
        }

        public static string TextDoYouWishUploadVersionServer
        {
            get { return "Do you wish to upload this version to the server?"; }
        }

        public static string TextGenerateReport
        {
            get { return "Generate report"; }
        }

        public static string TextGettingValuerIDForJob
        {
            get { return "Getting the valuer ID for the job..."; }
        }

        /// <summary>
        /// A complete sentence with a final period, unlike the two Protected View fragments.
        /// </summary>
        public static string TextNoTemplateWasSelectedPleaseSelectOneFromList
        {
            get { return "No template was selected. Please select one from the list."; }
        }

        public static string TextOffline
        {
            get { return "Offline"; }
        }

        public static string TextOnline
        {
            get { return "Online"; }
        }

        public static string TextProcessingNamedRangesWorkbook
        {
            get { return "Processing the named ranges of the workbook..."; }
        }

        public static string TextReadingDocumentProperties
        {
            get { return "Reading the document properties..."; }
        }

        public static string TextReady
        {
            get { return "Ready"; }
        }

        public static string TextSettingMainRibbonControls
        {
            get { return "Setting the main ribbon controls..."; }
        }

        public static string TextSpecifiedJobIsNotAvailablePleaseClickRefresh
        {
            get { return "The specified job is not available. Please click Refresh."; }
        }

        public static string TextUploadDocument
        {
            get { return "Upload document"; }
        }
    }
}
