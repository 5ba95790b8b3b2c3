// Stand-in for office.dll (Microsoft.Office.Core): the command bars behind Excel's cell context
// menu (buttons and popups whose Click a host raises with PerformClick), the workbook's Custom XML
// parts over System.Xml, and the enums and IRibbonUI the add-in names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2, msoCTPDockPositionBottom = 3, msoCTPDockPositionFloating = 4 }
    public enum MsoCustomXMLNodeType { msoCustomXMLNodeElement = 1, msoCustomXMLNodeAttribute = 2, msoCustomXMLNodeText = 3, msoCustomXMLNodeCData = 4, msoCustomXMLNodeProcessingInstruction = 7, msoCustomXMLNodeComment = 8, msoCustomXMLNodeDocument = 9 }
    public enum MsoControlType { msoControlButton = 1, msoControlEdit = 2, msoControlDropdown = 3, msoControlComboBox = 4, msoControlPopup = 10 }
    public enum RibbonControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class CommandBars : IEnumerable
    {
        private readonly List<CommandBar> _bars = new List<CommandBar>();

        /// <summary>The bar with that name ("Cell" is the cell context menu), made on first use.</summary>
        public CommandBar this[object Index]
        {
            get
            {
                // A name that has no bar yet gets a new empty bar in this stub. Office raises an
                // error for a command bar name that does not exist.
                if (!(Index is string name))
                    return _bars[Convert.ToInt32(Index) - 1];
                CommandBar bar = _bars.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                if (bar == null)
                    _bars.Add(bar = new CommandBar(name));
                return bar;
            }
        }

        public int Count => _bars.Count;
        public IEnumerator GetEnumerator() => _bars.ToList().GetEnumerator();

        /// <summary>Pressed state of a built-in Office control; none is pressed in the stand-in.</summary>
        public bool GetPressedMso(string idMso) => false;
    }

    public class CommandBar
    {
        internal CommandBar(string name)
        {
            Name = name;
            Controls = new CommandBarControls();
        }

        public string Name { get; }
        public CommandBarControls Controls { get; }
    }

    public class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> _items = new List<CommandBarControl>();

        /// <summary>Adds a button (msoControlButton, the default) or a popup (msoControlPopup).</summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            // Only the popup type makes a popup here: msoControlEdit, msoControlDropdown,
            // msoControlComboBox and an omitted type all give a button. Id and Temporary are
            // ignored, whereas Office creates the requested kind of control and, given an Id, a
            // copy of that built-in control.
            CommandBarControl control = Type is MsoControlType t && t == MsoControlType.msoControlPopup
                || (Type is int i && i == (int)MsoControlType.msoControlPopup)
                ? (CommandBarControl)new CommandBarPopup()
                : new CommandBarButton();
            control.Owner = this;
            control.Parameter = Parameter as string;
            int at = Before == null || Before == System.Type.Missing ? _items.Count : Math.Max(0, Math.Min(_items.Count, Convert.ToInt32(Before) - 1));
            _items.Insert(at, control);
            return control;
        }

        public int Count => _items.Count;
        public CommandBarControl this[object Index] =>
            Index is string caption ? _items.FirstOrDefault(c => c.Caption == caption) : _items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        internal void Remove(CommandBarControl control) => _items.Remove(control);
    }

    public abstract class CommandBarControl
    {
        internal CommandBarControls Owner { get; set; }
        public string Caption { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string Parameter { get; set; }
        public string TooltipText { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool BeginGroup { get; set; }
        public bool IsDeleted { get; private set; }

        public void Delete(object Temporary = null)
        {
            Owner?.Remove(this);
            IsDeleted = true;
        }
    }

    public class CommandBarButton : CommandBarControl
    {
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>Host side: raises Click as when the user picks the menu item; returns CancelDefault.</summary>
        public bool PerformClick()
        {
            bool cancel = false;
            if (Enabled)
                Click?.Invoke(this, ref cancel);
            return cancel;
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBarControls Controls { get; } = new CommandBarControls();
    }

    // ---- Custom XML parts ----

    public class CustomXMLParts : IEnumerable
    {
        private readonly List<CustomXMLPart> _items;

        public CustomXMLParts() : this(new List<CustomXMLPart>()) { }
        private CustomXMLParts(List<CustomXMLPart> items) { _items = items; }
        private CustomXMLParts _owner;

        public int Count => _items.Count;

        /// <summary>1-based.</summary>
        public CustomXMLPart this[object Index] =>
            Index is string id ? _items.FirstOrDefault(p => p.Id == id) : _items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();

        internal IEnumerable<CustomXMLPart> All => _items.Where(p => !p.IsDeleted).ToList();

        public CustomXMLPart Add(string XML = null, object SchemaCollection = null)
        {
            // SchemaCollection is ignored, so the part is never checked against a schema as Office
            // does when one is passed.
            var part = new CustomXMLPart(this, null);
            if (!string.IsNullOrEmpty(XML))
                part.LoadXML(XML);
            (_owner ?? this)._items.Add(part);
            return part;
        }

        internal CustomXMLPart AddLoaded(string xml, string id)
        {
            var part = new CustomXMLPart(this, id);
            part.LoadXML(xml);
            _items.Add(part);
            return part;
        }

        /// <summary>A snapshot of the parts whose root element is in that namespace.</summary>
        public CustomXMLParts SelectByNamespace(string NamespaceURI) =>
            new CustomXMLParts(_items.Where(p => p.NamespaceURI == (NamespaceURI ?? string.Empty)).ToList()) { _owner = _owner ?? this };

        internal void Remove(CustomXMLPart part) => (_owner ?? this)._items.Remove(part);
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts _parts;
        private XmlDocument _doc = new XmlDocument();

        internal CustomXMLPart(CustomXMLParts parts, string id)
        {
            _parts = parts;
            Id = string.IsNullOrEmpty(id) ? "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" : id;
        }

        public string Id { get; }
        internal bool IsDeleted { get; private set; }
        public string NamespaceURI => _doc.DocumentElement?.NamespaceURI ?? string.Empty;
        public string XML => _doc.DocumentElement == null ? string.Empty : _doc.OuterXml;
        public CustomXMLNode DocumentElement => CustomXMLNode.Wrap(_doc.DocumentElement);

        /// <summary>Replaces the part's content; false when the text is not well-formed XML.</summary>
        public bool LoadXML(string bstrXML)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            try { doc.LoadXml(bstrXML ?? string.Empty); }
            catch (XmlException) { return false; }
            _doc = doc;
            return true;
        }

        public void Delete()
        {
            IsDeleted = true;
            _parts.Remove(this);
        }
    }

    public class CustomXMLNodes : IEnumerable
    {
        private readonly List<CustomXMLNode> _items;
        internal CustomXMLNodes(IEnumerable<XmlNode> nodes) { _items = (nodes ?? Enumerable.Empty<XmlNode>()).Select(CustomXMLNode.Wrap).ToList(); }
        public int Count => _items.Count;
        /// <summary>1-based.</summary>
        public CustomXMLNode this[int Index] => _items[Index - 1];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CustomXMLNode
    {
        private readonly XmlNode _node;
        private CustomXMLNode(XmlNode node) { _node = node; }
        internal static CustomXMLNode Wrap(XmlNode node) => node == null ? null : new CustomXMLNode(node);

        public string BaseName => _node.LocalName;
        public string NamespaceURI => _node.NamespaceURI ?? string.Empty;
        public string Text { get => _node.InnerText; set => _node.InnerText = value; }
        public CustomXMLNode FirstChild => Wrap(_node.FirstChild);
        public CustomXMLNodes Attributes => new CustomXMLNodes(_node.Attributes?.Cast<XmlNode>());

        public void Delete()
        {
            if (_node is XmlAttribute attr)
                attr.OwnerElement?.Attributes.Remove(attr);
            else
                _node.ParentNode?.RemoveChild(_node);
        }

        /// <summary>Appends an element (default) or, on an element, an attribute with the given value.</summary>
        public void AppendChildNode(string Name = "", string NamespaceURI = "", MsoCustomXMLNodeType NodeType = MsoCustomXMLNodeType.msoCustomXMLNodeElement, string NodeValue = "")
        {
            XmlDocument doc = _node.OwnerDocument ?? (XmlDocument)_node;
            switch (NodeType)
            {
                case MsoCustomXMLNodeType.msoCustomXMLNodeAttribute:
                    XmlAttribute attr = doc.CreateAttribute(Name, NamespaceURI ?? string.Empty);
                    attr.Value = NodeValue ?? string.Empty;
                    ((XmlElement)_node).Attributes.Append(attr);
                    break;
                case MsoCustomXMLNodeType.msoCustomXMLNodeText:
                    _node.AppendChild(doc.CreateTextNode(NodeValue ?? string.Empty));
                    break;
                default:
                    XmlElement element = doc.CreateElement(Name, string.IsNullOrEmpty(NamespaceURI) ? _node.NamespaceURI : NamespaceURI);
                    if (!string.IsNullOrEmpty(NodeValue))
                        element.InnerText = NodeValue;
                    _node.AppendChild(element);
                    break;
            }
        }

        /// <summary>Parses the XML fragment (in the scope of this node's namespace) and appends it.</summary>
        public void AppendChildSubtree(string XML)
        {
            XmlDocument doc = _node.OwnerDocument ?? (XmlDocument)_node;
            var fragment = doc.CreateDocumentFragment();
            var nsContext = new XmlNamespaceManager(doc.NameTable);
            if (!string.IsNullOrEmpty(_node.NamespaceURI))
                nsContext.AddNamespace(_node.Prefix ?? string.Empty, _node.NamespaceURI);
            using (var reader = XmlReader.Create(new System.IO.StringReader(XML),
                       new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment },
                       new XmlParserContext(doc.NameTable, nsContext, null, XmlSpace.None)))
            {
                while (!reader.EOF)
                {
                    XmlNode node = doc.ReadNode(reader);
                    if (node == null)
                        break;
                    fragment.AppendChild(node);
                }
            }
            if (!fragment.HasChildNodes)
                throw new ArgumentException("Empty XML subtree.");
            _node.AppendChild(fragment);
        }
    }
}
