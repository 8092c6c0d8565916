// Stand-in for agsXMPP's element factory: the typed class for each tag and namespace.
using System;
using System.Collections.Generic;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.caps;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.protocol.extensions.nickname;
using agsXMPP.protocol.extensions.sendtime;
using agsXMPP.protocol.iq.group;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.x;

namespace agsXMPP.Xml
{
    internal static class ElementFactory
    {
        static readonly Dictionary<string, Func<Element>> map = new Dictionary<string, Func<Element>>();

        static void Add(Func<Element> create)
        {
            Element e = create();
            map[e.tag + " " + e.ns] = create;
        }

        static ElementFactory()
        {
            Add(() => new IQ());
            Add(() => new Message());
            Add(() => new Presence());
            Add(() => new protocol.client.Error());
            Add(() => new protocol.Error());
            Add(() => new Capabilities());
            Add(() => new Nickname());
            Add(() => new Sendtime());
            Add(() => new Request());
            Add(() => new Received());
            Add(() => new Delay());
            Add(() => new GroupChat());
            Add(() => new Roster());
            Add(() => new RosterItem());
        }

        // a new element of the class registered for tag and xmlns; a plain Element otherwise
        internal static Element Create(string tag, string ns)
        {
            return map.TryGetValue(tag + " " + ns, out var create) ? create() : new Element(tag, ns);
        }
    }
}
