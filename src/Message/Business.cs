/*
 * Turns incoming XMPP messages and presences into objects whose exec runs their handling. Chat and
 * Headline store the bean through IMApplication's MDM. Chat then sends a receipt if one was asked
 * for and raises the application message event. Headline and PushMessage pass the bean to
 * BusinessAction.Dispatch, which creates every manager registered for the code, so Register must
 * run first or the code is dropped. Pushed subclasses reshape content["data"] with Shape before
 * exec(code), and Staff, Dept and Group call one fixed manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Manager;
using Newtonsoft.Json.Linq;

namespace dravaza.sdk.win.Message
{
    /// <summary>
    /// 业务代码与管理器的登记和分发
    /// </summary>
    public static class BusinessAction
    {
        /// <summary>
        /// Maps a business code to manager class names, each name at most once per code; the
        /// dictionary itself is the lock object.
        /// </summary>
        private static readonly Dictionary<string, List<string>> actions = new Dictionary<string, List<string>>();

        /// <summary>
        /// Creates the list for a code on first use; registering the same code and name again
        /// changes nothing.
        /// </summary>
        public static void Register(string[] codes, string managerName)
        {
            lock (actions)
                foreach (string code in codes)
                {
                    if (!actions.ContainsKey(code)) actions[code] = new List<string>();
                    if (!actions[code].Contains(managerName)) actions[code].Add(managerName);
                }
        }

        /// <summary>
        /// 把业务代码及消息交给登记了该代码的每个管理器（每次新建实例）
        /// </summary>
        public static void Dispatch(string code, MessageBean bean)
        {
            List<string> names;
            // Names are copied under the lock so managers run without holding it, and a Register
            // call made from inside a manager cannot alter the list being iterated.
            lock (actions)
            {
                if (!actions.ContainsKey(code)) return;
                names = new List<string>(actions[code]);
            }
            foreach (string name in names)
            {
                // A name is looked up first in this assembly's dravaza.sdk.win.Manager namespace.
                // If that fails and the host set a main assembly, the first type there with that
                // simple name that implements IObjectManager is used.
                Type t = typeof(BusinessAction).Assembly.GetType("dravaza.sdk.win.Manager." + name);
                System.Reflection.Assembly main = IMApplication.Instance().MainAssembly;
                if (t == null && main != null)
                    t = main.GetTypes().FirstOrDefault(c => c.Name == name && typeof(IObjectManager).IsAssignableFrom(c));
                // Each manager has its own try block, so one that throws is logged and the rest
                // still run; a name with no matching type is skipped without a log entry.
                try
                {
                    if (t != null) ((IObjectManager)Activator.CreateInstance(t)).Action(code, bean);
                }
                catch (Exception e)
                {
                    new dravaza.sdk.win.Log.LogWrite(e);
                }
            }
        }

        /// <summary>
        /// 按业务代码把content["data"]整理成管理器读取的形式，返回业务代码
        /// </summary>
        internal static string Shape(MessageBean bean)
        {
            string code = bean.GetBusinessType();
            Hashtable c = bean.GetBean()["content"] as Hashtable;
            // Without a Hashtable content there is nothing to reshape, and the code is returned as
            // is.
            if (c == null) return code;
            object data = c["data"];
            // newstaff becomes an ArrayList: a JArray of three items gives three elements, a lone
            // value gives one. groupmember, and join_group only when data is an array, become
            // GroupBean[]. Any other JObject becomes a Hashtable, except under the three listed
            // codes, where it stays a JObject.
            if (code == "newstaff")
                c["data"] = new ArrayList(data is JArray ? ((JArray)data).ToArray() : new object[] { data });
            else if (code == "groupmember" || (code == "join_group" && data is JArray))
                c["data"] = data is JArray ? ((JArray)data).ToObject<GroupBean[]>() : new GroupBean[] { ((JObject)data).ToObject<GroupBean>() };
            else if (data is JObject && code != "filterkey-remove" && code != "microaccount_delete" && code != "message_revoke")
                c["data"] = ((JObject)data).ToObject<Hashtable>();
            Hashtable h = c["data"] as Hashtable;
            // A groupid inside Hashtable data is copied up to content when content has none, so
            // {data:{groupid:"g1"}} also yields content["groupid"]="g1"; an existing one is kept.
            if (!c.ContainsKey("groupid") && h != null && h.ContainsKey("groupid")) c["groupid"] = h["groupid"];
            return code;
        }
    }

    /// <summary>
    /// 单聊、群聊、同步消息
    /// </summary>
    public class Chat : IMessageObject
    {
        private agsXMPP.protocol.client.Message msg;
        private MessageBean bean;

        public Chat(agsXMPP.protocol.client.Message msg)
        {
            this.msg = msg;
            bean = new MessageBean(msg);
        }

        public void exec()
        {
            exec(bean.GetMessageType());
        }

        /// <summary>
        /// The message is stored first, then snap-chat messages go to SnapChat and a receipt is
        /// sent if requested, and only then is the event raised, so handlers find the stored
        /// record.
        /// </summary>
        public void exec(string actioncode)
        {
            IMApplication app = IMApplication.Instance();
            app.MDM.writeMsg(bean);
            if (msg.SnapChat != null) SnapChat.instance().AddMsg(msg);
            // The receipt goes back to the sender and carries a received element whose id is the
            // original message id.
            if (msg.Receipts != null)
            {
                agsXMPP.protocol.client.Message r = new agsXMPP.protocol.client.Message();
                r.To = msg.From;
                r.GenerateId();
                r.SetAttribute("sendtime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                agsXMPP.Xml.Dom.Element e = new agsXMPP.Xml.Dom.Element("received", "urn:xmpp:receipts");
                e.SetAttribute("id", msg.Id);
                r.AddChild(e);
                IMSession.Instance().XmppConn.Send(r);
            }
            app.OnMessageEvent(this, bean);
        }
    }

    /// <summary>
    /// 广播：content为{code:"broadcast",data:文本}
    /// </summary>
    public class Headline : IMessageObject
    {
        private MessageBean bean;

        public Headline(agsXMPP.protocol.client.Message msg)
        {
            Hashtable content = new Hashtable();
            content.Add("code", "broadcast");
            content.Add("data", msg.HeadLine.Value);
            bean = new MessageBean(msg.Id, msg.From.Bare, msg.To.Bare, "", util.Util.GetSendtime(msg), IMConst.IM_MESSAGE_TYPE.broadcast, content);
        }

        public void exec()
        {
            exec("broadcast");
        }

        /// <summary>
        /// exec() passes broadcast, so only managers registered under that code receive headlines.
        /// </summary>
        public void exec(string actioncode)
        {
            IMApplication.Instance().MDM.writeMsg(bean);
            BusinessAction.Dispatch(actioncode, bean);
        }
    }

    /// <summary>
    /// 推送对象：exec()按业务代码整理content["data"]后执行exec(code)
    /// </summary>
    public abstract class Pushed : IMessageObject
    {
        protected MessageBean bean;
        protected Pushed(MessageBean bean) { this.bean = bean; }
        /// <summary>
        /// Calling exec(code) directly skips Shape, and the managers then get data in its raw JSON
        /// form.
        /// </summary>
        public void exec() { exec(BusinessAction.Shape(bean)); }
        public abstract void exec(string actioncode);
    }

    /// <summary>
    /// 业务推送：{code,data,noticeinfo?,id}
    /// </summary>
    public class PushMessage : Pushed
    {
        public PushMessage(agsXMPP.protocol.client.Message msg) : base(new MessageBean(msg)) { }
        public PushMessage(Presence pres) : base(new MessageBean(pres)) { }

        public override void exec(string actioncode)
        {
            Hashtable c = bean.GetBean()["content"] as Hashtable;
            // Only pushes with noticeinfo are stored locally, but every push is dispatched.
            if (c != null && c["noticeinfo"] != null) IMApplication.Instance().MDM.writeMsg(bean);
            BusinessAction.Dispatch(actioncode, bean);
        }
    }

    /// <summary>
    /// 员工信息推送（namespace/employee）
    /// </summary>
    public class Staff : Pushed
    {
        public Staff(agsXMPP.protocol.client.Message msg) : base(new MessageBean(msg)) { }
        public Staff(Presence pres) : base(new MessageBean(pres)) { }
        public override void exec(string actioncode) { new dravaza.sdk.win.Manager.Staff().Action(actioncode, bean); }
    }

    /// <summary>
    /// 部门推送（namespace/dept）
    /// </summary>
    public class Dept : Pushed
    {
        public Dept(agsXMPP.protocol.client.Message msg) : base(new MessageBean(msg)) { }
        public Dept(Presence pres) : base(new MessageBean(pres)) { }
        public override void exec(string actioncode) { new dravaza.sdk.win.Manager.Dept().Action(actioncode, bean); }
    }

    /// <summary>
    /// 群组推送（namespace/group）
    /// </summary>
    public class Group : Pushed
    {
        public Group(agsXMPP.protocol.client.Message msg) : base(new MessageBean(msg)) { }
        public Group(Presence pres) : base(new MessageBean(pres)) { }
        public override void exec(string actioncode) { new dravaza.sdk.win.Manager.Group().Action(actioncode, bean); }
    }

    /// <summary>
    /// 公众号推送（namespace/serviceaccount），mm-*消息记为serviceaccount类型
    /// </summary>
    public class ServiceAccount : Pushed
    {
        public ServiceAccount(agsXMPP.protocol.client.Message msg) : base(new MessageBean(msg)) { }
        public ServiceAccount(Presence pres) : base(new MessageBean(pres)) { }

        public override void exec(string actioncode)
        {
            // mm- codes are retyped as serviceaccount and stored. Other codes are not stored, and
            // the manager runs in both cases.
            if (actioncode.StartsWith("mm-"))
            {
                bean.SetMessageType(IMConst.IM_MESSAGE_TYPE.serviceaccount.ToString());
                IMApplication.Instance().MDM.writeMsg(bean);
            }
            new dravaza.sdk.win.Manager.ServiceAccount().Action(actioncode, bean);
        }
    }
}
