/*
 * Carries the details of one file transfer: file name, peer user, file id, the IQ or Presence
 * stanza involved, and the target JID, plus media play time, message link, snap flag and local
 * path. Unless they are set, string fields start as "", the stanza and JID fields as null, Type as
 * "CHAT", IsSend as true and PlayTime as 0.
 */
using agsXMPP.protocol.client;
using System;

namespace dravaza.sdk.win.Bean
{
    public class UserFileInfo
    {
        private string fileName = "";
        private string userId = "";
        private string userName = "";
        private string fileId = "";
        private IQ fileIq = null;
        private Presence filePres = null;
        private agsXMPP.Jid to;

        #region 2.0 添加2016-11-4
        /// <summary>
        /// Default channel for a transfer; the existing comment on Type names the other option.
        /// </summary>
        private string file_type = "CHAT";
        /// <summary>
        /// true marks an outgoing transfer and false an incoming one, as exposed by IsSend.
        /// </summary>
        private bool file_dirction = true;

        private int _playtime = 0;
        /// 毫秒
        public int PlayTime
        {
            get { return _playtime; }
            set { _playtime = value; }
        }

        private string _joinmsgid = "";
        /// <summary>
        /// MessageID reads and writes the _joinmsgid field, which starts as "".
        /// </summary>
        public string MessageID
        {
            get { return _joinmsgid; }
            set { _joinmsgid = value; }
        }

        public bool IsSnap
        {
            set;
            get;
        }

        /// <summary>
        /// 如果是发送的文件，必填
        /// </summary>
        public string LocalFilePath
        {
            set;
            get;
        }

        #endregion

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        public string FileId
        {
            get { return fileId; }
            set { fileId = value; }
        }
        public IQ FileIq
        {
            get { return fileIq; }
            set { fileIq = value; }
        }
        public Presence FilePres
        {
            get { return filePres; }
            set { filePres = value; }
        }

        public agsXMPP.Jid ToJid
        {
            get { return to; }
            set { to = value; }
        }

        /// <summary>
        /// 聊天 CHAT LIVE
        /// </summary>
        public string Type
        {
            get { return file_type; }
            set { file_type = value; }
        }

        /// <summary>
        /// 发送或者接收
        /// </summary>
        public bool IsSend
        {
            get { return file_dirction; }
            set { file_dirction = value; }
        }

        public UserFileInfo()
        {
        }

        /// <summary>
        /// The first argument is stored as FileName even though it is named filePath. LocalFilePath
        /// is left unset by this constructor.
        /// </summary>
        public UserFileInfo(string filePath, string userID, string userName, string fileID)
        {
            this.fileName = filePath;
            this.userId = userID;
            this.userName = userName;
            this.fileId = fileID;
        }

    }
}
