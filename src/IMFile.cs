/*
 * Uploads local files to the server's send-file endpoint and keeps one shared table of in-progress
 * online and offline transfers, keyed by GUID or by a key parsed from the offline file's URL.
 * StaticUploadFile posts synchronously and returns the parsed JSON reply. UploadFile instead
 * connects the uploader's progress, completion and failure events to this object's send events and
 * raises a start event first. The On* methods wrap any payload in IMEventArgs and raise the
 * matching event. The Get*ShowBean methods build Hashtable display records for a URL, a folder or
 * a plain file, and CheckUploadChunk asks the server how many chunks it already holds.
 */
using System;
using System.Collections; 
using System.Drawing;
using dravaza.sdk.win.Manager;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using dravaza.sdk.win.net;
using Newtonsoft.Json;
using dravaza.sdk.win.util;
using dravaza.sdk.win.Bean;

namespace dravaza.sdk.win 
{
    /// <summary>
    /// 文件传输类
    /// </summary>
    public class IMFile
    {   
    #region 静态文件接口

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns> Hashtable
        public Hashtable StaticUploadFile(string path)
        {
            // The filename form field carries only the name, e.g. "report.pdf" for
            // "C:\docs\report.pdf", while the upload part's Filename holds the full path.
            string filename = Path.GetFileName(path);
            UploadFile[] files = new[] {
	            new UploadFile {
	                Name = "userfile", Filename = path, ContentType = "text/plain",
	                Stream = File.Open(path, FileMode.Open)
	            }
	        };
            // These form fields go with the file: type and to are sent empty, and openid is the
            // current session's IM user.
            NameValueCollection nvc = new NameValueCollection()
            {
                { "filename", filename }, { "type", "" }
                ,{ "to", "" },{ "openid", Client.IMSession.Instance().IMUser }
            };

            string SendFileUrl = Util.GetFullUrl() + ServiceInterface.SendFile;

            Web fileUpload = new Web();
            byte[] ret = fileUpload.UploadFiles(SendFileUrl, files, nvc);
            string outstr = System.Text.Encoding.UTF8.GetString(ret);
            // A reply that does not start with "{" is treated as a server failure page rather than
            // JSON, so an error result is returned instead of trying to deserialize it.
            if (!outstr.StartsWith("{")) //判断是不是服务器出现异常
                return new ReturnResult().ReturnResultError("服务器错误！");
            return (Hashtable)JsonConvert.DeserializeObject(outstr, typeof(Hashtable));
        }
    #endregion
        /// <summary>
        /// This sends the same request as StaticUploadFile, but reports the result through events
        /// instead of a return value. The private handlers at the end of the class forward the Web
        /// uploader's progress, completion and failure.
        /// </summary>
        public void UploadFile(string path)
        {
            string filename = Path.GetFileName(path);
            UploadFile[] files = new[] {
	            new UploadFile {
	                Name = "userfile", Filename = path, ContentType = "text/plain",
	                Stream = File.Open(path, FileMode.Open)
	            }
	        };
            NameValueCollection nvc = new NameValueCollection()
            {
                { "filename", filename }, { "type", "" }
                ,{ "to", "" },{ "openid", Client.IMSession.Instance().IMUser },
            };

            string SendFileUrl = Util.GetFullUrl() + ServiceInterface.SendFile;

            Web fileUpload = new Web();
            // The handlers are attached before UploadFiles is called, so none of the uploader's
            // events raised during the call are missed.
            fileUpload.UploadProgressChanged += new EventHandler(fileUpload_UploadProgressChanged);
            fileUpload.UploadCompleted += new EventHandler(fileUpload_UploadCompleted);
            fileUpload.UploadFailed += new EventHandler(fileUpload_UploadFailed);
            // Raised before the upload, with the MD5 hash of the local path as payload.
            // GetFileShowBean uses the same hash as its guid, so listeners can match the two.
            OnSendStart(this, Util.GetMd5Hash(path));
            fileUpload.UploadFiles(SendFileUrl, files, nvc);
        }
    #region 客户端 接口
        public Hashtable MediaTransferServerPort = new Hashtable();
        /// <summary>
        /// Holds OnlineFile and OfflineFile objects in one table. Online entries are keyed by Guid,
        /// and offline entries by Util.ParseRequestUrl of their URL.
        /// </summary>
        private Hashtable FileTransferList = new Hashtable();

