// Stand-in for the Excel primary interop assembly (Microsoft.Office.Interop.Excel), which is not
// served here: the interfaces, event delegates and Xl* enums as Office names them, with only the
// members the add-in calls. Members Office types as object (read late-bound by the add-in) are
// dynamic; the indexed properties Address, Resize and Range are IndexedProperty objects.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlOpenXMLWorkbookMacroEnabled = 52 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }

    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetCalculateEventHandler(object Sh);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);

    /// <summary>Excel's Application shares the name NewWorkbook between a property and this event,
    /// so the event is reached through this interface.</summary>
    public interface AppEvents_Event
    {
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
    }

    public interface Application : AppEvents_Event
    {
        Range ActiveCell { get; }
        ProtectedViewWindow ActiveProtectedViewWindow { get; }
        Window ActiveWindow { get; }
        Workbook ActiveWorkbook { get; }
        int Build { get; }
        Core.CommandBars CommandBars { get; }
        bool DisplayAlerts { get; set; }
        int Hwnd { get; }
        Core.LanguageSettings LanguageSettings { get; }
        string Name { get; }
        Names Names { get; }
        dynamic Selection { get; }
        dynamic StatusBar { get; set; }
        string Version { get; }
        Workbooks Workbooks { get; }
        WorksheetFunction WorksheetFunction { get; }
        Range Intersect(Range Arg1, Range Arg2);
        void Undo();
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_WindowActivateEventHandler WindowActivate;
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetCalculateEventHandler SheetCalculate;
        event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
    }

    public interface Workbooks : IEnumerable
    {
        Workbook Add([Optional] object Template);
    }

    public interface Workbook
    {
        dynamic ActiveSheet { get; }
        Application Application { get; }
        dynamic CustomDocumentProperties { get; }
        Names Names { get; }
        bool Saved { get; set; }
        Sheets Sheets { get; }
        Windows Windows { get; }
        Sheets Worksheets { get; }
        void Activate();
        void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
        void Save();
        void SaveAs([Optional] object Filename, [Optional] object FileFormat, [Optional] object Password, [Optional] object WriteResPassword,
            [Optional] object ReadOnlyRecommended, [Optional] object CreateBackup, [Optional] XlSaveAsAccessMode AccessMode,
            [Optional] object ConflictResolution, [Optional] object AddToMru, [Optional] object TextCodepage, [Optional] object TextVisualLayout, [Optional] object Local);
        void SaveCopyAs([Optional] object Filename);
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
    }

    public interface Worksheet
    {
        Range Cells { get; }
        string CodeName { get; }
        Range Columns { get; }
        CustomProperties CustomProperties { get; }
        string Name { get; }
        dynamic Parent { get; }
        Range Rows { get; }
        Shapes Shapes { get; }
        XlSheetVisibility Visible { get; set; }
        dynamic ChartObjects();
        void Move([Optional] object Before, [Optional] object After);
        void Select([Optional] object Replace);
    }

    public interface Range : IEnumerable
    {
        dynamic this[object RowIndex, [Optional] object ColumnIndex] { get; }
        IndexedProperty<string> Address { get; }
        Range Cells { get; }
        int Column { get; }
        Range Columns { get; }
        Comment Comment { get; }
        int Count { get; }
        Range EntireRow { get; }
        dynamic Formula { get; }
        dynamic HasFormula { get; }
        dynamic Left { get; }
        dynamic MergeCells { get; }
        dynamic Name { get; set; }
        dynamic NumberFormat { get; set; }
        IndexedProperty<Range> Range { get; }
        IndexedProperty<Range> Resize { get; }
        int Row { get; }
        Range Rows { get; }
        dynamic Text { get; }
        dynamic Top { get; }
        dynamic Value { get; set; }
        dynamic Value2 { get; set; }
        Worksheet Worksheet { get; }
        Comment AddComment([Optional] object Text);
        void ClearComments();
        dynamic Copy([Optional] object Destination);
        dynamic Delete([Optional] object Shift);
        string get_AddressLocal([Optional] object RowAbsolute, [Optional] object ColumnAbsolute, [Optional] XlReferenceStyle ReferenceStyle, [Optional] object External, [Optional] object RelativeTo);
        dynamic Select();
        void set_Value([Optional] object RangeValueDataType, [Optional] object value);
    }

    public interface Name
    {
        string Name { get; set; }
        string NameLocal { get; }
        Range RefersToRange { get; }
        string Value { get; }
    }

    public interface Names : IEnumerable
    {
        int Count { get; }
        Name Item([Optional] object Index, [Optional] object IndexLocal, [Optional] object RefersTo);
    }

    public interface Comment
    {
        string Text([Optional] object Text, [Optional] object Start, [Optional] object Overwrite);
    }

    public interface CustomProperties : IEnumerable
    {
        CustomProperty Add(string Name, object Value);
    }

    public interface CustomProperty
    {
        string Name { get; }
        dynamic Value { get; }
    }

    public interface Chart
    {
        string Name { get; }
        dynamic SeriesCollection();
    }

    public interface SeriesCollection
    {
        int Count { get; }
        Series Item(object Index);
    }

    public interface Series
    {
        dynamic Values { get; }
    }

    public interface Shapes
    {
        /// <summary>
        /// Returns nothing here, while Excel's AddPicture returns the new Shape. Width and Height
        /// may be left out here (they default to -1), but Excel's requires them.
        /// </summary>
        void AddPicture(string Filename, Core.MsoTriState LinkToFile, Core.MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1);
    }

    public interface Window
    {
        dynamic Caption { get; }
        int Hwnd { get; }
        Range RangeSelection { get; }
        bool Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
    }

    public interface Windows
    {
        Window this[object Index] { get; }
    }

    public interface WorksheetFunction
    {
        bool IsError(object Arg1);
    }

    public interface ProtectedViewWindow
    {
    }

    /// <summary>An indexed property of Office (Address[...], Resize[...], Range[...]), which C# source
    /// cannot declare: the property gives this object, and its indexer takes up to five arguments.</summary>
    public sealed class IndexedProperty<T>
    {
        private readonly Func<object[], T> _get;

        internal IndexedProperty(Func<object[], T> get) => _get = get;

        public T this[[Optional] object A, [Optional] object B, [Optional] object C, [Optional] object D, [Optional] object E] => _get(new[] { A, B, C, D, E });
    }
}
