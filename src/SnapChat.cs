/*
 * Runs burn-after-reading chats using a per-contact on/off list loaded for the current user and a
 * two-second timer. On each tick the timer deletes the snap messages MessageMode reports and
 * raises a dispose event for each. AddMsg restarts the timer and either starts a message's
 * countdown or marks it as a snap message awaiting viewing. The timer stops itself once no snap
 * message remains and no chat is switched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Collections;
using dravaza.sdk.win.dbcache;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;

namespace dravaza.sdk.win
{
    public class SnapChat
    {
        /// <summary>
        /// 阅读重生时间
        /// </summary>
        public static long DisposeTimeLong = 60;// 60s

        private Timer monitor = null;
        private IMApplication imapp = null;
        private Hashtable startList = new Hashtable();
        private Hashtable msglist = new Hashtable();
        private string curUserBare = "";
        private static SnapChat snapChat = null;
        /// <summary>
        /// Reachable only through instance(), which creates the single object on first call. load
        /// runs after the timer has started and may disable it right away.
        /// </summary>
        private SnapChat(){
            imapp = IMApplication.Instance();
            startList = new Hashtable();
            msglist = new Hashtable();
            monitor = new Timer();
            monitor.Interval = 2000;
            monitor.Elapsed += new ElapsedEventHandler(startDisposeMonitor);
            monitor.Start();
            load();
            curUserBare = IMSession.Instance().IMUser;
        }

        public static SnapChat instance(){
            if (snapChat == null)  snapChat = new SnapChat();
			return snapChat;
        }

        //与AddMsg互斥：定时器只在没有新标记的消息时停止
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void startDisposeMonitor(object sender, ElapsedEventArgs e)
        {
            MessageMode messageMode = imapp.MDM;
            if (messageMode.HasSnapMessage())
            {
                List<MessageBean> list = messageMode.getSnapMessage();
                foreach (MessageBean mb in list)
                {
                    messageMode.delete(mb);
                    imapp.OnDisposeMessageEvent(this, mb);
                }
            }
            else
            {
                // The timer is disabled only when there is nothing to delete and no chat is
                // switched on; AddMsg re-enables it.
                if (startList.Count == 0) monitor.Enabled = false;
            }

        }

        /// <summary>
        /// 接收一方点查看 后调用这个
        /// </summary>
        /// <param name="msgid"></param>
        public void SetDispose(string msgid){
            imapp.MDM.updateSnapTime(msgid, DisposeTimeLong);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddMsg(agsXMPP.protocol.client.Message msg)
        {
            if (!monitor.Enabled)
            {
                monitor.Start();
            }
            // A message whose sender is the current user starts its countdown at once. Any other
            // message is only marked, and its countdown starts when SetDispose is called after
            // viewing.
            if (curUserBare.Equals(msg.From.Bare)) SetDispose(msg.Id);
            else imapp.MDM.setSnap(msg.Id);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddMsg(string msgid,string from)
        {
            if (!monitor.Enabled)
            {
                monitor.Start();
            }
            if (from.Equals(curUserBare)) SetDispose(msgid);
            else imapp.MDM.setSnap(msgid);
        }

        public bool OnOff(string to)
        {
            // Toggles snap mode for a contact and persists the change. Returns true when the mode
            // is now on, and false when it has just been turned off.
            bool result = !startList.ContainsKey(to);
            if (result){
                startList.Add(to, true);
                imapp.MDM.addSnapChat(curUserBare,to);
                return true;
            }
            else{
                if (startList.ContainsKey(to))
                {
                    startList.Remove(to);
                    imapp.MDM.removeSnapChat(curUserBare,to);
                }
                return false;
            }
        }

        public bool IsStart(string to)
        {
            return startList.ContainsKey(to);
        }


        /// <summary>
        /// 登陆加载
        /// </summary>
        private void load(){
            curUserBare = IMSession.Instance().IMUser;
            List<string> chatlist = imapp.MDM.getSnapChatList(curUserBare);
            for (var i = 0; i < chatlist.Count; i++)
            {
                // Restores the contacts that had snap mode on, so IsStart answers correctly after
                // login.
                startList.Add(chatlist[i], true);
            }
          
            //删除只开启阅后即焚的人，但没有发聊天消息的 
            imapp.MDM.clearSnapChat();
            if (startList.Count == 0) monitor.Enabled = false;
        }

    }
}
