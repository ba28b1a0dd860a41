using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace TalvaVex.Common
{
    /// <summary>
    /// The workbook's custom document properties (JobID, ReportTemplateID, ScenarioID and the
    /// add-in's flags), read and written as text.
    /// </summary>
    public static class DocumentHelper
    {
        /// <summary>
        /// The property's value as text, or null when the workbook has no such property.
        /// </summary>
        public static string ReadDocumentProperty(Workbook workbook, string name)
        {
            foreach (DocumentProperty property in workbook.CustomDocumentProperties)
            {
                if (property.Name == name)
                {
                    return property.Value?.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the property's value, or adds it as a text property when it is missing.
        /// </summary>
        public static void SetProperties(Workbook workbook, string name, string value)
        {
            foreach (DocumentProperty property in workbook.CustomDocumentProperties)
            {
                if (property.Name == name)
                {
                    property.Value = value;
                    return;
                }
            }
            workbook.CustomDocumentProperties.Add(name, false, MsoDocProperties.msoPropertyTypeString, value);
        }

        /// <summary>
        /// True when the workbook's SkipAllElbeZoEvents property says "true" in any case.
        /// </summary>
        public static bool GetSkipAllElbeZoEvents(Workbook workbook)
        {
            bool.TryParse(ReadDocumentProperty(workbook, "SkipAllElbeZoEvents"), out bool skip);
            return skip;
        }
    }
}
