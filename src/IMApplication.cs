/*
 * Exposes one shared object that turns SDK notifications into .NET events. Creating it scans the
 * assembly holding this class for classes implementing an interface named IObjectManager, builds
 * each and calls its RegisterAction; LoadMainAssembly repeats this for an application assembly.
 * Each On* method raises its matching event, with the payload carried in an IMEventArgs, only when
 * that event has subscribers; the specific group, staff, roster and service account methods fall
 * back to their category event when the specific one has none. Register sets the id, key and base
 * folder, and AppInfo uses the id to fetch and cache the app's details.
 */
using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.dbcache;
using dravaza.sdk.win.Manager;
using dravaza.sdk.win.net;
using System.Reflection;
using dravaza.sdk.win.util;

namespace dravaza.sdk.win
{
    public class IMApplication
    {
        /// <summary>
        /// Holds the single instance; null until the first call to Instance.
        /// </summary>
        private static IMApplication app = null;

        /// <summary>
        /// Every event here is handed an IMEventArgs and can be raised only from its On* method
        /// below, which skips it when no handler is attached.
        /// </summary>
        public event EventHandler IMErrorEvent;
        public event EventHandler IMCloseEvent;
        public event EventHandler IMRosterEvent;
        public event EventHandler IMGroupEvent;
        /// <summary>
        /// The group sub-events from here through IMGroupEvent_Member_Modify fall back to
        /// IMGroupEvent when they have no subscribers, so a handler on IMGroupEvent alone still
        /// receives them.
        /// </summary>
        public event EventHandler IMGroupEvent_Join;
        public event EventHandler IMGroupEvent_ForceExit;
        public event EventHandler IMGroupEvent_Exit;
        public event EventHandler IMGroupEvent_Update;
        public event EventHandler IMGroupEvent_Member_Join;
        public event EventHandler IMGroupEvent_Member_Exit;
        public event EventHandler IMGroupEvent_Member_Modify;
        public event EventHandler IMServiceAccountEvent;
        public event EventHandler IMDeptEvent;
        public event EventHandler IMStaffEvent;
        /// <summary>
        /// The staff sub-events from here through IMStaffEvent_ChangeDept fall back to IMStaffEvent
        /// through OnStaffEvent.
        /// </summary>
        public event EventHandler IMStaffEvent_NewStaff;
        public event EventHandler IMStaffEvent_ModifyStaff;
        public event EventHandler IMStaffEvent_DisabledStaff;
        public event EventHandler IMStaffEvent_RemoveStaff;
        public event EventHandler IMStaffEvent_ChangePassword;
        public event EventHandler IMStaffEvent_ChangeDept;
        /// <summary>
        /// The roster sub-events from here through IMRosterEvent_Remove fall back to IMRosterEvent
        /// through OnRosterEvent.
        /// </summary>
        public event EventHandler IMRosterEvent_Request;
        public event EventHandler IMRosterEvent_Agree;
        public event EventHandler IMRosterEvent_Reject;
        public event EventHandler IMRosterEvent_Remove;
        /// <summary>
        /// The IMSA events are raised by the OnServiceNo* methods, whose names differ from theirs,
        /// and fall back to IMServiceAccountEvent.
        /// </summary>
        public event EventHandler IMSADeleteMessage;
        public event EventHandler IMSAForceUpdateMessage;
        public event EventHandler IMSARevokeMessage;
        public event EventHandler IMSAReceiveTextPictureMsg;
        public event EventHandler IMSAReceiveTextMsg;
        public event EventHandler IMSAReceivePictureMsg;

        /// <summary>
        /// Message events have no fallback: with no subscriber, the MessageBean is not passed on by
        /// this class.
        /// </summary>
        public event EventHandler IMMessageEvent;
        public event EventHandler IMDisposeMessageEvent;
        /// <summary>单聊消息已读事件</summary>
        public event EventHandler IMMessageReadEvent;
        /// <summary>单聊消息回执事件</summary>
        public event EventHandler IMReceiptMessageEvent;
        public event EventHandler IMStatusChangeEvent;
        public event EventHandler IMMediaChangeEvent;
        public event EventHandler IMClientVersionEvent;
        /// <summary>关键字变更推送时间</summary>
        public event EventHandler IMKeywordsChangeEvent;
        /// <summary>云盘文件分享事件</summary>
        public event EventHandler IMClouddiskFileSharedEvent;
        /// <summary>系统通知</summary>
        public event EventHandler IMNewNoticeEvent;
        /// <summary>验证成功</summary>
        public event EventHandler IMUserAuthEvent;



