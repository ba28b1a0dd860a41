// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel and
// Microsoft.VisualStudio.Tools.Applications.Runtime), which is not served here: the add-in base
// class with the loader's calls in VSTO's order, the task panes, and the factory that hands the
// add-in the Excel application stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the class the host loads (the add-in's ThisAddIn).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
        }
    }
}

namespace Microsoft.Office.Tools
{
    public interface Factory
    {
        RibbonFactory GetRibbonFactory();
    }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
    }

    public abstract class AddInBase
    {
        private readonly Factory _factory;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier) => _factory = factory;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>Cached data belongs to document-level customizations; an application add-in has none.</summary>
        protected ICachedDataProvider DataHost => null;

        /// <summary>The host item the cookie names; an Excel add-in has "Application".</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) =>
            primaryCookie == "Application" ? (T)(object)((Excel.ApplicationFactoryClass)_factory).Application : throw new ArgumentException("No host item " + primaryCookie);

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        public virtual void BeginInit()
        {
        }

        public virtual void EndInit()
        {
        }

        /// <summary>As VSTO does by default: one of each ribbon class (non-abstract RibbonBase with a
        /// public parameterless constructor) of the add-in's assembly.</summary>
        protected virtual IRibbonExtension[] CreateRibbonObjects()
        {
            Type[] types;
            try
            {
                types = GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that cannot load here (e.g. WPF ones under Mono) are no ribbons.
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => typeof(RibbonBase).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (IRibbonExtension)Activator.CreateInstance(t)).ToArray();
        }

        /// <summary>What Office's loader does with a new add-in, in order: Initialize,
        /// InitializeDataBindings, FinishInitialization (which raises Startup), then the ribbons are
        /// created and each one's Load event is raised.</summary>
        public void RunLoader()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
            foreach (var ribbon in CreateRibbonObjects().OfType<RibbonBase>())
                ribbon.RaiseLoad();
        }

        /// <summary>What Office does when it unloads the add-in: OnShutdown (which raises Shutdown).</summary>
        public void RunShutdown() => OnShutdown();
    }

    /// <summary>A task pane holding a WinForms control, docked beside a document window.</summary>
    public class CustomTaskPane : IDisposable
    {
        private readonly CustomTaskPaneCollection _owner;

        internal CustomTaskPane(CustomTaskPaneCollection owner, UserControl control)
        {
            _owner = owner;
            Control = control;
        }

        public UserControl Control { get; }
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;
        public bool Visible { get; set; }
        public int Width { get; set; }

        /// <summary>Removes the pane and disposes its control, as VSTO does.</summary>
        public void Dispose()
        {
            _owner.Remove(this);
            Control.Dispose();
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, ISupportInitialize, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection()
        {
        }

        /// <summary>A new, hidden pane (in the active window).</summary>
        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, null);

        /// <summary>A new, hidden pane; the host shows no panes, so their title and window are not kept.</summary>
        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(this, control);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane) => _panes.Remove(customTaskPane);

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
            foreach (var pane in _panes.ToList())
                pane.Dispose();
        }
    }

    /// <summary>Smart tags are gone from Office; the collection holds none.</summary>
    public class SmartTagCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public interface Factory : Tools.Factory
    {
    }

    public interface ApplicationFactory : Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent);
        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent);
    }

    /// <summary>The factory the host creates with its Excel application and hands the add-in.</summary>
    public class ApplicationFactoryClass : ApplicationFactory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public ApplicationFactoryClass(Interop.Excel.ApplicationClass application) => Application = application;

        public Interop.Excel.ApplicationClass Application { get; }

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
            new CustomTaskPaneCollection();

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent) =>
            new SmartTagCollection();
    }
}
