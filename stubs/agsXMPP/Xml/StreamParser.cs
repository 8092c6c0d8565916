// Stand-in for agsXMPP's stream parser: reads an XMPP stream and builds typed elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Xml
{
    /* Incremental reader of one XMPP stream (also used by stubs/ImServer):
     *   var p = new StreamParser(networkStream);
     *   Dictionary<string,string> h = p.ReadHeader(); // attributes of <stream:stream ...> (to, from, id, version...); null at end of input
     *   Element e = p.ReadStanza();  // next complete top-level element, typed by ElementFactory.Create(tag, xmlns):
     *                                // IQ, Message, Presence, protocol.Error (stream error), with typed children (stream features and SASL
     *                                // elements stay plain); null on </stream:stream> or end of input. Throws on socket/XML errors.
     * After a SASL <success/> both sides restart the stream: build a new StreamParser on the same network stream.
     * Writing is plain text: the header (see StreamHeader), element.ToString() for each stanza, and "</stream:stream>". */
    internal class StreamParser
    {
        internal const string StreamNs = "http://etherx.jabber.org/streams";
        readonly Stream s;
        XmlReader reader;

        internal StreamParser(Stream s) { this.s = s; }

        // created on the first read: XmlReader reads from the stream as soon as it exists
        XmlReader r
        {
            get { return reader = reader ?? XmlReader.Create(s, new XmlReaderSettings
            {
                CloseInput = false,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            }); }
        }

        internal static string StreamHeader(string to, string from, string id)
        {
            var sb = new StringBuilder("<?xml version='1.0'?><stream:stream xmlns='" + Ns.Client + "' xmlns:stream='" + StreamNs + "' version='1.0'");
            if (to != null) sb.Append(" to='").Append(Element.Escape(to, true)).Append('\'');
            if (from != null) sb.Append(" from='").Append(Element.Escape(from, true)).Append('\'');
            if (id != null) sb.Append(" id='").Append(Element.Escape(id, true)).Append('\'');
            return sb.Append('>').ToString();
        }

        internal Dictionary<string, string> ReadHeader()
        {
            while (r.Read())
            {
                if (r.NodeType != XmlNodeType.Element) continue;
                var h = new Dictionary<string, string>();
                if (r.MoveToFirstAttribute())
                    do { if (r.Prefix != "xmlns" && r.Name != "xmlns") h[r.Name] = r.Value; } while (r.MoveToNextAttribute());
                return h;
            }
            return null;
        }

        internal Element ReadStanza()
        {
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element) return ReadElement();
                if (r.NodeType == XmlNodeType.EndElement) return null;
            }
            return null;
        }

        Element ReadElement()
        {
            Element e = ElementFactory.Create(r.LocalName, r.NamespaceURI);
            bool empty = r.IsEmptyElement;
            if (r.MoveToFirstAttribute())
            {
                do { if (r.Prefix != "xmlns" && r.Name != "xmlns") e.SetAttribute(r.Name, r.Value); } while (r.MoveToNextAttribute());
                r.MoveToElement();
            }
            if (empty) return e;
            StringBuilder sb = null;
            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        e.AddChild(ReadElement());
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        (sb = sb ?? new StringBuilder()).Append(r.Value);
                        break;
                    case XmlNodeType.EndElement:
                        if (sb != null && !(e.children.Count > 0 && string.IsNullOrWhiteSpace(sb.ToString()))) e.text = sb.ToString();
                        return e;
                }
            }
            throw new EndOfStreamException();
        }
    }
}