        /// <summary>
        /// The first call creates the object and so runs the constructor's assembly scan and every
        /// found manager's RegisterAction; later calls return the same object.
        /// </summary>
        public static IMApplication Instance()
        {
            if (app == null)
                app = new IMApplication();

            return app;
        }
        /// <summary>
        /// Returned by Appid and Appkey and replaced by Register; AppInfo sends appid with its
        /// request.
        /// </summary>
        string appid = "YOUR_APP_ID";
        string appkey = "YOUR_APP_KEY";
        /// <summary>
        /// Given a default by the constructor; Register replaces it only when passed a non-null
        /// folder.
        /// </summary>
        string baseDir = "";
        /// <summary>
        /// Static, so the Debug flag is shared by all callers and can be set before Instance is
        /// ever called.
        /// </summary>
        static bool isdebug = false;

        /// <summary>
        /// Cached AppInfo response; stays null until a read of AppInfo yields a non-null result.
        /// </summary>
        Hashtable appinfo = null;

        /// <summary>
        /// This class never assigns MDM or Cache, so both stay null unless set from outside.
        /// </summary>
        public MessageMode MDM = null;//重mdm数据库中读取消息列表
        public ConfigMode Cache = null;//消息缓存，主要是配置项的缓存

        /// <summary>
        /// Private so Instance is the only way to obtain the object; sets the default base folder
        /// first, then registers the managers found in this assembly.
        /// </summary>
        private IMApplication()
        {
            // Default folder is the user's Personal (Documents) folder with a dravaza subfolder
            // appended using a backslash separator.
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\dravaza";

            Type[] types = Assembly.GetExecutingAssembly().GetTypes();

            foreach (Type cls in types) {
                // GetInterface matches by interface name; types with no interface of that name
                // return null and are skipped.
                Type intf = cls.GetInterface("IObjectManager");
                if (intf != null)
                {
                    // Activator.CreateInstance needs a public parameterless constructor; the
                    // instance is used only to call RegisterAction and is not kept here.
                    IObjectManager manager = (IObjectManager)Activator.CreateInstance(cls);
                    manager.RegisterAction();
                }
            }
            
        }

        public ArrayList ChatFace = null;
        public string ChatFaceString = null;
        /// <summary>
        /// Set by LoadMainAssembly; null until that is called.
        /// </summary>
        public Assembly MainAssembly = null;

        /// <summary>
        /// Stores the assembly in MainAssembly, then runs the same IObjectManager scan as the
        /// constructor over it; passing the assembly that holds this class would call
        /// RegisterAction again on new instances of its managers.
        /// </summary>
        public void LoadMainAssembly(Assembly mainAssembly)
        {
            MainAssembly = mainAssembly;

            Type[] types = mainAssembly.GetTypes();

            foreach (Type cls in types)
            {
                Type intf = cls.GetInterface("IObjectManager");
                if (intf != null)
                {
                    IObjectManager manager = (IObjectManager)Activator.CreateInstance(cls);
                    manager.RegisterAction();
                }
            }

        }
        /// <summary>
        /// Backed by the static isdebug field, so setting it affects every caller.
        /// </summary>
        public static bool Debug
        {
            set
            {
                isdebug = value;
            }
            get
            {
                return isdebug;
            }
        }

        /* 关键字变更 */
        public void OnKeywordChangeEvent(object sender, Object args)
        {
            // Raising only when non-null avoids invoking an empty delegate, which would throw; the
            // payload is wrapped as given, so it may be any object. The other single-event On*
            // methods follow the same pattern.
            if (IMKeywordsChangeEvent!=null)
                IMKeywordsChangeEvent(sender, new IMEventArgs(args));
        }
        /* 版本推送事件 */
        public void OnClientVersionEvent(object sender, Object args)
        {
            if (IMClientVersionEvent != null)
                IMClientVersionEvent(sender, new IMEventArgs(args));
        }

        /* 推送poc url事件 */
        public void OnMediaChangeEvent(object sender, Hashtable args)
        {
            if (IMMediaChangeEvent != null)
                IMMediaChangeEvent(sender, new IMEventArgs(args));
        }

