/*
 * Checks that WorksheetProxy.Update reports a structure change once after rows are inserted or
 * deleted, and not after a value is typed. The workbook is built with ClosedXML, saved to a unique
 * temporary file and opened through ApplicationClass. The first Update of each sheet returns
 * UNCHANGED, and each sheet is tracked on its own.
 */
using System;
using System.IO;
using AutoResizer;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace TalvaVex.Tests.Library
{
    public class WorksheetProxyTests
    {
        [Fact]
        public void InsertedAndDeletedRowsAreAStructureChangeOnce()
        {
            string file = Path.Combine(Path.GetTempPath(), "proxy-" + Guid.NewGuid() + ".xlsx");
            using (var book = new XLWorkbook())
            {
                book.AddWorksheet("Sheet1").Cell(5, 2).Value = 1;
                book.AddWorksheet("Sheet2");
                book.SaveAs(file);
            }
            var app = new ApplicationClass();
            Workbook workbook = app.OpenFile(file);
            Worksheet sheet = workbook.Worksheets[1], other = workbook.Worksheets[2];
            var proxy = new WorksheetProxy();
            Assert.Equal(WorksheetProxy.UNCHANGED, proxy.Update(sheet));
            Assert.Equal(WorksheetProxy.UNCHANGED, proxy.Update(other));

            app.TypeValue("Sheet1!B2", "7");
            Assert.Equal(WorksheetProxy.UNCHANGED, proxy.Update(sheet));
            sheet.Rows[3].Insert(XlInsertShiftDirection.xlShiftDown);
            Assert.Equal(WorksheetProxy.STRUCTURE_CHANGED, proxy.Update(sheet));
            // A second update with no further change returns UNCHANGED, so the proxy keeps the new
            // layout as its baseline.
            Assert.Equal(WorksheetProxy.UNCHANGED, proxy.Update(sheet));
            Assert.Equal(WorksheetProxy.UNCHANGED, proxy.Update(other));
            sheet.Rows[1].Delete(Type.Missing);
            Assert.Equal(WorksheetProxy.STRUCTURE_CHANGED, proxy.Update(sheet));
            File.Delete(file);
        }
    }
}
