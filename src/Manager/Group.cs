/*
 * Keeps the current user's group data in step between the server and a local key-value cache, and
 * turns both outgoing requests and incoming push actions into cache updates and events. Group
 * changes such as create, update, invite, quit and delete are sent as XMPP IQs through the
 * connection's IqGrabber, with OnGroupIq_Result as the callback; group lists and member lists come
 * back through OnGetRooms and OnMemberRooms. Group info, logos and shared files are fetched with
 * blocking HTTP calls. Methods share one cache layout: "group_list" holds comma-joined group ids,
 * "group_<id>" holds GroupBean JSON, "group_member_<gid>_list" and "group_member_<gid>_<mid>" hold
 * members, and MediaCache stores logo URLs under the group id. Methods that take a ResultCallback
 * use it when it is non-null; otherwise, except Refresh(groupid, func), they raise
 * IMApplication.OnGroupEvent with a tag string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections;

using agsXMPP.protocol.iq.group;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.state;
using agsXMPP;
using agsXMPP.Xml.Dom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.ComponentModel;
using dravaza.sdk.win.net;
using dravaza.sdk.win.util;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.DBCache;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.Client;
using agsXMPP.protocol.iq.roster;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// 当前用户群组管理类
    /// </summary>
    public class Group : IObjectManager
    {
        public event EventHandler OnUpdateGroup;
        public event EventHandler OnJoinGroup;
        public event EventHandler OnExitGroup;
        public event EventHandler OnRemoveGroup;
        /// <summary>
        /// Raised from oWc_DownloadProgressChanged with the DownloadWebFile as sender and null
        /// args. The sender carries the byte counts and percentage copied from the WebClient event.
        /// </summary>
        public event EventHandler OnShareFileDownloadProgress;
        public event EventHandler OnShareFileDownloadCompleted;

        /// <summary>
        /// Ties the six push action codes to the name "Group" through BusinessAction. Action below
        /// handles the same code strings, so the two lists have to be changed together.
        /// </summary>
        public void RegisterAction()
        {
            BusinessAction.Register(new string[] {
                "update_group",
                "join_group",
                "exit_group",
                "remove_group",
                "deletegroup",
                "groupmember"
            }, "Group");
        }

        public void Action(string actioncode, MessageBean msgdata)
        {
            // "deletegroup" and "remove_group" both go to remove(). Any unknown code falls to
            // default and is ignored.
            switch (actioncode)
            {
                case "update_group":
                    this.update(msgdata);
                    break;
                case "join_group":
                    this.join(msgdata);
                    break;
                case "exit_group":
                    this.exit(msgdata);
                    break;
                case "deletegroup":
                case "remove_group":
                    this.remove(msgdata);
                    break;
                case "groupmember":
                    this.member(msgdata);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 获取群组信息
        /// 先从缓存中查找，如果没有从网络中查找
        /// </summary>
        /// <param name="groupid"></param>
        /// <returns></returns>
        public Hashtable GetInfo(String groupid)
        {
            // Cache first. A hit is returned only when it deserializes with a Creator. A missing
            // entry, an empty entry or one without Creator leads to Refresh, which is a
            // synchronous HTTP request that also rewrites the cache.
            IMApplication api = IMApplication.Instance();
            String info = api.Cache.get("group_" + groupid);
            if (!string.IsNullOrEmpty(info))
            {
                GroupBean groupitem = (GroupBean)JsonConvert.DeserializeObject(info, typeof(GroupBean));
                if (groupitem.Creator != null)
                {
                    // GroupRole is worked out on every read and is not stored. It is "owner" when
                    // the cached creator equals the session user and empty otherwise, so a change
                    // of owner applied in member() shows up here on the next call.
                    groupitem.GroupRole = groupitem.Creator.Equals(IMSession.Instance().IMUser) ? "owner" : "";
                    return new ReturnResult().ReturnResultOK(groupitem);
                }
            }
            return this.Refresh(groupid, null);
        }

        /// <summary>
        /// 根据群组ID获取群组LOGO URL
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetLogoUrl(String id)
        {
            // The MediaCache entry for the group id is checked first. Any non-empty value,
            // including a stored default image URL, is returned without a request.
            MediaCache DBMedia = new MediaCache(MediaCache.IMAGE_LOGO);
            IMApplication Instance = IMApplication.Instance();
            string LogoUrl = DBMedia.get(id);
            if (!string.IsNullOrEmpty(LogoUrl))
            {
                return LogoUrl;
            }

            // On a cache miss the logo service is asked with a form-style query. Only a returncode
            // equal to IMConst.RESULT_OK with non-empty data counts as a real logo.
            string http_param = "type=GROUP&id=" + id;
            string Ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getLogo, Encoding.UTF8, true, http_param);
            Hashtable recv = (Hashtable)JsonConvert.DeserializeObject(Ret, typeof(Hashtable));
            string returncode = Util.ObjectToString(recv["returncode"]);
            if (returncode.Equals(IMConst.RESULT_OK))
            {
                Ret = Util.ObjectToString(recv["data"]);
                if (!Ret.Equals(""))
                {
                    // The raw URL is cached and returned. Listeners of OnMediaChangeEvent receive
                    // the ParseRequestUrl form instead, together with the group id.
                    DBMedia.set(id, Ret);

                    Hashtable data = new Hashtable();
                    data.Add("groupid", id);
                    data.Add("url", Util.ParseRequestUrl(Ret));
                    Instance.OnMediaChangeEvent(this, data);
                    return Ret;
                }
            }

            // The default image URL is cached as well, so later calls for this id return it at
            // once and do not query the server again.
            DBMedia.set(id, Util.GetFullUrl() + "/client/theme/images/default_group.png");
            return Util.GetFullUrl() + "/client/theme/images/default_group.png";
        }

        /// <summary>
        /// 新建群组
        /// </summary>
        /// <param name="name"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public Hashtable New(String name, ResultCallback func)
        {
            // Passes an empty array, which string.Join turns into an empty Members string.
            return this.New(name, new String[] { }, func);
        }

        /// <summary>
        /// Builds a create request for a "discussgroup" whose description equals the name. The
        /// session user is set as creator with role "owner", and add_member_method is "none".
        /// Members are comma-joined: ["a","b"] becomes "a,b". The returned OK only means the IQ was
        /// handed to SendIq; the server's answer reaches func or OnGroupEvent through
        /// OnGroupIq_Result.
        /// </summary>
        public Hashtable New(String name, String[] MembersAry, ResultCallback func)
        {
            GroupCreateIq iq = new GroupCreateIq(IqType.set);

            GroupCreate Create = new GroupCreate();
            GroupItem item = new GroupItem();
            item.GroupName = name;
            item.GroupClass = "discussgroup";
            item.GroupDesc = item.GroupName;
            item.GroupPost = "";
            item.Members = string.Join(",", MembersAry);
            item.Creator = IMSession.Instance().IMUser;
            item.add_member_method = "none";
            item.GroupRole = "owner";
            Create.AddChild(item);

            iq.AddChild(Create);
            this.XmppCon.IqGrabber.SendIq(iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// Same request as the array overload, but Members is taken as an already comma-joined
        /// string. Keep the two bodies in step.
        /// </summary>
        public Hashtable New(String name, String Members, ResultCallback func)
        {
            GroupCreateIq iq = new GroupCreateIq(IqType.set);

            GroupCreate Create = new GroupCreate();
            GroupItem item = new GroupItem();
            item.GroupName = name;
            item.GroupClass = "discussgroup";
            item.GroupDesc = item.GroupName;
            item.GroupPost = "";
            item.Members = Members;
            item.Creator = IMSession.Instance().IMUser;
            item.add_member_method = "none";
            item.GroupRole = "owner";
            Create.AddChild(item);

            iq.AddChild(Create);
            this.XmppCon.IqGrabber.SendIq(iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable Update(GroupBean item, ResultCallback func)
        {
            // Only the GroupId is always set. Name, post and logo are copied only when non-empty,
            // so an empty value leaves that field unset on the outgoing item.
            GroupUpdateIq iq = new GroupUpdateIq(IqType.set);

            GroupUpdate Update = new GroupUpdate();
            GroupItem groupitem = new GroupItem();
            groupitem.GroupId = item.GroupId;
            if (!string.IsNullOrEmpty(item.GroupName)) groupitem.GroupName = item.GroupName;
            if (!string.IsNullOrEmpty(item.GroupPost)) groupitem.GroupPost = item.GroupPost;
            if (!string.IsNullOrEmpty(item.GroupLogo)) groupitem.GroupLogo = item.GroupLogo;
            Update.AddChild(groupitem);

            iq.AddChild(Update);
            this.XmppCon.IqGrabber.SendIq(iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable UpdateMemeberNote(StaffBean minfo, String gid, String note, ResultCallback func)
        {
            // Sets the member's note and nickname, both taken from the StaffBean and the note
            // argument. Unlike the other requests, From is set explicitly to the session user's
            // JID.
            SetGroupMemberInfoIq iq = new SetGroupMemberInfoIq(IqType.set);
            SetGroupMemberInfo info = new SetGroupMemberInfo();
            info.EmployeeId = minfo.Jid;
            info.EmployeeNote = note;
            info.EmployeeNick = minfo.Name;
            info.GroupId = gid;
            iq.AddChild(info);
            iq.From = new Jid(IMSession.Instance().IMUser);
            this.XmppCon.IqGrabber.SendIq(iq, new IqCB(OnGroupIq_Result), func);
            return new ReturnResult().ReturnResultOK();
        }


        public Hashtable Quit(string groupid, ResultCallback func)
        {
            // Uses the same member-removal IQ as removeMemeber, with the user's own bare JID as
            // the member. The cache is not changed here; member() clears it when a delete entry
            // for the own JID is handled.
            RemoveGroupMemberIq iq = new RemoveGroupMemberIq(IqType.set);
            RemoveGroupMember remove = new RemoveGroupMember();
            remove.GroupId = groupid;
            remove.EmployeeId = XmppCon.MyJID.Bare;
            iq.AddChild(remove);
            this.XmppCon.IqGrabber.SendIq(iq, new IqCB(OnGroupIq_Result), func);
            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable Remove(String groupid, ResultCallback func)
        {
            // Sends the delete and at once drops "group_<id>" from the cache, without waiting for
            // the reply. group_list and member entries are cleared by remove() when a deletegroup
            // or remove_group action is handled.
            GroupItem delete_item = new GroupItem();
            delete_item.GroupId = groupid;

            GroupDeleteIq delete_iq = new GroupDeleteIq(IqType.set);
            GroupDelete delete_obj = new GroupDelete();
            delete_obj.AddChild(delete_item);
            delete_iq.AddChild(delete_obj);

            this.XmppCon.IqGrabber.SendIq(delete_iq, new IqCB(OnGroupIq_Result), func);

            IMApplication Instance = IMApplication.Instance();
            Instance.Cache.remove("group_" + groupid);
            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable Invite(String groupid, String memeberid, ResultCallback func)
        {
            // Asks the server to add one member id to the group. The outcome goes through
            // OnGroupIq_Result.
            InviteGroupMemberIq invite_iq = new InviteGroupMemberIq(IqType.set);

            InviteGroupMember item = new InviteGroupMember();
            item.GroupId = groupid;
            item.EmployeeId = memeberid;

            invite_iq.AddChild(item);

            this.XmppCon.IqGrabber.SendIq(invite_iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable AcceptInvite(String groupid, String memeberdid, ResultCallback func)
        {
            // Accept is sent as the string "1". The member id is the invited user.
            FeedBackInviteIq invite_iq = new FeedBackInviteIq(IqType.set);

            FeedBackInvite item = new FeedBackInvite();
            item.Accept = "1";
            item.EmployeeId = memeberdid;
            item.GroupId = groupid;

            invite_iq.AddChild(item);

            this.XmppCon.IqGrabber.SendIq(invite_iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        public Hashtable removeMemeber(String groupid, String jid, ResultCallback func)
        {
            // Removes any member by JID. Quit uses this same IQ type for the user's own JID.
            RemoveGroupMemberIq remove_iq = new RemoveGroupMemberIq(IqType.set);

            RemoveGroupMember item = new RemoveGroupMember();
            item.GroupId = groupid;
            item.EmployeeId = jid;

            remove_iq.AddChild(item);

            this.XmppCon.IqGrabber.SendIq(remove_iq, new IqCB(OnGroupIq_Result), func);

            return new ReturnResult().ReturnResultOK();
        }

        /// <summary>
        /// 用户自定义群组的回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="func"></param>
        private void OnGroupIq_Result(object sender, IQ iq, object func)
        {
            // Shared reply handler for every request sent with func as the IQ state. On error,
            // when there is no callback, a Hashtable holding the IQ and its first child's tag name
            // is raised with tag "error"; a callback instead gets the error code.
            IMApplication Instance = IMApplication.Instance();

            if (iq.Type == IqType.error)
            {
                if (func == null)
                {
                    Hashtable error = new Hashtable();
                    error.Add("data", iq);
                    error.Add("type", iq.FirstChild.TagName);
                    IMEventArgs IMArgs = new IMEventArgs(error, "error");
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultError(iq.Error.Code.ToString(), "error"));
                }
            }
            else
            {

                GroupBean group = new GroupBean();
                // A "groupinfo" reply only carries the group id. The full group is reloaded
                // through a blocking Refresh, which also updates group_list, the logo cache and
                // "group_<id>".
                if (iq.FirstChild != null && iq.FirstChild.TagName.Equals("groupinfo"))
                {
                    Element item = iq.FirstChild.SelectSingleElement("item");
                    // When Refresh gets a non-OK returncode it returns the server's Hashtable,
                    // whose "data" is not a GroupBean. In that case the empty bean created above
                    // is kept.
                    group = this.Refresh(item.GetAttribute("groupid"), null)["data"] as GroupBean ?? group;
                }
                if (func == null)
                {
                    // The event tag is the reply's first child tag name, or the IQ's own tag when
                    // it has no child.
                    IMEventArgs IMArgs = new IMEventArgs(group, iq.FirstChild != null ? iq.FirstChild.TagName : iq.TagName);
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultOK(group));
                }
            }
        }
        /// <summary>
        /// 订阅状态变更
        /// </summary>
        /// <param name="groupid"></param>
        public void SubscribeState(String groupid)
        {
            // Subscribes to state changes of one group: RId is the group id, RType is "1" and
            // Action is "subscribe". The IQ is sent with a null callback, so no reply is handled.
            SubItem item = new SubItem();
            item.RId = groupid;
            item.RType = "1";
            Subscribe state = new Subscribe();
            item.Action = "subscribe";
            state.AddSubItem(item);
            SubscribeIq subiq = new SubscribeIq(IqType.set);
            subiq.Subscribe = state;
            this.XmppCon.IqGrabber.SendIq(subiq, null, "");

        }

        public void Query(ResultCallback func)
        {
            // Cache path. Ids are read from group_list in order. Empty ids and ids without a
            // "group_<id>" entry are skipped without notice. Beans are returned as stored, without
            // the GroupRole computation that GetInfo does.
            IMApplication Instance = IMApplication.Instance();
            string rooms = Instance.Cache.get("group_list");
            if (!string.IsNullOrEmpty(rooms))
            {
                List<GroupBean> beans = new List<GroupBean>();
                string[] list = rooms.Split(',');
                foreach (String room in list)
                {
                    if ("".Equals(room))
                    {
                        continue;
                    }

                    String info = Instance.Cache.get("group_" + room);
                    if (string.IsNullOrEmpty(info))
                    {
                        continue;
                    }
                    GroupBean groupitem = (GroupBean)JsonConvert.DeserializeObject(info, typeof(GroupBean));
                    beans.Add(groupitem);
                }

                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(beans, "query");
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    func(new ReturnResult().ReturnResultOK(beans));
                }
            }
            else
            {
                // Only when group_list is empty or missing is the server asked. Ver is sent empty,
                // and OnGetRooms rebuilds group_list and every listed "group_<id>".
                GroupQueryIq query_iq = new GroupQueryIq(IqType.get);
                query_iq.Query.Ver = "";
                this.XmppCon.IqGrabber.SendIq(query_iq, new IqCB(OnGetRooms), func);
            }

        }

        public void Refresh(ResultCallback func)
        {
            IMApplication Instance = IMApplication.Instance();
            // group_list is cleared before the request is sent. If no reply arrives, the next
            // Query goes to the server instead of serving stale data.
            Instance.Cache.remove("group_list");

            GroupQueryIq query_iq = new GroupQueryIq(IqType.get);
            query_iq.Query.Ver = "";
            this.XmppCon.IqGrabber.SendIq(query_iq, new IqCB(OnGetRooms), func);
        }

        /// <summary>
        /// Blocking HTTP load of one group. A non-OK reply is returned unchanged, and func is not
        /// called. On success the cache is rewritten, func (if any) receives the bean, and the same
        /// result is returned.
        /// </summary>
        public Hashtable Refresh(String groupid, ResultCallback func)
        {
            IMApplication Inst = IMApplication.Instance();
            string rooms = Inst.Cache.get("group_list");

            // The JSON parameter is both appended to the request URL and posted as the body.
            String param = "{\"groupid\":\"" + groupid + "\"}";
            Hashtable ret = null;

            string response = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getGroupInfo + param, Encoding.UTF8, true, param);
            ret = (Hashtable)JsonConvert.DeserializeObject(response, typeof(Hashtable));
            String returncode = Util.ObjectToString(ret["returncode"]);
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                return ret;
            }
            // Newtonsoft leaves "data" as a JObject inside the outer Hashtable. It is serialized
            // back to text and parsed again to get a Hashtable keyed by field name.
            Hashtable info = (Hashtable)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(ret["data"]), typeof(Hashtable));
            GroupBean bean = new GroupBean();
            bean.GroupName = Util.ObjectToString(info["groupname"]);
            bean.GroupId = Util.ObjectToString(info["groupid"]);
            bean.GroupClass = Util.ObjectToString(info["groupclass"]);
            bean.Creator = Util.ObjectToString(info["creator"]);
            bean.GroupDesc = Util.ObjectToString(info["groupdesc"]);
            bean.GroupPost = Util.ObjectToString(info["grouppost"]);
            bean.GroupLogo = Util.ObjectToString(info["logo"]);

            // The id is matched against whole list items, so "12" is not taken as present in
            // "123,45". A missing id is appended: "a,b" becomes "a,b,c", and an empty list becomes
            // "c".
            string[] list = rooms.Split(',');
            if (Array.IndexOf(list, groupid) == -1)
            {
                rooms = string.IsNullOrEmpty(rooms) ? groupid : rooms + "," + groupid;
                Inst.Cache.update("group_list", rooms);
            }

            MediaCache DBMedia = new MediaCache(MediaCache.IMAGE_LOGO);
            // The logo is stored as the server sent it. OnGetRooms, by contrast, first turns
            // relative logo paths into full URLs.
            DBMedia.set(groupid, bean.GroupLogo);

            Inst.Cache.update("group_" + groupid, JsonConvert.SerializeObject(bean));

            if (func != null)
            {
                func(new ReturnResult().ReturnResultOK(bean));
            }

            return new ReturnResult().ReturnResultOK(bean);

        }

        /// <summary>
        /// 获取群组成员
        /// </summary>
        /// <param name="groupid"></param>
        /// <param name="func"></param>
        public void GetMembers(String groupid, ResultCallback func)
        {
            IMApplication Instance = IMApplication.Instance();
            // The roster ids are wrapped in commas so that IndexOf matches whole ids only. For
            // ",u1,u2," and member "u2", ",u2," is found and EmployeeBoth is 1; member "u" gives
            // -1 and therefore 0.
            string ids = "," + new Roster().GetRosterIds() + ",";
            string group_item = Instance.Cache.get("group_member_" + groupid + "_list");
            if (!string.IsNullOrEmpty(group_item))
            {
                List<GroupBean> list = new List<GroupBean>();
                string[] group_item_list = group_item.Split(',');
                // Cache path. Every listed id must have its own member entry. The first one that
                // is missing is logged, and the whole list is reloaded through RefreshMembers,
                // which receives func; the caller then gets only that result.
                foreach (String memberid in group_item_list)
                {
                    if ("".Equals(memberid))
                    {
                        continue;
                    }
                    string info = Instance.Cache.get("group_member_" + groupid + "_" + memberid);
                    if (string.IsNullOrEmpty(info))
                    {
                        Console.WriteLine("Error:群组" + groupid + "成员" + memberid + "数据不存在");
                        this.RefreshMembers(groupid, func);
                        return;
                    }
                    GroupBean groupitem = (GroupBean)JsonConvert.DeserializeObject(info, typeof(GroupBean));
                    groupitem.EmployeeBoth = ids.IndexOf("," + memberid + ",") == -1 ? 0 : 1;
                    // EmployeeBoth and EmployeePhoto are recomputed on each read. The photo comes
                    // from the "face.<id>.jpg" cache key, replacing the value stored in the member
                    // entry.
                    groupitem.EmployeePhoto = Instance.Cache.get("face." + memberid + ".jpg");
                    list.Add(groupitem);
                }
                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(list, "groupmember_query");
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    func(new ReturnResult().ReturnResultOK(list));
                }
            }
            else
            {
                // Sent only when the member id list is not cached. Ver is sent empty with a limit
                // attribute of 1000, and OnMemberRooms writes the entries and the list.
                QueryGroupMemberIq query_iq = new QueryGroupMemberIq(IqType.get);

                QueryGroupMember query = new QueryGroupMember();
                query.GroupId = groupid;
                query.Ver = "";
                query.SetAttribute("limit", "1000");

                query_iq.AddChild(query);
                this.XmppCon.IqGrabber.SendIq(query_iq, new IqCB(OnMemberRooms), func);
            }
        }


        /// <summary>
        /// Same request as the cache-miss path of GetMembers, but it ignores the cache.
        /// OnMemberRooms overwrites the member entries and the id list.
        /// </summary>
        public void RefreshMembers(String groupid, ResultCallback func)
        {
            QueryGroupMemberIq query_iq = new QueryGroupMemberIq(IqType.get);

            QueryGroupMember query = new QueryGroupMember();
            query.GroupId = groupid;
            query.Ver = "";
            query.SetAttribute("limit", "1000");

            query_iq.AddChild(query);
            this.XmppCon.IqGrabber.SendIq(query_iq, new IqCB(OnMemberRooms), func);
        }

        public void GetShareFileList(string groupid, int lastid, ResultCallback func)
        {
            // Pages by lastid with a fixed page size of 50. The call is a blocking HTTP request.
            Hashtable param = new Hashtable();
            param.Add("groupid", groupid);
            param.Add("lastid", lastid);
            param.Add("pagesize", 50);

            string http_param = "params=" + JsonConvert.SerializeObject(param);
            string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getGroupShareFile, Encoding.UTF8, true, http_param);
            Hashtable recv = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
            String returncode = Util.ObjectToString(recv["returncode"]);
            string userid = IMSession.Instance().XmppConn.MyJID.Bare;
            if (returncode.Equals(IMConst.RESULT_OK))
            {
                string dir = IMSession.Instance().FileDir;
                JArray jarr = recv["data"] as JArray;

                IMFile file = new IMFile();
                for (int i = 0; i < jarr.Count; i++)
                {
                    JObject tmp = jarr[i] as JObject;
                    // Defaults are set first and overridden below: selfsend "1" when the uploader
                    // equals the user's bare JID, and state "1" when the file is already present
                    // locally.
                    tmp.Add("selfsend", "0");
                    tmp.Add("state", "0");

                    if (tmp["addstaff"].ToString().Equals(userid))
                        tmp["selfsend"] = "1";

                    //文件是否下载
                    string filepath = dir + "\\" + tmp["filename"].ToString();
                    // The local copy is looked for as FileDir plus the server file name, which is
                    // where DownloadShareFile saves when no destPath is given. A zero-length file
                    // counts as not downloaded.
                    if (File.Exists(filepath) && new System.IO.FileInfo(filepath).Length > 0)
                    {
                        tmp["state"] = "1";
                        tmp["path"] = System.IO.Path.GetFullPath(filepath);
                    }

                    //格式化文件大小
                    long fsize = (long)float.Parse(tmp["filesize"].ToString());
                    tmp["filesize"] = file.SizeTransferChar(fsize);
                }
            }

            // The reply is forwarded whether or not its returncode is OK. Only OK replies have
            // their items rewritten above.
            if (func == null)
            {
                IMEventArgs IMArgs = new IMEventArgs(recv, "sharefile_query");
                IMApplication Instance = IMApplication.Instance();
                Instance.OnGroupEvent(this, IMArgs);
            }
            else
            {
                func(recv);
            }
        }

        public void DelShareFile(string groupid, string fileid, ResultCallback func)
        {
            // Blocking HTTP delete. The server reply is passed on unchanged, or raised with tag
            // "sharefile_remove".
            Hashtable param = new Hashtable();
            param.Add("groupid", groupid);
            param.Add("fileid", fileid);

            string http_param = "params=" + JsonConvert.SerializeObject(param);
            string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.delGroupShareFile, Encoding.UTF8, true, http_param);
            Hashtable recv = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));

            if (func == null)
            {
                IMEventArgs IMArgs = new IMEventArgs(recv, "sharefile_remove");
                IMApplication Instance = IMApplication.Instance();
                Instance.OnGroupEvent(this, IMArgs);
            }
            else
            {
                func(recv);
            }
        }

        public void DownloadShareFile(string fileid, string filename, string destPath)
        {
            // File ids starting with "ftp_" are fetched from "/upload/"; any other id uses the
            // getStaffImg service path. Either path is passed through ParseRequestUrl.
            string path = fileid.StartsWith("ftp_") ? Util.GetFullUrl() + "/upload/" + fileid : Util.GetFullUrl() + ServiceInterface.getStaffImg + fileid;
            path = Util.ParseRequestUrl(path);
            // With no destPath the file is saved to FileDir plus the file name. The download runs
            // asynchronously and reports only through the two handlers below.
            DownloadWebFile wc = new DownloadWebFile(path, string.IsNullOrEmpty(destPath) ? IMSession.Instance().FileDir + "\\" + filename : destPath);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(oWc_DownloadFileCompleted);
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(oWc_DownloadProgressChanged);
            wc.DownloadFileAsync();
        }

        void oWc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Progress values are copied onto the downloader only when a subscriber exists.
            // Subscribers read them from the sender.
            if (OnShareFileDownloadProgress != null)
            {
                DownloadWebFile wc = sender as DownloadWebFile;
                IMSession session = IMSession.Instance();
                wc.TotalBytes = e.TotalBytesToReceive;
                wc.Bytes = e.BytesReceived;
                wc.ProgressPercentage = e.ProgressPercentage;

                this.OnShareFileDownloadProgress(wc, null);
            }
        }

        void oWc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadWebFile wc = sender as DownloadWebFile;
            if (OnShareFileDownloadCompleted != null)
            {
                IMSession session = IMSession.Instance();
                // Percentage is set to 100 before subscribers are told. As with progress, the
                // downloader is passed as sender with null args.
                wc.ProgressPercentage = 100;
                this.OnShareFileDownloadCompleted(wc, null);
            }
        }

        /// <summary>
        /// 更新群组成员头像地址
        /// </summary>
        /// <param name="memberid"></param>
        /// <param name="photoUrl"></param>
        public void UpdateMemberPhoto(string memberid, string photoUrl)
        {
            // Walks every group in group_list and rewrites EmployeePhoto only where a member entry
            // for this id already exists. Groups whose members were never cached are left alone.
            IMApplication Instance = IMApplication.Instance();
            string rooms = Instance.Cache.get("group_list");
            if (!string.IsNullOrEmpty(rooms))
            {
                string[] list = rooms.Split(',');
                foreach (String room in list)
                {
                    string cache_key = "group_member_" + room + "_" + memberid;
                    if (Instance.Cache.exist(cache_key))
                    {
                        string info = Instance.Cache.get(cache_key);
                        GroupBean groupitem = (GroupBean)JsonConvert.DeserializeObject(info, typeof(GroupBean));
                        groupitem.EmployeePhoto = photoUrl;
                        info = JsonConvert.SerializeObject(groupitem);
                        Instance.Cache.update(cache_key, info);
                    }
                }
            }
        }

        public void UpdateGroupName(string groupid, string groupname)
        {
            IMApplication Instance = IMApplication.Instance();
            string cache_key = "group_" + groupid;
            string info = Instance.Cache.get(cache_key);
            // On a cache miss the groupname argument is not used. GetInfo fetches the group from
            // the server and caches the name it returns.
            if (string.IsNullOrEmpty(info))
            {
                this.GetInfo(groupid);
            }
            else
            {
                GroupBean groupitem = JsonConvert.DeserializeObject<GroupBean>(info);
                groupitem.GroupName = groupname;
                info = JsonConvert.SerializeObject(groupitem);
                Instance.Cache.update(cache_key, info);
            }
        }

        /// <summary>
        /// Read once when the Group is constructed. Every IQ this class sends uses this connection,
        /// so a later change to IMSession's XmppConn is not seen here.
        /// </summary>
        private XmppClientConnection XmppCon = IMSession.Instance().XmppConn;
        /// <summary>
        /// 群组成员
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="func"></param>
        private void OnMemberRooms(object sender, IQ iq, object func)
        {
            IMApplication Instance = IMApplication.Instance();
            if (iq.Type == IqType.result)
            {
                // A result without a GroupMember payload returns without calling func or raising
                // an event.
                GroupMember RoomData = iq.GroupMember as GroupMember;
                if (RoomData == null) return;
                GroupItem[] items = RoomData.GetGroupItems();
                List<GroupBean> beans = new List<GroupBean>();
                List<string> list = new List<string>();
                string groupid = "";
                Staff StaffPhoto = new Staff();
                string ids = "," + new Roster().GetRosterIds() + ",";
                foreach (GroupItem item in items)
                {
                    groupid = item.GroupId;
                    GroupBean bean = new GroupBean(item);
                    // When the photo lookup throws, the cache write is skipped as well, but the
                    // member still goes into the result and the id list. A later GetMembers then
                    // finds the missing entry and reloads the list.
                    try
                    {
                        bean.EmployeePhoto = StaffPhoto.GetUserPhotoUrl(item.EmployeeId);
                        Instance.Cache.update("group_member_" + bean.GroupId + "_" + bean.EmployeeId, JsonConvert.SerializeObject(bean));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                    bean.EmployeeBoth = ids.IndexOf("," + item.EmployeeId + ",") == -1 ? 0 : 1;
                    beans.Add(bean);
                    list.Add(item.EmployeeId);
                }
                // groupid is taken from the last item. An empty reply leaves the previously cached
                // id list untouched.
                if (!"".Equals(groupid))
                    Instance.Cache.update("group_member_" + groupid + "_list", string.Join(",", list.ToArray()));
                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(beans, iq.FirstChild.TagName);
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultOK(beans));
                }
            }
            else
            {
                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(iq, "error");
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultError(iq.Error.Code.ToString(), "error"));
                }

            }
        }
        /// <summary>
        /// 获取群组
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="func"></param>
        private void OnGetRooms(object sender, IQ iq, object func)
        {
            // Handles the group-list reply for Query and Refresh. An IQ that is neither result nor
            // error is ignored.
            MediaCache DBMedia = new MediaCache(MediaCache.IMAGE_LOGO);
            IMApplication Instance = IMApplication.Instance();

            if (iq.Type == IqType.result)
            {
                GroupItems RoomData = iq.GroupInfo as GroupItems;
                if (RoomData == null) return;
                GroupItem[] items = RoomData.GetGroupItems();
                List<GroupBean> beans = new List<GroupBean>();
                String rooms = "";
                foreach (GroupItem item in items)
                {
                    GroupBean bean = new GroupBean(item);
                    string logourl = item.GroupLogo;
                    // A logo that is not already an http URL is turned into a full getStaffImg
                    // URL. The bean and MediaCache get the same value.
                    if (!string.IsNullOrEmpty(logourl) && !logourl.StartsWith("http"))
                    {
                        logourl = Util.ParseRequestUrl(Util.GetFullUrl() + ServiceInterface.getStaffImg + logourl);
                        bean.GroupLogo = logourl;
                    }

                    beans.Add(bean);
                    rooms = rooms + "," + item.GroupId;
                    Instance.Cache.update("group_" + item.GroupId, JsonConvert.SerializeObject(bean));

                    DBMedia.set(item.GroupId, logourl);
                }
                // The ids are collected with a leading comma that is stripped here: items A and B
                // give ",A,B", stored as "A,B"; no items give "". The list is replaced wholesale,
                // but "group_<id>" entries of groups no longer listed are not deleted.
                Instance.Cache.update("group_list", rooms.Length > 1 ? rooms.Substring(1) : "");

                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(beans, iq.FirstChild.TagName);
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultOK(beans));
                }

            }
            else if (iq.Type == IqType.error)
            {
                if (func == null)
                {
                    IMEventArgs IMArgs = new IMEventArgs(iq, "error");
                    Instance.OnGroupEvent(this, IMArgs);
                }
                else
                {
                    (func as ResultCallback)(new ReturnResult().ReturnResultError(iq.Error.Code.ToString(), "error"));
                }
            }
        }

        /// <summary>
        /// 群成员变更
        /// </summary>
        /// <param name="msgdata"></param>
        private void member(MessageBean msgdata)
        {
            IMApplication api = IMApplication.Instance();

            // The push content's "data" is read as a GroupBean array. Each entry's State selects
            // delete, add, modified, or otherwise an owner transfer.
            Hashtable msgbean = msgdata.GetBean();
            GroupBean[] members = ((Hashtable)msgbean["content"])["data"] as GroupBean[];

            foreach (GroupBean bean in members)
            {
                string state = Util.ObjectToString(bean.State);
                string groupid = Util.ObjectToString(bean.GroupId);
                string memberid = Util.ObjectToString(bean.EmployeeId);
                if (state.Equals("delete"))
                {
                    //如果是自己离开群组
                    if (memberid.Equals(XmppCon.MyJID.Bare))
                    {
                        string rooms = api.Cache.get("group_list");
                        api.Cache.removeStartWith("group_member_" + groupid);
                        api.Cache.remove("group_" + groupid);

                        //更新列表
                        List<string> list = new List<string>(rooms.Split(','));
                        list.Remove(groupid);
                        api.Cache.update("group_list", string.Join(",", list.ToArray()));
                        api.MDM.delete(new MessageBean("", "", groupid, "", "", IMConst.IM_MESSAGE_TYPE.groupchat, ""));

                        api.OnGroupEvent_Exit(this, new IMEventArgs(bean));
                        api.OnGroupEvent_ForceExit(this, new IMEventArgs(bean));
                    }
                    else
                    {
                        // When another member is deleted, only that member's entry and its id in
                        // the member list are removed.
                        api.Cache.remove("group_member_" + groupid + "_" + memberid);
                        string cache_user_list = "group_member_" + groupid + "_list";
                        string groupMemberString = api.Cache.get(cache_user_list);
                        //更新列表
                        List<string> list = new List<string>(groupMemberString.Split(','));
                        list.Remove(memberid);
                        api.Cache.update(cache_user_list, string.Join(",", list.ToArray()));

                        api.OnGroupEvent_Member_Exit(this, new IMEventArgs(bean));
                    }
                }
                else if (state.Equals("add"))
                {
                    //更新列表
                    string cache_user_list = "group_member_" + groupid + "_list";
                    // The id is appended without looking for it in the list. An empty list becomes
                    // just this id.
                    string groupMemberString = api.Cache.get(cache_user_list);
                    api.Cache.update(cache_user_list, string.IsNullOrEmpty(groupMemberString) ? memberid : groupMemberString + "," + memberid);

                    Staff StaffPhoto = new Staff();
                    bean.EmployeePhoto = StaffPhoto.GetUserPhotoUrl(memberid);
                    api.Cache.update("group_member_" + groupid + "_" + memberid, JsonConvert.SerializeObject(bean));
                    api.OnGroupEvent_Member_Join(this, new IMEventArgs(bean));
                }
                else if (state.Equals("modified"))
                {
                    //更新列表
                    string cache_user_list = "group_member_" + groupid + "_list";
                    string groupMemberString = api.Cache.get(cache_user_list);
                    List<string> list = new List<string>(groupMemberString.Split(','));
                    // A modified member is added to the id list only when absent. The entry is
                    // then rewritten with a fresh photo URL.
                    if (list.IndexOf(memberid) == -1)
                    {
                        list.Add(memberid);
                        api.Cache.update(cache_user_list, string.Join(",", list.ToArray()));
                    }

                    Staff StaffPhoto = new Staff();
                    bean.EmployeePhoto = StaffPhoto.GetUserPhotoUrl(memberid);
                    api.Cache.update("group_member_" + groupid + "_" + memberid, JsonConvert.SerializeObject(bean));
                    api.OnGroupEvent_Member_Modify(this, new IMEventArgs(bean));
                }
                else
                {
                    //转让群组
                    if (Util.ObjectToString(bean.GroupRole).Equals("owner"))
                    {
                        string groupinfo = api.Cache.get("group_" + groupid);
                        GroupBean obj = (GroupBean)JsonConvert.DeserializeObject(groupinfo, typeof(GroupBean));
                        obj.Creator = bean.EmployeeId;
                        api.Cache.update("group_" + groupid, JsonConvert.SerializeObject(obj));
                    }
                }
            }
        }

        /// <summary>
        /// 群组变更
        /// </summary>
        /// <param name="msgdata"></param>
        private void update(MessageBean msgdata)
        {
            IMApplication Instance = IMApplication.Instance();
            GroupBean bean = new GroupBean();

            Hashtable msgbean = msgdata.GetBean();
            // The fields are read from content.data as a Hashtable.
            msgbean = msgbean["content"] as Hashtable;
            msgbean = msgbean["data"] as Hashtable;

            string groupId = Util.ObjectToString(msgbean["groupid"]);
            string cacheKey = "group_" + groupId;

            String cacheVal = Instance.Cache.get(cacheKey);
            // On a cache miss the blocking GetInfo runs on the thread pool. OnGroupEvent_Update is
            // still raised at once below, so listeners may run before the cache is filled.
            if (string.IsNullOrEmpty(cacheVal))
            {
                ThreadPool.QueueUserWorkItem(delegate (Object a)
                {
                    GetInfo(groupId);
                });
            }
            else
            {
                bean = (GroupBean)JsonConvert.DeserializeObject(cacheVal, typeof(GroupBean));
                // On a cache hit, name, logo, post, owner (as Creator), description and class all
                // come from the message. Only the cached GroupId and any other bean fields are
                // kept.
                bean.GroupName = Util.ObjectToString(msgbean["groupname"]);
                bean.GroupLogo = Util.ParseRequestUrl(Util.ObjectToString(msgbean["grouplogo"]));
                // A relative logo path gets the same full getStaffImg prefix that OnGetRooms
                // applies.
                if (!bean.GroupLogo.StartsWith("http") && !string.IsNullOrEmpty(bean.GroupLogo))
                    bean.GroupLogo = Util.GetFullUrl() + ServiceInterface.getStaffImg + bean.GroupLogo;
                bean.GroupPost = Util.ObjectToString(msgbean["grouppost"]);
                bean.Creator = Util.ObjectToString(msgbean["owner"]);
                bean.GroupDesc = Util.ObjectToString(msgbean["groupdesc"]);
                bean.GroupClass = Util.ObjectToString(msgbean["groupclass"]);

                MediaCache DBMedia = new MediaCache(MediaCache.IMAGE_LOGO);
                DBMedia.set(groupId, bean.GroupLogo);
                Instance.Cache.update(cacheKey, JsonConvert.SerializeObject(bean));
            }

            Instance.OnGroupEvent_Update(this, new IMEventArgs(msgdata));
        }

        /// <summary>
        /// 群成员加入群 
        /// </summary>
        /// <param name="msgdata"></param>
        private void join(MessageBean msgdata)
        {
            GroupBean bean = new GroupBean();
            Hashtable msgbean = msgdata.GetBean();
            string groupId = "";
            string groupName = "";
            IMApplication Instance = IMApplication.Instance();
            string rooms = Instance.Cache.get("group_list");
            object dataObj = (msgbean["content"] as Hashtable)["data"];
            // data can be a Hashtable, which is cached as its own JSON and also deserialized into
            // a bean, or a GroupBean array, whose first element is used.
            if (dataObj.GetType().Name.Equals("Hashtable"))
            {
                msgbean = (msgbean["content"] as Hashtable)["data"] as Hashtable;
                groupId = Util.ObjectToString(msgbean["groupid"]);
                groupName = Util.ObjectToString(msgbean["groupname"]);
                string info = JsonConvert.SerializeObject(msgbean);
                bean = (GroupBean)JsonConvert.DeserializeObject(info, typeof(GroupBean));
                Instance.Cache.update("group_" + groupId, info);
            }
            else
            {
                bean = ((msgbean["content"] as Hashtable)["data"] as GroupBean[])[0];
                groupId = bean.GroupId;
                groupName = bean.GroupName;
                Instance.Cache.update("group_" + groupId, JsonConvert.SerializeObject(bean));
            }


            string[] list = rooms.Split(',');
            // A group not yet in group_list is appended, OnGroupEvent_Join is raised, and its
            // members are loaded on a new thread; with a null func the result arrives through
            // OnGroupEvent. A group already listed only raises OnGroupEvent_Update.
            if (Array.IndexOf(list, groupId) == -1)
            {
                rooms = string.IsNullOrEmpty(rooms) ? groupId : rooms + "," + groupId;
                Instance.Cache.update("group_list", rooms);

                Instance.OnGroupEvent_Join(this, new IMEventArgs(bean));

                new Thread(new ThreadStart(() =>
                {
                    this.RefreshMembers(groupId, null);
                })).Start();
            }
            else
            {
                Instance.OnGroupEvent_Update(this, new IMEventArgs(bean));
            }
        }

        /// <summary>
        /// 群成员退出 
        /// </summary>
        /// <param name="msgdata"></param>
        private void exit(MessageBean msgdata)
        {
            GroupBean bean = new GroupBean();
            Hashtable msgbean = msgdata.GetBean();
            // Here the group id sits directly under content rather than under data.
            string groupId = (msgbean["content"] as Hashtable)["groupid"].ToString();

            bean.GroupId = groupId;
            bean.State = "exitgroup";

            IMApplication Instance = IMApplication.Instance();
            string rooms = Instance.Cache.get("group_list");
            // Clears the same keys as a self-delete in member(): the group_list item, "group_<id>"
            // and the member-key prefix. The group chat is also passed to MDM.delete.
            List<string> list = new List<string>(rooms.Split(','));
            list.Remove(groupId);
            Instance.Cache.update("group_list", string.Join(",", list.ToArray()));//更新列表
            Instance.Cache.remove("group_" + groupId);
            Instance.Cache.removeStartWith("group_member_" + groupId);
            Instance.MDM.delete(new MessageBean("", "", groupId, "", "", IMConst.IM_MESSAGE_TYPE.groupchat, ""));

            Instance.OnGroupEvent_Exit(this, new IMEventArgs(bean));
        }

        /// <summary>
        /// 群组解散
        /// </summary>
        /// <param name="msgdata"></param>
        private void remove(MessageBean msgdata)
        {
            GroupBean bean = new GroupBean();
            Hashtable msgbean = msgdata.GetBean();
            msgbean = msgbean["content"] as Hashtable;
            string groupId = "";
            // The group id may sit directly under content or under content.data, depending on
            // which of the two action codes delivered it.
            if (msgbean.ContainsKey("groupid"))
                groupId = msgbean["groupid"].ToString();
            else
            {
                msgbean = msgbean["data"] as Hashtable;
                groupId = msgbean["groupid"].ToString();
            }

            bean.GroupId = groupId;
            // Raised through the same Exit event as exit(). Listeners can tell them apart by
            // State, "deletegroup" here versus "exitgroup" there.
            bean.State = "deletegroup";

            IMApplication Instance = IMApplication.Instance();
            string rooms = Instance.Cache.get("group_list");
            List<string> list = new List<string>(rooms.Split(','));
            list.Remove(groupId);
            Instance.Cache.update("group_list", string.Join(",", list.ToArray()));//更新列表
            Instance.Cache.remove("group_" + groupId);
            Instance.Cache.removeStartWith("group_member_" + groupId);
            Instance.MDM.delete(new MessageBean("", "", groupId, "", "", IMConst.IM_MESSAGE_TYPE.groupchat, ""));

            Instance.OnGroupEvent_Exit(this, new IMEventArgs(bean));
        }
    }
}
