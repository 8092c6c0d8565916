/*
 * Queues file transfers for a chat client and runs each batch on a new background thread. Download
 * requests and outgoing one-to-one and group uploads each have their own list, and every add or
 * drain of these lists locks on the UserFileMgr type. ReceiveFile, sendfile and sendfilegroup copy
 * their list under the lock, put an empty list in its place, and then work on the copy outside the
 * lock, so items must be queued first with AddReceive, AddHttp or AddGroupFile. Downloads report
 * start, progress, finish and failure to the session's FileMananger. Uploads post the file over
 * HTTP; on success they store a message record and send a JSON description, either as an XMPP chat
 * message or as a group-chat IQ. A separate table, userFile, maps user keys to file lists without
 * taking that lock.
 */
using dravaza.sdk.win.Log;
using dravaza.sdk.win.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace dravaza.sdk.win.Bean
{
    public class UserFileMgr
    {
        /// <summary>
        /// Maps a user key to the List&lt;UserFileInfo&gt; built by Add; no method here takes the
        /// queue lock when reading or changing it.
        /// </summary>
        public static Hashtable userFile = new Hashtable();
        /// <summary>
        /// Pending one-to-one uploads; sendfile replaces this list with a new one rather than
        /// clearing it, so items added after the swap wait for the next sendfile call.
        /// </summary>
        private static List<UserFileInfo> sendList = new List<UserFileInfo>();//http上传的文件或者图片
        /// <summary>
        /// Pending group uploads, drained by sendfilegroup in the same copy-and-replace way as
        /// sendList.
        /// </summary>
        private static List<UserFileInfo> sendListGroup = new List<UserFileInfo>();//http上传的文件或者图片


        /// <summary>
        /// Pending downloads as raw JSON messages; ReceiveFile reads "data", "code", "summary",
        /// "savepath" and "msgid" from each.
        /// </summary>
        private static List<JObject> receiveList = new List<JObject>();//下载请求列表

        /// <summary>
        /// Only queues the request; nothing downloads until ReceiveFile runs.
        /// </summary>
        public static void AddReceive(JObject fileinfo)
        {
            lock (typeof(UserFileMgr)) UserFileMgr.receiveList.Add(fileinfo);
        }

        public static void ReceiveFile()
        {
            // This check runs without the lock and only avoids starting a thread for an empty
            // queue; the worker checks again under the lock.
            if (UserFileMgr.receiveList.Count == 0)
            {
                return;
            }
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();

            // A single thread handles the whole batch, but each download is started
            // asynchronously, so the thread ends once every download has been started, not
            // finished.
            System.Threading.Thread thread = new System.Threading.Thread(delegate()
            {
                List<JObject> list = new List<JObject>();
                // Copying and then replacing the list under the lock lets new requests queue while
                // this batch runs, without being lost or processed twice.
                lock (typeof(UserFileMgr))
                {
                    foreach (JObject o in UserFileMgr.receiveList)
                    {
                        list.Add(o);
                    }
                    // Another ReceiveFile thread may have drained the queue after the unlocked
                    // check, so an empty copy ends this thread.
                    if (list.Count == 0)
                    {
                        return;
                    }
                    UserFileMgr.receiveList = new List<JObject>();
                }

                string remoteUrl = "";
                foreach (JObject jsondata in list)
                {
                    JObject jb = (JObject)jsondata["data"];

                    // The thumbnail URL wins: when "thumb_url" is non-empty it is downloaded
                    // instead of "url".
                    string thumbnail_url = dravaza.sdk.win.util.Util.ParseRequestUrl(dravaza.sdk.win.util.Util.ObjectToString(jb["thumb_url"]));
                    remoteUrl = dravaza.sdk.win.util.Util.ParseRequestUrl(string.IsNullOrEmpty(thumbnail_url) ? dravaza.sdk.win.util.Util.ObjectToString(jb["url"]) : thumbnail_url);
                    string sType = dravaza.sdk.win.util.Util.ObjectToString(jsondata["code"]);
                    string sFileName = "";
                    string file_guid = "";

                    // The local file name depends on "code"; sendfile builds "summary", "name" and
                    // "file_ext" in the same shapes this branch reads back.
                    if (sType.Equals("message_file"))
                    {
                        sFileName = dravaza.sdk.win.util.Util.ObjectToString(jsondata["summary"]);
                        // A summary equal to this placeholder carries no file name, so the name is
                        // built from the data fields instead.
                        if (sFileName.Equals("[文件]"))
                        {
                            sFileName = dravaza.sdk.win.util.Util.ObjectToString(jb["name"]) + "." + dravaza.sdk.win.util.Util.ObjectToString(jb["file_ext"]);
                        }
                        else
                        {
                            // These two steps strip the first and last characters, which removes
                            // the brackets sendfile puts around a file name: "[report.pdf]"
                            // becomes "report.pdf".
                            sFileName = sFileName.Substring(1);
                            sFileName = sFileName.Substring(0, sFileName.Length - 1);
                        }
                    }
                    else if (sType.Equals("message_voice"))
                    {
                        // For voice the name is also the guid, so a voice clip's progress key is,
                        // for example, "abc.amr" for name "abc" and file_ext "amr", rather than a
                        // hash.
                        sFileName = dravaza.sdk.win.util.Util.ObjectToString(jb["name"]) + "." + dravaza.sdk.win.util.Util.ObjectToString(jb["file_ext"]);
                        file_guid = sFileName;
                    }
                    else
                    {
                        sFileName = dravaza.sdk.win.util.Util.ObjectToString(jb["name"]) + "." + dravaza.sdk.win.util.Util.ObjectToString(jb["file_ext"]);
                    }


                    try
                    {
                        // GetFileName keeps only the last path segment, so the file always lands
                        // directly in the session's FileDir: "docs\\a.txt" is saved as
                        // FileDir\\a.txt.
                        string localPathName = instance.FileDir + "\\" + System.IO.Path.GetFileName(sFileName);
                        // The hash is taken from the default path before any "savepath" override
                        // below, so the guid stays the same whichever folder the user chose.
                        if (file_guid.Equals(""))
                            file_guid = dravaza.sdk.win.util.Util.GetMd5Hash(localPathName);

                        //对话框传过来 的saveFilePath
                        string saveFilePath = dravaza.sdk.win.util.Util.ObjectToString(jsondata["savepath"]);
                        // A non-empty save path replaces the whole local path, directory and file
                        // name together.
                        if (!String.IsNullOrEmpty(saveFilePath))
                            localPathName = saveFilePath;

                        // Start is reported before the download object exists, so a failure below
                        // still comes after a start notice with the same guid.
                        instance.FileMananger.OnReceiveStart(file_guid, null);

                        dravaza.sdk.win.net.DownloadWebFile oWc = new dravaza.sdk.win.net.DownloadWebFile(remoteUrl, localPathName);
                        string messageId = dravaza.sdk.win.util.Util.ObjectToString(jsondata["msgid"]);
                        // messageId and guid travel on the downloader, which the progress and
                        // completion handlers receive as sender.
                        oWc.messageId = messageId;
                        oWc.guid = file_guid;
                        try
                        {
                            // Handlers are attached before DownloadFileAsync so no early progress
                            // or completion event is missed.
                            oWc.DownloadFileCompleted += new AsyncCompletedEventHandler(oWc_DownloadFileCompleted);
                            oWc.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(oWc_DownloadProgressChanged);
                            oWc.DownloadFileAsync();
                        }
                        catch 
                        {
                            // Failures are reported with the message's data object, not the guid
                            // used for start.
                            instance.FileMananger.OnReceiveFail(jb, null);
                        }
                    }
                    catch
                    {
                        // This outer catch covers errors while building the path, hashing or
                        // creating the downloader.
                        instance.FileMananger.OnReceiveFail(jb, null);

                    }
                }

            });

            thread.Start();
        }

        /// <summary>
        /// Runs for every progress event; copying the byte counts and percentage onto the
        /// downloader lets FileMananger read progress and the transfer's guid from the same object.
        /// </summary>
        static void oWc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            dravaza.sdk.win.net.DownloadWebFile oWeb = sender as dravaza.sdk.win.net.DownloadWebFile;

            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            oWeb.TotalBytes = e.TotalBytesToReceive;
            oWeb.Bytes = e.BytesReceived;
            oWeb.ProgressPercentage = e.ProgressPercentage;
            instance.FileMananger.OnReceiveProgress(oWeb, e);
        }


        static void oWc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // FileMananger tells which transfer finished from the sender, the downloader that
            // carries messageId and guid.
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            instance.FileMananger.OnReceiveFinish(sender, null);
        }


        //向web发送文件
        public static void sendfile()
        {
            // This check runs without the lock and only avoids starting a thread for an empty
            // queue; the worker checks again under the lock.
            if (UserFileMgr.sendList.Count == 0)
            {
                return;
            }
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            // Unlike downloads, uploads run synchronously on this one thread, one file after
            // another.
            System.Threading.Thread thread = new System.Threading.Thread(delegate()
            {
                // This loop body runs once; the return inside it ends the thread when the queue is
                // empty.
                for (int i = 0; i < 1; i++)
                {
                    List<UserFileInfo> list = new List<UserFileInfo>();
                    // Copy and replace under the lock so files queued while uploading wait for the
                    // next sendfile call.
                    lock (typeof(UserFileMgr))
                    {
                        foreach (UserFileInfo o in UserFileMgr.sendList)
                        {
                            list.Add(o);
                        }
                        if (list.Count == 0)
                        {
                            return;
                        }
                        UserFileMgr.sendList = new List<UserFileInfo>();
                    }
                    // Each file is independent: an exception is reported through OnSendFail and
                    // the next file is still tried.
                    foreach (UserFileInfo userFile in list)
                    {
                        try
                        {
                            // Only the bare file name goes into the "filename" form field, while
                            // the upload part below keeps the full path.
                            string filename = System.IO.Path.GetFileName(userFile.FileName);
                            var files = new List<dravaza.sdk.win.net.UploadFile>
                            {
                                new dravaza.sdk.win.net.UploadFile 
                                { 
                                    // The part is always named "userfile" with content type
                                    // text/plain whatever the file is; FileShare.ReadWrite lets a
                                    // file that another process still has open be read.
                                    Name = "userfile", 
                                    Filename = userFile.FileName, 
                                    ContentType = "text/plain", 
                                    Stream = new System.IO.FileStream(userFile.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)
                                }};
                            // Zero-length files are refused before any network call: the stream is
                            // closed, a failure is reported, and the loop moves to the next file.
                            if (files[0].Stream.Length == 0)
                            {
                                files[0].Stream.Close();
                                instance.FileMananger.OnSendFail(userFile, new ReturnResult().ReturnResultError("不能发送内容为空的文件！"));
                                continue;
                            }
                            // Here "to" is the full JID string; sendfilegroup sends only the user
                            // part.
                            var values = new NameValueCollection
                            {
                                {"filename", filename},
                                {"type", userFile.Type},
                                {"to", userFile.ToJid.ToString()},
                                {"openid",instance.UserInfo["login_account"].ToString()}
                            };

                            string serviceAddress = dravaza.sdk.win.util.Util.GetFullUrl() + ServiceInterface.SendFile;
                            dravaza.sdk.win.net.Web web = new dravaza.sdk.win.net.Web();
                            // Upload progress and completion go to OnSendProgress and OnSendFinish
                            // with the Web object as sender.
                            web.UploadProgressChanged += new System.EventHandler(fileUpload_UploadProgressChanged);
                            web.UploadCompleted += new System.EventHandler(fileUpload_UploadCompleted);

                            // Matches 32 word characters, a dot and 3 to 5 word characters
                            // anywhere in FileId, such as a 32-character hash followed by ".jpg".
                            Regex regex = new Regex(@"\w{32}\.[\w]{3,5}", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            //取地址中的文件名
                            string file_guid = "";
                            // Match(...).Length is 0 when nothing matched, so this branch runs
                            // only when FileId holds that pattern.
                            if (regex.Match(userFile.FileId).Length > 0)
                            {
                                // mp4 and amr files always hash the local path, even when FileId
                                // has the pattern.
                                if (userFile.FileId.ToLower().EndsWith(".mp4") || userFile.FileId.ToLower().EndsWith(".amr"))
                                {
                                    file_guid = dravaza.sdk.win.util.Util.GetMd5Hash(userFile.FileName);
                                }
                                else
                                {
                                    // Takes the text before the first dot of FileId: "<32
                                    // chars>.png" gives the 32 characters.
                                    file_guid = userFile.FileId.Split('.')[0];
                                }
                            }
                            else
                            {
                                // Same path-hash scheme that ReceiveFile uses for its guids.
                                file_guid = dravaza.sdk.win.util.Util.GetMd5Hash(userFile.FileName);
                            }
                            instance.FileMananger.OnSendStart(file_guid, null);
                            // Blocks this worker until the server answers.
                            byte[] responseData = web.UploadFiles(serviceAddress, files, values);
                            string rdata = System.Text.Encoding.UTF8.GetString(responseData);
                            // JObject.Parse throws on a body that is not JSON; the catch below
                            // turns that into an OnSendFail with the exception message.
                            JObject jsondata = JObject.Parse(rdata);
                            // A "returncode" equal to IMConst.RESULT_ERROR counts as failure: the
                            // time and file name are logged and the raw response goes to
                            // OnSendFail.
                            if (jsondata == null || ((Newtonsoft.Json.Linq.JValue)jsondata["returncode"]).ToString().Equals(IMConst.RESULT_ERROR))
                            {
                                new LogWrite("Debug", "info", "图片（文件）发送失败",
                              "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "\r\n图片（文件）名称：" + filename + "\r\n错误信息:\r\n");

                                instance.FileMananger.OnSendFail(userFile, jsondata);
                            }
                            else
                            {
                                // On success the server's "data" object supplies "to", "filename",
                                // "path" and "thumb_path".
                                jsondata = (JObject)jsondata["data"];


                                //处理HTTP返回值

                                agsXMPP.protocol.client.Message msg = new agsXMPP.protocol.client.Message();
                                msg.Type = agsXMPP.protocol.client.MessageType.chat;
                                msg.From = instance.XmppConn.MyJID;
                                // The recipient comes from the server's reply, not from
                                // userFile.ToJid.
                                msg.To = new agsXMPP.Jid(((Newtonsoft.Json.Linq.JValue)jsondata["to"]).ToString());

                                string remoteFileName = dravaza.sdk.win.util.Util.ObjectToString(jsondata["filename"]);
                                // ext is the text after the last dot and the name part (used
                                // below) is the text before the first dot: "a.tar.gz" gives ext
                                // "gz" and name "a"; a name with no dot gives the whole name for
                                // both.
                                string[] nameParts = remoteFileName.Split('.');

                                string ext = nameParts[nameParts.Length - 1].ToLower();
                                Hashtable msgbody = new Hashtable();
                                Hashtable msgdata = new Hashtable();
                                // A substring test: ext counts as a picture when it occurs
                                // anywhere in this string, for example "jpg" at index 0 or "bmp"
                                // at index 12.
                                if ("jpg,png,gif.bmp".IndexOf(ext) > -1)
                                {
                                    msgbody["code"] = "message_pic";
                                    msgbody["summary"] = "[图片]";

                                }
                                else if ("amr".Equals(ext))
                                {
                                    // Voice length is the local file's size in bytes; duration
                                    // comes from the caller's PlayTime.
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_voice";
                                    msgbody["summary"] = "[语音]";
                                    msgdata["duration"] = userFile.PlayTime;
                                    msgdata["length"] = fileInfo.Length;
                                }
                                else if ("mp4".Equals(ext))
                                {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_video";
                                    msgbody["summary"] = "[视频]";
                                    // Video duration is always sent as 0.
                                    msgdata["duration"] = 0;
                                    msgdata["length"] = fileInfo.Length;
                                }
                                else
                                {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_file";
                                    // The file name is wrapped in brackets, which ReceiveFile
                                    // strips again with its two Substring calls.
                                    msgbody["summary"] = "[" + filename + "]";
                                    msgdata["length"] = fileInfo.Length;
                                }

                                // These keys are the ones ReceiveFile reads on the receiving side:
                                // "thumb_url", "url", "name" and "file_ext".
                                msgdata["thumb_url"] = dravaza.sdk.win.util.Util.ObjectToString(jsondata["thumb_path"]);
                                msgdata["url"] = dravaza.sdk.win.util.Util.ObjectToString(jsondata["path"]);
                                msgdata["file_ext"] = ext;
                                msgdata["name"] = nameParts[0];
                                msgbody["data"] = msgdata;

                                // An empty MessageID gets a generated id; otherwise the caller's
                                // id is reused, and the same id is then used for the stored
                                // record, snap tracking and the sent stanza.
                                if (userFile.MessageID.Equals(""))
                                    msg.GenerateId();
                                else
                                    msg.Id = userFile.MessageID;
                                // The chat body is the JSON of msgbody, with "code", "summary" and
                                // the nested "data".
                                msg.Body = Newtonsoft.Json.Linq.JObject.FromObject(msgbody).ToString();
                                //添加昵称
                                msg.Nickname = new agsXMPP.protocol.extensions.nickname.Nickname(instance.UserInfo["nick_name"].ToString());
                                msg.SendTime = new agsXMPP.protocol.extensions.sendtime.Sendtime(DateTime.Now.ToLocalTime().ToString());

                                // The stored record keeps the local file path along with the
                                // message id and recipient.
                                MessageBean msgBean = new MessageBean(msg.Id, instance.IMUser, msg.To.Bare, "", DateTime.Now.ToLocalTime().ToString(), dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.chat, userFile.LocalFilePath);

                                //判断发送图片 是否重复
                                if (!IMApplication.Instance().MDM.checkRepeat(msg.Id, true))
                                {
                                    IMApplication.Instance().MDM.writeMsg(msgBean);
                                }
                                // Snap messages are registered with SnapChat by id and the
                                // sender's bare JID before being sent.
                                if (userFile.IsSnap)
                                {
                                    SnapChat.instance().AddMsg(msg.Id, msg.From.Bare);
                                }

                                // The chat message is sent only after a successful upload.
                                instance.XmppConn.Send(msg);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception, including one from opening the file, is wrapped as an
                            // error result for OnSendFail.
                            instance.FileMananger.OnSendFail(userFile, new ReturnResult().ReturnResultError(ex.Message));
                        }
                    }

                }
            });
            thread.Start();
        }
        
        //向web发送文件GROUP
        public static void sendfilegroup()
        {
            // Follows the same queue, upload and reply flow as sendfile. The differences: there is
            // no zero-length check, the guid is always a hash of the path, "to" carries only the
            // JID's user part, and success is sent as a group-chat IQ.
            if (UserFileMgr.sendListGroup.Count == 0)
            {
                return;
            }
            
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            System.Threading.Thread thread = new System.Threading.Thread(delegate()
            {
                for (int i = 0; i < 1; i++)
                {
                    List<UserFileInfo> list = new List<UserFileInfo>();
                    // Copy and replace under the lock, as in sendfile, so group files queued
                    // during this batch wait for the next call.
                    lock (typeof(UserFileMgr))
                    {
                        foreach (UserFileInfo o in UserFileMgr.sendListGroup)
                        {
                            list.Add(o);
                        }
                        if (list.Count == 0)
                        {
                            return;
                        }
                        UserFileMgr.sendListGroup = new List<UserFileInfo>();
                    }
                    foreach (UserFileInfo userFile in list)
                    {
                        try
                        {
                            string filename = System.IO.Path.GetFileName(userFile.FileName);
                            var files = new List<dravaza.sdk.win.net.UploadFile>
                            {
                                new dravaza.sdk.win.net.UploadFile 
                                { 
                                    Name = "userfile", 
                                    Filename = userFile.FileName, 
                                    ContentType = "text/plain", 
                                    Stream = new System.IO.FileStream(userFile.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)
                                }};

                            var values = new NameValueCollection
                            {
                                {"filename", filename},
                                {"type", userFile.Type},
                                {"to", userFile.ToJid.User},
                                {"openid",instance.UserInfo["login_account"].ToString()}
                            };

                            string serviceAddress = dravaza.sdk.win.util.Util.GetFullUrl() + ServiceInterface.SendFile;
                            dravaza.sdk.win.net.Web web = new dravaza.sdk.win.net.Web();
                            web.UploadProgressChanged += new System.EventHandler(fileUpload_UploadProgressChanged);
                            web.UploadCompleted += new System.EventHandler(fileUpload_UploadCompleted);

                            // FileId plays no part here; the progress key is always the hash of
                            // the local path.
                            instance.FileMananger.OnSendStart(dravaza.sdk.win.util.Util.GetMd5Hash(userFile.FileName), null);
                            byte[] responseData = web.UploadFiles(serviceAddress, files, values);
                            string rdata = System.Text.Encoding.UTF8.GetString(responseData);
                            JObject jsondata = JObject.Parse(rdata);
                            if (jsondata == null || ((Newtonsoft.Json.Linq.JValue)jsondata["returncode"]).ToString().Equals(IMConst.RESULT_ERROR))
                            {
                                new LogWrite("Debug", "info", "图片（文件）发送失败",
                              "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "\r\n图片（文件）名称：" + filename + "\r\n错误信息:\r\n");

                                instance.FileMananger.OnSendFail(userFile, jsondata);
                            }
                            else
                            {
                                jsondata = (JObject)jsondata["data"];

                                //处理HTTP返回值
                                string remoteFileName = dravaza.sdk.win.util.Util.ObjectToString(jsondata["filename"]);
                                string[] nameParts = remoteFileName.Split('.');

                                string ext = nameParts[nameParts.Length - 1].ToLower();
                                Hashtable msgbody = new Hashtable();
                                Hashtable msgdata = new Hashtable();
                                // Same substring test as in sendfile: ext counts as a picture when
                                // it appears anywhere in the string.
                                if ("jpg,png,gif.bmp".IndexOf(ext) > -1)
                                {
                                    msgbody["code"] = "message_pic";
                                    msgbody["summary"] = "[图片]";

                                }
                                else if ("amr".Equals(ext))
                                {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_voice";
                                    msgbody["summary"] = "[语音]";
                                    msgdata["duration"] = userFile.PlayTime;
                                    msgdata["length"] = fileInfo.Length;
                                }
                                else if ("mp4".Equals(ext))
                                {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_video";
                                    msgbody["summary"] = "[视频]";
                                    msgdata["duration"] = 0;
                                    msgdata["length"] = fileInfo.Length;
                                }
                                else
                                {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(userFile.FileName);
                                    msgbody["code"] = "message_file";
                                    msgbody["summary"] = "[" + filename + "]";
                                    msgdata["length"] = fileInfo.Length;
                                }

                                msgdata["thumb_url"] = dravaza.sdk.win.util.Util.ObjectToString(jsondata["thumb_path"]);
                                msgdata["url"] = dravaza.sdk.win.util.Util.ObjectToString(jsondata["path"]);
                                msgdata["file_ext"] = ext;
                                // Group messages take "name" from the server's "hashvalue" rather
                                // than from the file name.
                                msgdata["name"] = dravaza.sdk.win.util.Util.ObjectToString(jsondata["hashvalue"]);
                                // The UserFileInfo object itself is put in the data, so it is
                                // serialized by JObject.FromObject into the message text.
                                msgdata["userfile"] = userFile;
                              
                                msgbody["data"] = msgdata;


                              
                                // This Message is never sent; it only supplies the id that the IQ
                                // and the stored record share.
                                agsXMPP.protocol.client.Message msg = new agsXMPP.protocol.client.Message();
                              
                             
                                if (userFile.MessageID.Equals(""))
                                    msg.GenerateId();
                                else
                                    msg.Id = userFile.MessageID;


                                agsXMPP.protocol.iq.group.GroupChatIq iq = new agsXMPP.protocol.iq.group.GroupChatIq(agsXMPP.protocol.client.IqType.set);
                                iq.From = instance.XmppConn.MyJID;
                                iq.Id = msg.Id;

                                agsXMPP.protocol.iq.group.GroupChat gc = new agsXMPP.protocol.iq.group.GroupChat();
                                // The group id comes from the server's reply.
                                gc.GroupId = ((Newtonsoft.Json.Linq.JValue)jsondata["to"]).ToString() ;
                                // The text is fixed here, so later changes to msgbody would not be
                                // sent; the SnapChat value set below goes on the element itself,
                                // not into this text.
                                gc.Text =  Newtonsoft.Json.Linq.JObject.FromObject(msgbody).ToString();
                                // An empty format string gives DateTime's general format, the same
                                // as ToString().
                                gc.SetAttribute("sendtime", DateTime.Now.ToLocalTime().ToString(""));
                                gc.SetAttribute("nickname", instance.UserInfo["nick_name"].ToString());

                                iq.AddChild(gc);



                                // The stored record uses the group id as the peer and the
                                // groupchat message type.
                                MessageBean msgBean = new MessageBean(iq.Id, instance.IMUser, gc.GroupId, "", DateTime.Now.ToLocalTime().ToString(), dravaza.sdk.win.Client.IMConst.IM_MESSAGE_TYPE.groupchat, userFile.LocalFilePath);

                                //判断发送图片 是否重复
                                if (!IMApplication.Instance().MDM.checkRepeat(msg.Id, true))
                                {
                                    IMApplication.Instance().MDM.writeMsg(msgBean);
                                }
                                if (userFile.IsSnap)
                                {
                                    // Snap is marked on the GroupChat element and registered with
                                    // SnapChat before the IQ goes out.
                                    gc.SnapChat = "";
                                    SnapChat.instance().AddMsg(msg.Id, iq.From.Bare);
                                }

                                instance.XmppConn.Send(iq);
                            }
                        }
                        catch (Exception ex)
                        {
                            instance.FileMananger.OnSendFail(userFile, new ReturnResult().ReturnResultError(ex.Message));
                        }
                    }
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Runs when a Web upload completes and passes the Web object on to OnSendFinish.
        /// </summary>
        static void fileUpload_UploadCompleted(object sender, EventArgs e)
        {
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            instance.FileMananger.OnSendFinish(sender, null);
        }

        /// <summary>
        /// Runs on upload progress events and passes the Web object on to OnSendProgress.
        /// </summary>
        static void fileUpload_UploadProgressChanged(object sender, EventArgs e)
        {
            dravaza.sdk.win.Client.IMSession instance = dravaza.sdk.win.Client.IMSession.Instance();
            instance.FileMananger.OnSendProgress(sender, null);
        }
        /// <summary>
        /// Queues under the lock; the upload starts only on the next sendfilegroup call.
        /// </summary>
        public static void AddGroupFile(string user, UserFileInfo fileInfo)
        {
            lock (typeof(UserFileMgr)) UserFileMgr.sendListGroup.Add(fileInfo);
        }

        /// <summary>
        /// Queues under the lock; the upload starts only on the next sendfile call.
        /// </summary>
        public static void AddHttp(string user, UserFileInfo fileInfo)
        {
            lock (typeof(UserFileMgr)) UserFileMgr.sendList.Add(fileInfo);
        }

        /// <summary>
        /// Records a file under a user key. A new user gets a one-item list, and an existing user's
        /// list gains the file only if no entry has the same FileId.
        /// </summary>
        public static void Add(string user, UserFileInfo fileInfo)
        {
            // This list is kept only for a new user; for an existing user it is replaced by the
            // stored list.
            List<UserFileInfo> list = new List<UserFileInfo>();
            if (!UserFileMgr.userFile.ContainsKey(user))
            {
                list.Add(fileInfo);
                UserFileMgr.userFile.Add(user, list);
            }
            else
            {
                list = (UserFileMgr.userFile[user] as List<UserFileInfo>);
                bool exists = false;
                foreach (UserFileInfo tmpinfo in list)
                {
                    if (tmpinfo.FileId.Equals(fileInfo.FileId))
                    {
                        exists = true;
                        break;
                    }
                }
                // Duplicates are judged by FileId alone, so a second file with the same FileId is
                // dropped silently.
                if (!exists)
                    list.Add(fileInfo);
            }
        }

        /// <summary>
        /// 清除某用户的某一个文件
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="usf"></param>
        public static void RemoveUserFile(string uid, UserFileInfo usf)
        {
            // When uid is not in the table the indexer returns null, Remove then throws, and the
            // catch only writes "error" to the console.
            try
            {
                List<UserFileInfo> list = userFile[uid] as List<UserFileInfo>;
                list.Remove(usf);
                // A user whose last file is removed is dropped from the table, so their key no
                // longer counts in UserCount.
                if (UserFileMgr.FileCount(uid) == 0)
                {
                    UserFileMgr.Remove(uid);
                }
            }
            catch
            {
                Console.Write("error");
            }
        }

        public static void Remove(string usid)
        {
            // Removing a key that is not present does nothing.
            UserFileMgr.userFile.Remove(usid);
        }

        public static int UserCount()
        {
            // Counts user keys, not files.
            return UserFileMgr.userFile.Count;
        }

        public static void ClearFiles()
        {
            UserFileMgr.userFile.Clear();
        }
        public static int FileCount(string uid)
        {
            // A missing key makes the indexer return null, which fails the type test, so the count
            // is 0.
            if (UserFileMgr.userFile[uid] is List<UserFileInfo>)
                return (UserFileMgr.userFile[uid] as List<UserFileInfo>).Count;
            else
                return 0;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so changes the caller makes show up in
        /// userFile; returns null when the user has no entry.
        /// </summary>
        public static List<UserFileInfo> GetUserFile(string uid)
        {
            List<UserFileInfo> fileList = null;
            if (UserFileMgr.userFile[uid] is List<UserFileInfo>)
            {
                fileList = (UserFileMgr.userFile[uid] as List<UserFileInfo>);
            }
            else
                return null;
            return fileList;
        }
    }
}
