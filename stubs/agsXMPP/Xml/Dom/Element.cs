// Stand-in for agsXMPP's XML element (agsXMPP.Xml.Dom.Element): a small tree of tag, namespace, attributes,
// text and children, written as XML and read from the stream by XmppClientConnection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace agsXMPP.Xml.Dom
{
    public class Element
    {
        readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
        readonly List<Element> children = new List<Element>();

        public Element(string tagName)
        {
            TagName = tagName;
        }

        internal Element(string tagName, string ns)
        {
            TagName = tagName;
            Namespace = ns;
        }

        /// <summary>
        /// TagName and the attribute and child helpers below are internal here, while agsXMPP's
        /// Element exposes its tag name, attributes and tag helpers publicly.
        /// </summary>
        internal string TagName { get; }

        /// <summary>The element's namespace; null means its parent's.</summary>
        public string Namespace { get; set; }

        /// <summary>The element's text.</summary>
        public string Value { get; set; }

        /// <summary>The text and children as XML; a child in this element's namespace carries no xmlns.</summary>
        public string InnerXml
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                WriteContent(sb, Namespace);
                return sb.ToString();
            }
        }

        public void AddChild(Element e)
        {
            children.Add(e);
        }

        internal string GetAttribute(string name)
        {
            string value;
            return attributes.TryGetValue(name, out value) ? value : null;
        }

        internal void SetAttribute(string name, string value)
        {
            if (value == null)
                attributes.Remove(name);
            else
                attributes[name] = value;
        }

        /// <summary>The attribute read as a value of the enum, or absent when it is missing or unknown.</summary>
        internal T GetEnum<T>(string name, T absent) where T : struct
        {
            T value;
            string text = GetAttribute(name);
            return text != null && Enum.TryParse(text, out value) ? value : absent;
        }

        internal Jid GetAttributeJid(string name)
        {
            string value = GetAttribute(name);
            return value == null ? null : new Jid(value);
        }

        internal Element Child(string tagName)
        {
            return children.FirstOrDefault(c => c.TagName == tagName);
        }

        internal IEnumerable<T> Children<T>() where T : Element
        {
            return children.OfType<T>();
        }

        internal void RemoveChildren(string tagName)
        {
            children.RemoveAll(c => c.TagName == tagName);
        }

        internal string GetTag(string tagName)
        {
            Element child = Child(tagName);
            return child == null ? null : child.Value;
        }

        internal void SetTag(string tagName, string value)
        {
            RemoveChildren(tagName);
            AddChild(new Element(tagName) { Value = value });
        }

        public override string ToString()
        {
            return ToXml(null);
        }

        internal string ToXml(string parentNamespace)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, parentNamespace);
            return sb.ToString();
        }

        void Write(StringBuilder sb, string parentNamespace)
        {
            sb.Append('<').Append(TagName);
            if (Namespace != null && Namespace != parentNamespace)
                sb.Append(" xmlns=\"").Append(SecurityElement.Escape(Namespace)).Append('"');
            foreach (KeyValuePair<string, string> a in attributes)
                sb.Append(' ').Append(a.Key).Append("=\"").Append(SecurityElement.Escape(a.Value)).Append('"');
            if (Value == null && children.Count == 0)
            {
                sb.Append("/>");
                return;
            }
            sb.Append('>');
            WriteContent(sb, Namespace ?? parentNamespace);
            sb.Append("</").Append(TagName).Append('>');
        }

        void WriteContent(StringBuilder sb, string ns)
        {
            if (Value != null)
                sb.Append(Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
            foreach (Element child in children)
                child.Write(sb, ns);
        }

        /// <summary>Reads the element the reader stands on, with all it holds, as the typed class for its name.</summary>
        internal static Element Read(XmlReader reader)
        {
            Element e = Create(reader.LocalName, reader.NamespaceURI);
            bool empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name != "xmlns" && reader.Prefix != "xmlns")
                    e.attributes[reader.Name] = reader.Value;
            }
            reader.MoveToElement();
            if (empty)
                return e;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        e.AddChild(Read(reader));
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        e.Value += reader.Value;
                        break;
                    case XmlNodeType.EndElement:
                        return e;
                }
            }
            throw new XmlException("the stream ended inside <" + e.TagName + ">");
        }

        static Element Create(string name, string ns)
        {
            // Only these ten namespace and name pairs become typed classes; any other element
            // stays a plain Element, whereas agsXMPP's element factory registers many more
            // protocol classes.
            switch (ns + " " + name)
            {
                case "jabber:client message": return new protocol.client.Message();
                case "jabber:client presence": return new protocol.client.Presence();
                case "jabber:client iq": return new protocol.client.IQ();
                case "jabber:iq:roster item": return new protocol.iq.roster.RosterItem();
                case "jabber:iq:roster group": return new protocol.iq.roster.Group();
                case "jabber:iq:search query": return new protocol.iq.search.Search();
                case "jabber:x:data x": return new protocol.x.data.Data();
                case "jabber:x:data item": return new protocol.x.data.Item();
                case "jabber:x:data field": return new protocol.x.data.Field();
                case "urn:xmpp:delay delay": return new protocol.x.Delay();
                default: return new Element(name, ns);
            }
        }
    }

    /// <summary>A list of elements, read by position.</summary>
    public class ElementList
    {
        readonly List<Element> items;

        internal ElementList(IEnumerable<Element> elements)
        {
            items = elements.ToList();
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Element Item(int index)
        {
            return items[index];
        }
    }
}
