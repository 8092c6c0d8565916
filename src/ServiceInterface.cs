/*
 * Holds the server paths used by the SDK as public static strings that callers append to
 * App.Server, as in App.Server + sendBusiness. Most are built by appending a module and action
 * query to DataAccessInterface. C# runs static field initializers in textual order, so
 * DataAccessInterface must stay declared above every field that uses it. The composed strings are
 * built once, so a later change to DataAccessInterface does not update them. Paths ending in "="
 * expect the caller to append a value, and pushAppInfo holds the same query as appInfo.
 */
using System;

namespace dravaza.sdk.win
{
    /// <summary>
    /// The fields are assignable rather than const, so any code can point a single endpoint
    /// somewhere else at run time, and every later caller sees the change.
    /// </summary>
    public class ServiceInterface
    {
        /// <summary>
        /// 数据访问通用接口  post方式
        /// </summary>
        public static String DataAccessInterface = "/api/http/exec_dataaccess";
        /// <summary>
        /// 通用上传接口
        /// </summary>
        public static String SendFile = "/api/send/file";
        /// <summary>
        /// 查询文件是否上传
        /// </summary>
        public static String checkChunkNum = DataAccessInterface + "?module=Api&action=checkfilechunk";
        /// <summary>
        /// 微应用上传图片
        /// </summary>
        public static String picUpload_MicroApp =  DataAccessInterface + "?module=ApiMicroApp&action=UploadFile";
        /// <summary>
        /// 带参数的图片连接
        /// </summary>
        public static String getLogo = DataAccessInterface + "?module=Api&action=getLogo";
        /// <summary>
        /// donet APP 
        /// </summary>
        public static String appInfo = DataAccessInterface + "?module=app&action=getappinfo";
        /// <summary>
        /// 删除文件
        /// </summary>
        public static String RemoveFile = DataAccessInterface + "?module=Api&action=removefile";
        /// <summary>
        /// 管理平台地址
        /// </summary>
        public static String getManagerPlatformUrl = DataAccessInterface + "?module=Api&action=getSystemParam&name=manager_platform_url";
        /// <summary>
        /// 撤回消息
        /// </summary>
        public static String RevokeMessage = DataAccessInterface + "?module=Api&action=revokeMsg";
        /// <summary>
        /// 上传头像
        /// </summary>
        public static String UpdateUserPhoto = DataAccessInterface + "?module=ApiHR&action=staff_photoChange";
        /// <summary>
        /// 获取用户扩展属性
        /// </summary>
        public static String getUsereExtentinfo = DataAccessInterface + "?module=ApiHR&action=staff_extendinfo&staff=";

        /// <summary>
        /// A shared long starting at 0 that any caller can read or write; nothing in this class
        /// uses it. ServerTimeDiffURL beside it is a standalone path outside the data-access
        /// endpoint.
        /// </summary>
        public static long  servertimeDiff =0;
        public static string ServerTimeDiffURL = "/interface/getserverdifftime";
          /// <summary>
        /// 查询(搜索)
        /// </summary>
        public static String fuzzyQuery =  DataAccessInterface + "?module=ApiHR&action=staff_search&search=";
        /// <summary>
        /// 查询
        /// </summary>
        public static String DeptSaffQuery = DataAccessInterface + "?module=ApiHR&action=staff_query";

        /// <summary>
        /// 统计总数
        /// </summary>
        public static string DeptSaffCountQuery = DataAccessInterface + "?module=ApiHR&action=staff_count";

        /// <summary>
        /// 登录接口
        /// </summary>
        public static String getLogin = "/interface/logincheck";

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public static String getStaff = "/api/baseinfo/getstaffcard?staff=";

        /// <summary>
        ///获取人员信息
        /// </summary>
        public static String getStaffFullDeptName = DataAccessInterface + "?module=staff&action=getStaffFullDeptname&params=";

        /// <summary>
        ///获取指定群组信息
        /// </summary>
        public static String getGroupInfo = DataAccessInterface + "?module=group&action=Get&params=";

        /// <summary>
        ///获取群组成员
        /// </summary>
        public static String getGroupMembers = DataAccessInterface + "?module=group&action=getGroupMembers&params=";

        /// <summary>
        ///获取群共享文件
        /// </summary>
        public static String getGroupShareFile = DataAccessInterface + "?module=group&action=getsharefile";
        /// <summary>
        ///删除群成员发布的文件
        /// </summary>
        public static String delGroupShareFile = DataAccessInterface + "?module=group&action=deletesharefile";
        /// <summary>
        /// 修改密码
        /// </summary>
        public static String updatePwd = DataAccessInterface + "?module=staff&action=updatepassword";


        /// <summary>
        ///获取员工头象
        /// </summary>
        public static String getStaffImg = "/getfile/";

        /// <summary>
        /// 保存个人信息
        /// </summary>
        public static String saveUserInfo = DataAccessInterface + "?module=ApiHR&action=staff_modify";




        #region  第三版本使用的
        /// <summary>
        ///微应用表格类数据
        /// </summary>
        public static String microAppAttend = DataAccessInterface + "?module=ApiServiceAcc&action=getattenmicroaccount";


