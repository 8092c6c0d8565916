/*
 * Sends a micro-app message for one account. Assigning MssageObj sets MessageType to the object's
 * runtime class name. Send matches that name against the MicroMessageType constants, casts the
 * object, takes its JsonStr output and posts it with the account and group id through sendMsg.
 */
using System;
using System.Linq;
using System.Text;

using dravaza.sdk.win.net;
using dravaza.sdk.win.Push.Util;
using Newtonsoft.Json.Linq;
namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 微应用消息类型
    /// </summary>
    class MicroMessageType
    {
        /// <summary>
        /// 文本消息
        /// </summary>
        public const String TextMsg = "TextMessage";
        /// <summary>
        /// 图片消息
        /// </summary>
        public const String PictureMsg = "PictureMessage";

        /// <summary>
        /// 图文消息
        /// </summary>
        public const String TextPictureMsg = "PictureTextMessage";

      
      
    }


    class MicroMessage
    {
        String micro_account = "";
        String micro_groupid = "";
        String type = MicroMessageType.TextMsg;

        Object msgobj = null;

        public MicroMessage(String account)
        {
            this.micro_account = account;

        }

        public String GroupID
        {
            get { return micro_groupid; }

            set { micro_groupid = value.Trim(); }
        }

        public String MessageType
        {
            get { return type; }

            set { type = value.Trim(); }
        }

        public Object MssageObj
        {
            get { return msgobj; }

            set { msgobj = value;
            // For example, a TextMessage instance sets "TextMessage", which matches TextMsg.
            // Assigning null throws from GetType, and setting MessageType afterwards overrides the
            // derived name.
            this.MessageType = msgobj.GetType().Name;
            }
        }

        public String Send()
        {
            if (String.IsNullOrEmpty(micro_account))
            {

                return ResultWrap.WrapError("公众号帐号不能为空");
            }
            // The account and the object are checked first. A class name that matches none of the
            // three constants returns the invalid-type error.
            if (this.MssageObj == null)
            {
                return ResultWrap.WrapError("消息内容不能为空");
            }
            else
                if (this.MessageType == MicroMessageType.TextMsg)
                {

                    return sendMsg(App.Server + ServiceInterface.sendMicroTextMsg, ((TextMessage)MssageObj).JsonStr());
                }
                else if (this.MessageType == MicroMessageType.PictureMsg)
                {

                    return sendMsg(App.Server + ServiceInterface.sendMicroPictureMsg, ((PictureMessage)MssageObj).JsonStr());
                }
                else if (this.MessageType == MicroMessageType.TextPictureMsg)
                {

                    return sendMsg(App.Server + ServiceInterface.sendMicroTextPictureMsg, ((PictureTextMessage)MssageObj).JsonStr());
                }


            return ResultWrap.WrapError("无效的消息类型");

        }

        string sendMsg(String url, String itemStr)
        {


            StringBuilder post = new StringBuilder();
            post.Append("micro_account=" + Uri.EscapeDataString(this.micro_account));
            post.Append("&");
            // GroupID defaults to "", so an unset group is sent as an empty micro_groupid.
            post.Append("micro_groupid=" + Uri.EscapeDataString(this.GroupID));
            post.Append("&");
            post.Append("msg=" + Uri.EscapeDataString(itemStr));

            // All three values are escaped, and the server's reply is returned as text.
            return new Web().GetHttpResult(url, Encoding.UTF8, true, post.ToString());
        }


    }
}
