/*
 * Registers the broadcast business code under the manager name Broadcast. When Action receives
 * that code, it hands the message unchanged to IMApplication's message event; it ignores any other
 * code.
 */
using System;
using System.Collections;
using dravaza.sdk.win.Client;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// 公告管理器
    /// </summary>
    public class Broadcast : IObjectManager
    {
        /// <summary>
        /// 有新版本更新
        /// </summary>
        public event System.EventHandler OnNewVersion;


        private Hashtable staffCache = new Hashtable();
        private agsXMPP.XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        public void RegisterAction()
        { 
            // The code registered here must match the case label in Action.
            dravaza.sdk.win.Message.BusinessAction.Register(new string[] { "broadcast" }, "Broadcast");
        }

        public void Action(string actioncode, Bean.MessageBean msgdata)
        {
            switch (actioncode)
            {
                case "broadcast":
                    IMApplication.Instance().OnMessageEvent(this, msgdata);
                    break;
            }
        }

    }
}
