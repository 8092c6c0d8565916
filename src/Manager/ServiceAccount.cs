/*
 * Keeps a client-side view of subscribed service accounts and pushed apps. Each entry's JSON is
 * cached in the application cache under a prefixed id key, alongside a comma-joined list of ids.
 * Query and QueryAppList answer from the cache when the list key is non-empty; otherwise they
 * fetch over HTTP and refill both kinds of key, and GetInfo and GetAppInfo read single entries
 * with a fetch as fallback. Action routes server-pushed business codes to handlers that rewrite
 * the cache, delete stored history and raise IMApplication events. Results go to the callback when
 * one is given, otherwise through OnServiceAccountEvent tagged "query".
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Message;
using agsXMPP.protocol.client;
using System.Data;
using static dravaza.sdk.win.Client.IMConst;
using dravaza.sdk.win.util;
using dravaza.sdk.win.net;
using agsXMPP.protocol.iq.disco;
using Newtonsoft.Json.Linq;
using System.Text;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// 公众号管理
    /// </summary>
    public class ServiceAccount : IObjectManager
    {
        #region 值

        public event EventHandler OnRefresh;
        /// <summary>
        /// Raised by change for the "microcount-change" code; when no handler is attached, an error
        /// event is raised on IMApplication instead.
        /// </summary>
        public event EventHandler OnModify;
        public event EventHandler OnRemove;

        private Hashtable staffCache = new Hashtable();
        private agsXMPP.XmppClientConnection XmppCon = IMSession.Instance().XmppConn;
        #endregion
        #region 方法

        /// <summary>
        /// 构造函数
        /// </summary>
        public ServiceAccount() { }

        public void RegisterAction()
        {
            // Each code listed here has a matching case label in Action, and dispatch there is by
            // exact string comparison, so any spelling change must be made in both places.
            BusinessAction.Register(new string[]
            {
                "microaccount_refresh",
                "microcount-change",
                "microaccount_delete",
                "message_revoke",
                "mm-textpicturemsg",
                "mm-textmsg",
                "mm-picturemsg",
                "app_modify",
                "app_subscibe",
                "app_unsubscibe"
            }, "ServiceAccount");
        }

        /// <summary>
        /// Returns the app list from the cache when possible and otherwise from the server; a null
        /// func means the result is raised as an event instead of returned to a caller.
        /// </summary>
        public void QueryAppList(ResultCallback func)
        {
            IMApplication _imapp = IMApplication.Instance();
            string K_CACHE_KEY = "appaccount_list";
            string K_CACHE_PRE = "appaccount_";
            // A non-empty list key such as "a1,a2" means the cache is treated as complete, and
            // details are read from "appaccount_a1" and "appaccount_a2".
            string value = _imapp.Cache.get(K_CACHE_KEY);
            if (!string.IsNullOrEmpty(value))
            {
                Hashtable ret2 = new Hashtable();
                ArrayList list2 = new ArrayList();
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id2 in ids)
                {
                    value = _imapp.Cache.get(K_CACHE_PRE + id2);
                    // Ids whose detail entry is missing are skipped, so the returned list can be
                    // shorter than the id list.
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    // Cached entries come back as Hashtables, while the network path below hands
                    // out the server's JArray of JObjects, so consumers see different element
                    // types depending on the path.
                    list2.Add(JsonConvert.DeserializeObject(value, typeof(Hashtable)));

                }
                // The cached result holds only a "list" key and no "returncode", unlike the table
                // parsed from the server.
                ret2.Add("list", list2);
                if (func == null)
                {
                    IMEventArgs myeve = new IMEventArgs(ret2, "query");
                    IMApplication.Instance().OnServiceAccountEvent(this, myeve);
                }
                else
                {
                    func(ret2);
                }
                // Returning here keeps a cache hit from also issuing the HTTP request.
                return;
            }

            string param = "{\"clienttype\":\"pc\"}";
            string result = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.pushAppList + param, Encoding.UTF8, true, "");


            Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
            // The cache is written only on a success code with a non-empty list; otherwise the
            // list key stays empty and the next call fetches again.
            if (ret["returncode"].Equals(IMConst.RESULT_OK))
            {
                JArray listob = ret["list"] as JArray;
                if (listob != null && listob.Count > 0)
                {
                    string[] objids = new string[listob.Count];
                    int i = 0;
                    foreach (JObject j in listob)
                    {
                        // The appid becomes both the list entry and the detail key suffix, e.g.
                        // appid "a7" is stored under "appaccount_a7".
                        objids[i++] = j["appid"].ToString();
                        string key = K_CACHE_PRE + j["appid"];
                        _imapp.Cache.update(key, JsonConvert.SerializeObject(j));
                    }
                    // The id list is written after all detail entries, so a later cache hit can
                    // find every listed detail.
                    _imapp.Cache.update(K_CACHE_KEY, string.Join(",", objids));
                }
            }
            // The parsed server table is delivered as-is whatever its returncode, so callers must
            // check it themselves.
            if (func == null)
            {
                IMEventArgs myeve = new IMEventArgs(ret, "query");
                IMApplication.Instance().OnServiceAccountEvent(this, myeve);
            }
            else
            {
                func(ret);
            }
        }
        /// <summary>
        /// Handles "app_modify" and "app_subscibe": merges the pushed app into the cached id list
        /// and replaces its cached detail, then raises the force-update event.
        /// </summary>
        public void UpdateAppInfo(string code, MessageBean msgdata)
        {
            Hashtable bean = msgdata.GetBean()["content"] as Hashtable;
            Hashtable content = bean["data"] as Hashtable;
            string appid = Util.ObjectToString(content["appid"]);
            IMApplication _imapp = IMApplication.Instance();

            //判断应用是否重复，不重复则扔进内存（应用列表）
            string K_CACHE_KEY = "appaccount_list";
            string value = _imapp.Cache.get(K_CACHE_KEY);
            // With no list yet, the pushed appid alone starts the list.
            if (string.IsNullOrEmpty(value))
            {
                _imapp.Cache.update(K_CACHE_KEY, appid);
            }
            else
            {
                // Appends only when absent: with list "a1,a2", appid "a2" leaves it unchanged,
                // while "a3" yields "a1,a2,a3".
                if (Array.IndexOf<string>(value.Split(new char[] { ',' }), appid) == -1)
                {
                    // 添加不重复添加
                    _imapp.Cache.update(K_CACHE_KEY, value + "," + appid);
                }
            }

            //判断应用是否重复加入，不重复添加到缓存（应用详情）
            string K_CACHE_PRE = "appaccount_";
            K_CACHE_KEY = K_CACHE_PRE + appid;
            value = _imapp.Cache.get(K_CACHE_KEY);
            // The detail is overwritten whether or not it existed, which is how a modify replaces
            // stale data.
            _imapp.Cache.update(K_CACHE_KEY, JsonConvert.SerializeObject(bean["data"]));

            _imapp.OnServiceNoForceUpdateMessage(this, new IMEventArgs(msgdata));

        }
        /// <summary>
        /// Handles "app_unsubscibe": drops the app's detail and its id from the cached list, then
        /// raises the force-update event.
        /// </summary>
        public void DeleteApp(string code, MessageBean msgdata)
        {
            IMApplication _imapp = IMApplication.Instance();
            string K_CACHE_KEY = "appaccount_list";
            string K_CACHE_PRE = "appaccount_";
            
            //内存中删除应用列表
            string value = _imapp.Cache.get(K_CACHE_KEY);
            // When no list is cached, nothing is removed, but the event below is still raised.
            if (!string.IsNullOrEmpty(value))
            {
                Hashtable bean = msgdata.GetBean()["content"] as Hashtable;
                Hashtable content = bean["data"] as Hashtable;
                string appid = Util.ObjectToString(content["appid"]);
                //内存中删除应用详情
                _imapp.Cache.remove(K_CACHE_PRE + appid);
                // Rebuilds the list without the appid: "a1,a2,a3" minus "a2" gives "a1,a3". Empty
                // pieces are dropped, and removing the only id leaves "", which makes the next
                // QueryAppList fetch from the server.
                value = string.Join(",", Array.FindAll(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), id => !id.Equals(appid)));
                _imapp.Cache.update(K_CACHE_KEY, value);
            }
            _imapp.OnServiceNoForceUpdateMessage(this, new IMEventArgs(msgdata));
        }
        /// <summary>
        /// Same flow as QueryAppList, but for followed service accounts: keyed by "jid" under the
        /// "serviceaccount_" prefix and fetched from microAppAttend with no extra parameter.
        /// </summary>
        public void Query(ResultCallback func)
        {
            IMApplication _imapp = IMApplication.Instance();
            string K_CACHE_KEY = "serviceaccount_list";
            string K_CACHE_PRE = "serviceaccount_";
            string value = _imapp.Cache.get(K_CACHE_KEY);
            if (!string.IsNullOrEmpty(value))
            {
                Hashtable ret2 = new Hashtable();
                ArrayList list2 = new ArrayList();
                // Ids are split without dropping empty pieces, so an empty id just looks up
                // "serviceaccount_" and is skipped if absent.
                string[] ids = value.Split(new char[] { ',' });
                foreach (string id2 in ids)
                {
                    value = _imapp.Cache.get(K_CACHE_PRE + id2);
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    list2.Add(JsonConvert.DeserializeObject(value, typeof(Hashtable)));

                }
                ret2.Add("list", list2);
                if (func == null)
                {
                    IMEventArgs myeve = new IMEventArgs(ret2, "query");
                    IMApplication.Instance().OnServiceAccountEvent(this, myeve);
                }
                else
                {
                    func(ret2);
                }
                return;
            }

            Web web = new Web();
            string result = web.GetHttpResult(Util.GetFullUrl() + ServiceInterface.microAppAttend, Encoding.UTF8, true, "");


            Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
            if (ret["returncode"].Equals(IMConst.RESULT_OK))
            {
                JArray listob = ret["list"] as JArray;
                if (listob != null && listob.Count > 0)
                {
                    string[] objids = new string[listob.Count];
                    int i = 0;
                    foreach (JObject j in listob)
                    {
                        // The account's jid is both the list entry and the detail key suffix.
                        objids[i++] = j["jid"].ToString();
                        string key = K_CACHE_PRE + j["jid"];
                        _imapp.Cache.update(key, JsonConvert.SerializeObject(j));
                    }
                    _imapp.Cache.update(K_CACHE_KEY, string.Join(",", objids));
                }
            }
            if (func == null)
            {
                IMEventArgs myeve = new IMEventArgs(ret, "query");
                IMApplication.Instance().OnServiceAccountEvent(this, myeve);
            }
            else
            {
                func(ret);
            }
        }
        /// <summary>
        /// Convenience overload that searches with an empty term.
        /// </summary>
        public void QuereyMessage(string serviceno, string pagenumber, ResultCallback func)
        {
            QuereyMessage("", serviceno, pagenumber, func);
        }
        public void QuereyMessage(string search, string serviceno, string pagenumber, ResultCallback func)
        {
            Web web = new Web();
            // The search term is URI-escaped and sent as form data with the account and page
            // index; the server's reply is not cached.
            string result = web.GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryMsgMicroApp, Encoding.UTF8, true, "microaccount=" + serviceno + "&pageindex=" + pagenumber + "&search=" + Uri.EscapeDataString(search ?? ""));
            Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
            // The parsed reply is delivered unchanged, with no returncode check.
            if (func == null)
            {
                IMEventArgs myeve = new IMEventArgs(ret, "query");
                IMApplication.Instance().OnServiceAccountEvent(this, myeve);
            }
            else
            {
                func(ret);
            }
        }
        public void QuereyBusinessMessage(string appid, string pagenumber, ResultCallback func)
        {
            QuereyBusinessMessage("", appid, pagenumber, func);
        }
        /// <summary>
        /// Reads an app's business messages from the local message store, adding the sender's name,
        /// photo and send time to each. search must be non-null, since Equals is called on it, and
        /// pagenumber must parse as an integer.
        /// </summary>
        public void QuereyBusinessMessage(string search, string appid, string pagenumber, ResultCallback func)
        {
            IMApplication _imapp = IMApplication.Instance();
            // "broadcast" is a reserved appid that is served from broadcast history instead.
            if (appid.Equals("broadcast"))
            {
                QuereyBroadcastMessage(search, pagenumber, func);
                return;
            }

            string msgtype = "";
            string account = appid;
            string fromid = IMSession.Instance().XmppConn.MyJID.User;
            string content = "";
            // A date one year before now, as "yyyy-MM-dd", is passed as the message date of the
            // query bean.
            string dateline = DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd");
            MessageBean msgData = new MessageBean(msgtype, account, fromid, content, dateline, IMConst.IM_MESSAGE_TYPE.business_message, search);

            //读取消息历史
            DataTable dt = _imapp.MDM.getMsg(msgData, int.Parse(pagenumber), (!search.Equals("") ? 10000 : 10), true);
            List<Hashtable> msgdatas = new List<Hashtable>();
            Staff staff = new Staff();
            Hashtable staffmp = new Hashtable();
            StaffBean st = null;
            foreach (DataRow row in dt.Rows)
            {
                Hashtable msg = new Hashtable();
                string msgdata = row["content"].ToString();
                st = null;
                msg = (Hashtable)JsonConvert.DeserializeObject(msgdata, typeof(Hashtable));
                msg.Add("name", "");
                // The sender is the "from" field of the stored message JSON when present,
                // otherwise the row's account column.
                string key = msg.ContainsKey("from") ? msg["from"].ToString() : Util.ObjectToString(row["account"]);
                // staffmp memoizes staff lookups per sender for this call only; null results are
                // stored too, so a failed lookup is not repeated for later rows.
                if (!staffmp.ContainsKey(key))
                {
                    Hashtable res = staff.GetInfo(key);
                    // Only a successful reply yields a StaffBean; anything else leaves st null and
                    // the message keeps an empty "name".
                    if (res != null && res["returncode"].Equals(IMConst.RESULT_OK))
                    {
                        st = res["data"] as StaffBean;
                    }
                    staffmp.Add(key, st);
                }
                else
                {
                    st = (StaffBean)staffmp[key];
                }

                if (st != null)
                {
                    msg["name"] = st.Name;
                    msg.Add("sendname", st.Name);
                    // An empty photo falls back to the default image path.
                    msg.Add("logo", st.Photo.Equals("") ? "images/user-photo.png" : st.Photo);
                }

                // Joins the date column and the time column into one "yyyy-MM-dd HH:mm:ss" string;
                // both must parse with DateTime.Parse or the whole query throws.
                msg.Add("sendtime", DateTime.Parse(row["sendedate"].ToString()).ToString("yyyy-MM-dd") + " " + DateTime.Parse(row["sendertime"].ToString()).ToString("HH:mm:ss"));
                msgdatas.Add(msg);
            }
            if (func == null)
            {
                // The rows are wrapped by ReturnResultOK, so this path does carry a success result
                // around the message list.
                IMEventArgs myeve = new IMEventArgs(new ReturnResult().ReturnResultOK(msgdatas), "query");
                IMApplication.Instance().OnServiceAccountEvent(this, myeve);
            }
            else
            {
                func(new ReturnResult().ReturnResultOK(msgdatas));
            }
        }
        public void QuereyBroadcastMessage(string pagenumber, ResultCallback func)
        {
            QuereyBroadcastMessage("", pagenumber, func);
        }
        /// <summary>
        /// Same flow as the business query, but for broadcast history: both account and sender are
        /// the user part of the current XMPP JID.
        /// </summary>
        public void QuereyBroadcastMessage(string search, string pagenumber, ResultCallback func)
        {
            IMApplication _imapp = IMApplication.Instance();

            string msgtype = "";
            string account = IMSession.Instance().XmppConn.MyJID.User;
            string fromid = IMSession.Instance().XmppConn.MyJID.User;
            string content = "";
            string dateline = DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd");
            MessageBean msgData = new MessageBean(msgtype, account, fromid, content, dateline, IMConst.IM_MESSAGE_TYPE.broadcast, search);

            //读取消息历史
            DataTable dt = _imapp.MDM.getMsg(msgData, int.Parse(pagenumber), (!search.Equals("") ? 10000 : 10), true);
            List<Hashtable> msgdatas = new List<Hashtable>();
            Staff staff = new Staff();
            Hashtable staffmp = new Hashtable();
            StaffBean st = null;
            foreach (DataRow row in dt.Rows)
            {
                Hashtable msg = new Hashtable();
                string msgdata = row["content"].ToString();
                msg = (Hashtable)JsonConvert.DeserializeObject(msgdata, typeof(Hashtable));
                msg.Add("name", "");
                // The sender key is always the row's account column; the message's own "from"
                // field is not consulted here.
                string key = row["account"].ToString();
                if (!staffmp.ContainsKey(key))
                {
                    Hashtable res = staff.GetInfo(key);
                    // Unlike the business query, the returncode is not checked, and res must be
                    // non-null; the as cast yields null for anything that is not a StaffBean.
                    st = res["data"] as StaffBean;
                    staffmp.Add(key, st);
                }
                else
                {
                    st = (StaffBean)staffmp[key];
                }

                if (st != null)
                {
                    msg["name"] = st.Name;
                    msg.Add("sendname", st.Name);
                    msg.Add("logo", st.Photo.Equals("") ? "images/user-photo.png" : st.Photo);
                }

                msg.Add("sendtime", DateTime.Parse(row["sendedate"].ToString()).ToString("yyyy-MM-dd") + " " + DateTime.Parse(row["sendertime"].ToString()).ToString("HH:mm:ss"));
                msgdatas.Add(msg);
            }
            if (func == null)
            {
                IMEventArgs myeve = new IMEventArgs(new ReturnResult().ReturnResultOK(msgdatas), "query");
                IMApplication.Instance().OnServiceAccountEvent(this, myeve);
            }
            else
            {
                func(new ReturnResult().ReturnResultOK(msgdatas));
            }
        }

        /// <summary>
        /// 查询公众号的最新消息，包括应用公众号
        /// </summary>
        public void QueryLastMessage(string limit, ResultCallback func)
        {
            IMApplication _imapp = IMApplication.Instance();
            JArray list = null;
            // "serviceaccount_maxid" is a cursor of the last seen message id, starting at "0" when
            // nothing is cached.
            string msgid = _imapp.Cache.get("serviceaccount_maxid");
            if (string.IsNullOrEmpty(msgid)) msgid = "0";
            // The cursor and limit are appended to the endpoint as query-string pairs, so each
            // call asks only for messages after the stored id.
            string result = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryLastMsgMicroApp + "&lastmsgid=" + msgid + "&limit=" + limit);

            Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
            if (ret["returncode"].Equals(IMConst.RESULT_OK))
            {
                list = ret["data"] as JArray;
                if (list != null && list.Count > 0)
                {
                    // The first entry's msgid becomes the new cursor, so the next call sends it as
                    // lastmsgid.
                    JToken ja = list[0];
                    ja = ja["data"];
                    // Entries with an "item" array take the msgid of its first element; otherwise
                    // the "headitem" object supplies it.
                    if (ja["item"] != null)
                    {
                        ja = (ja["item"] as JArray)[0];
                    }
                    else
                        ja = ja["headitem"];
                    string mid = ja["msgid"].ToString();
                    _imapp.Cache.update("serviceaccount_maxid", mid);
                }
            }
            // Unlike the other queries, a null callback raises no event. The result wraps the
            // list, which stays null when the reply was not a success.
            if (func != null)
            {
                func(new ReturnResult().ReturnResultOK(list));
            }
        }

        #endregion
        /// <summary>
        /// Returns one cached service account, refilling the cache from the server once on a miss,
        /// or null if the account is still absent.
        /// </summary>
        public Hashtable GetInfo(string servicejid)
        {
            IMApplication app = IMApplication.Instance();
            string value = app.Cache.get("serviceaccount_" + servicejid);
            if (string.IsNullOrEmpty(value))
            {
                // Removing the list key forces Query to skip its cache path and refetch. Because
                // func is null, that refetch also raises OnServiceAccountEvent.
                app.Cache.remove("serviceaccount_list");
                this.Query(null);
                value = app.Cache.get("serviceaccount_" + servicejid);
                if (string.IsNullOrEmpty(value))
                    return null;
            }
            return (Hashtable)JsonConvert.DeserializeObject(value, typeof(Hashtable));
        }
        /// <summary>
        /// Returns one app's detail from the cache, or fetches it from pushAppInfo and caches it;
        /// null when the reply is not a success or has no data.
        /// </summary>
        public Hashtable GetAppInfo(string appid)
        {
            IMApplication app = IMApplication.Instance();
            string value = app.Cache.get("appaccount_" + appid);
            if (string.IsNullOrEmpty(value))
            {
                string result = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.pushAppInfo, Encoding.UTF8, true, "params={\"pushappid\":\""+appid+"\"}");
                Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
                if (ret["returncode"].Equals(IMConst.RESULT_OK))
                {
                    JObject rows = ret["data"] as JObject;
                    if (rows == null || rows.Count == 0) return null;
                    // The cache key uses the appid from the response rather than the requested
                    // one, and the id list is not updated here.
                    string key = "appaccount_" + Util.ObjectToString(rows["appid"]);
                    string v = JsonConvert.SerializeObject(rows);
                    app.Cache.update(key, v);
                    // Going through the serialized string gives the same Hashtable shape as the
                    // cache-hit path below.
                    return (Hashtable)JsonConvert.DeserializeObject(v, typeof(Hashtable));
                }
                else
                    return null;
            }
            else
                return (Hashtable)JsonConvert.DeserializeObject(value, typeof(Hashtable));
        }
        /// <summary>
        /// Routes a registered business code to its handler; codes without a case are ignored.
        /// </summary>
        public void Action(string actioncode, MessageBean msgdata)
        {
            switch (actioncode)
            {
                case "microaccount_refresh":
                    refesh(actioncode, msgdata);
                    break;
                case "microcount-change":
                    change(actioncode, msgdata);
                    break;
                case "microaccount_delete":
                    delete(actioncode, msgdata);
                    break;
                // Modify and subscribe share one handler, since both amount to an upsert of the
                // app's cached data.
                case "app_modify":
                case "app_subscibe":
                    UpdateAppInfo(actioncode, msgdata);
                    break;
                case "app_unsubscibe":
                    DeleteApp(actioncode, msgdata);
                    break;
                case "message_revoke":
                    revokemsg(actioncode, msgdata);
                    break;
                case "mm-textpicturemsg":
                    textpicturemsg(actioncode, msgdata);
                    break;
                case "mm-picturemsg":
                    picturemsg(actioncode, msgdata);
                    break;
                case "mm-textmsg":
                    textmsg(actioncode, msgdata);
                    break;
            }



        }

        /// <summary>
        /// Handles "microaccount_refresh": clears every cached account detail listed under the list
        /// key, then refetches the list and details from the server.
        /// </summary>
        private void refesh(string code, MessageBean msgdata)
        {
            IMApplication _imapp = IMApplication.Instance();
            string K_CACHE_KEY = "serviceaccount_list";
            //公众号更新 刷新之前，先将存量删除
            string value = _imapp.Cache.get(K_CACHE_KEY);
            // Old details are removed first, so accounts the server no longer returns do not
            // linger under their keys.
            string[] oldids = value.Split(new char[] { ',' });
            foreach (string jid in oldids)
            {
                _imapp.Cache.remove("serviceaccount_" + jid);
            }

            //重新拉取公众号列表
            Web web = new Web();
            string result = web.GetHttpResult(Util.GetFullUrl() + ServiceInterface.microAppAttend, Encoding.UTF8, true, "");
            Hashtable ret = (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
            if (ret["returncode"].Equals(IMConst.RESULT_OK))
            {
                JArray listob = ret["list"] as JArray;
                if (listob != null && listob.Count > 0)
                {
                    string[] jids = new string[listob.Count];
                    int i = 0;
                    foreach (JToken jo1 in listob)
                    {
                        JObject j = (JObject)jo1;
                        jids[i++] = j["jid"].ToString();
                        string key = "serviceaccount_" + j["jid"];
                        _imapp.Cache.update(key, JsonConvert.SerializeObject(j));
                    }
                    // The new id list overwrites the old one only when the server returned at
                    // least one account.
                    _imapp.Cache.update(K_CACHE_KEY, string.Join(",", jids));
                }
            }
            // The force-update event is raised whether or not the refetch succeeded.
            IMApplication.Instance().OnServiceNoForceUpdateMessage(this, new IMEventArgs(msgdata));
        }
        private void change(string code, MessageBean msgdata)
        {
            if (OnModify != null)
            {
                IMEventArgs myeve = new IMEventArgs(msgdata);
                OnModify(this, myeve);
            }
            else
            {
                // The error table carries the action code, so a missing OnModify handler shows up
                // as an error event rather than going silent.
                Hashtable table = new ReturnResult().ReturnResultError(@"接收到业务代码为" + code + "的消息，但未实现OnModify事件。");
                IMApplication.Instance().OnErrorEvent(this, table);
            }
        }
        private void delete(string code, MessageBean msgdata)
        {
            Hashtable bean = msgdata.GetBean()["content"] as Hashtable;
            // The pushed data is read as a JObject here, while the app handlers read it as a
            // Hashtable.
            JObject content = bean["data"] as JObject;
            string jid = Util.ObjectToString(content["microaccount"]);
            IMApplication _imapp = IMApplication.Instance();
            string K_CACHE_KEY = "serviceaccount_list";
            string value = _imapp.Cache.get(K_CACHE_KEY);
            string[] jids = value.Split(new char[] { ',' });
            string values = "";
            // Rebuilds the id list without the deleted jid, removing its cached detail and its
            // stored message history when it is found.
            foreach (string id in jids)
            {
                if (id.Equals(jid))
                {
                    //内存中删除
                    _imapp.Cache.remove("serviceaccount_" + jid);
                    //历史消息中删除
                    MessageBean msgbean = new MessageBean("", "", jid, "", "", IM_MESSAGE_TYPE.serviceaccount, "");
                    _imapp.MDM.delete(msgbean);
                }
                else
                    values = values + "," + id;
            }
            // Each kept id was prefixed with a comma, so the first character is dropped: ",s1,s3"
            // becomes "s1,s3", and removing the only id leaves "".
            _imapp.Cache.update(K_CACHE_KEY, values.Length > 0 ? values.Substring(1) : "");

            _imapp.OnServiceNoDeleteMessage(this, new IMEventArgs(msgdata));
        }
        /// <summary>
        /// Handles "message_revoke": deletes the message by id from the local store and raises the
        /// revoke event; with no data object, it returns before raising anything.
        /// </summary>
        private void revokemsg(string code, MessageBean msgdata)
        {
            Hashtable bean = msgdata.GetBean()["content"] as Hashtable;
            JObject content = bean["data"] as JObject;
            if (content == null)
                return;
            string msgid = Util.ObjectToString(content["msgid"]);
            // Here the msgid fills the first position of the bean, which identifies a single
            // message to delete.
            MessageBean msg = new MessageBean(msgid, "", "", "", "", IM_MESSAGE_TYPE.serviceaccount, "");
            IMApplication.Instance().MDM.delete(msg);
            IMApplication.Instance().OnServiceNoRevokeMessage(this, new IMEventArgs(msgdata));
        }
        /// <summary>
        /// Pushed text-and-picture, picture and text messages are only relayed as their own
        /// IMApplication events, with no caching here.
        /// </summary>
        private void textpicturemsg(string code, MessageBean msgdata)
        {
            IMApplication.Instance().OnServiceNoReceiveTextPictureMsg(this, new IMEventArgs(msgdata));
        }
        private void picturemsg(string code, MessageBean msgdata)
        {
            IMApplication.Instance().OnServiceNoReceivePictureMsg(this, new IMEventArgs(msgdata));
        }
        private void textmsg(string code, MessageBean msgdata)
        {
            IMApplication.Instance().OnServiceNoReceiveTextMsg(this, new IMEventArgs(msgdata));
        }
        /// <summary>
        /// Fetches one message's detail by appending msgid to the endpoint and returns the parsed
        /// reply without caching it.
        /// </summary>
        public Hashtable getMessageDetail(string msgid)
        {
            string result = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryMicDetailMsg + msgid, Encoding.UTF8, true, "");
            return (Hashtable)JsonConvert.DeserializeObject(result, typeof(Hashtable));
        }
    }
}
