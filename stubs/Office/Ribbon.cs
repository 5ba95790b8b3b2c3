// Stand-in for the VSTO ribbon designer runtime (Microsoft.Office.Tools.Ribbon): ribbons, tabs,
// groups and controls keep their properties (reported through PropertyChanged for a host window),
// PerformClick raises Click, and RibbonBase.PerformLoad raises Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public enum RibbonControlIdType { Custom = 0, Office = 1 }

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControlEventArgs(RibbonControl control) { Control = control; }
        public RibbonControl Control { get; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
        public RibbonUIEventArgs(IRibbonUI ribbonUI) { RibbonUI = ribbonUI; }
        public IRibbonUI RibbonUI { get; }
    }

    public interface IRibbonExtension
    {
    }

    /// <summary>Hands out the ribbon parts and remembers the ribbons made with it.</summary>
    public class RibbonFactory
    {
        internal List<RibbonBase> Ribbons { get; } = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonSplitButton CreateRibbonSplitButton() => new RibbonSplitButton();
    }

    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;
        protected RibbonCollectionBase(RibbonFactory factory) { _factory = factory; }

        /// <summary>The ribbon of that type made with this factory, or null.</summary>
        protected T GetRibbon<T>() where T : RibbonBase => _factory.Ribbons.OfType<T>().FirstOrDefault();
    }

    public abstract class RibbonBase : Component, IRibbonExtension
    {
        private sealed class UiHandle : IRibbonUI
        {
            private readonly RibbonBase _ribbon;
            public UiHandle(RibbonBase ribbon) { _ribbon = ribbon; }
            /// <summary>
            /// Invalidate here only raises Invalidated for the host window and re-reads nothing,
            /// whereas in Office it makes the ribbon ask its controls again for their current
            /// values.
            /// </summary>
            public void Invalidate() => _ribbon.Invalidated?.Invoke(_ribbon, EventArgs.Empty);
        }

        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory.Ribbons.Add(this);
            Tabs = new RibbonComponentCollection<RibbonTab>(this);
            RibbonUI = new UiHandle(this);
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public IRibbonUI RibbonUI { get; }
        public RibbonComponentCollection<RibbonTab> Tabs { get; }

        public event RibbonUIEventHandler Load;
        public event RibbonUIEventHandler Close;
        /// <summary>Raised for the host window when the add-in invalidates the ribbon.</summary>
        public event EventHandler Invalidated;

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }

        /// <summary>Host side: raises Load, as Office does once the ribbon is shown.</summary>
        public void PerformLoad() => Load?.Invoke(this, new RibbonUIEventArgs(RibbonUI));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close?.Invoke(this, new RibbonUIEventArgs(RibbonUI));
                Factory.Ribbons.Remove(this);
            }
            base.Dispose(disposing);
        }
    }

    public class RibbonComponentCollection<T> : IEnumerable<T> where T : RibbonComponent
    {
        private readonly List<T> _items = new List<T>();
        private readonly object _owner;
        internal RibbonComponentCollection(object owner) { _owner = owner; }

        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) { _items.Add(item); item.Parent = _owner; }
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Common part of every ribbon element; property changes raise PropertyChanged.</summary>
    public abstract class RibbonComponent : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get => Get<string>(nameof(Name)); set => Set(nameof(Name), value); }
        public object Tag { get => Get<object>(nameof(Tag)); set => Set(nameof(Tag), value); }
        public object Parent { get; internal set; }

        protected T Get<T>(string key, T fallback = default(T)) => _values.TryGetValue(key, out object v) ? (T)v : fallback;

        protected void Set(string key, object value)
        {
            if (_values.TryGetValue(key, out object old) && Equals(old, value))
                return;
            _values[key] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
        }

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
    }

    /// <summary>Base of the clickable controls; PerformClick is the host's way to click one.</summary>
    public abstract class RibbonControl : RibbonComponent
    {
        public string Label { get => Get<string>(nameof(Label)); set => Set(nameof(Label), value); }
        public Image Image { get => Get<Image>(nameof(Image)); set => Set(nameof(Image), value); }
        public bool Enabled { get => Get(nameof(Enabled), true); set => Set(nameof(Enabled), value); }
        public bool Visible { get => Get(nameof(Visible), true); set => Set(nameof(Visible), value); }
        public string ScreenTip { get => Get<string>(nameof(ScreenTip)); set => Set(nameof(ScreenTip), value); }
        public string SuperTip { get => Get<string>(nameof(SuperTip)); set => Set(nameof(SuperTip), value); }
        public RibbonControlSize ControlSize { get => Get(nameof(ControlSize), RibbonControlSize.RibbonControlSizeRegular); set => Set(nameof(ControlSize), value); }
        public bool ShowImage { get => Get(nameof(ShowImage), false); set => Set(nameof(ShowImage), value); }
        public bool ShowLabel { get => Get(nameof(ShowLabel), true); set => Set(nameof(ShowLabel), value); }

        public event RibbonControlEventHandler Click;

        /// <summary>Host side: clicks the control when it is enabled and visible (a toggle flips first).</summary>
        public virtual void PerformClick()
        {
            if (Enabled && Visible)
                Click?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonTab : RibbonControl
    {
        public RibbonTab() { Groups = new RibbonComponentCollection<RibbonGroup>(this); }
        public RibbonControlId ControlId { get; } = new RibbonControlId();
        public RibbonComponentCollection<RibbonGroup> Groups { get; }
    }

    public class RibbonGroup : RibbonControl
    {
        public RibbonGroup() { Items = new RibbonComponentCollection<RibbonControl>(this); }
        public RibbonComponentCollection<RibbonControl> Items { get; }
    }

    public class RibbonButton : RibbonControl { }

    public class RibbonToggleButton : RibbonControl
    {
        public bool Checked { get => Get(nameof(Checked), false); set => Set(nameof(Checked), value); }

        public override void PerformClick()
        {
            if (!Enabled || !Visible)
                return;
            Checked = !Checked;
            base.PerformClick();
        }
    }

    public class RibbonSplitButton : RibbonControl
    {
        public RibbonSplitButton() { Items = new RibbonComponentCollection<RibbonControl>(this); }
        public RibbonComponentCollection<RibbonControl> Items { get; }
    }
}
