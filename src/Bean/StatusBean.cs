/*
 * Records one contact's presence state (type, show value, resource and priority) together with the
 * local time at which the record was created.
 */
using agsXMPP.protocol.client;
using System;

namespace dravaza.sdk.win.Bean
{
    public class StatusBean
    {
        /// <summary>
        /// This overload leaves Priority at its default of 0.
        /// </summary>
        public StatusBean(string jid, PresenceType status, string resource, ShowType show)
        {
            this.Status = status;
            this.Jid = jid;
            this.Resource = resource;
            // Time is stamped with the local clock at construction, not with any time carried by
            // the presence itself.
            this.Time = System.DateTime.Now;
            this.Show = show;
        }

        public StatusBean(string jid, PresenceType status, int priority, string resource, ShowType show)
        {
            this.Status = status;
            this.Priority = priority;
            this.Resource = resource;
            this.Jid = jid;
            this.Time = DateTime.Now;
            this.Show = show;
        }

        public DateTime Time
        {
            get;
            set;
        }

        public PresenceType Status
        {
            get;
            set;
        }
        public ShowType Show
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            set;
        }
        public string Resource
        {
            get;
            set;
        }
        public string Jid
        {
            get;
            set;
        }
    }
}
