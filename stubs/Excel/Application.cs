// Stand-in for Excel's Application object (Microsoft.Office.Interop.Excel.ApplicationClass): the
// open workbooks, the active workbook and window, the status bar, the application events, and
// the user's gestures, which the host calls and which raise the events as Excel does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class ApplicationClass : Application
    {
        internal readonly List<WorkbookClass> Books = new List<WorkbookClass>();
        private readonly CommandBarsClass _commandBars = new CommandBarsClass();
        private WorkbookClass _active;
        private Action _undo;
        private object _statusBar = false;

        public ApplicationClass() => Workbooks = new WorkbooksClass(this);

        public Range ActiveCell => _active?.Selection.TopLeft;
        public ProtectedViewWindow ActiveProtectedViewWindow => null;
        public Window ActiveWindow => _active?.Window;
        public Workbook ActiveWorkbook => _active;
        public int Build => 0;
        public CommandBars CommandBars => _commandBars;
        public bool DisplayAlerts { get; set; } = true;

        /// <summary>No native window exists, so the handle is 0 (the desktop).</summary>
        public int Hwnd => 0;

        public LanguageSettings LanguageSettings { get; } = new LanguageSettingsClass();
        public string Name => "Microsoft Excel";
        public Names Names => _active?.Names;
        public dynamic Selection => _active?.Selection;
        public string Version => "16.0";
        public Workbooks Workbooks { get; }
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunctionClass();

        /// <summary>Text shown in the status bar, or false when Excel shows its own.</summary>
        public dynamic StatusBar
        {
            get => _statusBar;
            set => _statusBar = value == null || value is bool ? (object)false : Convert.ToString(value);
        }

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetCalculateEventHandler SheetCalculate;
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;

        /// <summary>The ranges' common cells, or null when they do not meet; ranges on different
        /// sheets throw, as in Excel.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            var a = (RangeClass)Arg1;
            var b = (RangeClass)Arg2;
            if (a.Sheet != b.Sheet)
                throw Fail();
            int r1 = Math.Max(a.R1, b.R1), c1 = Math.Max(a.C1, b.C1), r2 = Math.Min(a.R2, b.R2), c2 = Math.Min(a.C2, b.C2);
            return r1 > r2 || c1 > c2 ? null : new RangeClass(a.Sheet, r1, c1, r2, c2);
        }

        /// <summary>Undoes the user's last cell edit; like Excel, changes made through the object
        /// model since then leave nothing to undo.</summary>
        public void Undo()
        {
            var undo = _undo;
            _undo = null;
            undo?.Invoke();
        }

        // ---- the user's gestures, called by the host ----

        /// <summary>Opens an .xlsx file (or activates it when already open): WorkbookOpen, then the
        /// window's activation.</summary>
        public Workbook OpenFile(string path)
        {
            path = Path.GetFullPath(path);
            var book = Books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (book != null)
            {
                book.Activate();
                return book;
            }
            book = new WorkbookClass(this, path, Path.GetFileName(path), false);
            Opened(book, () => Host.Fire(WorkbookOpen, h => h(book)));
            return book;
        }

        public void ActivateWorkbook(string name) => Book(name).Activate();

        /// <summary>A range of the active workbook: "Sheet1!A1", "'My sheet'!A1:C3", or "B2" on the
        /// active sheet.</summary>
        public Range GetRange(string reference)
        {
            int bang = reference.LastIndexOf('!');
            var sheet = bang < 0 ? _active.ActiveSheetClass : _active.Sheet(reference.Substring(0, bang).Trim('\'').Replace("''", "'"));
            if (!RangeClass.TryParse(reference.Substring(bang + 1), out int r1, out int c1, out int r2, out int c2))
                throw new ArgumentException("Not a cell reference: " + reference);
            return new RangeClass(sheet, r1, c1, r2, c2);
        }

        public void SelectRange(string reference) => GetRange(reference).Select();

        /// <summary>The user selects the range and types text, a number or a formula ("=...") into
        /// it: SheetChange, then recalculation with SheetCalculate when the workbook has formulas.</summary>
        public void TypeValue(string reference, string text)
        {
            var target = (RangeClass)GetRange(reference);
            if (!target.Equals(_active.Selection))
                target.Select();
            _undo = target.Write(text);
            Changed(target, true);
        }

        /// <summary>Recalculates every open workbook (F9).</summary>
        public void Recalculate()
        {
            foreach (var book in Books.ToList())
                Calculate(book);
        }

        /// <summary>The user right-clicks a cell: a click outside the selection selects the cell
        /// first; then SheetBeforeRightClick on the selection. Returns whether the cell menu shows.</summary>
        public bool RightClick(string reference)
        {
            var target = (RangeClass)GetRange(reference);
            var selection = _active.Selection;
            if (selection.Sheet != target.Sheet || Intersect(selection, target) == null)
                target.Select();
            selection = _active.Selection;
            bool cancel = false;
            Host.Fire(SheetBeforeRightClick, h => h(selection.Sheet, selection, ref cancel));
            return !cancel;
        }

        /// <summary>The user clicks a control of the cell menu by caption; false when there is none.</summary>
        public bool ClickCellMenu(string caption) => _commandBars.Cell.Click(caption);

        /// <summary>The user closes a workbook (the active one when no name is given).</summary>
        public void CloseWorkbook(string name = null) => (name == null ? _active : Book(name)).Close();

        // ---- what the workbooks report ----

        internal WorkbookClass AddFromTemplate(string template)
        {
            template = Path.GetFullPath(template);
            string stem = Path.GetFileNameWithoutExtension(template);
            int n = 1;
            while (Books.Any(b => b.Name == stem + n))
                n++;
            var book = new WorkbookClass(this, template, stem + n, true);
            Opened(book, () => Host.Fire(NewWorkbook, h => h(book)));
            return book;
        }

        /// <summary>A workbook opened or made becomes the active one and its event is raised; then
        /// its window is activated, unless a handler closed it.</summary>
        private void Opened(WorkbookClass book, Action raise)
        {
            Books.Add(book);
            _active = book;
            raise();
            if (Books.Contains(book))
                Activate(book, true);
        }

        internal void Activate(WorkbookClass book, bool always)
        {
            if (_active == book && !always)
                return;
            _active = book;
            Host.Fire(WindowActivate, h => h(book, book.Window));
        }

        /// <summary>WorkbookBeforeClose; when no handler cancels, the workbook goes and the last
        /// other workbook is activated. Returns whether it closed.</summary>
        internal bool Close(WorkbookClass book)
        {
            bool cancel = false;
            Host.Fire(WorkbookBeforeClose, h => h(book, ref cancel));
            if (cancel || !Books.Remove(book))
                return false;
            if (_active == book)
            {
                _active = null;
                if (Books.Count > 0)
                    Activate(Books[Books.Count - 1], false);
            }
            return true;
        }

        /// <summary>Cells changed (by the user, or through the object model, which like a macro
        /// leaves nothing to undo): SheetChange, then recalculation.</summary>
        internal void Changed(RangeClass target, bool byUser)
        {
            if (!byUser)
                _undo = null;
            target.Sheet.Book.Saved = false;
            Host.Fire(SheetChange, h => h(target.Sheet, target));
            Calculate(target.Sheet.Book);
        }

        internal void Calculate(WorkbookClass book)
        {
            var sheets = book.SheetList.Where(s => s.HasFormulas).ToList();
            if (sheets.Count == 0)
                return;
            book.Recalculate();
            foreach (var sheet in sheets)
                Host.Fire(SheetCalculate, h => h(sheet));
        }

        internal void SelectionChanged(RangeClass selection) => Host.Fire(SheetSelectionChange, h => h(selection.Sheet, selection));

        private WorkbookClass Book(string name) =>
            Books.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No open workbook " + name);

        /// <summary>The error Excel's object model raises for a failed call (0x800A03EC).</summary>
        internal static COMException Fail() => new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC));
    }

    public class WorkbooksClass : Workbooks
    {
        private readonly ApplicationClass _app;

        internal WorkbooksClass(ApplicationClass app) => _app = app;

        /// <summary>A new workbook from the template file, as Excel makes it: a copy named after the
        /// template with a number ("Report1"), never saved; NewWorkbook is raised.</summary>
        public Workbook Add([Optional] object Template) => _app.AddFromTemplate((string)Template);

        public IEnumerator GetEnumerator() => _app.Books.ToList().GetEnumerator();
    }

    /// <summary>A workbook's only window.</summary>
    public class WindowClass : Window, Windows
    {
        private readonly WorkbookClass _book;

        internal WindowClass(WorkbookClass book) => _book = book;

        public dynamic Caption => _book.Name;
        public int Hwnd => 0;
        public Range RangeSelection => _book.Selection;
        public Window this[object Index] => Convert.ToInt32(Index) == 1 ? this : throw ApplicationClass.Fail();

        public bool Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook) =>
            _book.CloseWorkbook(SaveChanges, Filename);
    }

    public class WorksheetFunctionClass : WorksheetFunction
    {
        /// <summary>Whether the value (of a range: its first cell) is an error value.</summary>
        public bool IsError(object Arg1) => Arg1 is RangeClass range ? range.IsError : Arg1 is int code && RangeClass.IsErrorCode(code);
    }
}
