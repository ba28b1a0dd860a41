// Stand-in for Aspose.Cells (a paid library, not served here): only the workbook's custom
// document properties, which the add-in clears.
using System.Collections.Generic;

namespace Aspose.Cells
{
    public class Workbook
    {
        public CustomDocumentPropertyCollection CustomDocumentProperties { get; } = new CustomDocumentPropertyCollection();
    }

    public class CustomDocumentPropertyCollection : Dictionary<string, object> { }
}
