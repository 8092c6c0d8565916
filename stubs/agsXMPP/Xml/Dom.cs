// Stand-in for agsXMPP's XML DOM (agsXMPP.Xml.Dom): a small XML element tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: InternalsVisibleTo("ImServer")]

namespace agsXMPP.Xml.Dom
{
    public class Element
    {
        internal string tag;
        internal string ns;
        internal Element parent;
        internal readonly List<KeyValuePair<string, string>> attrs = new List<KeyValuePair<string, string>>();
        internal readonly List<Element> children = new List<Element>();
        internal string text;

        internal Element(string tagName) { tag = tagName; }
        public Element(string tagName, string xmlns) { tag = tagName; ns = xmlns; }

        public string TagName { get { return tag; } }
        // the element's xmlns; an element without its own inherits its parent's
        public string Namespace
        {
            get { return ns ?? parent?.Namespace; }
        }
        public string Value { get { return text ?? ""; } set { text = value; } }
        public string InnerXml
        {
            get
            {
                var sb = new StringBuilder();
                if (text != null) sb.Append(Escape(text, false));
                foreach (var c in children) c.Write(sb);
                return sb.ToString();
            }
        }
        public Element FirstChild { get { return children.Count > 0 ? children[0] : null; } }

        public void AddChild(Element e)
        {
            e.parent?.children.Remove(e);
            e.parent = this;
            children.Add(e);
        }
        public Element SelectSingleElement(string tagName) { return children.FirstOrDefault(c => c.tag == tagName); }
        public Element SelectSingleElement(Type type) { return children.FirstOrDefault(c => c.GetType() == type); }
        public ElementList SelectElements(string tagName) { return new ElementList(children.Where(c => c.tag == tagName)); }

        public string GetAttribute(string name)
        {
            foreach (var a in attrs) if (a.Key == name) return a.Value;
            return null;
        }
        public int GetAttributeInt(string name)
        {
            int.TryParse(GetAttribute(name), out int v);
            return v;
        }
        public void SetAttribute(string name, string value)
        {
            int i = attrs.FindIndex(a => a.Key == name);
            if (value == null) { if (i >= 0) attrs.RemoveAt(i); return; }
            var kv = new KeyValuePair<string, string>(name, value);
            if (i >= 0) attrs[i] = kv; else attrs.Add(kv);
        }
        public void SetAttribute(string name, long value) { SetAttribute(name, value.ToString()); }

        // helpers for the typed classes
        internal long GetAttributeLong(string name)
        {
            long.TryParse(GetAttribute(name), out long v);
            return v;
        }
        internal T Child<T>() where T : Element { return children.OfType<T>().FirstOrDefault(); }
        internal T[] Children<T>() where T : Element { return children.OfType<T>().ToArray(); }
        internal void RemoveChildren(Func<Element, bool> which)
        {
            foreach (var c in children.Where(which).ToList()) { children.Remove(c); c.parent = null; }
        }
        internal void SetChild<T>(T e) where T : Element
        {
            RemoveChildren(c => c is T);
            if (e != null) AddChild(e);
        }
        internal string GetTag(string tagName) { return SelectSingleElement(tagName)?.Value; }
        internal void SetTag(string tagName, string value)
        {
            RemoveChildren(c => c.tag == tagName);
            if (value != null) AddChild(new Element(tagName) { text = value });
        }
        internal static T GetEnum<T>(string s) where T : struct
        {
            return s != null && Enum.TryParse(s, out T v) && Enum.IsDefined(typeof(T), v) ? v : (T)Enum.ToObject(typeof(T), -1);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        internal void Write(StringBuilder sb)
        {
            sb.Append('<').Append(tag);
            if (ns != null && (parent == null ? ns != Ns.Client : ns != parent.Namespace))
                sb.Append(" xmlns=\"").Append(Escape(ns, true)).Append('"');
            foreach (var a in attrs) sb.Append(' ').Append(a.Key).Append("=\"").Append(Escape(a.Value, true)).Append('"');
            if (string.IsNullOrEmpty(text) && children.Count == 0) { sb.Append("/>"); return; }
            sb.Append('>').Append(InnerXml).Append("</").Append(tag).Append('>');
        }

        internal static string Escape(string s, bool attr)
        {
            s = s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            return attr ? s.Replace("\"", "&quot;") : s;
        }
    }

    public class ElementList : IEnumerable
    {
        readonly List<Element> list;
        internal ElementList(IEnumerable<Element> items) { list = items.ToList(); }
        public int Count { get { return list.Count; } }
        public Element Item(int index) { return list[index]; }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }
}
