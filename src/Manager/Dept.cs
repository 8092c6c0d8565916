/*
 * Loads the department tree and relays department change messages. LoadDept first answers from the
 * DeptMode cache. Only when the cache has no rows does it send an XMPP org query, whose reply
 * OnGetDept converts, writes back into the cache and delivers. Results go to the caller's callback
 * if one is given, otherwise to IMApplication's department event. Business codes map to Refresh,
 * Add, Remove and autofriend, which raise this class's events or report an error when no handler
 * is attached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using agsXMPP.protocol.client;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Bean;
using agsXMPP.protocol.iq.org;
using agsXMPP.Xml.Dom;
using dravaza.sdk.win.dbcache;
using System.Data;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// 部门管理器
    /// </summary>
    public class Dept : IObjectManager
    {
        /// <summary>
        /// 部门改变事件
        /// </summary>
        public event EventHandler OnDeptRefresh;
        /// <summary>
        /// 部门创建事件
        /// </summary>
        public event EventHandler OnDeptAdd;
        /// <summary>
        /// 部门移除事件
        /// </summary>
        public event EventHandler OnDeptRemove;

        public event EventHandler OnAutoFriend;
        private agsXMPP.XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        /// <summary>
        /// Set anew by every LoadDept call and used by OnGetDept to store replies, so a reply is
        /// written through the instance created by the most recent LoadDept.
        /// </summary>
        private DeptMode deptCache = null;

        public Dept() { }

        public void RegisterAction()
        {
            dravaza.sdk.win.Message.BusinessAction.Register(new string[] { "createDept", "removeDept", "editDept","dept_friend" }, "Dept");
        }

        public void Action(string actioncode, Bean.MessageBean msgdata)
        {
            // Cases must match the codes in RegisterAction: editDept goes to Refresh and
            // createDept to Add, while unknown codes do nothing.
            switch (actioncode)
            {
                case "editDept":
                    this.Refresh(msgdata);
                    break;
                case "createDept":
                    this.Add(msgdata);
                    break;
                case "removeDept":
                    this.Remove(msgdata);
                    break;
                case "dept_friend":
                    this.autofriend(msgdata);
                    break;
            }
        }




        /// <summary>
        /// Sends a set IQ that subscribes to state for one department id. No callback is given, so
        /// the reply is not handled.
        /// </summary>
        public void SubscribeState(string deptid)
        {
            agsXMPP.protocol.iq.state.SubItem sItem = new agsXMPP.protocol.iq.state.SubItem();
            sItem.RId = deptid;
            sItem.RType = "0";
            agsXMPP.protocol.iq.state.Subscribe sItems = new agsXMPP.protocol.iq.state.Subscribe();
            sItem.Action = "subscribe";
            sItems.AddSubItem(sItem);

            agsXMPP.protocol.iq.state.SubscribeIq iqstate = new agsXMPP.protocol.iq.state.SubscribeIq(IqType.set);
            iqstate.Subscribe = sItems;
            XmppCon.IqGrabber.SendIq(iqstate, null, "");
        }


        /// <summary>
        /// 强制刷新部门列表
        /// </summary>
        public void ForceRefresh(ResultCallback func)
        {
            // Clear runs before Query because LoadDept goes to the server only when queryChild
            // finds no rows.
            DeptMode deptmode = new DeptMode();
            deptmode.Clear();
            Query(func);
        }

        /// <summary>
        /// 查询顶层部门
        /// </summary>
        public void Query(ResultCallback func)
        {
            // Query starts from the fixed parent id -10000, with children included.
            LoadDept("-10000", func);
        }

        /// <summary>
        /// 加载指定部门的直属子部门
        /// </summary>
        public void LoadDept(string Pid, ResultCallback func)
        {
            LoadDept(Pid, true, func);
        }

        /// <summary>
        /// 加载指定部门子结构
        /// </summary>
        public void LoadDept(string Pid, bool isQueryChilder, ResultCallback func)
        {
            deptCache = new DeptMode();
            DeptBean filter = new DeptBean();
            filter.DeptId = Pid;

            // Cache hit: each row's datainfo column holds a DeptBean serialized as JSON, which is
            // deserialized back in row order.
            DataTable rows = deptCache.queryChild(filter);
            if (rows.Rows.Count > 0)
            {
                List<Bean.DeptBean> deptinfo = new List<Bean.DeptBean>();
                foreach (DataRow row in rows.Rows)
                {
                    Bean.DeptBean bean = Newtonsoft.Json.JsonConvert.DeserializeObject(row["datainfo"].ToString(), typeof(Bean.DeptBean)) as Bean.DeptBean;
                    deptinfo.Add(bean);
                }
                if (func == null)
                {
                    IMEventArgs e = new IMEventArgs(deptinfo, "query");
                    IMApplication.Instance().OnDeptEvent(this, e);
                }
                else
                {
                    func(new Bean.ReturnResult().ReturnResultOK(deptinfo));
                }
            }
            else
            {
                agsXMPP.protocol.iq.org.OrgQueryIq omqIq = new agsXMPP.protocol.iq.org.OrgQueryIq(IqType.get);
                // isQueryChilder selects Scope 1 or 0. Ver is sent empty, and the callback travels
                // as IQ state so OnGetDept receives it.
                omqIq.Query.Scope = isQueryChilder ? "1" : "0";
                omqIq.Query.Ver = "";
                omqIq.Query.Pid = Pid;
                XmppCon.IqGrabber.SendIq(omqIq, new agsXMPP.IqCB(OnGetDept), func);
            }
        }

        /// <summary>
        /// 获取XMPP部门信息回调方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="func"></param>
        private void OnGetDept(object sender, agsXMPP.protocol.client.IQ iq, object func)
        {
            try
            {
                if (iq.Type == IqType.result)
                {
                    agsXMPP.protocol.iq.org.OrgItem[] items = ((agsXMPP.protocol.iq.org.OrgQuery)iq.Query).GetOrgItems();
                    // A reply with no items is treated as an empty list and still delivered as
                    // success.
                    if (items == null) items = new agsXMPP.protocol.iq.org.OrgItem[0];
                    List<Bean.DeptBean> deptinfo = new List<Bean.DeptBean>();
                    foreach (agsXMPP.protocol.iq.org.OrgItem item in items)
                    {
                        // Items whose ids end in one of these suffixes are skipped: they are
                        // neither cached nor delivered.
                        if (item.DeptId.EndsWith("-9999") || item.DeptId.EndsWith("-9998") || item.DeptId.EndsWith("-9997") || item.DeptId.EndsWith("-10000") || item.DeptId.EndsWith("999"))
                        {
                            continue;
                        }
                        DeptBean bean = new DeptBean();
                        bean.DeptId = item.DeptId;
                        bean.DeptName = item.DeptName;
                        // Noorder and Empcount must be numeric. A parse failure jumps to the
                        // catch, leaving earlier items of this reply already cached while the
                        // callback is never called.
                        bean.OrderNo = float.Parse(item.Noorder);
                        bean.Pid = item.Pid;
                        bean.EmployeeCount = int.Parse(item.Empcount);
                        deptinfo.Add(bean);
                        deptCache.update(bean);
                    }
                    if (func == null)
                    {
                        // Without a callback, the event type is the tag name of the reply's first
                        // child.
                        IMEventArgs e = new IMEventArgs(deptinfo, iq.FirstChild.TagName);
                        IMApplication.Instance().OnDeptEvent(this, e);
                    }
                    else
                    {
                        (func as ResultCallback)(new Bean.ReturnResult().ReturnResultOK(deptinfo));
                    }
                }
                else if (iq.Type == IqType.error)
                {
                    // Error replies go the same two ways, passing the IQ error code and tag name
                    // to a callback. Replies of other types are ignored.
                    if (func == null)
                    {
                        IMEventArgs e = new IMEventArgs(iq.Error, "error");
                        IMApplication.Instance().OnDeptEvent(this, e);
                    }
                    else
                    {
                        (func as ResultCallback)(new Bean.ReturnResult().ReturnResultError(iq.Error.Code.ToString(), iq.FirstChild.TagName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported through IMApplication's error event, not
                // through the callback.
                new Log.LogWrite("Debug", "SDKERR", ex.Message, ex.StackTrace);
                IMApplication.Instance().OnErrorEvent(this, new Bean.ReturnResult().ReturnResultError(ex.Message));
            }
        }

        /// <summary>
        /// Relays a createDept message to OnDeptAdd. With no subscriber, the message is dropped and
        /// an error result goes to IMApplication's error event instead.
        /// </summary>
        private void Add(Bean.MessageBean msgdata)
        {
            if (this.OnDeptAdd != null)
            {
                IMEventArgs e = new IMEventArgs(msgdata);
                this.OnDeptAdd(this, e);
            }
            else
            {

                Hashtable ret = new Bean.ReturnResult().ReturnResultError("接收到业务代码为adddept的消息，但未实现OnDeptAdd事件。");
                IMApplication.Instance().OnErrorEvent(this ,ret);
            }
        }

        /// <summary>
        /// Same pattern for removeDept, through OnDeptRemove.
        /// </summary>
        private void Remove(Bean.MessageBean msgdata)
        {
            if (this.OnDeptRemove != null)
            {
                IMEventArgs e = new IMEventArgs(msgdata);
                this.OnDeptRemove(this, e);
            }
            else
            {

                Hashtable ret = new Bean.ReturnResult().ReturnResultError("接收到业务代码为removedept的消息，但未实现OnDeptRemove事件。");
                IMApplication.Instance().OnErrorEvent(this, ret);
            }
        }

        /// <summary>
        /// Same pattern for editDept, through OnDeptRefresh.
        /// </summary>
        private void Refresh(Bean.MessageBean msgdata)
        {
            if (this.OnDeptRefresh != null)
            {
                IMEventArgs e = new IMEventArgs(msgdata);
                this.OnDeptRefresh(this, e);
            }
            else
            {

                Hashtable ret = new Bean.ReturnResult().ReturnResultError("接收到业务代码为refreshdept的消息，但未实现OnDeptRefresh事件。");
                IMApplication.Instance().OnErrorEvent(this, ret);
            }
        }

        /// <summary>
        /// Same pattern for dept_friend, through OnAutoFriend.
        /// </summary>
        private void autofriend(Bean.MessageBean msgdata)
        {
            if (this.OnAutoFriend != null)
            {
                IMEventArgs e = new IMEventArgs(msgdata);
                this.OnAutoFriend(this, e);
            }
            else
            {

                Hashtable ret = new Bean.ReturnResult().ReturnResultError("接收到业务代码为dept_friend的消息，但未实现OnAutoFriend事件。");
                IMApplication.Instance().OnErrorEvent(this, ret);
            }
        }
    }
}
