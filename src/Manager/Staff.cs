/*
 * Handles staff data for the client. It dispatches server-pushed staff notifications registered
 * under "Staff", and it offers queries for staff lists, profiles, photos, extended attributes and
 * full department names. Reads go through layers: the application key-value cache (keys "staff_",
 * "staff_para_" and "staff_deptname_"), the local StaffMode table, then the web service or an XMPP
 * employee query. Results fetched from those sources are written back into the caches.
 * Notification handlers drop the affected cache entries and queue GetInfo on the thread pool
 * before raising the matching application event. Results come back as ReturnResult Hashtables, go
 * to an optional ResultCallback, or are raised as events when no callback is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using agsXMPP;
using agsXMPP.protocol.iq.org;
using agsXMPP.protocol.iq.state;
using System.Collections.Specialized;
using dravaza.sdk.win.Client;
using Newtonsoft.Json;
using System.IO;

using dravaza.sdk.win.Message;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.DBCache;
using dravaza.sdk.win.util;
using dravaza.sdk.win.net;
using dravaza.sdk.win.Log;
using dravaza.sdk.win.dbcache;
using System.Data;
using Newtonsoft.Json.Linq;
using agsXMPP.Xml.Dom;

namespace dravaza.sdk.win.Manager
{
    public class Staff:IObjectManager
    {
        /// <summary>
        /// Read from the session once, when the instance is constructed, and reused by every IQ
        /// this instance sends.
        /// </summary>
        XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        /// <summary>
        /// Action and most public methods set this to the application singleton before using it.
        /// The private notification handlers rely on Action having set it.
        /// </summary>
        private IMApplication imapp = null;

        /// <summary>
        /// Recreated on each use for the photo category. It maps a staff jid to a photo URL.
        /// </summary>
        private MediaCache photocache = null;

        private StaffMode staffDB = null;

        #region 员工自定义属性Key
        /// <summary>
        /// 注:功能的标识是手机号是否显示，值为1、不显示，值为2，仅主管才显示，为0时显示
        /// </summary>
        public const string STAFF_EXTEND_ATTR_MOBILE_SHOW = "hidden_telephone";
        /// <summary>
        /// 会话回复消息（1、语音 2、文本，会发通知）
        /// </summary>
        public const string STAFF_EXTEND_ATTR_CHAT = "chat_reply";
        /// <summary>
        /// 群组回复消息（1、语音 2、文本，不发通知）
        /// </summary>
        public const string STAFF_EXTEND_ATTR_GROUP = "group_reply";
        /// <summary>
        /// 是否主管（0、否1、是）
        /// </summary>
        public const string STAFF_EXTEND_ATTR_MANAGEMENT = "ismanagement";
        #endregion
        public Staff()
        { }

        public void RegisterAction()
        {
            // Registers the same codes that Action switches on, under the name "Staff". A code
            // added to one list must also be added to the other, or it will either never arrive or
            // be ignored.
            BusinessAction.Register(new String[] { 
                "newstaff",
                "removeStaff",
                "staff-changepasswod",
                "disabledStaff",
                "staff-changeinfo",
                "staff_move_dept",
                "staff-extendinfo"
            }, "Staff");
        }

        public void Action(string actioncode, MessageBean msgdata)
        {
            // Set here because the private handlers below use imapp without fetching it
            // themselves.
            imapp = IMApplication.Instance();

            switch (actioncode)
            {
                case "newstaff":
                    newstaff(actioncode, msgdata);
                    break;
                case "removeStaff":
                    removestaff(actioncode, msgdata);
                    break;
                case "staff-changepasswod":
                    changepassword(actioncode, msgdata);
                    break;
                case "disabledStaff":
                    disabledstaff(actioncode, msgdata);
                    break;
                case "staff-changeinfo":
                    changeinfo(actioncode, msgdata);
                    break;
                case "staff_move_dept":
                    changedept(actioncode, msgdata);
                    break;
                case "staff-extendinfo":
                    updateExtendInfo(actioncode, msgdata);
                    break;
                // Unknown codes are ignored silently.
                default:
                    break;
            }
        }
        /// <summary>
        /// 刷新员工自定义属性
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        public void updateExtendInfo(string code, MessageBean msgdata)
        {
            // Expects content.data to be a Hashtable with "jid" and "list". If either key is
            // missing, the indexing or ToString throws.
            Hashtable buf = (Hashtable)msgdata.GetBean()["content"];
            buf = buf["data"] as Hashtable;
            string jid = buf["jid"].ToString();
            string cachekey = "staff_para_" + jid;
            imapp = IMApplication.Instance(); 
            string data = imapp.Cache.get(cachekey);
            if (string.IsNullOrEmpty(data))
            {
                // With nothing cached, the pushed list is stored as it is.
                imapp.Cache.update(cachekey, JsonConvert.SerializeObject(buf["list"]));
            }
            else
            {
                Hashtable cacheinfo = (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable));
                // buf["list"] is turned back into text with ToString and parsed, so it must hold a
                // JSON object. The merge keeps cached keys that the push does not mention, e.g.
                // cached {a:1,b:2} merged with {b:3} gives {a:1,b:3}.
                Hashtable newinfo = (Hashtable)JsonConvert.DeserializeObject(buf["list"].ToString(), typeof(Hashtable));
                foreach (object key in newinfo.Keys)
                {
                    if (cacheinfo.ContainsKey(key))
                    {
                        cacheinfo[key] = newinfo[key];
                    }
                    else
                    {
                        cacheinfo.Add(key, newinfo[key]);
                    }
                }
                imapp.Cache.update(cachekey, JsonConvert.SerializeObject(cacheinfo));
            }
        }

        /// <summary>
        /// 获取员工自定义属性
        /// </summary>
        /// <param name="staffid"></param>
        /// <param name="extnedKey"></param>
        /// <returns></returns>
        public string getExtendInfo(string staffid, string extnedKey)
        {
            this.imapp = IMApplication.Instance(); 
            string data = this.imapp.Cache.get("staff_para_" + staffid);
            Hashtable htdat = null;
            // Returns "0" when the key is absent or the service call fails. For the
            // mobile-visibility and management keys, that means "shown" and "not a manager".
            string retval = "0";
            if (!string.IsNullOrEmpty(data))
            {
                htdat = (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable));
                if (htdat.ContainsKey(extnedKey))
                    retval = Util.ObjectToString(htdat[extnedKey]);
            }
            else
            {
                // On a cache miss the whole attribute set for the staff id is fetched and cached,
                // so later calls for any key are served from the cache.
                string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getUsereExtentinfo + staffid, Encoding.UTF8, true, "");
                Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
                string returncode = Util.ObjectToString(htret["returncode"]);
                if (!returncode.Equals(IMConst.RESULT_OK))
                    return "0";
                string userjson = JsonConvert.SerializeObject(htret["data"]);
                // An empty attribute set can arrive as a JSON array. It becomes "{}" so it
                // deserializes into a Hashtable, and the cache then holds a non-empty string,
                // which stops later calls from refetching.
                if (userjson.Equals("[]"))
                    userjson = "{}";
                htdat = (Hashtable)JsonConvert.DeserializeObject(userjson,
                    typeof(Hashtable));
                imapp.Cache.update("staff_para_" + staffid, userjson);
                if (htdat.ContainsKey(extnedKey)) 
                    retval = Util.ObjectToString(htdat[extnedKey]);
            }
            return retval;
        }

        public Hashtable SetPhoto(string src)
        {
            string photofile = "photo";
            UploadFile[] files = new UploadFile[] {
            new UploadFile
            {
                Name = "photofile",
                Filename = photofile,
                ContentType = "text/plain",
                Stream = File.Open(src,FileMode.Open)
            } };
            NameValueCollection nvc = new NameValueCollection();
            // The upload is sent for the logged-in account read from the session's UserInfo, which
            // must already hold "login_account".
            nvc.Add("staff", IMSession.Instance().UserInfo["login_account"].ToString());
            string wsurl = Util.GetFullUrl() + ServiceInterface.UpdateUserPhoto;
            byte[] bc = new Web().UploadFiles(wsurl, files, nvc);

            string ret = Encoding.UTF8.GetString(bc);

            // A reply that is not a JSON object becomes an error result carrying the parse
            // message, rather than an exception.
            try
            {
                return (Hashtable)JsonConvert.DeserializeObject(ret,
                    typeof(Hashtable));
            }
            catch (Exception ex)
            {
                return new ReturnResult().ReturnResultError(ex.Message);
            }
        }

        /// <summary>
        /// 获取用户头像信息
        /// </summary>
        /// <param name="staffid"></param>
        /// <returns>头像HTTP URL</returns>
        public string GetUserPhotoUrl(string staffid)
        {
            photocache = new MediaCache(MediaCache.IMAGE_PHOTO);

            // A cached URL is returned at once. On a miss the logo service is asked with type
            // STAFF and this id.
            string photourl = photocache.get(staffid);

            if (!string.IsNullOrEmpty(photourl))
            {
                return photourl;
            }
            string prama = "type=STAFF&id=" + staffid;

            string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getLogo, Encoding.UTF8, true, prama);
            Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
            string returncode = Util.ObjectToString(htret["returncode"]);
            if (returncode.Equals(IMConst.RESULT_OK))
            {
                photourl = Util.ParseRequestUrl(Util.ObjectToString(htret["data"]));
                if (!photourl.Equals(""))
                {
                    // imapp may still be null here, because this method can be called without
                    // going through Action.
                    if (imapp == null)
                        imapp = IMApplication.Instance();
                    photocache.set(staffid, photourl);
                    Hashtable args = new Hashtable();
                    args.Add("jid", staffid);
                    args.Add("url", photourl);
                    // Raises the media-change event with the jid and the new URL after caching it.
                    imapp.OnMediaChangeEvent(this, args);

                    return photourl;
                }
            }
            // Failures and empty URLs fall back to the bundled default image. The default is
            // cached as well, so the service is not asked again for this id while the cache keeps
            // it.
            photocache.set(staffid, "images/user-photo.png");
            return "images/user-photo.png";
        }

        public void Query(ResultCallback func)
        {
            // Asks the server over XMPP for employees, with an empty department id and version.
            // OnGetEmployee gets the reply with func as its state.
            EmployeeQuery Equery = new EmployeeQuery();
            Equery.DeptId = "";
            Equery.Ver = "";
            EmployeeQueryIq Iq = new EmployeeQueryIq(agsXMPP.protocol.client.IqType.get);
            Iq.EmployeeQuery = Equery;

            XmppCon.IqGrabber.SendIq(Iq, new IqCB(OnGetEmployee), func);
        }

        public void Query(String deptid, ResultCallback func)
        {
            // Serves the department's staff from the local StaffMode table when it has rows.
            // Otherwise it falls back to the XMPP employee query for that department.
            staffDB = new StaffMode();
            StaffBean bean = new StaffBean();
            bean.DeptId = deptid;
            DataTable retBl = staffDB.queryDeptChild(bean);

            if (retBl.Rows.Count > 0)
            {
                List<StaffBean> retlist = new List<StaffBean>();
                foreach (DataRow row in retBl.Rows)
                {
                    StaffBean sbean = new StaffBean();
                    sbean.Jid = Util.ObjectToString(row["jid"]);
                    sbean.Name = Util.ObjectToString(row["nickname"]);
                    sbean.Photo = Util.ObjectToString(row["photo"]);
                    sbean.LoginAccount = Util.ObjectToString(row["account"]);
                    sbean.DeptId = Util.ObjectToString(row["deptid"]);
                    sbean.DeptName = Util.ObjectToString(row["deptname"]);
                    sbean.Duty = Util.ObjectToString(row["duty"]);
                    sbean.Mobile = Util.ObjectToString(row["mobile"]);
                    sbean.Sex = Util.ObjectToString(row["sex"]);
                    sbean.Spell = Util.ObjectToString(row["spell"]);
                    retlist.Add(sbean);
                }
                // With no callback, the list is raised as a staff event tagged "query". With a
                // callback, only the callback is called.
                if (func == null)
                {
                    IMEventArgs args = new IMEventArgs(retlist, "query");
                    IMApplication.Instance().OnStaffEvent(this, args);
                }
                else
                {
                    func(new ReturnResult().ReturnResultOK(retlist));
                }
            }
            else
            {
                // An empty local result sends the IQ. Its reply handler stores each employee in
                // StaffMode, so a later call for this department can be served locally.
                EmployeeQuery Equery = new EmployeeQuery();
                Equery.DeptId = deptid;
                Equery.Ver = "";
                EmployeeQueryIq Iq = new EmployeeQueryIq(agsXMPP.protocol.client.IqType.get);
                Iq.EmployeeQuery = Equery;

                XmppCon.IqGrabber.SendIq(Iq, new IqCB(OnGetEmployee), func);
            }
        }

        /// <summary>
        /// Handles the employee query reply. func is the ResultCallback given to SendIq, or null.
        /// </summary>
        private void OnGetEmployee(object sender, agsXMPP.protocol.client.IQ iq, object func)
        {
            imapp = IMApplication.Instance();
            try
            {
                if (iq.Type == agsXMPP.protocol.client.IqType.result)
                {
                    photocache = new MediaCache(MediaCache.IMAGE_PHOTO);
                    EmployeeItem[] items = (iq.Query as EmployeeQuery).GetEmployeeItems();
                    // A missing item list counts as empty, which gives an OK result with no staff.
                    if (items == null) items = new EmployeeItem[0];
                    staffDB = new StaffMode();

                    List<StaffBean> retlist = new List<StaffBean>();
                    foreach (EmployeeItem item in items)
                    {
                        StaffBean bean = new StaffBean();
                        bean.DeptId = item.DeptId;
                        bean.Jid = item.LoginName;
                        bean.Name = item.EmployeeName;
                        bean.Photo = Util.ObjectToString(item.GetAttribute("photo"));
                        bean.Desc = Util.ObjectToString(item.GetAttribute("p_desc"));
                        bean.Spell = Util.ObjectToString(item.GetAttribute("spell"));
                        retlist.Add(bean);
                        // Each employee's photo and row are written to the photo cache and
                        // StaffMode as they are read, before any result is delivered.
                        photocache.set(bean.Jid, bean.Photo);
                        staffDB.update(bean);
                    }
                    if (func == null)
                    {
                        // The event is named after the tag of the reply's first child element.
                        IMEventArgs args = new IMEventArgs(retlist, iq.FirstChild.TagName);
                        imapp.OnStaffEvent(this, args);
                    }
                    else
                    {
                        (func as ResultCallback)(new ReturnResult().ReturnResultOK(retlist));
                    }
                }
                else
                {
                    // A non-result reply becomes an error event, or an error result carrying the
                    // IQ error code when a callback was given.
                    if (func == null)
                    {
                        IMEventArgs args = new IMEventArgs(iq, "error");
                        imapp.OnStaffEvent(this, args);
                    }
                    else
                    {
                        (func as ResultCallback)(new ReturnResult().ReturnResultError(iq.Error.Code.ToString(), "error"));
                    }
                }
            }
            catch (System.Exception Exp)
            {
                // Any exception, including one thrown by the callback, is logged and raised as an
                // error event rather than rethrown.
                new LogWrite("Debug", "AppErr", Exp.Message, Exp.StackTrace);
                imapp.OnErrorEvent(this, new ReturnResult().ReturnResultError(Exp.Message));
            }
        }

        public Hashtable Query(String deptid, String key, String lastid, ResultCallback func)
        {
            List<StaffBean> blist = new List<StaffBean>();
            staffDB = new StaffMode();

            // Runs a paged search. The limit is fixed at 13 and lastid is sent as page_num; the
            // search text is URL-escaped, and a null key becomes empty.
            String parment = "deptid=" + deptid + "&search=" + Uri.EscapeDataString(key ?? "") + "&limit=13&page_num=" + lastid;

            string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.DeptSaffQuery, Encoding.UTF8, true, parment);
            Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
            string returncode = Util.ObjectToString(htret["returncode"]);
            // A non-OK reply goes to the callback and is returned unchanged.
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                if (func != null)
                {
                    func(htret);
                }
                return htret;
            }

            photocache = new MediaCache(MediaCache.IMAGE_PHOTO);
            IMApplication imapp = IMApplication.Instance();
            Roster roster = new Roster();
            // The data field is round-tripped through JSON into an ArrayList whose items are
            // JObjects. Every field read below must be present, or ToString on the missing token
            // throws.
            IList list = (ArrayList)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(htret["data"]), typeof(ArrayList));
            foreach (JObject fa in list)
            {
                StaffBean bean = new StaffBean();
                bean.Jid = fa["fafa_jid"].ToString();
                bean.Name = fa["nick_name"].ToString();
                bean.Photo = fa["photo_path"].ToString();
                bean.LoginAccount = fa["login_account"].ToString();
                bean.DeptId = fa["dept_id"].ToString();
                bean.DeptName = fa["dept_name"].ToString();
                bean.Duty = fa["duty"].ToString();
                bean.Mobile = fa["mobile"].ToString();
                bean.Sex = fa["sex_id"].ToString();
                bean.Spell = Util.GetSpellFirst(bean.Name);
                // Both is 1 when roster.IsBoth is true for the jid, and 0 otherwise.
                bean.Both = roster.IsBoth(bean.Jid) ? 1 : 0;
                blist.Add(bean);
                photocache.set(bean.Jid, bean.Photo);
            }

            if (func != null)
            {
                func(new ReturnResult().ReturnResultOK(blist));
            }
            // The callback and the return value each get their own, equal, OK result.
            return new ReturnResult().ReturnResultOK(blist);
        }

        public Hashtable Count(String deptid, String key, ResultCallback func)
        {
            // Asks for the count matching a department and search text. The raw service reply goes
            // to the callback and is returned, whatever its returncode.
            String parment = "deptid=" + deptid + "&search=" + Uri.EscapeDataString(key ?? "");

            string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.DeptSaffCountQuery, Encoding.UTF8, true, parment);
            Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));

            if (func != null)
            {
                func(htret);
            }
            return htret;
        }

        public Hashtable GetInfo(String staffid)
        {
            this.imapp = IMApplication.Instance(); 
            // Builds a StaffBean for one staff id. It reads the "staff_" cache entry or, on a
            // miss, asks the service, whose staff_full object is then cached.
            string data = imapp.Cache.get("staff_" + staffid);
            Hashtable staff = null;
            if (!string.IsNullOrEmpty(data))
            {
                staff = (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable));
            }
            else
            {
                string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getStaff + staffid, Encoding.UTF8, true, "");
                Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
                string returncode = Util.ObjectToString(htret["returncode"]);
                // A failed request returns the service reply itself, not a ReturnResult.
                if (!returncode.Equals(IMConst.RESULT_OK))
                    return htret;
                string userjson = JsonConvert.SerializeObject(htret["staff_full"]);
                staff = (Hashtable)JsonConvert.DeserializeObject(userjson,
                    typeof(Hashtable));
                imapp.Cache.update("staff_" + staffid, userjson);
                // When the id is the logged-in user, the fresh profile also replaces the session's
                // UserInfo.
                if (staffid.Equals(IMSession.Instance().IMUser))
                { IMSession.Instance().UserInfo = staff; }
            }

            Roster roster = new Roster();
            StaffBean bean = new StaffBean();
            bean.Jid = Util.ObjectToString(staff["jid"]);
            bean.Name = Util.ObjectToString(staff["nick_name"]);
            bean.Photo = Util.ParseRequestUrl(Util.ObjectToString(staff["photo_path"]));
            bean.LoginAccount = Util.ObjectToString(staff["login_account"]);
            bean.DeptId = Util.ObjectToString(staff["dept_id"]);
            bean.DeptName = Util.ObjectToString(staff["dept_name"]);
            bean.Duty = Util.ObjectToString(staff["duty"]);
            bean.Mobile = Util.ObjectToString(staff["mobile_bind"]);
            bean.Sex = Util.ObjectToString(staff["sex_id"]);
            bean.Spell = Util.GetSpellFirst(bean.Name);
            bean.Ldap_UID = Util.ObjectToString(staff["ldap_uid"]);
            bean.Both = roster.IsBoth(bean.Jid) ? 1 : 0;
            if (!string.IsNullOrEmpty(bean.Photo))
            {
                // The photo cache and StaffMode are written only when the data came from the
                // service, not from the cache.
                if (string.IsNullOrEmpty(data))
                {
                    photocache = new MediaCache(MediaCache.IMAGE_PHOTO);
                    photocache.set(bean.Jid, bean.Photo);
                }
            }
            else
            {
                // A staff member with no photo gets the bundled default image.
                bean.Photo = "images/user-photo.png";
            }
            if (string.IsNullOrEmpty(data))
            {
                staffDB = new StaffMode();
                staffDB.update(bean);
            }
            //轉換手機號
            string mobileshow = this.getExtendInfo(staff["jid"].ToString(), STAFF_EXTEND_ATTR_MOBILE_SHOW);
            if (mobileshow.Equals("1"))
            {
                bean.Mobile = "******";
            }
            else if (mobileshow.Equals("2"))
            { //标识为主管才显示，我与指定人
                string ismanagement = this.getExtendInfo(IMSession.Instance().IMUser, STAFF_EXTEND_ATTR_MANAGEMENT);
                if (!ismanagement.Equals("1"))
                    bean.Mobile = "******";
            }
            return new ReturnResult().ReturnResultOK(bean);
        }
        /// <summary>
        /// 标准获取全称部门名
        /// </summary>
        /// <param name="staffid"></param>
        /// <returns></returns>
        public Hashtable GetDeptFullName(string staffid)
        {
            this.imapp = IMApplication.Instance(); 
            // Cached names are returned without a request. On a miss, the request carries the id
            // as a small JSON object appended to the URL, e.g. {"staffid":"a@x"}.
            string data = imapp.Cache.get("staff_deptname_" + staffid);
            string datastaff = "";
            if (!string.IsNullOrEmpty(data))
            {
                datastaff = data;
            }
            else
            {
                string parment = "{\"staffid\":\"" + staffid + "\"}";

                string ret = new Web().GetHttpResult(Util.GetFullUrl() + ServiceInterface.getStaffFullDeptName + parment
                    , Encoding.UTF8, true, "");
                Hashtable htret = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));
                string returncode = Util.ObjectToString(htret["returncode"]);
                if (!returncode.Equals(IMConst.RESULT_OK))
                    return htret;
                datastaff = Util.ObjectToString(htret["data"]);
                // Only successful results are cached, and the value stored is the data field as a
                // string.
                imapp.Cache.update("staff_deptname_" + staffid, datastaff);
            }

            return new ReturnResult().ReturnResultOK(datastaff);
        }

        public Hashtable ModifyPassword(String oldpwd, String newpwd)
        {
            // Sends the old and new password as a JSON object in the params field and returns the
            // service reply as it is.
            Hashtable param = new Hashtable();
            param.Add("txtoldpwd", oldpwd);
            param.Add("txtnewpwd", newpwd);
            String myUrl = Util.GetFullUrl() + ServiceInterface.updatePwd;
            String parment = "params=" + JObject.FromObject(param).ToString();

            string ret = new Web().GetHttpResult(myUrl, Encoding.UTF8, true, parment);
            Hashtable resultH = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));

            return resultH;
        }

        public Hashtable Modify(Hashtable userdata)
        {
            // Null or empty input is rejected before any request is made.
            if (userdata == null || userdata.Count == 0)
            {
                return new ReturnResult().ReturnResultError("提交数据不能为空");
            }

            // The fields are sent as a JSON object in attr, for the logged-in user's account.
            String myUrl = Util.GetFullUrl() + ServiceInterface.saveUserInfo
                + "&staff=" + IMSession.Instance().IMUser;
            String parment = "attr=" + JObject.FromObject(userdata).ToString();

            string ret = new Web().GetHttpResult(myUrl, Encoding.UTF8, true, parment);
            Hashtable resultH = (Hashtable)JsonConvert.DeserializeObject(ret, typeof(Hashtable));

            return resultH;
        }
        public void SubscribeState(string staff)
        {
            Roster roster = new Roster();
            // Staff with whom the roster already reports IsBoth are skipped, so no subscription is
            // sent.
            if (roster.IsBoth(staff))
                return;
            agsXMPP.protocol.iq.state.SubItem item = new agsXMPP.protocol.iq.state.SubItem();
            item.RId = staff;
            item.RType = "2";
            agsXMPP.protocol.iq.state.Subscribe sub = new agsXMPP.protocol.iq.state.Subscribe();
            item.Action = "subscribe";
            sub.AddSubItem(item);

            agsXMPP.protocol.iq.state.SubscribeIq iq = new agsXMPP.protocol.iq.state.SubscribeIq(agsXMPP.protocol.client.IqType.set);
            iq.Subscribe = sub;
            // No reply handler is registered, so the result of the subscription is not observed
            // here.
            this.XmppCon.IqGrabber.SendIq(iq, null, "");
        }
        /// <summary>
        /// 收到了新的员工事件
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void newstaff(string code, MessageBean msgdata)
        {
            // Raises the new-staff event for the whole message.
            IMEventArgs args = new IMEventArgs(msgdata);
            Hashtable ht = msgdata.GetBean()["content"] as Hashtable;
            ArrayList datalist = ht["data"] as ArrayList;
            // For each new account, GetInfo is queued on the thread pool, so its profile is
            // fetched and cached in the background. The event below is raised at once, without
            // waiting for those fetches.
            foreach (JObject staffjson in datalist)
            {
                string account = Util.ObjectToString(staffjson["account"]);
                System.Threading.ThreadPool.QueueUserWorkItem((object a) =>
                {
                    GetInfo(account);
                });
            }
            imapp.OnStaffEvent_NewStaff(this, args);
        }
        /// <summary>
        /// 员工移除事件
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void removestaff(string code, MessageBean msgdata)
        {
            IMEventArgs args = new IMEventArgs(msgdata);
            imapp.OnStaffEvent_RemoveStaff(this, args);
        }
        /// <summary>
        /// 员工信息更改协议处理
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void changeinfo(string code, MessageBean msgdata)
        {
            Hashtable ht = msgdata.GetBean()["content"] as Hashtable;
            ht = ht["data"] as Hashtable;
            string photo = Util.ParseRequestUrl(Util.ObjectToString(ht["photo_path"]));
            string jid = ht["jid"].ToString();
            // The cached profile is dropped before the background GetInfo, so GetInfo misses the
            // cache and refetches from the service.
            imapp.Cache.remove("staff_" + jid);
            System.Threading.ThreadPool.QueueUserWorkItem((object a) =>
            {
                GetInfo(jid);
            });
            // A new photo is copied into the session's UserInfo when the jid is the current user,
            // and into group member lists and the roster.
            if (!string.IsNullOrEmpty(photo))
            {
                if (jid.Equals(IMSession.Instance().IMUser))
                {
                    IMSession.Instance().UserInfo["photo_path"] = photo;
                }
                new Group().UpdateMemberPhoto(jid, photo);
                new Roster().UpdatePhoto(jid, photo);
            }
            // A pushed duty change for the current user is mirrored into the session's UserInfo
            // right away.
            if (ht.ContainsKey("duty"))
            {
                if (jid.Equals(IMSession.Instance().IMUser))
                {
                    IMSession.Instance().UserInfo["duty"] = Util.ObjectToString(ht["duty"]);
                }
            }

            IMEventArgs args = new IMEventArgs(msgdata);
            imapp.OnStaffEvent_ModifyStaff(this, args);
        }
        /// <summary>
        /// 密码修改事件
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void changepassword(string code, MessageBean msgdata)
        {
            IMEventArgs args = new IMEventArgs(msgdata);
            imapp.OnStaffEvent_ChangePassword(this, args);
        }

        /// <summary>
        /// 用户禁用、启用事件
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void disabledstaff(string code, MessageBean msgdata)
        {
            IMEventArgs args = new IMEventArgs(msgdata);
            imapp.OnStaffEvent_DisabledStaff(this, args);
        }

        /// <summary>
        /// 员工部门移动协议处理
        /// </summary>
        /// <param name="code"></param>
        /// <param name="msgdata"></param>
        private void changedept(string code, MessageBean msgdata)
        {
            Hashtable ht = msgdata.GetBean()["content"] as Hashtable;
            ht = ht["data"] as Hashtable;
            string jid = ht["jid"].ToString();
            // The cached profile and department name are both dropped, and the local StaffMode row
            // is deleted, so the next lookups refetch with the new department.
            imapp.Cache.remove("staff_" + jid);
            imapp.Cache.remove("staff_deptname_" + jid);
            StaffBean bean = new StaffBean();
            bean.Jid = jid;
            new StaffMode().delete(bean);
            IMEventArgs args = new IMEventArgs(msgdata);
            imapp.OnStaffEvent_ChangeDept(this, args);
        }
    }
}
