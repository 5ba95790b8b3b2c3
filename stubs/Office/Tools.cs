// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Excel,
// Microsoft.VisualStudio.Tools.Applications.Runtime): AddInBase with the Initialize /
// InitializeDataBindings / FinishInitialization / OnStartup chain, task panes, the application
// factory and a host-side runner (AddInBase.Start / Stop) in place of Office's add-in loader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }
        public int Index { get; }
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>Base of the host's factories; hands out the host Application.</summary>
    public abstract class Factory
    {
        protected Factory(object hostApplication) { HostApplication = hostApplication; }
        public object HostApplication { get; }
    }

    /// <summary>The add-in's cached-data host; the stand-in caches nothing.</summary>
    public sealed class CachedDataHost
    {
        private readonly HashSet<string> _cached = new HashSet<string>(StringComparer.Ordinal);
        public bool IsCacheInitialized => false;
        public void FillCachedData(object hostObject) { }
        public void StartCaching(object hostObject, string memberName) => _cached.Add(memberName);
        public void StopCaching(object hostObject, string memberName) => _cached.Remove(memberName);
        public bool IsCached(object hostObject, string memberName) => _cached.Contains(memberName);
        public bool NeedsFill(object hostObject, string memberName) => false;
    }

    public abstract class AddInBase : IDisposable, ISupportInitialize
    {
        private readonly Factory _factory;
        private List<IRibbonExtension> _ribbons = new List<IRibbonExtension>();

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _factory = factory;
            ServiceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The factory the host made the add-in with; the host window reads it.</summary>
        internal Factory HostFactory => _factory;
        protected IServiceProvider ServiceProvider { get; }
        protected CachedDataHost DataHost { get; } = new CachedDataHost();

        /// <summary>The ribbons the add-in made (CreateRibbonObjects), loaded by Start.</summary>
        public IReadOnlyList<IRibbonExtension> Ribbons => _ribbons;

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual IRibbonExtension[] CreateRibbonObjects() => new IRibbonExtension[0];

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>The host object for the cookie ("Application" gives the Excel Application).</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_factory.HostApplication;

        public void BeginInit() { }
        public void EndInit() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        /// <summary>Host side, as Office loads an add-in: Initialize, InitializeDataBindings, the
        /// ribbons (CreateRibbonObjects, then any extra ones passed here), FinishInitialization (which
        /// raises Startup), then each ribbon's Load.</summary>
        public static void Start(AddInBase addIn, params RibbonBase[] extraRibbons)
        {
            addIn.Initialize();
            addIn.InitializeDataBindings();
            addIn._ribbons = (addIn.CreateRibbonObjects() ?? new IRibbonExtension[0])
                .Concat(extraRibbons ?? new RibbonBase[0]).ToList();
            addIn.FinishInitialization();
            foreach (RibbonBase ribbon in addIn._ribbons.OfType<RibbonBase>())
                ribbon.PerformLoad();
        }

        /// <summary>Host side, as Office unloads an add-in: OnShutdown (raises Shutdown), then disposal.</summary>
        public static void Stop(AddInBase addIn)
        {
            addIn.OnShutdown();
            foreach (RibbonBase ribbon in addIn._ribbons.OfType<RibbonBase>())
                ribbon.Dispose();
            addIn.Dispose();
        }
    }

    public sealed class CustomTaskPane : IDisposable
    {
        private bool _visible;
        private int _width = 300;
        private int _height = 300;
        private Microsoft.Office.Core.MsoCTPDockPosition _dock = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;

        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }

        public event EventHandler VisibleChanged;
        public event EventHandler DockPositionChanged;
        /// <summary>Raised for the host window when Width or Height change.</summary>
        public event EventHandler SizeChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Width
        {
            get => _width;
            set { _width = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
        }

        public int Height
        {
            get => _height;
            set { _height = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
        }

        public Microsoft.Office.Core.MsoCTPDockPosition DockPosition
        {
            get => _dock;
            set
            {
                if (_dock == value)
                    return;
                _dock = value;
                DockPositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            Visible = false;
            Control?.Dispose();
        }
    }

    public sealed class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable, ISupportInitialize
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection() { }

        /// <summary>Raised for the host window, which docks pane.Control while pane.Visible is true.</summary>
        public event EventHandler<CustomTaskPaneEventArgs> PaneAdded;
        public event EventHandler<CustomTaskPaneEventArgs> PaneRemoved;

        public int Count => _panes.Count;
        public CustomTaskPane this[int index] => _panes[index];

        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, null);

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            if (control == null)
                throw new ArgumentNullException(nameof(control));
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            PaneAdded?.Invoke(this, new CustomTaskPaneEventArgs(pane));
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!_panes.Remove(customTaskPane))
                return false;
            PaneRemoved?.Invoke(this, new CustomTaskPaneEventArgs(customTaskPane));
            customTaskPane.Dispose();
            return true;
        }

        public void RemoveAt(int index) => Remove(_panes[index]);

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void BeginInit() { }
        public void EndInit() { }

        public void Dispose()
        {
            foreach (CustomTaskPane pane in _panes.ToList())
                Remove(pane);
        }
    }

    public sealed class CustomTaskPaneEventArgs : EventArgs
    {
        public CustomTaskPaneEventArgs(CustomTaskPane pane) { Pane = pane; }
        public CustomTaskPane Pane { get; }
    }

    /// <summary>Smart tags are not used by the stand-in; the collection only exists.</summary>
    public sealed class SmartTagCollection : IDisposable, ISupportInitialize
    {
        internal SmartTagCollection() { }
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>The Excel host's factory: made by the host program around its Application and
    /// handed to the add-in's constructor.</summary>
    public class ApplicationFactory : Microsoft.Office.Tools.Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public ApplicationFactory(Microsoft.Office.Interop.Excel.Application application) : base(application)
        {
            Application = application;
        }

        public Microsoft.Office.Interop.Excel.Application Application { get; }

        /// <summary>The collection of the one add-in; the host window reads it to dock the panes.</summary>
        public Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(
            IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
            => CustomTaskPanes = new Microsoft.Office.Tools.CustomTaskPaneCollection();

        public Microsoft.Office.Tools.SmartTagCollection CreateSmartTagCollection(
            IServiceProvider serviceProvider, object hostItemProvider, string primaryCookie, string identifier, object containerComponent)
            => new Microsoft.Office.Tools.SmartTagCollection();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }
}
