/*
 * Routes the server's "newversion" business action to the application's client-version event and
 * passes the message unchanged. Other codes are ignored.
 */
using System;
using System.Collections;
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
    public class Version:IObjectManager
    {
        private Hashtable staffCache = new Hashtable();
        public event EventHandler OnNewVersion;
        XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        public Version()
        {
        }

        public void RegisterAction()
        {
            // The registered code list must stay in step with the switch in Action.
            BusinessAction.Register(new String[] { 
                                        "newversion"
                                    }, "Version");
        }

        public void Action(string actioncode, MessageBean msgdata)
        {
            switch (actioncode)
            {
                case "newversion":
                    newVersion(msgdata);
                    break;
                default:
                    break;
            }
        }


        private void newVersion(MessageBean msgdata)
        {
            // The message bean itself is passed as the event data.
            IMApplication.Instance().OnClientVersionEvent(this, msgdata);
        }
    }
}
