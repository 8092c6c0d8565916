/*
 * Shared constants for login and messaging: field names and return codes of the HTTP login reply,
 * a file size cap, device labels, and enums for connection error kinds and message categories.
 */
namespace dravaza.sdk.win.Client
{
    public class IMConst
    {
			  public const string USER_ATTR_OPENID = "login_account";
		       public const string RESULT_RETURN_CODE = "returncode";
        public  const string  RESULT_MSG_CODE = "msg";
        public  const string  RESULT_ERROR_CODE = "errorcode";
        /// <summary>
        /// Success code; login_pushserver treats any returncode other than this or RESULT_ERROR as
        /// AUTHOR_FAIL.
        /// </summary>
        public const string RESULT_OK="0000";
        public const string  RESULT_ERROR="9999";
        /// <summary>
        /// 1024 × 1024 × 50 = 52,428,800 bytes, 50 MB.
        /// </summary>
        public const long MAX_FILE_SIZE=1024*1024*50;
        public const string USER_LOGIN_DEVICE_WIN= "win";
        public const string USER_LOGIN_DEVICE_WEB="web";
        public const string  USER_LOGIN_DEVICE_MOBILE="mobile";
        /// <summary>
        /// Values are explicit; NONE is 8, not 0, so an unassigned field of this type reads
        /// SERVER_500.
        /// </summary>
        public enum IM_ERR_TYPE
        {
            SERVER_500 = 0,
            SERVER_DOWN = 1,
            NET_OFF = 2,
            NO_INTERNET = 3,
            AUTHOR_FAIL = 4,
            UNKNOW = 5,
            REPLACED = 6,
            TIMEOUT = 7,
            NONE = 8,
            MAUL = 9
        };
        public enum IM_MESSAGE_TYPE
        {
                /** 单聊 */
                chat,
                /** 群聊 */
                groupchat,
                /** PC和手机消息的同步消息 */
                sync_message,
                /** 推送数据类型 */
                business_data,
                /** 推送通知类型 */
                business_message,
                /** 客服公众账号 */
                serviceaccount,
                /** 广播 */
                broadcast,
                /** 普通 */
                other
         }  
    }
}
