/*
 * Manages the user's contact roster over the XMPP connection, and keeps a copy in the application
 * cache. OnGetRoster keeps only contacts with a both-way subscription. It stores each one as JSON
 * under "roster_" plus its jid, and stores the comma-joined jids under "roster_list". Query reads
 * that cache when the list is non-empty and otherwise asks the server through the same handler.
 * Friend and friend-group operations send IQs whose handlers report either to the ResultCallback
 * passed in or, when that is null, to application-wide events. GetLocalChatList builds display
 * rows for the recent-chat list, and Action routes incoming roster message codes to application
 * events.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.util;

using System.Text.RegularExpressions;
using agsXMPP.protocol.iq.roster;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.org;
using System.Threading;
using Newtonsoft.Json;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.Client;
using System.Text;

using Newtonsoft.Json.Linq;
using IMSession = dravaza.sdk.win.Client.IMSession;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// Xmpp Service 通讯录接口
    /// </summary>
    public class Roster : IObjectManager
    {
        /// <summary>
        /// Read once, when the Roster is constructed. Every IQ below is sent through this stored
        /// reference, so it holds whatever connection the session exposed at that moment.
        /// </summary>
        XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        #region IObjectManager接口（业务方法）
        /// <summary>
        /// 获取好友分组事件
        /// </summary>
        public static event EventHandler OnGetFriendGroup;

        /// <summary>
        /// 注册业务指令集
        /// </summary>
        public void RegisterAction()
        {
            // These four codes are the same ones Action switches on. A code added here needs a
            // matching case there, or Action ignores it.
            BusinessAction.Register(new string[] { "request", 
                                              "agree", 
                                              "reject", 
                                              "delete" }, "Roster");
        }

        /// <summary>
        /// 业务信息处理
        /// </summary>
        /// <param name="actioncode">指令动作Code</param>
        /// <param name="msgdata">消息Message</param>
        public void Action(string actioncode, MessageBean msgdata)
        {
            // An unknown code matches no case, and the method returns without doing anything.
            switch (actioncode)
            {
                case "request":
                    request(actioncode, msgdata);
                    break;
                case "agree":
                    agree(actioncode, msgdata);
                    break;
                case "reject":
                    reject(actioncode, msgdata);
                    break;
                case "delete":
                    delete(actioncode, msgdata);
                    break;
            }
        }

        #endregion

        #region 外部接口

        /// <summary>
        /// 获取本地消息列表
        /// </summary>
        public List<Hashtable> GetLocalChatList(){
                        IMApplication imapp = IMApplication.Instance();
            // The current user's id. Each row's bare account is compared with it to decide which
            // side of the conversation is the other party.
            String imUid = IMSession.Instance().IMUser;

            List<Hashtable> chatlist = new List<Hashtable>();
            // One row per conversation in the local store. The columns read below (account,
            // chatto, sendeDate, senderTime, content, msgtype, unreadcount, isatme) must exist.
            DataTable chatListTable = IMApplication.Instance().MDM.getRosterChatList();
                        
            // These helpers are created once and reused for the lookups of every row.
            Staff staff = new Staff();
            Group group = new Group();
            ServiceAccount sa = new ServiceAccount();

            string nickName = Util.ObjectToString(IMSession.Instance().UserInfo["nick_name"]);

            foreach (DataRow row in chatListTable.Rows)
            {
                // Any exception inside a row is logged by the catch below and skips only that row,
                // so one bad row does not empty the whole list.
                try
                {
                    Hashtable item = new Hashtable();
                    // Bare drops the resource part, so the comparison with imUid works whatever
                    // device sent the message.
                    string jid = new Jid(Util.ObjectToString(row["account"])).Bare;
                    string chatto = Util.ObjectToString(row["chatto"]);
                    item.Add("id", row["id"]);
                    // For an outgoing message the account is the current user, so the peer comes
                    // from chatto. With account "me@d/Win", imUid "me@d" and chatto "bob@d", from
                    // becomes "bob@d". For an incoming message it is the sender's bare jid.
                    item.Add("from", jid == imUid ? chatto : jid);
                    item.Add("to", chatto);
                    item.Add("resource", OnlineRosters.GetResource(jid));
                    
                    string senddate = row["sendeDate"].ToString();
                    // A date that cannot be parsed throws here, and the row is dropped by the
                    // outer catch.
                    DateTime dt = DateTime.Parse(senddate);
                    item.Add("senddate", senddate);

                    string sendTime = row["senderTime"].ToString();
                    // Only the time is shown when the parsed date equals today's date. Otherwise
                    // the month-day goes in front, giving "MM-dd HH:mm".
                    item.Add("sendtime", (dt != DateTime.Now.Date ? dt.ToString("MM-dd") + " " : "") + DateTime.Parse(sendTime).ToString("HH:mm"));

                    string content = Util.ObjectToString(row["content"]);
                    
                    // The raw content is stored first. The branches below overwrite it with a
                    // readable summary when they recognise the format.
                    item.Add("content", row["content"].ToString());
                    // A row with empty content is skipped entirely, even though fields were
                    // already put into the item.
                    if (string.IsNullOrEmpty(content))
                        continue;

                    // Content starting with "{" is treated as JSON or a local-file marker. The
                    // prefixes "{[", "{(" and "{#" are excluded and are handled by
                    // GetSummryFromMsg in the else branch.
                    if (content.Substring(0,1).Equals("{") && !content.StartsWith("{[") && !content.StartsWith("{(") && !content.StartsWith("{#")) 
                    {
                        // If parsing or lookups fail inside this block, the exception is swallowed
                        // and the row keeps its raw content.
                        try
                        {
                            if (content.StartsWith("{file://")) { //本地文件
                                string filename = content.Replace("{file://", "").Replace("}", "");
                                bool bln = FileHelper.Instance.IsFolder(filename);
                                filename = bln ? FileHelper.Instance.GetZipFolderName(filename) : new FileInfo(filename).Name ;
                                item["content"] = bln ? "[文件夹:" + filename + "]" : "[文件:" + filename + "]";
                            }
                            else
                            {
                                // Each backslash is doubled before parsing, so a single backslash,
                                // as in a Windows path, is read as a literal character and not as
                                // an escape.
                                Hashtable table = (Hashtable)JsonConvert.DeserializeObject(content.Replace("\\", "\\\\"), typeof(Hashtable));
                                // Only JSON that carries a "code" key is rewritten. Any other JSON
                                // keeps its raw text.
                                if (table != null && table.ContainsKey("code"))
                                {
                                    // A notice is shown as "nickname:summary". A noticeinfo value
                                    // that is not a JSON object skips the row through the
                                    // continue.
                                    if (table.ContainsKey("noticeinfo"))
                                    {
                                        JObject notice = table["noticeinfo"] as JObject;
                                        if (notice == null)
                                            continue;

                                        string strsummry = Util.ObjectToString(notice["summary"]);
                                        item["content"] = Util.ObjectToString(notice["nickname"]) + ":" + strsummry;

                                        if (!Util.ObjectToString(notice["msgicon"]).Equals(""))
                                        {
                                            // A logo set here takes priority, because the msgtype
                                            // branches below add a logo only when none is present.
                                            item.Add("logo", Util.ObjectToString(notice["msgicon"]));
                                        }
                                        
                                    }
                                    else if (table["code"].Equals("message_file"))
                                    {
                                        // A summary of exactly "[文件]" means the name is built from
                                        // data.name and data.file_ext. For example, "report" and
                                        // "pdf" give "report.pdf".
                                        string fileName = Util.ObjectToString(table["summary"]);
                                        if (fileName.Equals("[文件]"))
                                        {
                                            JObject data = table["data"] as JObject;
                                            fileName = data["name"].ToString() + "." + Util.ObjectToString(data["file_ext"]);
                                        }
                                        else
                                        {
                                            // Any other summary has one wrapping character
                                            // stripped from each end, so "[report.pdf]" becomes
                                            // "report.pdf".
                                            fileName = fileName.Substring(1);
                                            fileName = fileName.Substring(0, fileName.Length - 1);
                                        }
                                        bool bln = FileHelper.Instance.IsFolder(fileName);
                                        fileName = bln ? FileHelper.Instance.GetZipFolderName(fileName) : new FileInfo(fileName).Name ;
                                        item["content"] = bln ? "[文件夹:" + fileName + "]" : "[文件:" + fileName + "]";
                                    }
                                    else if (table["code"].Equals("broadcast"))
                                    {
                                        // For a broadcast, the data field itself is the text that
                                        // gets displayed.
                                        item["content"] = Util.ObjectToString(table["data"]);
                                    }                                    
                                    else if(table.ContainsKey("summary"))
                                        item["content"] = Util.ObjectToString(table["summary"]);
                                }
                            }
                        }
                        catch (Exception e) 
                        { }
                    }
                    else
                    {
                        // Non-JSON rich content goes through GetSummryFromMsg. Plain text
                        // containing "/" is passed to Util.ReplacaeChatFace, and all other text
                        // stays as it is.
                        if (content.StartsWith("{[") || content.StartsWith("{(")  || content.StartsWith("{#"))
                        {
                            item["content"] = Util.GetSummryFromMsg(content);
                        }
                        else if (content.Contains("/"))
                            item["content"] = Util.ReplacaeChatFace(content);
                    }

                    item.Add("msgtype", row["msgtype"]);

                    item.Add("unreadcount", row["unreadcount"]);

                    // For a one-to-one chat, the name comes from a staff lookup on the peer in
                    // "from". When that lookup is not OK, no name or sendname is added.
                    if (row["msgtype"].Equals("chat"))
                    {
                        Hashtable resultInfo = staff.GetInfo(item["from"].ToString()); 
                        if (resultInfo["returncode"].ToString().Equals(IMConst.RESULT_OK))
                        {
                            string name = (resultInfo["data"] as StaffBean).Name;
                            item.Add("name", name);
                            item.Add("sendname", name);
                        }

                        if (!item.ContainsKey("logo"))
                            item.Add("logo", staff.GetUserPhotoUrl(jid));

                    }
                    else if (row["msgtype"].Equals("serviceaccount"))
                    {
                        // GetInfo may return null here. In that case name and logo fall back to
                        // empty strings, and sendname copies the name.
                        Hashtable appInfo = sa.GetInfo(jid);
                        item.Add("name", appInfo != null ? Util.ObjectToString(appInfo["name"]) : "");
                        item.Add("sendname", item["name"]);
                        if (!item.ContainsKey("logo"))
                            item.Add("logo", appInfo != null ? Util.ParseRequestUrl(Util.ObjectToString(appInfo["logo_path_big"])) : "");
                    }
                    else if (row["msgtype"].Equals("groupchat"))
                    {
                        // The group is looked up by chatto, the conversation target. Its data may
                        // arrive either as a GroupBean or as a plain Hashtable with groupname and
                        // logo keys.
                        Hashtable groupInfo = group.GetInfo(chatto);
                        if (groupInfo["returncode"].ToString().Equals(IMConst.RESULT_OK))
                        {
                            GroupBean groupData = groupInfo["data"] as GroupBean;
                            if (groupData != null)
                            {
                                string groupname = groupData.GroupName;
                                item.Add("name", groupname);

                                if (!item.ContainsKey("logo"))
                                    item.Add("logo", groupData.GroupLogo);
                            }
                            else if (groupInfo["data"] != null)
                            {
                                Hashtable groupData2 = groupInfo["data"] as Hashtable;
                                item.Add("name", Util.ObjectToString(groupData2["groupname"]));
                                item.Add("logo", Util.ObjectToString(groupData2["logo"]));
                            }
                        }

                        // The sender shown for a group row is the staff name of the message's
                        // account, not of the group.
                        Hashtable staffInfo = staff.GetInfo(jid);
                        if (staffInfo["returncode"].ToString().Equals(IMConst.RESULT_OK))
                        {
                            StaffBean staffData = staffInfo["data"] as StaffBean;

                            string sendName = staffData.Name;

                            item.Add("sendname", sendName);
                        }

                        // When isatme is positive, a red marker in HTML is put in front of
                        // sendname. A value that is not numeric throws, and the outer catch drops
                        // the row.
                        if (int.Parse(row["isatme"].ToString()) > 0)
                        {
                            item["sendname"] = "<span class='chatatme' style='color:red'>[有人@我]</span>" + item["sendname"];
                        }

                    }
                    else if (row["msgtype"].Equals("business_message"))
                    {
                        // If no app record exists, the sender is treated as a staff member, and
                        // the staff name is used for both name and sendname.
                        Hashtable appInfo = sa.GetAppInfo(jid);
                        
                        if (appInfo == null)
                        {
                            appInfo = staff.GetInfo(jid);
                            string sendname = (appInfo["data"] as StaffBean).Name;
                            item.Add("name", sendname);
                            item.Add("sendname", sendname);
                        }
                        else
                        {
                            item.Add("name", appInfo != null ? Util.ObjectToString(appInfo["appname"]) : "");
                            item.Add("sendname", item["name"]);
                        }
                        if (!item.ContainsKey("logo"))
                            item.Add("logo", appInfo != null ? Util.ParseRequestUrl(Util.ObjectToString(appInfo["logo"])) : "");
                    }
                    else if (row["msgtype"].Equals("broadcast"))
                    {
                        // Every broadcast row gets the fixed label as its name and a fixed icon.
                        // Its from is forced to "broadcast". sendname is the staff name, or empty
                        // when the lookup is not OK.
                        Hashtable staffInfo = staff.GetInfo(jid);
                        string name =  staffInfo["returncode"].Equals(IMConst.RESULT_OK) ? (staffInfo["data"] as StaffBean).Name : "";
                        item.Add("name", "群发广播");
                        item.Add("sendname", name);
                        item.Add("logo","images/broadcast.png");
                        item["from"] = "broadcast";
                    }                        

                    // Rows whose msgtype matches none of the branches are still added, but only
                    // with the base fields and content.
                    chatlist.Add(item);
                }
                catch (Exception e)
                {
                    Util.PrintTime(e.ToString());
                    continue;
                }
   
            }
            // Rows come back in the order the table returned them. No sorting happens here.
            return chatlist;
        }

        /// <summary>
        /// 增加花名册到缓存处理
        /// </summary>
        /// <param name="jid">用户“账号@域“</param>
        /// <param name="jsonstr">用户数据</param>
        public void AppendRosterToCache(String jid, String jsonstr)
        {
            IMApplication imapp = IMApplication.Instance();
            // The cache holds the ids as one comma-separated string, and the data of each contact
            // under its own "roster_" key.
            string strlist = imapp.Cache.get("roster_list");

            // A jid that is already listed returns at once, so its stored JSON is not replaced
            // either.
            int o = Array.IndexOf(strlist.Split(','), jid);
            if (o > -1) return;
            // Appends with a comma, or starts the list when it is empty. For example, "a@d" plus
            // "b@d" gives "a@d,b@d".
            strlist = string.IsNullOrEmpty(strlist) ? jid : strlist + "," + jid;

            string key = "roster_" + jid;
            // The contact's JSON is written before the list, so an id is never listed without its
            // data having been stored.
            imapp.Cache.update(key, jsonstr);
            imapp.Cache.update("roster_list", strlist);
        }

        /// <summary>
        /// 从花名册缓存移除id
        /// </summary>
        /// <param name="jid">用户“账号@域“</param>
        public void RemoveRosterToCache(String jid)
        {
            IMApplication imapp = IMApplication.Instance();
            string strlist = imapp.Cache.get("roster_list");

            // A jid that is not listed returns without touching the cache.
            int o = Array.IndexOf(strlist.Split(','), jid);
            if (o == -1) return;

            // Every occurrence of the jid is filtered out. Removing "b@d" from "a@d,b@d,c@d"
            // leaves "a@d,c@d".
            strlist = string.Join(",", Array.FindAll(strlist.Split(','), id => id != jid));

            string key = "roster_" + jid;
            imapp.Cache.remove(key);
            imapp.Cache.update("roster_list", strlist);
        }

        /// <summary>
        /// 获取列表中的用户信息
        /// </summary>
        /// <param name="jid">用户“账号@域“</param>
        /// <returns></returns>
        public RosterBean GetRoster(String jid)
        {
            IMApplication imapp = IMApplication.Instance();

            // GetRosterIds turns a missing list into "". The method returns null when the jid is
            // not listed or its JSON is empty.
            string strlist = GetRosterIds();
            if (!String.IsNullOrEmpty(strlist))
            {
                string[] idList = strlist.Split(',');
                int o = Array.IndexOf(idList, jid);
                if (o > -1)
                {
                    string key = "roster_" + jid;
                    string jsonstr = imapp.Cache.get(key);
                    if (!String.IsNullOrEmpty(jsonstr))
                    {
                        RosterBean roster = (RosterBean)JsonConvert.DeserializeObject(jsonstr, typeof(RosterBean));
                        string resource = OnlineRosters.GetResource(jid);
                        // The live resource is normalised: any resource containing "Win" becomes
                        // just "Win". For example, "Win-pc1" gives "Win".
                        roster.Resource = resource.IndexOf("Win") > -1 ? "Win" : resource;
                        return roster;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 更新用户头像
        /// </summary>
        /// <param name="jid">用户“账号@域“</param>
        /// <param name="photoUrl"></param>
        public void UpdatePhoto(string jid, string photoUrl)
        {
            IMApplication imapp = IMApplication.Instance();
            // Only cached contacts are updated. The new photo is stored locally and nothing is
            // sent to the server.
            RosterBean rb = GetRoster(jid);
            if (rb != null)
            {
                string key = "roster_" + jid;
                rb.Photo = Util.ParseRequestUrl(photoUrl);
                // The whole bean is serialised back, including the Resource that GetRoster set.
                imapp.Cache.update(key, JsonConvert.SerializeObject(rb));
            }
        }

        /// <summary>
        /// 修改用户归属分组
        /// </summary>
        /// <param name="jid">用户Jid</param>
        /// <param name="gname">集合名称</param>
        public void UpdateRosterGroup(string jid, string gname)
        {
            IMApplication imapp = IMApplication.Instance();
            RosterBean rb = GetRoster(jid);
            if (rb != null)
            {
                string key = "roster_" + jid;
                // If the contact is already in that group, neither the server nor the cache is
                // touched.
                if (gname.Equals(rb.Group))
                    return;

                // The server update is sent first, and the cache is changed straight away without
                // waiting for a reply.
                XmppCon.RosterManager.UpdateRosterItem(new Jid(jid), rb.Name, gname);
                rb.Group = gname;

                imapp.Cache.update(key, JsonConvert.SerializeObject(rb));
            }
        }

        /// <summary>
        /// 是否是双向好友
        /// </summary>
        /// <param name="jid">用户Jid</param>
        /// <returns></returns>
        public bool IsBoth(string jid){
            // roster_list holds the contacts kept by OnGetRoster, which keeps only both-way
            // subscriptions, plus any jid added through AppendRosterToCache.
            string strlist = GetRosterIds();
            if (Array.IndexOf(strlist.Split(','), jid) > -1)
            {
                return true ;
            }

            return false ;
        }

        /// <summary>
        /// 获取本地用户Id集合
        /// </summary>
        /// <returns></returns>
        public string GetRosterIds() {
            IMApplication imapp = IMApplication.Instance();
            String strlist = imapp.Cache.get("roster_list");
            // A missing cache entry becomes an empty string, so callers can split the result
            // without a null check.
            return strlist == null ? "" : strlist;
        }
        
        /// <summary>
        /// 刷新通讯录 
        /// </summary>
        public void Refresh(ResultCallback func)
        {
            // Always asks the server and bypasses the cache. func travels as the IQ state and
            // reaches OnGetRoster as its data argument.
            RosterIq rosterIq = new RosterIq(IqType.get);
            XmppCon.IqGrabber.SendIq(rosterIq, new IqCB(OnGetRoster),func);
        }

        /// <summary>
        /// 查询本地缓存联系人（有缓存时调用，无缓存则同步服务器）
        /// </summary>
        /// <param name="func">回调方法</param>
        public void Query(ResultCallback func)
        {

            IMApplication imapp = IMApplication.Instance();
            string strlist = imapp.Cache.get("roster_list");
            // Cache hit: the list is rebuilt from the stored JSON with no network round trip.
            if (!String.IsNullOrEmpty(strlist))
            {

                List<RosterBean> rosterlist = new List<RosterBean>();
                string[] jids = strlist.Split(',');
                foreach (string jid in jids)
                {
                    // Empty ids, such as those left by a stray comma, are skipped.
                    if ("".Equals(jid)) { continue; }
                    string key = "roster_" + jid;

                    string jsonstr = imapp.Cache.get(key);
                    RosterBean roster = (RosterBean)JsonConvert.DeserializeObject(jsonstr, typeof(RosterBean));
                    // Spell, a default photo and the live resource are recomputed on every query,
                    // not taken from the cache.
                    roster.Spell = Util.GetSpellFirst(roster.Name);
                    roster.Photo = string.IsNullOrEmpty(roster.Photo) ? "images/user-photo.png" : Util.ParseRequestUrl(roster.Photo);
                    roster.Resource = OnlineRosters.GetResource(jid);

                    rosterlist.Add(roster);
                }
                // Contacts with an empty Spell sort first. The rest are ordered only by the
                // character code of Spell's first character, so "L…" comes before "Z…". Contacts
                // sharing a first character have no guaranteed order.
                rosterlist.Sort(delegate(RosterBean obj1, RosterBean obj2)
                {
                    int ret = 0;
                    if ((obj1 == null || obj1.Spell.Equals("")) && (obj2 == null || obj2.Spell.Equals(""))) return 0;
                    if (obj1 != null && (obj2 == null || obj2.Spell.Equals(""))) return 1;
                    if ((obj1 == null || obj1.Spell.Equals("")) && obj2 != null) return -1;

                    int o1 = char.Parse(obj1.Spell.Substring(0, 1));
                    int o2 = char.Parse(obj2.Spell.Substring(0, 1));
                    if (o1 > o2) ret = 1;
                    else if (o1 < o2) ret = -1;
                    return ret;
                });

                // With no callback, the sorted list goes out through the application roster event,
                // tagged "query".
                if (func == null)
                {
                    IMEventArgs imea = new IMEventArgs(rosterlist, "query");
                    imapp.OnRosterEvent(this, imea);
                }
                else
                {
                    func.Invoke(new ReturnResult().ReturnResultOK(rosterlist));
                }

            }
            else
            {
                // An empty or missing list triggers a server fetch, handled by the same
                // OnGetRoster that Refresh uses.
                RosterIq rosterIq = new RosterIq(IqType.get);
                XmppCon.IqGrabber.SendIq(rosterIq, new IqCB(OnGetRoster), func);
            }
        }
        /// <summary>
        /// 获取通讯录回调
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="iq">响应包</param>
        /// <param name="data">携带信息</param>
        private void OnGetRoster(object sender, IQ iq, object data)
        {
            IMApplication imapp = IMApplication.Instance();
            // A response that is not a result is ignored here. It reaches neither the callback nor
            // the roster event.
            if (iq.Type == IqType.result)
            {
                List<RosterBean> rosterlist = new List<RosterBean>();
                RosterItem[] items = (iq.Query as agsXMPP.protocol.iq.roster.Roster).GetRoster();

                StringBuilder strJids = new StringBuilder("");

                foreach (RosterItem item in items)
                {
                    // Only contacts with a both-way subscription are kept and cached. Pending or
                    // one-way entries are dropped.
                    if (!item.Subscription.Equals(SubscriptionType.both)) continue;

                    RosterBean roster = new RosterBean(item);
                    roster.Spell = Util.GetSpellFirst(roster.Name);
                    // A photo that is empty gets the default image. Any other photo is passed
                    // through ParseRequestUrl before being cached.
                    roster.Photo = string.IsNullOrEmpty(roster.Photo) ? "images/user-photo.png" : Util.ParseRequestUrl(roster.Photo);
                    rosterlist.Add(roster);

                    string key = "roster_" + roster.Jid;
                    imapp.Cache.update(key, JsonConvert.SerializeObject(roster));

                    // Each jid is written with a comma in front of it, and the first comma is
                    // removed below. ",a@d,b@d" becomes "a@d,b@d".
                    strJids.Append(",");
                    strJids.Append(roster.Jid);
                }

                if (strJids.Length > 0)
                {
                    imapp.Cache.update("roster_list", strJids.Remove(0, 1).ToString());
                }
                else imapp.Cache.update("roster_list", "");

                // Uses the same ordering as Query: empty Spell first, then the first character's
                // code only.
                rosterlist.Sort(delegate(RosterBean obj1, RosterBean obj2)
                {
                    int ret = 0;
                    if ((obj1 == null || obj1.Spell.Equals("")) && (obj2 == null || obj2.Spell.Equals(""))) return 0;
                    if (obj1 != null && (obj2 == null || obj2.Spell.Equals(""))) return 1;
                    if ((obj1 == null || obj1.Spell.Equals("")) && obj2 != null) return -1;


                    int o1 = char.Parse(obj1.Spell.Substring(0, 1));
                    int o2 = char.Parse(obj2.Spell.Substring(0, 1));
                    if (o1 > o2) ret = 1;
                    else if (o1 < o2) ret = -1;
                    return ret;
                });



                // data is the ResultCallback given to SendIq. When it is null, the list is
                // delivered through the application roster event.
                if (data == null)
                {
                    IMEventArgs imea = new IMEventArgs(rosterlist, "query");
                    imapp.OnRosterEvent(this, imea);
                }
                else
                {
                    (data as ResultCallback).Invoke(new ReturnResult().ReturnResultOK(rosterlist));
                }
            }
        }

    
        /// <summary>
        /// 添加好友
        /// </summary>
        /// <param name="to">对方帐号</param>
        public void AddFriend(Jid to,string desc,ResultCallback func)
        {
            // Sends the request with an empty group name.
            AddFriend(to, desc, "", func);
        }
        /// <summary>
        /// 添加好友
        /// </summary>
        /// <param name="to">对方帐号</param>
        public void AddFriend(Jid to,string desc, string groupname,ResultCallback func)
        {
            try
            {
                // The group name and the request description travel in the query, and the server's
                // reply is handled by OnFriendIQ.
                FriendAddIQ FWIQ = new FriendAddIQ(agsXMPP.protocol.client.IqType.set, to);
                FWIQ.Query.GroupName = groupname;
                FWIQ.Query.Authdesc = desc;

                XmppCon.IqGrabber.SendIq(FWIQ, new IqCB(OnFriendIQ), func);

            }
            catch (Exception ex)
            {
                // Failures while building or sending are logged and reported through the error
                // event. The func passed in is not invoked in that case.
                new Log.LogWrite("Debug", "AppErr", ex.Message, ex.StackTrace);
                
                IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(ex.Message));
         
            }
        }
        /// <summary>
        /// 接受邀请
        /// </summary>
        /// <param name="to">需添加好友的jid</param>
        /// <param name="func">回调方法</param>
         public void FriendAgree(Jid to,ResultCallback func)
         {
             FriendAgree(to, "", func);
         }
        /// <summary>
         /// 接受邀请
        /// </summary>
        /// <param name="to">需添加好友的jid</param>
        /// <param name="func">回调方法</param>
         /// <param name="groupname">加入分组名称</param>
         public void FriendAgree(Jid to,string groupname,ResultCallback func)
        {
            // Bare drops the resource, so the IQ targets the account and not one device. Reject
            // and delete do the same.
            FriendAgreeIQ FAGIQ = new FriendAgreeIQ(IqType.set, new Jid(to.Bare));
            FAGIQ.Query.groupname = groupname;
            XmppCon.IqGrabber.SendIq(FAGIQ, new IqCB(OnFriendIQ),func);
        }
        /// <summary>
        /// 拒绝好友请求
        /// </summary>
        /// <param name="to">需拒绝的jid</param>
        /// <param name="func">回调方法</param>
        public void FriendReject(Jid to,ResultCallback func)
        {
            FriendRejectIQ FRIQ = new FriendRejectIQ(IqType.set, new Jid(to.Bare));
            XmppCon.IqGrabber.SendIq(FRIQ, new IqCB(OnFriendIQ), func);
        }

        /// <summary>
        /// 删除好友
        /// </summary>
        /// <param name="to">需要删除的jid</param>
        /// <param name="func">回调方法</param>
        public void FriendDelete(Jid to,ResultCallback func)
        {
            FriendDeleteIQ FDIQ = new FriendDeleteIQ(IqType.set, new Jid(to.Bare));
            XmppCon.IqGrabber.SendIq(FDIQ, new IqCB(OnFriendIQ), func);
        }

        /// <summary>
        /// 查询好友分组
        /// </summary>
        /// <param name="func"> 返回方法，如果为null则使用全局事件通知</param>
        public void QueryFriendGroup(ResultCallback func)
        {
            QueryFriendGroupIQ QGIQ = new QueryFriendGroupIQ(IqType.get);
            // The reply is handled by QueryFriendGroupResult, with func carried as the IQ state.
            XmppCon.IqGrabber.SendIq(QGIQ, new IqCB(QueryFriendGroupResult), func);
        }

        /// <summary>
        /// 增加好友分组
        /// </summary>
        /// <param name="groupName">分组名称</param>
        public void AddFriendGroup(string groupName,ResultCallback func)
        {
            AddFriendGroupIQ AFGIQ = new AddFriendGroupIQ(IqType.set);
            AFGIQ.Query.GroupName = groupName;
            // Add, remove and rename all share OnOptFriendGroup for their replies.
            XmppCon.IqGrabber.SendIq(AFGIQ, new IqCB(OnOptFriendGroup), func);
        }
        /// <summary>
        /// 删除好友分组
        /// </summary>
        /// <param name="groupName">分组名称</param>
        public void RemoveFriendGroup(string groupName,ResultCallback func)
        {
            DelFriendGroupIQ DFGIQ = new DelFriendGroupIQ(IqType.set);
            DFGIQ.Query.GroupName = groupName;
            XmppCon.IqGrabber.SendIq(DFGIQ, new IqCB(OnOptFriendGroup), func);
        
        }
        /// <summary>
        /// 编辑用户分组
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="newname"></param>
        /// <param name="func"></param>
        public void RenameFriendGroup(string groupname,string newname,ResultCallback func)
        {
            RenameFriendGroupIQ RFGIQ = new RenameFriendGroupIQ(IqType.set);
            RFGIQ.Query.OldGroupName = groupname;
            RFGIQ.Query.GroupName = newname;
            // OldGroupName selects the group to rename and GroupName carries the new name.
            XmppCon.IqGrabber.SendIq(RFGIQ, new IqCB(OnOptFriendGroup), func);
        }

        /// <summary>
        /// 接受到回显
        /// </summary>
        /// <param name="sender">对象</param>
        /// <param name="iq">返回信息</param>
        private void OnFriendIQ(object sender, IQ iq, object func)
        {
            if (iq.Type == IqType.result)
            {
                // On success the roster is reloaded on a new thread with no callback, so the
                // updated list arrives later through the roster event. The caller's callback fires
                // right away and does not wait for that reload.
                Thread th = new Thread(() =>
                {
                    Refresh(null);
                });
                th.Start();

                if (func == null)
                {
                    IMEventArgs imea = new IMEventArgs(this, "");
                    IMApplication.Instance().OnRosterEvent(this, imea);
                }
                else
                {
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultOK(""));
                }

            }
            else if (iq.Type != IqType.result)
            {
                // Errors report iq.Error.Value, either to the error event or to the callback.
                if (func == null)
                    IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(iq.Error.Value));
                else
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultError(iq.Error.Value));
            }
        }

        /// <summary>
        /// 获取好友分组回显
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="iq">返回信息</param>
        /// <param name="func">回调方法</param>
        private void QueryFriendGroupResult(object sender, IQ iq, object func)
        {
            if (iq.Type == IqType.result)
            {
                // Each group becomes a Hashtable with a single "groupname" key, in server order.
                QueryFriendGroup query = (QueryFriendGroup)iq.SelectSingleElement(typeof(QueryFriendGroup));
                FriendGroupItem[] rt = query.GetFriendGroup();
                List<Hashtable> tableList = new List<Hashtable>(rt.Length);
                for (int i = 0; i < rt.Length; i++)
                {
                    Hashtable table = new Hashtable();
                    table.Add("groupname", rt[i].GroupName);
                    tableList.Add(table);
                }

                if (func == null)
                {
                    // The event is static, so every subscriber receives it. If nobody subscribed
                    // and no func was given, the result is dropped.
                    if (OnGetFriendGroup != null)
                        OnGetFriendGroup(this, new IMEventArgs(tableList));
                }
                else
                {
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultOK(tableList));
                }

            }
            else
            {
                if (func == null)
                    IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(iq.Error.Value));
                else
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultError(iq.Error.Value));

            }
        }
        /// <summary>
        /// 修改/删除分组回显
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="iq">返回信息</param>
        /// <param name="func">回调方法</param>
        private void OnOptFriendGroup(object sender, IQ iq, object func)
        {
            if (iq.Type == IqType.result)
            {
                // A success with no callback raises no event at all. Errors, however, always reach
                // the error event or the callback.
                if (func != null) 
                {
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultOK(""));
                }
            }
            else if (iq.Type != IqType.result)
            {
                if (func == null)
                    IMApplication.Instance().OnErrorEvent(this, new ReturnResult().ReturnResultError(iq.Error.Value));
                else
                    (func as ResultCallback).Invoke(new ReturnResult().ReturnResultError(iq.Error.Value));

            }
        }
        #endregion

        #region 业务处理方法
        /// <summary>
        /// Incoming roster messages change no cache here. Each handler only wraps the message and
        /// raises the matching application event.
        /// </summary>
        private void request(String code, MessageBean msgdata)
        {
            IMApplication.Instance().OnRosterEvent_Request(this, new IMEventArgs(msgdata));
        }

        private void delete(String code, MessageBean msgdata)
        {
            IMApplication.Instance().OnRosterEvent_Remove(this, new IMEventArgs(msgdata));
        }

        private void reject(String code, MessageBean msgdata)
        {
            IMApplication.Instance().OnRosterEvent_Reject(this, new IMEventArgs(msgdata));
        }

        private void agree(String code, MessageBean msgdata)
        {
            IMApplication.Instance().OnRosterEvent_Agree(this, new IMEventArgs(msgdata));
        }
    
     
    
        #endregion
    }
}
