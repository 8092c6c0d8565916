/*
 * Holds a flat, string-only view of a roster contact, built either from an XMPP roster item or
 * from explicit values.
 */
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win.Bean
{
    public class RosterBean
    {
        public RosterBean()
        {

        }
        /// <summary>
        /// Copies the bare JID only, so any resource is dropped. Resource is never set by either
        /// constructor.
        /// </summary>
        public RosterBean(RosterItem item)
        {
            this.Name = item.Name;
            this.Jid = item.Jid.Bare;
            this.Spell = item.GetAttribute("spell");
            // Both constructors pass the photo through Util.ParseRequestUrl rather than storing it
            // as given.
            this.Photo = Util.ParseRequestUrl(item.GetAttribute("photo"));
            this.Desc = item.Desc;
            // Group names are joined with commas, for example groups "A" and "B" become "A,B"; an
            // item with no groups gets "".
            int size = item.GetGroups().Count;
            if (size > 0)
            {
                string[] gs = new string[size];
                for (int i = 0; i < size; i++)
                {
                    gs[i] = item.GetGroups().Item(i).Value;
                }
                this.Group = string.Join(",", gs);
            }
            else
            {
                this.Group = "";
            }
        }

        public RosterBean(string name, string jid, string spell, string photo, string desc, string group)
        {
            this.Name = name;
            this.Jid = jid;
            this.Spell = spell;
            this.Photo = Util.ParseRequestUrl(photo);
            this.Desc = desc;
            this.Group = group;
        }

        public string Name
        {
            get;
            set;
        }

        public string Jid
        {
            get;
            set;
        }

        public string Spell
        {
            get;
            set;
        }
        public string Photo
        {
            get;
            set;
        }

        public string Desc
        {
            get;
            set;
        }

        public string Group
        {
            get;
            set;
        }
        public string Resource
        {
            get;
            set;
        }

    };// end class
}
