/*
 * Handles server-pushed notice actions and wraps the notice HTTP endpoints. RegisterAction
 * registers the same four push codes that Action switches on, and each code goes to a private
 * handler that raises the matching event with the MessageBean wrapped in IMEventArgs. When no
 * handler is subscribed, a new notice goes to IMApplication.OnNoticeNewEvent, and the other three
 * codes report an error through OnErrorEvent. The public request methods block on an HTTP call,
 * deserialize the JSON reply into a Hashtable and hand it to the optional callback. They then
 * return a fresh OK result whatever the server said.
 */
using System;
using System.Collections;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.net;
using dravaza.sdk.win.util;
using Newtonsoft.Json;
using agsXMPP.protocol.extensions.lastactivity;
using agsXMPP.protocol.client;
using System.Text;
using dravaza.sdk.win.Client;
namespace dravaza.sdk.win.Manager
{
    public class Notice: IObjectManager
    {
        //声明一个事件
        public event System.EventHandler OnNewNotice;
        /// <summary>
        /// Like OnNewNotice, these are raised with an IMEventArgs built from the pushed
        /// MessageBean; sender is this Notice instance.
        /// </summary>
        public event System.EventHandler OnReceiveNotice;
        public event System.EventHandler OnReplyNotice;
        public event System.EventHandler OnRevokeNotice;

        public void RegisterAction()
        {
            // These codes must match the case labels in Action; a code added here without a case
            // is registered but then silently ignored.
            BusinessAction.Register(new string[] {
                "push-notice",
                "push-notice-receive",
                "push-notice-reply",
                "push-notice-revoke"
            }, "Notice");
        }

        public void Action(string actioncode, MessageBean msgdata)
        {
            // Codes not listed fall through the switch with no effect and no error report.
            switch (actioncode)
            {
                case "push-notice":
                    newnotice( actioncode,msgdata);
                    break;
                case "push-notice-receive":
                    receive(actioncode, msgdata);
                    break; 
                case "push-notice-reply":
                    reply(actioncode, msgdata);
                    break;
                case "push-notice-revoke":
                    revoke(actioncode, msgdata);
                    break;

            }
        }

        /// <summary>
        /// 获取公告列表
        /// </summary>
        /// <param name="lastid"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable Query(int lastid, ResultCallback func)
        {
            // lastid is formatted as a plain decimal integer, for example lastid=0 becomes
            // "lastid=0".
            var q = "lastid=" + lastid;
            var res = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.noticeList, Encoding.UTF8, true, q);
            // The server reply reaches the caller only through func; when func is null the
            // deserialized Hashtable is discarded.
            var result = (Hashtable)JsonConvert.DeserializeObject(res, typeof(Hashtable));

            if (func != null)
            {
                func(result);
            }
            // The returned Hashtable is always a new OK result and does not reflect the server
            // reply, so callers must read status from the callback's Hashtable.
            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// 回复公告
        /// </summary>
        /// <param name="noticeid"></param>
        /// <param name="content"></param>
        /// <param name="files"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable Reply(string noticeid, string content, string[] files, ResultCallback func)
        {
            // content and the comma-joined file list are URI-escaped but noticeid is inserted as
            // given; files {"a","b"} yields "files=a%2Cb", and null files yields an empty "files="
            // field.
            var post = "noticeid=" + noticeid + "&reply-text=" + Uri.EscapeDataString(content) + "&files=" + (files == null ? "" : Uri.EscapeDataString(string.Join(",", files)));
            var res = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.noticeReply, Encoding.UTF8, true, post);
            var result = (Hashtable)JsonConvert.DeserializeObject(res, typeof(Hashtable));
            if (func != null)
            {
                func(result);
            }
            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// 查询公告回复列表
        /// </summary>
        /// <param name="noticeid"></param>
        /// <param name="lastid"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable ReplyList(string noticeid, int lastid, ResultCallback func)
        {
            // noticeid and lastid are both inserted unescaped, giving for example
            // "noticeid=7&lastid=0".
            var q = "noticeid=" + noticeid + "&lastid=" + lastid;
            var res = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.noticeReplyList, Encoding.UTF8, true, q);
            var result = (Hashtable)JsonConvert.DeserializeObject(res, typeof(Hashtable));
            if (func != null)
            {
                func(result);
            }
            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// 设置已接收过公告
        /// </summary>
        /// <param name="noticeid"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable Receivered(string noticeid, ResultCallback func)
        {
            // Same request, deserialize and callback sequence as Reply, with noticeid as the only
            // field.
            var post = "noticeid=" + noticeid;
            var res = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.noticeReceived, Encoding.UTF8, true, post);
            var result = (Hashtable)JsonConvert.DeserializeObject(res, typeof(Hashtable));
            if (func != null)
            {
                func(result);
            }
            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// 查看公告接收列表
        /// </summary>
        /// <param name="noticeid"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable ReceiveredList(string noticeid, ResultCallback func)
        {
            // Sends only noticeid, unescaped, to the received-list endpoint.
            var q = "noticeid=" + noticeid;
            var res = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.noticeReceiveredList, Encoding.UTF8, true, q);
            var result = (Hashtable)JsonConvert.DeserializeObject(res, typeof(Hashtable));
            if (func != null)
            {
                func(result);
            }
            return new ReturnResult().ReturnResultOK();
        }

        private void newnotice(string code, MessageBean msgdata)
        {
            // A subscriber fully replaces the application-level fallback, which runs only when
            // OnNewNotice has no handler; unlike the other three handlers, there is no error path
            // here.
            if (OnNewNotice != null)
            {
                OnNewNotice(this, new IMEventArgs(msgdata));
                return;
            }
            IMApplication app = IMApplication.Instance();
            app.OnNoticeNewEvent(this,msgdata);
        }
        private void receive(string code, MessageBean msgdata)
        {
            if (OnReceiveNotice != null)
            {
                var eve = new IMEventArgs(msgdata);
                OnReceiveNotice(this, eve);
                return;
            }
            else
            {
                // The error text embeds the action code so the application can tell which
                // unhandled push arrived.
                Hashtable returnDataError = new ReturnResult().ReturnResultError("接收到业务代码为" + code + "的消息，但未实现OnReceiveNotice事件。");
                IMApplication.Instance().OnErrorEvent(this, returnDataError);
            }

        }
        private void revoke(string code, MessageBean msgdata)
        {
            if (OnRevokeNotice != null)
            {
                var eve = new IMEventArgs(msgdata);
                OnRevokeNotice(this, eve);
                return;
            }
            else
            {
                // Same fallback as receive: without an OnRevokeNotice subscriber, an error result
                // goes to IMApplication instead of the message.
                Hashtable returnDataError = new ReturnResult().ReturnResultError("接收到业务代码为" + code + "的消息，但未实现OnRevokeNotice事件。");
                IMApplication.Instance().OnErrorEvent(this, returnDataError);
            }

        }
        private void reply(string code, MessageBean msgdata)
        {
            if (OnReplyNotice != null)
            {
                var eve = new IMEventArgs(msgdata);
                OnReplyNotice(this, eve);
                return;
            }
            else
            {
                // Same fallback for reply pushes when OnReplyNotice has no subscriber.
                Hashtable returnDataError = new ReturnResult().ReturnResultError("接收到业务代码为" + code + "的消息，但未实现OnReplyNotice事件。");
                IMApplication.Instance().OnErrorEvent(this, returnDataError);
            }

        }


    }
}
