// Stand-in for agsXMPP's element factory: the typed class for each tag and namespace.
using System;
using System.Collections.Generic;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.msgreceipts;
using agsXMPP.protocol.iq.group;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.x;
using agsXMPP.protocol.iq.org;
using agsXMPP.protocol.extensions.si;
using agsXMPP.protocol.extensions.filetransfer;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.x.data;

namespace agsXMPP.Xml
{
    internal static class ElementFactory
    {
        static readonly Dictionary<string, Func<Element>> map = new Dictionary<string, Func<Element>>();

        /// <summary>
        /// Registration is private here and keyed by the tag and namespace of a sample instance, so
        /// callers cannot add types of their own; agsXMPP's ElementFactory offers a public
        /// AddElementType for that.
        /// </summary>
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
            Add(() => new Request());
            Add(() => new Received());
            Add(() => new Delay());
            Add(() => new GroupChat());
            Add(() => new Roster());
            Add(() => new RosterItem());
            Add(() => new QueryFriendGroup());
            Add(() => new FriendGroupItem());
            Add(() => new OrgQuery());
            Add(() => new OrgItem());
            Add(() => new EmployeeQuery());
            Add(() => new EmployeeItem());
            Add(() => new GroupItem());
            Add(() => new GroupItems());
            Add(() => new GroupMember());
            Add(() => new SI());
            Add(() => new File());
            Add(() => new Range());
            Add(() => new FeatureNeg());
            Add(() => new Data());
            Add(() => new Field());
            Add(() => new Option());
            Add(() => new ByteStream());
            Add(() => new StreamHost());
            Add(() => new StreamHostUsed());
        }

        // a new element of the class registered for tag and xmlns; a plain Element otherwise
        internal static Element Create(string tag, string ns)
        {
            return map.TryGetValue(tag + " " + ns, out var create) ? create() : new Element(tag, ns);
        }
    }
}