        /// <summary>
        /// 查询历史消息
        /// </summary>
        public static String queryMsgMicroApp = DataAccessInterface + "?module=ApiServiceAcc&action=getHisMessage";

        /// <summary>
        /// 获取最新消息
        /// </summary>
        public static String queryLastMsgMicroApp = DataAccessInterface + "?module=ApiServiceAcc&action=getLastMessage";

        /// <summary>
        /// 推送接口查询业务消息
        /// </summary>        
        public static String pushAppList = DataAccessInterface + "?module=app&action=get_AppList&";

        /// <summary>
        /// 推送业务详细消息查询
        /// </summary>        
        public static String pushAppInfo = DataAccessInterface + "?module=app&action=getappinfo";


        /// <summary>
        ///业务详细消息
        /// </summary>
        public static String queryMicDetailMsg = "/api/http/getpagepath/";

        /// <summary>
        ///上传错误报告
        /// </summary>
        public static String upErrorNotice = "/api/erreport";
     
        /// <summary>
        ///通知消息列表
        /// </summary>
        public static string noticeList = DataAccessInterface + "?module=ApiNotice&action=push_all_list";

        /// <summary>
        /// ApiNotice push_replylist query. It ends after the action name, so any parameters must be
        /// added by the caller as further query text or in the body.
        /// </summary>
        public static string noticeReplyList = DataAccessInterface + "?module=ApiNotice&action=push_replylist";
        /// <summary>
        /// ApiNotice push_receiverlist query, built the same way as the reply list path above.
        /// </summary>
        public static string noticeReceiveredList = DataAccessInterface + "?module=ApiNotice&action=push_receiverlist";
        /// <summary>
        ///通知反馈接口
        /// </summary>
        public static string noticeReply =   DataAccessInterface + "?module=ApiNotice&action=push_reply";
        /// <summary>
        ///阅读消息回执
        /// </summary>
        public static string noticeReceived =  DataAccessInterface + "?module=ApiNotice&action=push_received";
        /// <summary>
        ///检验版本
        /// </summary>
        public static string check_version = DataAccessInterface + "?module=Api&action=check_Version";
        /// <summary>
        ///获取敏感词
        /// </summary>
        public static string getKeywrods =  DataAccessInterface + "?module=FilterKey&action=getList&params=";

        /// <summary>
        /// The cloud disk read queries end in params=, so the caller appends the parameter value
        /// directly, as in queryCloudDiskDir + value.
        /// </summary>
        public static string queryCloudDiskDir = DataAccessInterface + "?module=CloudDisk&action=getDirList&params=";

        /// <summary>
        /// Same params= convention, for the CloudDisk getDirFileList action.
        /// </summary>
        public static string queryCloudDiskFile = DataAccessInterface + "?module=CloudDisk&action=getDirFileList&params=";

        /// <summary>
        /// Same params= convention, for the CloudDisk getFileOpts action.
        /// </summary>
        public static string queryCloudDiskFileOpts = DataAccessInterface + "?module=CloudDisk&action=getFileOpts&params=";

        /// <summary>
        /// Unlike the read queries above, this ends after the action name, so its data must come
        /// from extra query text or a request body supplied by the caller.
        /// </summary>
        public static string setCloudDiskFileOpts = DataAccessInterface + "?module=CloudDisk&action=setFileOpts";

        /// <summary>
        /// Ends after the action name like setCloudDiskFileOpts, with the CloudDisk publishFile
        /// action.
        /// </summary>
        public static string setCloudDiskFilePublish = DataAccessInterface + "?module=CloudDisk&action=publishFile";

            /// <summary>
            ///获取最新文件Id
            /// </summary>
        public static string getCloudDiskLastFileId  = DataAccessInterface + "?module=CloudDisk&action=getLastFileIdByHistroyId&params=";


        /// <summary>
        /// Used by Message.sendBusiness with a form body of from, to, receivetype, code, bid and
        /// data, plus noticeinfo, targetdevice and onlyonline when they apply.
        /// </summary>
        public static string sendBusiness =  DataAccessInterface + "?module=ApiMessage&action=sendBusinessMessage";
        /// <summary>
        ///微应用发送文本消息
        /// </summary>
        public static string sendMicroTextMsg =  DataAccessInterface + "?module=ApiMicroApp&action=TextMsg";
        /// <summary>
        ///微应用发送图片消息
        /// </summary>
        public static string sendMicroPictureMsg =  DataAccessInterface + "?module=ApiMicroApp&action=PictureMsg";
        /// <summary>
        ///微应用发送图文消息
        /// </summary>
        public static string sendMicroTextPictureMsg =  DataAccessInterface + "?module=ApiMicroApp&action=TextPictureMsg";

        /// <summary>
        /// Used by Message.sendChat with a form body of from, to, receivetype and message, plus
        /// onlyonline when it is requested.
        /// </summary>
        public static string sendChat =  DataAccessInterface + "?module=ApiMessage&action=sendChatMessage";
        /// <summary>
        /// 分享消息
        /// </summary>
        public static string sendShareMsg = DataAccessInterface + "?module=ApiMessage&action=sendShareMessage";


        #endregion
    }
}
