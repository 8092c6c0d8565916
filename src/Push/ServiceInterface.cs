/*
 * Central table of server endpoint paths used when building request URLs. Every value is a path
 * relative to the server address, which callers prepend; SharedMessage, for example, uses
 * App.Server plus sendShareMsg. Most entries are DataAccessInterface followed by a query string
 * that selects a module and an action. They are grouped by area: micro-app messages, messaging,
 * staff, roster, organization, groups and scheduled tasks. The fields are public static and
 * assignable, so any code can change them at run time.
 */
using System;

namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// Only the static members carry data. The public constructor creates an instance with no
    /// state.
    /// </summary>
    class ServiceInterface
    {
        public ServiceInterface()
        {

        }
        /// <summary>
        /// This field must stay declared above the fields that concatenate it. Static initializers
        /// run in textual order, so a field declared earlier would see null here and end up holding
        /// only its query string.
        /// </summary>
        public static string DataAccessInterface = "/api/http/exec_dataaccess";
        /// <summary>
        /// 发送文件请求
        /// </summary>
        public static string SendFile = "/api/send/file";
        #region 微应用接口
        /// <summary>
        /// 图片上传
        /// </summary>
        public static string picUpload = DataAccessInterface + "?module=ApiMicroApp&action=UploadFile";
        #endregion
        /// <summary>
        ///  登录接口
        /// </summary>
        public static String getLogin = "/interface/logincheck";
        /// <summary>
        /// Staff card lookup. It uses the Api module rather than ApiHR.
        /// </summary>
        public static String getStaff = DataAccessInterface + "?module=Api&action=getstaffcard";

        /// <summary>
        ///  通知业务消息
        /// </summary>
        public static String sendBusiness = DataAccessInterface + "?module=ApiMessage&action=sendBusinessMessage";
        /// <summary>
        /// 发送公共文本消息接口
        /// </summary>
        public static string sendMicroTextMsg = DataAccessInterface + "?module=ApiMicroApp&action=TextMsg";
        /// <summary>
        ///发送图文消息   图片+摘要+标题+正文
        /// </summary>
        public static string sendMicroPictureMsg = DataAccessInterface + "?module=ApiMicroApp&action=PictureMsg";
      
        /// <summary>
        /// 发送多文图文结合消息   图+标题+正文
        /// </summary>
        public static string sendMicroTextPictureMsg = DataAccessInterface + "?module=ApiMicroApp&action=TextPictureMsg";
        /// <summary>
        ///发送聊天消息
        /// </summary>
        public static string sendChat = DataAccessInterface + "?module=ApiMessage&action=sendChatMessage";
        /// <summary>
        /// Share-message endpoint. SharedMessage.Send posts its form-encoded fields here.
        /// </summary>
        public static string sendShareMsg = DataAccessInterface + "?module=ApiMessage&action=sendShareMessage";

        /// <summary>
        /// 应用信息
        /// </summary>
        public static String appInfo = DataAccessInterface + "?module=app&action=getappinfo";

        /// <summary>
        /// 员工相关接口  13
        /// </summary>
        public static string staff_add = DataAccessInterface + "?module=ApiHR&action=staff_add";
        /// <summary>
        /// The ApiHR staff entries from here on each select one action of the ApiHR module. In most
        /// of them the action has the same name as the field.
        /// </summary>
        public static string staff_del = DataAccessInterface + "?module=ApiHR&action=staff_del";

        public static string staff_disabled = DataAccessInterface + "?module=ApiHR&action=staff_disabled";
        public static string staff_enabled = DataAccessInterface + "?module=ApiHR&action=staff_enabled";
        public static string staff_modify = DataAccessInterface + "?module=ApiHR&action=staff_modify";
        public static string staff_photoChange = DataAccessInterface + "?module=ApiHR&action=staff_photoChange";
        /// <summary>
        /// Here the field name and the action differ: the field says nameChange, while the action
        /// is staff_modifyNickname.
        /// </summary>
        public static string staff_nameChange = DataAccessInterface + "?module=ApiHR&action=staff_modifyNickname";
        public static string staff_deptChange = DataAccessInterface + "?module=ApiHR&action=staff_deptChange";
        public static string staff_dutyChange = DataAccessInterface + "?module=ApiHR&action=staff_dutyChange";
        public static string staff_mobileChange = DataAccessInterface + "?module=ApiHR&action=staff_mobileChange";
        /// <summary>
        /// Here the field is staff_modifypasswordChange, but the action is staff_modifypassword.
        /// </summary>
        public static string staff_modifypasswordChange = DataAccessInterface + "?module=ApiHR&action=staff_modifypassword";
        public static string staff_query = DataAccessInterface + "?module=ApiHR&action=staff_query";
        public static string staff_count = DataAccessInterface + "?module=ApiHR&action=staff_count";

        /// <summary>
        /// 通信录相关接口  7
        /// </summary>
        public static string roster_list = DataAccessInterface + "?module=staff&action=getFriendList";
        /// <summary>
        /// Roster entries use the staff module rather than ApiHR. The request list maps to the
        /// getFriendRequest action.
        /// </summary>
        public static string roster_reuest_list = DataAccessInterface + "?module=staff&action=getFriendRequest";
        public static string roster_is = DataAccessInterface + "?module=staff&action=getRoster";
        public static string roster_remove = DataAccessInterface + "?module=staff&action=removeFriend";
        public static string roster_reject = DataAccessInterface + "?module=staff&action=rejectFriend";
        public static string roster_agree = DataAccessInterface + "?module=staff&action=agreeFriend";
        public static string roster_request = DataAccessInterface + "?module=staff&action=requestFriend";
        /// <summary>
        /// 组织相关接口  6
        /// </summary>

        public static string org_add = DataAccessInterface + "?module=ApiHR&action=org_add";
        /// <summary>
        /// Organization entries go to the ApiHR module, like the staff entries. org_batch_add is
        /// the bulk counterpart of org_add.
        /// </summary>
        public static string org_batch_add = DataAccessInterface + "?module=ApiHR&action=org_batch_add";
        public static string org_del = DataAccessInterface + "?module=ApiHR&action=org_del";
        public static string org_edit = DataAccessInterface + "?module=ApiHR&action=org_edit";
        public static string org_query = DataAccessInterface + "?module=ApiHR&action=org_query";
        public static string org_info = DataAccessInterface + "?module=ApiHR&action=org_info";

        /// <summary>
        /// 群组相关接口 8
        /// </summary>
        public static string group_info = DataAccessInterface + "?module=group&action=getGroupInfo";
        public static string group_list = DataAccessInterface + "?module=group&action=getGroupList";
        public static string group_member = DataAccessInterface + "?module=group&action=getGroupMember";
        /// <summary>
        /// group_del targets delDefaultGroup and group_join targets AddGroupEmployee, so these
        /// action names do not mirror the field names.
        /// </summary>
        public static string group_del = DataAccessInterface + "?module=group&action=delDefaultGroup";
        public static string group_join = DataAccessInterface + "?module=group&action=AddGroupEmployee";
        public static string group_quit = DataAccessInterface + "?module=group&action=delGroupMember";
        /// <summary>
        /// Department groups and private groups are created through two different actions,
        /// editGroup and editDiscussgroupGroup.
        /// </summary>
        public static string group_create_dept = DataAccessInterface + "?module=group&action=editGroup";
        public static string group_create_private = DataAccessInterface + "?module=group&action=editDiscussgroupGroup";


        /// <summary>
        /// 定时任务相关接口
        /// </summary>
        public static string crontab_list = DataAccessInterface + "?module=crontab&action=GetList";
        /// <summary>
        /// Scheduled-task entries under the crontab module. adduser, removeuser and userlist map to
        /// the AddScope, RemoveScope and getScope actions.
        /// </summary>
        public static string crontab_create = DataAccessInterface + "?module=crontab&action=Add";
        public static string crontab_remove = DataAccessInterface + "?module=crontab&action=Remove";
        public static string crontab_info = DataAccessInterface + "?module=crontab&action=getData";
        public static string crontab_adduser = DataAccessInterface + "?module=crontab&action=AddScope";
        public static string crontab_removeuser = DataAccessInterface + "?module=crontab&action=RemoveScope";
        public static string crontab_userlist = DataAccessInterface + "?module=crontab&action=getScope";
    }
}
