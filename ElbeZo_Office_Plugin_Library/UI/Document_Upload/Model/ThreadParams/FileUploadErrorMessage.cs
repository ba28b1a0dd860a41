using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.UI.Document_Upload.Model.ThreadParams
{
    /// <summary>A document the user added to the job could not be stored.</summary>
    public class FileUploadErrorMessage : PubSubEvent<bool>
    {
    }
}