        public IMFile()
        {
        }

        public event EventHandler IMFileRequestEvent;
        public event EventHandler IMSendStartEvent;
        public event EventHandler IMSendFinishEvent;
        public event EventHandler IMSendFailEvent;
        public event EventHandler IMSendCancelEvent;
        public event EventHandler IMSendProgressEvent;
        public event EventHandler IMReceiveRejectEvent;
        public event EventHandler IMReceiveStartEvent;
        public event EventHandler IMReceiveFinishEvent;
        public event EventHandler IMReceiveFailEvent;
        public event EventHandler IMReceiveProgressEvent;

        /// <summary>
        /// Adding a key that is already present is ignored, so the first transfer registered under
        /// that key is kept.
        /// </summary>
        public void Add(OnlineFile fileMgr)
        {
            if (FileTransferList.ContainsKey(fileMgr.Guid))
                return;
            FileTransferList.Add(fileMgr.Guid, fileMgr);
        }
        public void Add(OfflineFile offfileMgr)
        {
            // The offline key is derived from the URL, so GetOfflineFile and Remove must parse the
            // URL the same way to find the entry again.
            string guid = Util.ParseRequestUrl(offfileMgr.Url);
            if (FileTransferList.ContainsKey(guid))
                return;
            FileTransferList.Add(guid, offfileMgr);
        }
        public void Remove(OnlineFile fileMgr)
        {
            if (FileTransferList.ContainsKey(fileMgr.Guid))
            {
                FileTransferList.Remove(fileMgr.Guid);
            }
        }
        public void Remove(OfflineFile fileMgr)
        {
            string guid = Util.ParseRequestUrl(fileMgr.Url);
            if (FileTransferList.ContainsKey(guid))
            {
                FileTransferList.Remove(guid);
            }
        }

        public int Count()
        {
            return FileTransferList.Count;
        }

        /// <summary>
        /// Returns null when the key is absent, and also when the entry under it is an OfflineFile,
        /// because of the as cast.
        /// </summary>
        public OnlineFile Get(string guid)
        {
             if(FileTransferList.ContainsKey(guid))
                 return FileTransferList[guid] as OnlineFile;
             return null;
        }

        public OfflineFile GetOfflineFile(string url)
        {
            url = Util.ParseRequestUrl(url);
            if (FileTransferList.ContainsKey(url))
            {
                return FileTransferList[url] as OfflineFile;
            }
             return null;
        }

        /// <summary>
        /// Closes every online transfer whose sender's bare JID equals fromjid. Offline entries
        /// fall out at the cast and are left untouched.
        /// </summary>
        public void Remove(string fromjid)
        {
            bool closed;
            // After each match the scan restarts from the beginning instead of continuing, and the
            // outer loop ends only when a full pass finds no matching transfer.
            do
            {
                closed = false;
                System.Collections.IEnumerator ie = FileTransferList.Values.GetEnumerator();
                while(ie.MoveNext())
                {
                    closed = false;
                    var fileMgr = ie.Current as OnlineFile;
                    if (fileMgr != null && fileMgr.From.Bare.Equals(fromjid))
                    {
                        closed = true;
                        fileMgr.Close();
                        break;
                    }
                }
            } while (closed);
        }

        /// <summary>
        /// Each On* raiser wraps the payload in IMEventArgs and does nothing when the event has no
        /// subscribers.
        /// </summary>
        public void OnSendProgress(object sender,object args)
        {
            if (IMSendProgressEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMSendProgressEvent(sender, evt);
            }
        }

        public void OnFileRequest(object sender,object args)
        {
            if (IMFileRequestEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMFileRequestEvent(sender,evt);
            }
        }

        public void OnSendStart(object sender,object args)
        {
            if (IMSendStartEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMSendStartEvent(sender,evt);
            } 
        }

        public void OnSendFinish(object sender,object args)
        {
            if (IMSendFinishEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMSendFinishEvent(sender,evt);
            }
        }

        public void OnSendFail(object sender,object args)
        {
            if (IMSendFailEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMSendFailEvent(sender,evt);
            }
        }

        public void OnSendCancel(object sender,object args)
        {
            if (IMSendCancelEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMSendCancelEvent(sender,evt);
            }
        }

