// The host's part of this example: what Excel and the VSTO loader do. It loads the add-in (the class
// marked StartupObject in TalvaVex.dll) into the Excel stand-in, runs the loader's calls, then plays
// the user's gestures read from standard input and prints what Excel would show.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace ExcelHost
{
    /// <summary>
    /// Loads the add-in, runs its startup, then plays one gesture per standard-input line until
    /// "quit" or end of input, and finally runs its shutdown.
    /// </summary>
    internal static class Program
    {
        private static ApplicationClass app;
        /// <summary>
        /// Kept static so Play's helpers can search the same ribbons the add-in created through
        /// this factory.
        /// </summary>
        private static RibbonFactory ribbonFactory;

        private static int Main(string[] args)
        {
            // -1 when absent; when present, the argument after it is the folder LoadDemo reads.
            int demo = Array.IndexOf(args, "--demo");
            string addInPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalvaVex.dll");
            // The first type carrying StartupObjectAttribute is the add-in class; First throws
            // when no type has it.
            Type startup = Assembly.LoadFrom(addInPath).GetTypes().First(t => t.GetCustomAttribute<StartupObjectAttribute>() != null);
            app = new ApplicationClass();
            var factory = new ApplicationFactoryClass(app);
            ribbonFactory = factory.GetRibbonFactory();
            var addIn = (AddInBase)Activator.CreateInstance(startup, new object[] { factory, null });
            // The add-in's startup runs before the demo data is loaded and before any gesture.
            addIn.RunLoader();
            Console.WriteLine("Excel started with " + startup.FullName);
            if (demo >= 0)
                LoadDemo(args[demo + 1]);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits into at most three words, so the value keeps its spaces: "set B2 =A1 + 1"
                // gives "set", "B2" and "=A1 + 1".
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                // Blank and "#" lines are skipped without being echoed.
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit")
                    break;
                try
                {
                    // A failing gesture prints its innermost exception's message, and the loop
                    // goes on to the next line.
                    Play(words, line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("! " + ex.GetBaseException().Message);
                }
            }
            // Reached both on "quit" and at end of input, so shutdown always runs after the loop.
            addIn.RunShutdown();
            Console.WriteLine("Excel closed");
            return 0;
        }

        private static void Play(string[] words, string line)
        {
            // Everything after the command word, so names and paths may hold spaces: "open My
            // Book.xlsx" gives "My Book.xlsx".
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "open": app.OpenFile(rest); break;
                case "activate": app.ActivateWorkbook(rest); break;
                case "select": app.SelectRange(rest); break;
                // "set REF" with no value types empty text.
                case "set": app.TypeValue(words[1], words.Length > 2 ? words[2] : ""); break;
                case "calc": app.Recalculate(); break;
                case "rightclick": Console.WriteLine(app.RightClick(rest) ? "cell menu: " + CellMenu() : "no cell menu"); break;
                // The cell menu is tried first; the ribbon only when no cell-menu control has that
                // caption.
                case "click": Console.WriteLine(app.ClickCellMenu(rest) || ClickRibbon(rest) ? "clicked " + rest : "no control " + rest); break;
                case "close": app.CloseWorkbook(rest.Length > 0 ? rest : null); break;
                case "ribbon": ShowRibbon(); break;
                case "status": Console.WriteLine("status bar: " + app.StatusBar); break;
                case "show": Show(rest); break;
                // The usage line returns early, skipping the pause after a gesture.
                default: Console.WriteLine("? open FILE | activate NAME | select REF | set REF VALUE | calc | rightclick REF | click CAPTION (cell menu or ribbon) | close [NAME] | ribbon | status | show REF | quit"); return;
            }
            // The add-in handles some events asynchronously (debounced by 200 ms): let it finish
            // before the next gesture, as a user would.
            Thread.Sleep(500);
        }

        /// <summary>
        /// The example's data (not the host's part proper): the add-in's local database is built
        /// anew with the demo job, and its report template goes into the templates folder.
        /// </summary>
        private static void LoadDemo(string folder)
        {
            // The database is rebuilt before the script runs, so the demo rows go into fresh
            // tables.
            if (!ElbeZo_Office_Plugin_Library.Common.CreateDatabase.RebuildTheDatabase())
                throw new InvalidOperationException("The local database could not be built again; the add-in's log says why.");
            // Statements are split at a semicolon followed by a newline; pieces that are only
            // whitespace are skipped.
            foreach (string statement in File.ReadAllText(Path.Combine(folder, "demo.sql")).Split(new[] { ";\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (statement.Trim().Length > 0)
                    ElbeZo_Office_Plugin_Library.Common.SqlCeHelper._ExecNonQuery(statement);
            string templates = Path.Combine(ElbeZo_Office_Plugin_Library.Common.Settings.RootDirectory, "Templates");
            Directory.CreateDirectory(templates);
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Templates")))
                File.Copy(file, Path.Combine(templates, Path.GetFileName(file)), true);
            Console.WriteLine("demo data loaded from " + folder);
        }

        private static string CellMenu()
        {
            var controls = app.CommandBars["Cell"].Controls;
            // Command bar controls are indexed from 1. A control starting a group gets a "--- "
            // prefix, as in "Cut | Copy | --- Insert".
            return string.Join(" | ", Enumerable.Range(1, controls.Count).Select(i => (controls[i].BeginGroup ? "--- " : "") + controls[i].Caption));
        }

        private static void Show(string reference)
        {
            Range range = app.GetRange(reference);
            // Names belong to the workbook, so they are read from the sheet's parent book.
            var book = (Workbook)range.Worksheet.Parent;
            foreach (Range cell in range.Cells)
            {
                string names = string.Join(", ", book.Names.Cast<Name>().Where(n => IsOn(n, cell)).Select(n => n.Name));
                string comment = cell.Comment == null ? "" : "  [" + cell.Comment.Text() + "]";
                string formula = cell.HasFormula ? "  " + cell.Formula : "";
                // The two false arguments give a relative address, "B2" rather than "$B$2".
                Console.WriteLine(cell.Address[false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing] + " = " + cell.Text + formula + (names.Length > 0 ? "  {" + names + "}" : "") + comment);
            }
        }

        private static bool IsOn(Name name, Range cell)
        {
            try
            {
                // The sheet check comes first because Intersect throws for ranges on different
                // sheets. A name whose RefersToRange fails, such as one holding a constant, lands
                // in the catch and counts as not on the cell.
                return name.RefersToRange.Worksheet.Name == cell.Worksheet.Name && app.Intersect(name.RefersToRange, cell) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A ribbon button, menu item or drop-down item with that label, clicked or chosen.</summary>
        private static bool ClickRibbon(string label)
        {
            // Flattens every ribbon's controls; a menu contributes itself and then its items, so
            // menu items can be clicked by label too.
            var controls = ribbonFactory.Ribbons.OfType<RibbonBase>().SelectMany(r => r.Tabs).SelectMany(t => t.Groups).SelectMany(g => g.Items)
                .SelectMany(c => c is RibbonMenu menu ? menu.Items.Prepend(c) : new[] { c }).ToList();
            // Only enabled buttons and toggles are considered, and the first in ribbon order wins
            // when labels repeat.
            var button = controls.FirstOrDefault(c => c.Label == label && c.Enabled && (c is RibbonButton || c is RibbonToggleButton));
            if (button is RibbonButton plain)
            {
                plain.PerformClick();
                return true;
            }
            if (button is RibbonToggleButton toggle)
            {
                toggle.PerformClick();
                return true;
            }
            // Drop-down items are tried last; Choose selects the item on the first enabled
            // drop-down that has it.
            foreach (RibbonDropDown dropDown in controls.OfType<RibbonDropDown>().Where(d => d.Enabled))
            {
                var item = dropDown.Items.FirstOrDefault(i => i.Label == label);
                if (item != null)
                {
                    dropDown.Choose(item);
                    return true;
                }
            }
            return false;
        }

        private static void ShowRibbon()
        {
            foreach (RibbonBase ribbon in ribbonFactory.Ribbons.OfType<RibbonBase>())
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    // When RibbonUI is not that class, the cast gives null and no tab is marked
                    // active.
                    Console.WriteLine("tab " + tab.Label + ((ribbon.RibbonUI as Microsoft.Office.Core.RibbonUIClass)?.ActiveTab == tab.Name ? " (active)" : ""));
                    // Hidden groups and controls are left out of the listing.
                    foreach (RibbonGroup group in tab.Groups.Where(g => g.Visible))
                    {
                        Console.WriteLine("  " + group.Label);
                        foreach (RibbonControl control in group.Items.Where(c => c.Visible))
                            Console.WriteLine("    " + Describe(control));
                    }
                }
        }

        private static string Describe(RibbonControl control)
        {
            string text = control.Label + (control.Enabled ? "" : " (disabled)");
            switch (control)
            {
                case RibbonDropDown dropDown:
                    // The selected item is starred, as in "Job: *101 | 102".
                    return text + ": " + string.Join(" | ", dropDown.Items.Select(i => (i == dropDown.SelectedItem ? "*" : "") + i.Label));
                case RibbonToggleButton toggle:
                    return text + (toggle.Checked ? " [on]" : " [off]");
                case RibbonMenu menu:
                    return text + ": " + string.Join(" | ", menu.Items.Select(i => i.Label));
                default:
                    return text;
            }
        }
    }
}
