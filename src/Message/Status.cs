/*
 * Tracks which resources of each contact are online, then hands the presence on to the status
 * manager. The constructor keeps IMSession's OnlineRosters as a table from bare JID to a list of
 * StatusBean, one per resource. exec passes the presence type name, such as available, as the
 * action code to a new Manager.Status.
 */
using System;
using System.Collections.Generic;
using agsXMPP.protocol.client;
using agsXMPP;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.Client;
using agsXMPP.protocol.x;
using dravaza.sdk.win.Bean;
using System.Collections;

namespace dravaza.sdk.win.Message
{
    public class Status: IMessageObject
    {
        private StatusBean msgdata = null;

        public Status(Presence msg)
        {
            string user = msg.From.Bare;
            msgdata = new StatusBean(user, msg.Type, msg.Priority, msg.From.Resource, msg.Show);

            Hashtable roster = IMSession.Instance().OnlineRosters;
            List<StatusBean> li = new List<StatusBean>();
            // An available presence removes any entry with the same resource and appends the new
            // one. A contact online from two resources therefore keeps two entries, with the
            // latest last.
            if (msgdata.Status == PresenceType.available)
            {
                if (!roster.ContainsKey(user))
                {
                    li.Add(msgdata);
                    roster.Add(user, li);
                }
                else
                {
                    li = (List<StatusBean>)roster[user];
                    for (int i = 0; i < li.Count; i++)
                    {
                        if (li[i].Resource.Equals(msg.From.Resource))
                        {
                            li.RemoveAt(i);
                            break;
                        }
                    }
                    li.Add(msgdata);
                    roster[msg.From.Bare] = li;
                }
            }
            else if (msgdata.Status == PresenceType.unavailable)
            {
                if (roster.ContainsKey(user))
                {
                    li = (List<StatusBean>)roster[user];
                    for (int i = 0; i < li.Count; i++)
                    {
                        if (li[i].Resource.Equals(msg.From.Resource))
                        {
                            li.RemoveAt(i);
                            break;
                        }
                    }
                    // The bare JID is removed once its last resource goes offline. Presence types
                    // other than available and unavailable leave the table as is.
                    if (li.Count == 0)
                        roster.Remove(user);
                    else
                        roster[user] = li;
                }
            }
        }


        public void exec()
        {
            exec(this.msgdata.Status.ToString());
        }

        public void exec(string actioncode)
        {
            dravaza.sdk.win.Manager.Status statusManager = new dravaza.sdk.win.Manager.Status();
            statusManager.Action(actioncode, msgdata);
        }

    }
}