        public void OnReceiveStart(object sender,object args)
        {
            if (IMReceiveStartEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMReceiveStartEvent(sender,evt);
            }
        }

        public void OnReceiveFinish(object sender,object args)
        {
            if (IMReceiveFinishEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMReceiveFinishEvent(sender,evt);
            }
        }

        public void OnReceiveFail(object sender,object args)
        {
            if (IMReceiveFailEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMReceiveFailEvent(sender,evt);
            }
        }

        public void OnReceiveReject(object sender,object args)
        {
            if (IMReceiveRejectEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMReceiveRejectEvent(sender,evt);
            }
        }

        public void OnReceiveProgress(object sender,object args)
        {
            if (IMReceiveProgressEvent != null)
            {
                var evt = new IMEventArgs(args);
                IMReceiveProgressEvent(sender,evt);
            }
        }

        /// <summary>
        /// 检查续传chunk份数
        /// </summary>
        /// <param name="filename">文件路径</param>
        /// <returns>返回的份数（出错时返回0）</returns>
        public int CheckUploadChunk(string filename)
        {
            // Any failure ends in the catch and yields 0 chunks: the request, the JSON parse, a
            // missing data field or a non-integer value.
            try
            {
                Web web = new Web();
                // The file name is sent as the parameter string filename=..., and the reply is
                // expected to be JSON whose data field holds the chunk count.
                string json = web.GetHttpResult(dravaza.sdk.win.util.Util.GetFullUrl() + ServiceInterface.checkChunkNum,
                    System.Text.Encoding.UTF8, true, "filename="+filename);
                Hashtable hs = (Hashtable)JsonConvert.DeserializeObject(json, typeof(Hashtable));

                return int.Parse(hs["data"].ToString());
            }
            catch 
            {
                return 0;
            }
        }

        /// <summary>
	    /// 根据文件生成显示Bean
	    /// </summary>
	    /// <param name="path"></param>
	    /// <returns></returns>
	    public Hashtable GetFileShowBean(string fromjid, string path)
	    {
	        // The order of checks matters: an absolute URI string is handled first, then a folder,
	        // and anything else is treated as a local file.
	        if (Uri.IsWellFormedUriString(path, System.UriKind.Absolute))
	        {
	            return GetNetFileShowBean(path);
	        }

	        FileInfo file = new FileInfo(path);
	        if (FileHelper.Instance.IsFolder(path)) //文件夹 
	        {
	            return GetFileFolderShowBean(fromjid,path);
	        }
            string guid = dravaza.sdk.win.util.Util.GetMd5Hash(path);
	        string fileEx = file.Extension;
            // Icons live under BaseDir\receive, which is created on first use. The icon name comes
            // from the extension: "C:\docs\report.pdf" gives "pdf.png", and a file with no
            // extension gives ".png". Only the path is built here; no image is created.
            string pngpath = IMApplication.Instance().BaseDir + "\\receive\\";
            if (!Directory.Exists(pngpath))
            {
                Directory.CreateDirectory(pngpath);
            }
            pngpath = pngpath + fileEx.TrimStart('.') + ".png";

	        Hashtable HsMessage = new Hashtable();
	        HsMessage.Add("datatype" , "file");
	        HsMessage.Add("summary" , "文件:" + file.Name);
	        HsMessage.Add("FileName" , file.Name);
	        HsMessage.Add("FileIcon" , pngpath);
	        // Size and state stay empty strings when the file does not exist; state is "1" only
	        // for an existing file.
	        HsMessage.Add("Size" , file.Exists ?SizeTransferChar(file.Length) : "");
	        HsMessage.Add("FilePath" , path);
	        HsMessage.Add("Folder" , "0"); //0代表文件 1代表文件夹
            HsMessage.Add("state", File.Exists(path) ? "1" : "");
	        // The guid is the MD5 hash of the full path, so the same path always yields the same
	        // guid.
	        HsMessage.Add("guid" , guid);
	        HsMessage.Add("from" , fromjid);
	        return HsMessage;
	    }

