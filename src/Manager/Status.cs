/*
 * Turns presence updates into entries in OnlineRosters. An "available" StatusBean is stored under
 * "jid/resource" and an "unavailable" one is removed. The status event is then raised for any
 * action code. No message action codes are registered, so the MessageBean overload does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using agsXMPP;
using agsXMPP.protocol.iq.state;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.extensions.chatstates;
using agsXMPP.protocol.iq.vcard;

using dravaza.sdk.win.Message;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.DBCache;
using dravaza.sdk.win.util;
using Newtonsoft.Json;

namespace dravaza.sdk.win.Manager
{
    public class Status:IObjectManager
    {
        private Hashtable staffCache = new Hashtable();

        XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        public Status()
        {
        }

        public void RegisterAction()
        {
            // Registers an empty code list, so this manager receives no business message actions.
            BusinessAction.Register(new String[]{}, "Status");
        }

        public void Action(string actioncode, MessageBean msgdata)
        {
        }

        public void Action(string actioncode, StatusBean msgdata)
        {
            switch (actioncode)
            {
                case "available":
                    Online(msgdata);
                    break;
                case "unavailable":
                    Offline(msgdata);
                    break;
                default:
                    break;
            }
            // Raised for every code, including unmatched ones, after the online table has been
            // updated, so handlers already see the new state.
            IMApplication.Instance().OnStatusEvent(this, msgdata);
        }

        /// <summary>
        /// 处理presence上线协议
        /// </summary>
        /// <param name="msgdata"></param>
        private void Online(StatusBean msgdata)
        {
            // This key format must match the "jid/resource" form that OnlineRosters builds and
            // scans, e.g. "a@x/pc".
            string jid = msgdata.Jid + "/" + msgdata.Resource;
            OnlineRosters.Add(jid, msgdata);
        }
        /// <summary>
        /// 处理presence下线协议
        /// </summary>
        /// <param name="msgdata"></param>
        private void Offline(StatusBean msgdata)
        {
            string jid = msgdata.Jid + "/" + msgdata.Resource;
            OnlineRosters.Remove(jid);
        }
    }
}