		public void OnErrorEvent(object sender, Hashtable args)
		{
			if (IMErrorEvent != null) {
                IMEventArgs e = new IMEventArgs(args);
                IMErrorEvent(sender, e);
            }
		}


        public void OnCloseEvent(object sender, Object args)
        {
            if (IMCloseEvent != null) {
                IMEventArgs e = new IMEventArgs(args);
                IMCloseEvent(sender, e);
            }
        }

        /* 授权成功事件 */
        public void OnUserAuthOKEvent(object sender, IMSession args)
        {
            if (IMUserAuthEvent != null)
            {
                IMEventArgs e = new IMEventArgs(args);
                IMUserAuthEvent(sender, e);
            }
        }

        public void OnRosterEvent(object sender, Object args)
        {
            // When IMRosterEvent has no subscribers nothing happens, not even the type check.
            if (IMRosterEvent != null) {
                // Exact type comparison: an IMEventArgs forwarded by a specific roster method is
                // passed on unchanged, while any other payload, an IMEventArgs subclass included,
                // is wrapped in a new IMEventArgs. args must be non-null when a handler is
                // attached, since GetType is called on it.
                if (!(args.GetType() == typeof(IMEventArgs)))
                {
                    IMEventArgs n = new IMEventArgs(args);
                    IMRosterEvent(sender, n);
                }
                else
                {
                    IMRosterEvent(sender, (IMEventArgs)args);
                }
         
            }
        }

        public void OnGroupEvent(object sender, Object args)
        {
            if (IMGroupEvent != null) {
                // Same rule as OnRosterEvent, so group sub-events reaching here keep their
                // original IMEventArgs object.
                if (!(args.GetType() == typeof(IMEventArgs)))
                {
                    IMEventArgs m = new IMEventArgs(args);
                    IMGroupEvent(sender, m);
                }
                else
                {
                    IMGroupEvent(sender, (IMEventArgs)args);
                }
             }
        }