        /// <summary>
        /// 根据文件生成显示Bean
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public Hashtable GetFileFolderShowBean(string fromjid, string path)
        {
            string guid = dravaza.sdk.win.util.Util.GetMd5Hash(path);
            FileInfo file = new FileInfo(path);

            string fileEx = "folder";
            string pngpath = IMApplication.Instance().BaseDir + "\\receive\\";
            if (!Directory.Exists(pngpath))
            {
                Directory.CreateDirectory(pngpath);
            }
            pngpath = pngpath + fileEx + ".png";
            // The shared folder icon is rendered once from the large open-folder system icon and
            // reused by later calls.
            if (!File.Exists(pngpath))
            {
                Icon icon = IconReader.GetFolderIcon(IconReader.IconSize.Large, IconReader.FolderType.Open);
                Image img = icon.ToBitmap();
                img.Save(pngpath);
                img.Dispose();
            }
            // A path without an extension is taken as the folder itself, and its last segment
            // becomes the name. A path with an extension is passed to FileHelper.GetZipFolderName,
            // and the display path becomes that name in the same parent directory.
            string foldername = Path.GetExtension(path).Equals("") ? Path.GetFileName(path) : FileHelper.Instance.GetZipFolderName(path);
            string zippath = Path.Combine(Path.GetDirectoryName(path), foldername);
            Hashtable HsMessage = new Hashtable();
            HsMessage.Add("datatype", "file");
            HsMessage.Add("summary", "文件夹:" + foldername);
            HsMessage.Add("FileName", "文件夹:" + foldername);
            HsMessage.Add("FileIcon", pngpath);
            // For a real directory FileInfo.Exists is false, so Size is empty. It is filled only
            // when path points to a file, such as an archive.
            HsMessage.Add("Size", file.Exists ? SizeTransferChar(file.Length) : "");
            HsMessage.Add("FilePath", zippath);
            HsMessage.Add("Folder", "1");  //0代表文件 1代表文件夹
            // state is "1" when the resolved folder exists on disk, not when the original path
            // exists.
            HsMessage.Add("state", Directory.Exists(zippath) ? "1" : ""); 
            HsMessage.Add("guid", guid);
            HsMessage.Add("from", fromjid);
            return HsMessage;
        }
        /// <summary>
        /// 生成网络显示对象
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public Hashtable GetNetFileShowBean(string url)
        {
            string guid = dravaza.sdk.win.util.Util.GetMd5Hash(url);

            UriBuilder ub = new UriBuilder(url);

            // The extension is whatever follows the last dot in the URL path. For example,
            // "/files/a.tar.gz" gives ".gz" and the icon "gz.png", while a path with no dot gives
            // "." and the icon ".png".
            string[] path = ub.Path.Split('.');
            string fileEx = path.Length <= 1 ? "." : "." + path[path.Length - 1];

            string pngpath = IMApplication.Instance().BaseDir + "\\receive\\";
            if (!Directory.Exists(pngpath))
            {
                Directory.CreateDirectory(pngpath);
            }
            pngpath = pngpath + fileEx.Substring(1) + ".png";

            Hashtable HsMessage = new Hashtable();
            // Network entries are marked off_file and leave name, size, state and sender empty,
            // keeping only the URL as FilePath.
            HsMessage.Add("datatype", "off_file");
            HsMessage.Add("summary", "文件:");
            HsMessage.Add("FileName", "");
            HsMessage.Add("FileIcon", pngpath);
            HsMessage.Add("Size", "");
            HsMessage.Add("FilePath", url);
            HsMessage.Add("Folder", "0"); //0代表文件 1代表文件夹
            HsMessage.Add("state", "");
            HsMessage.Add("guid", guid);
            HsMessage.Add("from", "");
            return HsMessage;
        }

        public string SizeTransferChar(long lBytes)
        {
            return OnlineFile.HRSize(lBytes);
        }

        /// <summary>
        /// The three uploader handlers re-raise as this object's send events, with IMFile as sender
        /// and the Web uploader object as the payload.
        /// </summary>
        private void fileUpload_UploadFailed(object sender, EventArgs e)
        {
            OnSendFail(this, sender);
        }

        private void fileUpload_UploadCompleted(object sender, EventArgs e)
        {
            OnSendFinish(this, sender);
        }

        private void fileUpload_UploadProgressChanged(object sender, EventArgs e)
        {
            OnSendProgress(this, sender);
        }
        #endregion

    }
}
