// Stand-in for office.dll (Microsoft.Office.Core), the shared Office type library, which is not
// served here: the Excel cell command bar, document properties, the ribbon's IRibbonUI and the
// language settings, with the members and Mso* enum values the add-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoControlType { msoControlButton = 1 }
    public enum MsoButtonStyle { msoButtonCaption = 2 }
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionRight = 2 }
    public enum MsoTriState { msoFalse = 0, msoCTrue = 1 }
    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }
    public enum MsoDocProperties { msoPropertyTypeString = 4 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public interface CommandBars
    {
        CommandBar this[object Index] { get; }
    }

    public interface CommandBar
    {
        CommandBarControls Controls { get; }
        void Reset();
    }

    public interface CommandBarControls
    {
        int Count { get; }
        CommandBarControl this[object Index] { get; }
        CommandBarControl Add([Optional] object Type, [Optional] object Id, [Optional] object Parameter, [Optional] object Before, [Optional] object Temporary);
    }

    public interface CommandBarControl
    {
        string Caption { get; set; }
        bool BeginGroup { get; set; }
        void Delete([Optional] object Temporary);
    }

    public interface CommandBarButton : CommandBarControl
    {
        MsoButtonStyle Style { get; set; }
        event _CommandBarButtonEvents_ClickEventHandler Click;
    }

    public interface DocumentProperty
    {
        string Name { get; }
        dynamic Value { get; set; }
    }

    public interface IRibbonUI
    {
        void ActivateTab(string ControlID);
        void Invalidate();
    }

    public interface LanguageSettings
    {
        int get_LanguageID(MsoAppLanguageID Id);
    }

    /// <summary>The command bars of the host; only Excel's cell context menu ("Cell") exists.</summary>
    public class CommandBarsClass : CommandBars
    {
        public CommandBarClass Cell { get; } = new CommandBarClass();

        public CommandBar this[object Index] => "Cell".Equals(Index) ? Cell : throw new ArgumentException("No command bar " + Index);
    }

    public class CommandBarClass : CommandBar, CommandBarControls
    {
        // Excel's built-in cell menu, in its order.
        private static readonly string[] Defaults =
        {
            "Cu&t", "&Copy", "&Paste", "Paste &Special...", "&Insert...", "&Delete...", "Clear Co&ntents",
            "Insert Co&mment", "&Format Cells...", "Pic&k From Drop-down List...", "Define N&ame...", "&Hyperlink..."
        };
        private readonly List<CommandBarButtonClass> _controls = new List<CommandBarButtonClass>();

        public CommandBarClass() => Reset();

        public CommandBarControls Controls => this;
        public int Count => _controls.Count;
        public CommandBarControl this[object Index] => _controls[Convert.ToInt32(Index) - 1];

        public void Reset()
        {
            _controls.Clear();
            foreach (var caption in Defaults)
                _controls.Add(new CommandBarButtonClass(this) { Caption = caption });
        }

        /// <summary>Adds a button before the 1-based position <paramref name="Before"/>, or last.</summary>
        public CommandBarControl Add([Optional] object Type, [Optional] object Id, [Optional] object Parameter, [Optional] object Before, [Optional] object Temporary)
        {
            var button = new CommandBarButtonClass(this);
            int at = Before is int || Before is short ? Convert.ToInt32(Before) - 1 : _controls.Count;
            _controls.Insert(Math.Max(0, Math.Min(at, _controls.Count)), button);
            return button;
        }

        internal void Remove(CommandBarButtonClass button) => _controls.Remove(button);

        /// <summary>The user clicks the first control whose caption, with or without its accelerator
        /// ampersands, is <paramref name="caption"/>. Returns false when there is none.</summary>
        public bool Click(string caption)
        {
            var button = _controls.FirstOrDefault(c => c.Caption == caption || c.Caption.Replace("&", "") == caption);
            button?.RaiseClick();
            return button != null;
        }
    }

    public class CommandBarButtonClass : CommandBarButton
    {
        private readonly CommandBarClass _bar;

        internal CommandBarButtonClass(CommandBarClass bar) => _bar = bar;

        public string Caption { get; set; } = "";
        public bool BeginGroup { get; set; }
        public MsoButtonStyle Style { get; set; }
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public void Delete([Optional] object Temporary) => _bar.Remove(this);

        internal void RaiseClick()
        {
            bool cancel = false;
            Host.Fire(Click, h => h(this, ref cancel));
        }
    }

    /// <summary>A document's custom properties (Office's DocumentProperties), read late-bound by the add-in.</summary>
    public class DocumentPropertiesClass : IEnumerable
    {
        private readonly List<DocumentPropertyClass> _items = new List<DocumentPropertyClass>();
        private readonly Action _changed;

        public DocumentPropertiesClass(object parent, Action changed)
        {
            Parent = parent;
            _changed = changed;
        }

        public object Parent { get; }
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        /// <summary>By name; an unknown name throws as Office does.</summary>
        public DocumentProperty this[string Index] =>
            _items.FirstOrDefault(p => string.Equals(p.Name, Index, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Value does not fall within the expected range.");

        public DocumentProperty Add(string Name, bool LinkToContent, [Optional] object Type, [Optional] object Value, [Optional] object LinkSource)
        {
            if (_items.Any(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A property named " + Name + " already exists.");
            var property = new DocumentPropertyClass(this, Name);
            property.Set(Type is MsoDocProperties ? Convert.ToString(Value, CultureInfo.CurrentCulture) : Value);
            _items.Add(property);
            _changed();
            return property;
        }

        internal void Changed() => _changed();
    }

    public class DocumentPropertyClass : DocumentProperty
    {
        private readonly DocumentPropertiesClass _owner;
        private object _value;

        internal DocumentPropertyClass(DocumentPropertiesClass owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        public string Name { get; }

        /// <summary>A text property gives a string, a number an int or double, a yes/no a bool,
        /// a date a DateTime. Setting keeps the value's own type.</summary>
        public dynamic Value
        {
            get => _value;
            set
            {
                _value = value;
                _owner.Changed();
            }
        }

        internal void Set(object value) => _value = value;
    }

    /// <summary>The IRibbonUI Office hands a ribbon when it loads; it records the active tab.</summary>
    public class RibbonUIClass : IRibbonUI
    {
        public string ActiveTab { get; private set; }

        public void ActivateTab(string ControlID) => ActiveTab = ControlID;

        /// <summary>The host reads the controls each time it shows the ribbon: nothing is kept to redraw.</summary>
        public void Invalidate()
        {
        }
    }

    /// <summary>The Office UI language is the UI culture the host process started with.</summary>
    public class LanguageSettingsClass : LanguageSettings
    {
        private readonly int _ui = CultureInfo.CurrentUICulture.LCID;

        public int get_LanguageID(MsoAppLanguageID Id) => _ui;
    }

    /// <summary>Raises an event to the add-in's handlers one by one; as Office's runtime does, an
    /// exception escaping a handler is reported on standard error and the host goes on.</summary>
    internal static class Host
    {
        internal static void Fire<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null)
                return;
            foreach (T handler in handlers.GetInvocationList())
            {
                try
                {
                    call(handler);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Add-in event handler " + handler.Method.Name + " failed: " + e);
                }
            }
        }
    }
}