        /// <summary>
        /// Example: with a handler only on IMGroupEvent, IMGroupEvent_Join is null, OnGroupEvent
        /// sees the exact type IMEventArgs and hands this same e to IMGroupEvent; with no handler
        /// on either event nothing is raised.
        /// </summary>
        public void OnGroupEvent_Join(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Join != null)
            {
                IMGroupEvent_Join(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }
        public void OnGroupEvent_Exit(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Exit != null)
            {
                IMGroupEvent_Exit(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }
        public void OnGroupEvent_ForceExit(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_ForceExit != null)
            {
                IMGroupEvent_ForceExit(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }
        public void OnGroupEvent_Update(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Update != null)
            {
                IMGroupEvent_Update(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }
        /// <summary>
        /// A specific handler, when attached, takes the event on its own; IMGroupEvent is then not
        /// raised for it.
        /// </summary>
        public void OnGroupEvent_Member_Join(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Member_Join != null)
            {
                IMGroupEvent_Member_Join(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }

        public void OnGroupEvent_Member_Exit(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Member_Exit != null)
            {
                IMGroupEvent_Member_Exit(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }

        public void OnGroupEvent_Member_Modify(object sender, IMEventArgs e)
        {
            if (IMGroupEvent_Member_Modify != null)
            {
                IMGroupEvent_Member_Modify(sender, e);
            }
            else
            {
                OnGroupEvent(sender, e);
            }
        }

        


        /* 部门相关事件 */
        public void OnDeptEvent(object sender, Object args)
        {
            // This class has no dept sub-events, so every department notification enters here
            // directly.
            if (IMDeptEvent != null) {
                if (!(args.GetType() == typeof(IMEventArgs)))
                {
                    IMEventArgs m = new IMEventArgs(args);
                    IMDeptEvent(sender, m);
                }
                else {
                    IMDeptEvent(sender, (IMEventArgs)args);
                }
            }
        }

        /* 员工相关事件 */
        public void OnStaffEvent(object sender, Object args)
        {
            // Receives staff sub-events only when their specific event has no handlers, keeping
            // their IMEventArgs unchanged through the exact-type check.
            if (IMStaffEvent != null) {
                if (!(args.GetType() == typeof(IMEventArgs)))
                {
                    IMEventArgs e = new IMEventArgs(args);
                    IMStaffEvent(sender, e);
                }
                else {
                    IMStaffEvent(sender, (IMEventArgs)args);
                }
             }
        }

        public void OnStaffEvent_NewStaff(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_NewStaff != null)
            {
                IMStaffEvent_NewStaff(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }
        public void OnStaffEvent_ModifyStaff(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_ModifyStaff != null)
            {
                IMStaffEvent_ModifyStaff(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }
        public void OnStaffEvent_DisabledStaff(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_DisabledStaff != null)
            {
                IMStaffEvent_DisabledStaff(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }

        public void OnStaffEvent_RemoveStaff(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_RemoveStaff != null)
            {
                IMStaffEvent_RemoveStaff(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }

        /// <summary>
        /// Example: with handlers on both IMStaffEvent_ChangePassword and IMStaffEvent, only the
        /// former fires; detach it and IMStaffEvent receives the same e.
        /// </summary>
        public void OnStaffEvent_ChangePassword(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_ChangePassword != null)
            {
                IMStaffEvent_ChangePassword(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }

        public void OnStaffEvent_ChangeDept(object sender, IMEventArgs e)
        {
            if (IMStaffEvent_ChangeDept != null)
            {
                IMStaffEvent_ChangeDept(sender, e);
            }
            else
            {
                OnStaffEvent(sender, e);
            }
        }

        /// <summary>
        /// Falls back through OnRosterEvent, whose exact-type check passes e on without
        /// re-wrapping.
        /// </summary>
        public void OnRosterEvent_Request(object sender, IMEventArgs e)
        {
            if (IMRosterEvent_Request != null)
            {
                IMRosterEvent_Request(sender, e);
            }
            else
            {
                OnRosterEvent(sender, e);
            }
        }

        public void OnRosterEvent_Agree(object sender, IMEventArgs e)
        {
            if (IMRosterEvent_Agree != null)
            {
                IMRosterEvent_Agree(sender, e);
            }
            else
            {
                OnRosterEvent(sender, e);
            }
        }
        public void OnRosterEvent_Reject(object sender, IMEventArgs e)
        {
            if (IMRosterEvent_Reject != null)
            {
                IMRosterEvent_Reject(sender, e);
            }
            else
            {
                OnRosterEvent(sender, e);
            }
        }

        public void OnRosterEvent_Remove(object sender, IMEventArgs e)
        {
            if (IMRosterEvent_Remove != null)
            {
                IMRosterEvent_Remove(sender, e);
            }
            else
            {
                OnRosterEvent(sender, e);
            }

        }

        /// <summary>
        /// Entry point for service account notifications and the fallback target of the six
        /// OnServiceNo* methods.
        /// </summary>
        public void OnServiceAccountEvent(object sender, Object args)
        {
            if (IMServiceAccountEvent != null) {
                if (!(args.GetType() == typeof(IMEventArgs)))
                {
                    IMEventArgs m = new IMEventArgs(args);
                    IMServiceAccountEvent(sender, m);
                }
                else {
                    IMServiceAccountEvent(sender, (IMEventArgs)args);
                }
            }
        }

        /// <summary>
        /// Raises IMSAForceUpdateMessage, not an event named after this method.
        /// </summary>
        public void OnServiceNoForceUpdateMessage(object sender, IMEventArgs e)
        {
            if (IMSAForceUpdateMessage != null)
            {
                IMSAForceUpdateMessage(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }
        public void OnServiceNoDeleteMessage(object sender, IMEventArgs e)
        {
            if (IMSADeleteMessage != null)
            {
                IMSADeleteMessage(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }

        public void OnServiceNoRevokeMessage(object sender, IMEventArgs e)
        {
            if (IMSARevokeMessage != null)
            {
                IMSARevokeMessage(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }

        public void OnServiceNoReceiveTextPictureMsg(object sender, IMEventArgs e)
        {
            if (IMSAReceiveTextPictureMsg != null)
            {
                IMSAReceiveTextPictureMsg(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }

        public void OnServiceNoReceiveTextMsg(object sender, IMEventArgs e)
        {
            if (IMSAReceiveTextMsg != null)
            {
                IMSAReceiveTextMsg(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }
        /// <summary>
        /// Raises IMSAReceivePictureMsg, falling back like the other OnServiceNo* methods.
        /// </summary>
        public void OnServiceNoReceivePictureMsg(object sender, IMEventArgs e)
        {
            if (IMSAReceivePictureMsg != null)
            {
                IMSAReceivePictureMsg(sender, e);
            }
            else
            {
                OnServiceAccountEvent(sender, e);
            }
        }
        /* 消息相关事件 */
        public void OnMessageEvent(object sender, MessageBean args)
        {
            // Only IMMessageEvent is tried; unlike group or staff events there is no category
            // event to fall back to.
            if (IMMessageEvent != null) {
                IMEventArgs e = new IMEventArgs(args);
                IMMessageEvent(sender, e);
            }
        }

        public void OnDisposeMessageEvent(object sender, MessageBean args)
        {
            if (IMDisposeMessageEvent != null) {
                IMEventArgs e = new IMEventArgs(args);
                IMDisposeMessageEvent(sender, e);
            }
        }

        /* 单聊已读通知 */
        public void OnMessageReadEvent(object sender, MessageBean args)
        {
            // Read notices and receipts use their own events; a handler on IMMessageEvent does not
            // receive them.
            if (IMMessageReadEvent != null)
            {
                IMEventArgs e = new IMEventArgs(args);
                IMMessageReadEvent(sender, e);
            }
        }

        /* 单聊回执通知 */
        public void OnReceiptMessageEvent(object sender, MessageBean args)
        {
            if (IMReceiptMessageEvent != null)
            {
                IMEventArgs e = new IMEventArgs(args);
                IMReceiptMessageEvent(sender, e);
            }
        }

        /* 状态变更事件 */
        public void OnStatusEvent(object sender, Object args)
        {
            if (IMStatusChangeEvent != null) {
                IMEventArgs e = new IMEventArgs(args);
                IMStatusChangeEvent(sender, e);
            }
        }

        /* 云盘文件分享事件 */
        public void OnClouddiskFileSharedEvent(object sender, Object args)
        {
            if (IMClouddiskFileSharedEvent != null)
            {
                IMEventArgs e = new IMEventArgs(args);
                IMClouddiskFileSharedEvent(sender, e);
            }
        }

        /* 系统通知 */
        public void OnNoticeNewEvent(object sender, Object args)
        {
            if (IMNewNoticeEvent != null)
            {
                IMEventArgs e = new IMEventArgs(args);
                IMNewNoticeEvent(sender, e);
            }
        }




        public String Appid
        {
            get { return appid; }
        }
        public String Appkey
        {
            get { return appkey; }
        }

        /// <summary>
        /// Holds the constructor's default until Register is given a non-null folder.
        /// </summary>
        public String BaseDir
        {
            get { return baseDir; }
        
        }

        /// <summary>
        /// Passes null for the folder, so the current base folder is kept.
        /// </summary>
        public void Register(string p_appid, string p_appkey){
            this.Register(p_appid, p_appkey, null);
        }

        /// <summary>
        /// Overwrites appid and appkey even with null. Call it before the first AppInfo read:
        /// AppInfo caches the reply obtained with the appid current at that time, and later
        /// Register calls do not refresh it.
        /// </summary>
        public void Register(string p_appid, string p_appkey, string p_basedir)
        {
            this.appid = p_appid;
            this.appkey = p_appkey;
            // Only null keeps the current folder; an empty string would replace it.
            if (p_basedir!=null)
            this.baseDir = p_basedir;           
        }

        /// <summary>
        /// The first read performs the HTTP request on the caller's thread; later reads return the
        /// cached Hashtable.
        /// </summary>
        public Hashtable AppInfo
        {
            get {
                if (appinfo == null)
                {
                    // URL is the base from Util.GetFullUrl with the ServiceInterface.appInfo path
                    // appended.
                    String rurl = Util.GetFullUrl() + ServiceInterface.appInfo;
                    Web w = new Web();

                    // Request data is a params field holding a small JSON object, e.g.
                    // params={"appid":"abc"} when Appid is abc.
                    String json = w.GetHttpResult(rurl, Encoding.UTF8, true, "params={\"appid\":\"" + Appid + "\"}");
                    // Parses the reply into a Hashtable keyed by its top-level JSON fields; if the
                    // reply parses to null, appinfo stays null and the next read requests again.
                    appinfo = (Hashtable)JsonConvert.DeserializeObject(json, typeof(Hashtable));
                }
                return appinfo;
            }
        }

    }
}
