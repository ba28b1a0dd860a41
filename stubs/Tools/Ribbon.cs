// Stand-in for the VSTO ribbon classes (Microsoft.Office.Tools.Ribbon), which are not served
// here: the designer's ribbon, tab, group and control objects, made through a RibbonFactory that
// keeps the ribbons created with it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public interface IRibbonExtension
    {
    }

    public class RibbonUIEventArgs : EventArgs
    {
        internal RibbonUIEventArgs()
        {
        }
    }

    public class RibbonControlEventArgs : EventArgs
    {
        internal RibbonControlEventArgs()
        {
        }
    }

    public class RibbonFactory
    {
        internal readonly List<IRibbonExtension> Created = new List<IRibbonExtension>();

        /// <summary>The ribbons created with this factory (for the host to show).</summary>
        public IReadOnlyList<IRibbonExtension> Ribbons => Created;

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonDropDown CreateRibbonDropDown() => new RibbonDropDown();
        public RibbonDropDownItem CreateRibbonDropDownItem() => new RibbonDropDownItem();
        public RibbonMenu CreateRibbonMenu() => new RibbonMenu();
    }

    public abstract class RibbonComponent
    {
        internal IRibbonUI OwnRibbonUI;

        public string Name { get; set; }
        public object Tag { get; set; }
        public RibbonComponent Parent { get; internal set; }

        /// <summary>The IRibbonUI of the ribbon the component is on (null before the ribbon loads).</summary>
        public IRibbonUI RibbonUI => OwnRibbonUI ?? Parent?.RibbonUI;
    }

    /// <summary>A ribbon's list of components; what is added gets the owner as its Parent.</summary>
    public sealed class RibbonComponentList<T> : Collection<T> where T : RibbonComponent
    {
        private readonly RibbonComponent _owner;

        internal RibbonComponentList(RibbonComponent owner) => _owner = owner;

        protected override void InsertItem(int index, T item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    public abstract class RibbonBase : RibbonComponent, IRibbonExtension
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            Tabs = new RibbonComponentList<RibbonTab>(this);
            factory.Created.Add(this);
        }

        public RibbonFactory Factory { get; }
        public IList<RibbonTab> Tabs { get; }
        public event RibbonUIEventHandler Load;

        /// <summary>Office loads the ribbon: it gets its IRibbonUI, then Load is raised.</summary>
        internal void RaiseLoad()
        {
            OwnRibbonUI = new RibbonUIClass();
            Load?.Invoke(this, new RibbonUIEventArgs());
        }
    }

    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) => Base = factory.Created;

        /// <summary>The ribbons created with the factory.</summary>
        public IList<IRibbonExtension> Base { get; }

        protected T GetRibbon<T>() where T : RibbonBase => Base.OfType<T>().FirstOrDefault();
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string Label { get; set; }
    }

    public class RibbonTab : RibbonComponent
    {
        internal RibbonTab() => Groups = new RibbonComponentList<RibbonGroup>(this);

        public string Label { get; set; }
        public IList<RibbonGroup> Groups { get; }
    }

    public class RibbonGroup : RibbonComponent
    {
        internal RibbonGroup() => Items = new RibbonComponentList<RibbonControl>(this);

        public string Label { get; set; }
        public bool Visible { get; set; } = true;
        public IList<RibbonControl> Items { get; }
    }

    public class RibbonButton : RibbonControl
    {
        internal RibbonButton()
        {
        }

        public Image Image { get; set; }
        public event RibbonControlEventHandler Click;

        /// <summary>The user clicks the button.</summary>
        public void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs());
    }

    /// <summary>As in VSTO, not a RibbonButton: both derive from RibbonControl.</summary>
    public class RibbonToggleButton : RibbonControl
    {
        internal RibbonToggleButton()
        {
        }

        public bool Checked { get; set; }
        public event RibbonControlEventHandler Click;

        /// <summary>The user clicks the button: it changes its state, then Click is raised.</summary>
        public void PerformClick()
        {
            Checked = !Checked;
            Click?.Invoke(this, new RibbonControlEventArgs());
        }
    }

    public class RibbonDropDownItem : RibbonComponent
    {
        internal RibbonDropDownItem()
        {
        }

        public string Label { get; set; }
    }

    /// <summary>As in VSTO, the first item is selected until another is; with no items nothing is
    /// (SelectedItemIndex -1, SelectedItem null).</summary>
    public class RibbonDropDown : RibbonControl
    {
        private RibbonDropDownItem _selected;

        internal RibbonDropDown() => Items = new RibbonComponentList<RibbonDropDownItem>(this);

        public IList<RibbonDropDownItem> Items { get; }
        public event RibbonControlEventHandler SelectionChanged;

        public RibbonDropDownItem SelectedItem
        {
            get => _selected != null && Items.Contains(_selected) ? _selected : Items.FirstOrDefault();
            set => _selected = Items.Contains(value) ? value : throw new ArgumentException("The item is not in the drop-down.");
        }

        public int SelectedItemIndex
        {
            get => SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
            set => _selected = Items[value];
        }

        /// <summary>The user chooses an item of the drop-down.</summary>
        public void Choose(RibbonDropDownItem item)
        {
            SelectedItem = item;
            SelectionChanged?.Invoke(this, new RibbonControlEventArgs());
        }
    }

    public class RibbonMenu : RibbonControl
    {
        internal RibbonMenu() => Items = new RibbonComponentList<RibbonControl>(this);

        public IList<RibbonControl> Items { get; }
    }
}
