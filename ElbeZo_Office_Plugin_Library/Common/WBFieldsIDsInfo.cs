using System;
using Microsoft.Office.Interop.Excel;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class WBFieldsIDsInfo
    {
        /// <summary>
        /// (table as the workbook names it, field name, record key) of a field cell's name
        /// AF.{control}.{FieldId}.{Table}.{KeyId}.{FieldName}.{DataType}; for another name of
        /// the workbook, those of the AF name referring to the same cells; null when there is none.
        /// </summary>
        public static Tuple<string, string, string> FieldNameFromUri(Workbook workbook, string rangeName)
        {
            if (!AFTag.Test(rangeName))
            {
                rangeName = AFNameOfSameCells(workbook, rangeName);
            }
            if (rangeName == null)
            {
                return null;
            }
            string[] parts = rangeName.Split('.');
            return Tuple.Create(parts[3], parts[5], parts[4]);
        }

        private static string AFNameOfSameCells(Workbook workbook, string rangeName)
        {
            string refersTo = null;
            foreach (Name name in workbook.Names)
            {
                if (name.Name == rangeName)
                {
                    refersTo = name.Value;
                }
            }
            if (refersTo != null)
            {
                foreach (Name name in workbook.Names)
                {
                    if (AFTag.Test(name.Name) && name.Value == refersTo)
                    {
                        return name.Name;
                    }
                }
            }
            return null;
        }
    }
}
