/*
 * Gives client access to a cloud-disk HTTP service: directory and file listings, file permissions,
 * publishing, uploads and downloads. Listing methods serialize a small parameter table to JSON,
 * append it to a service URL and check the returned returncode. They then give the callback either
 * the raw failure table or a ReturnResult of parsed beans. Uploads post each local file as a
 * multipart form and relay Web's events through this class's events, with progress throttled by
 * the shared m_startDateTime. Downloads run asynchronously through DownloadWebFile, which is the
 * sender of the relayed events.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.avatar;
using agsXMPP.protocol.iq.disco;
using agsXMPP.Xml.Dom;
using agsXMPP;
using agsXMPP.protocol.iq.privacy;
using agsXMPP.protocol.x.muc.iq.admin;
using agsXMPP.protocol.x.muc.iq.owner;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.iq.register;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Message;
using dravaza.sdk.win.net;
using dravaza.sdk.win.util;
using dravaza.sdk.win.Bean;
using System.Collections;

using agsXMPP.protocol.iq.agent;
using dravaza.sdk.win.Log;

using System.Data;
using agsXMPP.protocol.iq.org;
using agsXMPP.protocol.iq.state;

namespace dravaza.sdk.win.Manager
{
    /// <summary>
    /// 云盘管理器
    /// </summary>
    public class CloudDisk : IObjectManager
    {
        /// <summary>
        /// Time of the last upload start or forwarded upload progress event.
        /// fileUpload_UploadProgressChanged compares against it to pass on at most one progress
        /// event per second. It is shared by all uploads of this instance, so overlapping uploads
        /// throttle each other.
        /// </summary>
        private DateTime m_startDateTime;
        /// <summary>
        /// 文件下载进度更新
        /// </summary>
        public event System.EventHandler OnFileDownloadProgress;
        /// <summary>
        /// 文件下载成功
        /// </summary>
        public event System.EventHandler OnFileDownloadCompleted;
        /// <summary>
        /// 文件上传进度更新
        /// </summary>
        public event System.EventHandler OnFileUploadProgress;
        /// <summary>
        /// 文件上传成功
        /// </summary>
        public event System.EventHandler OnFileUploadCompleted;
        /// <summary>
        /// 文件上传失败
        /// </summary>
        public event System.EventHandler OnFileUploadFailed;

        public CloudDisk()
        {
        }

        public void RegisterAction()
        {
            // The codes registered here are the ones Action switches on; a code added to one list
            // needs a matching entry in the other.
            dravaza.sdk.win.Message.BusinessAction.Register(new string[] { "limit_filesize" , "newdisk", "removedisk", "modifydisk", "newfile", "removefile", "modifyfile", "clouddisk-file-shared" }, "CloudDisk");
        }
        public void Action(string actioncode, Bean.MessageBean msgdata)
        {
            switch (actioncode)
            {
                case "limit_filesize":
                    break;
                case "newdisk":
                    break;
                case "removedisk":
                    break;
                case "modifydisk":
                    break;
                case "newfile":
                    break;
                case "removefile":
                    break;
                case "modifyfile":
                    break;
                case "clouddisk-file-shared":
                    // docSharedEvent passes the shared-file message on to IMApplication's message
                    // event, with this manager as sender.
                    this.docSharedEvent(msgdata);
                    break;
            }
        }

        private void docSharedEvent(Bean.MessageBean msgdata)
        {
            IMApplication oIMApp = IMApplication.Instance();
            oIMApp.OnMessageEvent(this, msgdata);
        }

        /// <summary>
        /// 查询个人云盘
        /// </summary>
        /// <param name="func"></param>
        public void queryPrivateDisk(ResultCallback func)
        {
            string useropenid = IMSession.Instance().IMUser;
            List<CloudDiskBean> dirlist = new List<CloudDiskBean>();

            // The request URL is the service address, then queryCloudDiskDir, then the JSON
            // {"dirtype":"private"} appended directly. The response is read and parsed before the
            // method returns, so the callback runs synchronously. A non-JSON response or a network
            // exception is not caught here and reaches the caller.
            Hashtable parms = new Hashtable();
            parms.Add("dirtype", "private");
            string dataObj = Newtonsoft.Json.JsonConvert.SerializeObject(parms);
            Web oHttpweb = new Web();
            string jsonret = oHttpweb.GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryCloudDiskDir + dataObj, System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonret, typeof(Hashtable));
            string returncode = Util.ObjectToString(data["returncode"]);
            // A returncode other than IMConst.RESULT_OK passes the whole response table,
            // returncode included, to the callback without wrapping it in a ReturnResult, so
            // callers must handle both shapes.
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                if (func != null)
                {
                    func(data);
                }
            }
            else
            {
                // On success the data array holds one JSON object per directory, and each becomes
                // a CloudDiskBean. An empty array yields an empty list, which is still reported as
                // OK.
                Newtonsoft.Json.Linq.JArray Arr = data["data"] as Newtonsoft.Json.Linq.JArray;
                if (Arr.Count > 0)
                {
                    foreach (Newtonsoft.Json.Linq.JToken item in Arr)
                    {
                        Newtonsoft.Json.Linq.JObject diritem = (Newtonsoft.Json.Linq.JObject)item;
                        dirlist.Add(new CloudDiskBean(diritem));
                    }
                }
                if (func == null)
                {
                    IMEventArgs e = new IMEventArgs(dirlist, "query");
                }
                else
                {
                    func(new Bean.ReturnResult().ReturnResultOK(dirlist));
                }
            }
        }

        /// <summary>
        /// 查询公共云盘目录
        /// </summary>
        public void queryPublicDisk(ResultCallback func)
        {
            string useropenid = IMSession.Instance().IMUser;
            List<CloudDiskBean> dirlist = new List<CloudDiskBean>();

            // Same flow as queryPrivateDisk, differing only in the dirtype value public, so
            // changes to response handling belong in all three directory queries.
            Hashtable parms = new Hashtable();
            parms.Add("dirtype", "public");
            string dataObj = Newtonsoft.Json.JsonConvert.SerializeObject(parms);
            Web oHttpweb = new Web();
            string jsonret = oHttpweb.GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryCloudDiskDir + dataObj, System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonret, typeof(Hashtable));
            string returncode = Util.ObjectToString(data["returncode"]);
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                if (func != null)
                {
                    func(data);
                }
            }
            else
            {
                Newtonsoft.Json.Linq.JArray Arr = data["data"] as Newtonsoft.Json.Linq.JArray;
                if (Arr.Count > 0)
                {
                    foreach (Newtonsoft.Json.Linq.JToken item in Arr)
                    {
                        Newtonsoft.Json.Linq.JObject diritem = (Newtonsoft.Json.Linq.JObject)item;
                        dirlist.Add(new CloudDiskBean(diritem));
                    }
                }
                if (func == null)
                {
                    IMEventArgs e = new IMEventArgs(dirlist, "query");
                }
                else
                {
                    func(new Bean.ReturnResult().ReturnResultOK(dirlist));
                }
            }
        }

        /// <summary>
        /// 查询群云盘目录
        /// </summary>
        public void queryGroupDisk(string dirid, ResultCallback func)
        {
            string useropenid = IMSession.Instance().IMUser;
            List<CloudDiskBean> dirlist = new List<CloudDiskBean>();

            // Group directories are queried by parent: dirid "g7" gives
            // {"parentdirid":"g7","dirtype":"group"}, with key order following the Hashtable and
            // not fixed. A null dirid is serialized as JSON null.
            Hashtable parms = new Hashtable();
            parms.Add("parentdirid", dirid);
            parms.Add("dirtype", "group");
            string dataObj = Newtonsoft.Json.JsonConvert.SerializeObject(parms);
            Web oHttpweb = new Web();
            string jsonret = oHttpweb.GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryCloudDiskDir + dataObj, System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonret, typeof(Hashtable));
            string returncode = Util.ObjectToString(data["returncode"]);
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                if (func != null)
                {
                    func(data);
                }
            }
            else
            {
                Newtonsoft.Json.Linq.JArray Arr = data["data"] as Newtonsoft.Json.Linq.JArray;
                if (Arr.Count > 0)
                {
                    foreach (Newtonsoft.Json.Linq.JToken item in Arr)
                    {
                        Newtonsoft.Json.Linq.JObject diritem = (Newtonsoft.Json.Linq.JObject)item;
                        dirlist.Add(new CloudDiskBean(diritem));
                    }
                }
                if (func == null)
                {
                    IMEventArgs e = new IMEventArgs(dirlist, "query");
                }
                else
                {
                    func(new Bean.ReturnResult().ReturnResultOK(dirlist));
                }
            }
        }

        /// <summary>
        /// Lists the files of one directory: the id goes under the key dir to queryCloudDiskFile,
        /// and successful entries become CloudFileBean objects. Failures reach the callback as the
        /// raw response table, as in the directory queries.
        /// </summary>
        public void queryFileList(string dirid, ResultCallback func)
        {
            List<CloudFileBean> fileattlist = new List<CloudFileBean>();

            Hashtable parms = new Hashtable();
            parms.Add("dir", dirid);
            string dataObj = Newtonsoft.Json.JsonConvert.SerializeObject(parms);
            Web oHttpweb = new Web();
            string jsonret = oHttpweb.GetHttpResult(Util.GetFullUrl() + ServiceInterface.queryCloudDiskFile + dataObj, System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonret, typeof(Hashtable));
            string returncode = Util.ObjectToString(data["returncode"]);
            if (!returncode.Equals(IMConst.RESULT_OK))
            {
                if (func != null)
                {
                    func(data);
                }
            }
            else
            {
                Newtonsoft.Json.Linq.JArray Arr = data["data"] as Newtonsoft.Json.Linq.JArray;
                if (Arr.Count > 0)
                {
                    foreach (Newtonsoft.Json.Linq.JToken item in Arr)
                    {
                        Newtonsoft.Json.Linq.JObject diritem = (Newtonsoft.Json.Linq.JObject)item;
                        fileattlist.Add(new CloudFileBean(diritem));
                    }
                }
                if (func == null)
                {
                    IMEventArgs e = new IMEventArgs(fileattlist, "query");
                }
                else
                {
                    func(new Bean.ReturnResult().ReturnResultOK(fileattlist));
                }
            }
        }

        public void Search(string dirid, string searchkey, ResultCallback func)
        {
        }

        /// <summary>
        /// 创建当前目录下的目录
        /// </summary>
        /// <param name="parentid"></param>
        /// <param name="dirname"></param>
        /// <returns></returns>
        public Hashtable CreateDir(string parentid, string dirname)
        {
            return null;
        }

        /// <summary>
        /// 删除当前目录
        /// </summary>
        /// <param name="dirid"></param>
        /// <returns></returns>
        public Hashtable RemoveDir(string dirid)
        {
            return null;
        }

        /// <summary>
        /// 修改当前目录名
        /// </summary>
        /// <param name="dirid"></param>
        /// <param name="newname"></param>
        /// <returns></returns>
        public Hashtable ModifyDirName(string dirid, string newname)
        {
            return null;
        }

        /// <summary>
        /// 在线文档上传
        /// </summary>
        /// <param name="fileid"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public Newtonsoft.Json.Linq.JObject UpdateFile(string fileid, string file)
        {
            // Uploads the local file at path file together with the cloud file id fileid. The form
            // field is userfile, while filename sends only the name part, so C:\docs\a.txt sends
            // a.txt. openid comes from session.UserInfo["login_account"], which throws if that
            // entry is missing.
            IMSession session = IMSession.Instance();
            string url = Util.GetFullUrl() + ServiceInterface.SendFile;
            string filename = Path.GetFileName(file);
            UploadFile[] up_file = new UploadFile[1];
            UploadFile file1 = new UploadFile();
            file1.Name = "userfile";
            file1.Filename = file;
            file1.ContentType = "text/plain";
            // FileShare.ReadWrite lets the file be opened even while another handle has it open
            // for reading or writing.
            file1.Stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            up_file[0] = file1;
            NameValueCollection col = new NameValueCollection() { { "fileid", fileid }, { "filename", filename }, { "type", "clouddisk" }, { "openid", session.UserInfo["login_account"].ToString() } };
            Web web = new Web();
            // Handlers are attached before UploadFiles runs, so events raised during the upload
            // reach this class's events. m_startDateTime is not reset here, so progress is
            // throttled against whatever timestamp the previous upload or progress event left.
            web.UploadProgressChanged += new EventHandler(fileUpload_UploadProgressChanged); //上传进度更新事件
            web.UploadCompleted += new EventHandler(fileUpload_UploadCompleted); //上传成功后处理
            web.UploadFailed += new EventHandler(fileUpload_UploadFailed);     //上传失败后处理
            byte[] bret = web.UploadFiles(url, up_file, col);
            // The response bytes are decoded as UTF-8 and must form a JSON object; JObject.Parse
            // throws otherwise, and the exception reaches the caller.
            string data = System.Text.Encoding.UTF8.GetString(bret);
            Console.WriteLine("在线文档更新完成：" + data);
            Newtonsoft.Json.Linq.JObject json_data = Newtonsoft.Json.Linq.JObject.Parse(data);
            return json_data;
        }

        /// <summary>
        /// 查询文件权限
        /// </summary>
        /// <param name="fileid"></param>
        /// <returns></returns>
        public Hashtable getFileOpts(string fileid)
        {
            // Delegates with an empty user id, so the request carries "staff":"". The two-argument
            // form names another user.
            return getFileOpts(fileid, "");
        }

        /// <summary>
        /// 查询他人某个文件的权限
        /// </summary>
        /// <param name="fileid"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public Hashtable getFileOpts(string fileid, string userid)
        {
            // The JSON is built by string concatenation and appended to the URL: fileid "f1" and
            // userid "u2" give {"fileid":"f1","staff":"u2"}. The parsed response table is returned
            // as is, so the caller checks its returncode.
            Web oHttpweb = new Web();
            string oHttpRetVal = oHttpweb.GetHttpResults(Util.GetFullUrl() + ServiceInterface.queryCloudDiskFileOpts + "{\"fileid\":\"" + fileid + "\",\"staff\":\"" + userid + "\"}", System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(oHttpRetVal, typeof(Hashtable));
            return data;
        }

        /// <summary>
        /// Sends {"fileid":"&lt;id&gt;"} appended to the getCloudDiskLastFileId address and returns
        /// the parsed response table without checking returncode.
        /// </summary>
        public Hashtable getFileLastID(string fileid)
        {
            Web oHttpweb = new Web();
            string oHttpRetVal = oHttpweb.GetHttpResults(Util.GetFullUrl() + ServiceInterface.getCloudDiskLastFileId + "{\"fileid\":\"" + fileid + "\"}", System.Text.Encoding.UTF8, true, "");

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(oHttpRetVal, typeof(Hashtable));
            return data;
        }

        /// <summary>
        /// 按文件设置文件权限
        /// </summary>
        /// <param name="fileid"></param>
        public Hashtable setFileOpt(string fileid, List<Hashtable> optslist)
        {
            // Unlike the queries, the parameters go in the fourth argument as params=<json> rather
            // than on the URL. optslist serializes as a JSON array of its tables, for example
            // params={"opts":[{...}],"fileid":"f1"}, with key order not fixed.
            Web oHttpweb = new Web();
            Hashtable parms = new Hashtable();
            parms.Add("opts", optslist);
            parms.Add("fileid", fileid);
            string oHttpRetVal = oHttpweb.GetHttpResults(Util.GetFullUrl() + dravaza.sdk.win.ServiceInterface.setCloudDiskFileOpts, System.Text.Encoding.UTF8, true, "params=" + Newtonsoft.Json.JsonConvert.SerializeObject(parms));

            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(oHttpRetVal, typeof(Hashtable));
            return data;
        }

        /// <summary>
        /// 发布文件到OA
        /// </summary>
        /// <param name="fileid"></param>
        /// <param name="publishfileid"></param>
        /// <returns></returns>
        public Hashtable publishFile(string fileid, string publishfileid)
        {
            Web oHttpweb = new Web();
            // Uses the same params=<json> form as setFileOpt with fileid and publishfileid, and
            // returns the parsed response for the caller to inspect.
            Hashtable parms = new Hashtable();
            parms.Add("fileid", fileid);
            parms.Add("publishfileid", publishfileid);
            string oHttpRetVal = oHttpweb.GetHttpResults(Util.GetFullUrl() + dravaza.sdk.win.ServiceInterface.setCloudDiskFilePublish, System.Text.Encoding.UTF8, true, "params=" + Newtonsoft.Json.JsonConvert.SerializeObject(parms));
            Hashtable data = (Hashtable)Newtonsoft.Json.JsonConvert.DeserializeObject(oHttpRetVal, typeof(Hashtable));
            return data;
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        /// <param name="dirid"></param>
        /// <param name="filelist"></param>
        public List<Newtonsoft.Json.Linq.JObject> UploadFile(string dirid, List<string> filelist, ResultCallback func)
        {
            // Files are uploaded one after another, each with its own Web object and handlers. The
            // returned list holds one parsed response per file, in filelist order. An exception on
            // any file stops the loop, and the responses gathered so far are not returned.
            List<Newtonsoft.Json.Linq.JObject> retlist = new List<Newtonsoft.Json.Linq.JObject>();
            IMSession session = IMSession.Instance();
            foreach (string file in filelist)
            {
                string url = Util.GetFullUrl() + ServiceInterface.SendFile;
                string filename = Path.GetFileName(file);
                UploadFile[] up_file = new UploadFile[1];
                UploadFile file1 = new UploadFile();
                file1.Name = "userfile";
                file1.Filename = file;
                file1.ContentType = "text/plain";
                file1.Stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                up_file[0] = file1;
                // to carries the target directory id; unlike UpdateFile, no fileid is sent.
                NameValueCollection col = new NameValueCollection() { { "filename", filename }, { "type", "clouddisk" }, { "to", dirid }, { "openid", session.UserInfo["login_account"].ToString() } };
                // Resetting the timestamp at each file start suppresses progress events during
                // that file's first second.
                m_startDateTime = DateTime.Now;
                Web web = new Web();
                web.UploadProgressChanged += new EventHandler(fileUpload_UploadProgressChanged); //上传进度更新事件
                web.UploadCompleted += new EventHandler(fileUpload_UploadCompleted); //上传成功后处理
                web.UploadFailed += new EventHandler(fileUpload_UploadFailed);     //上传失败后处理
                
                byte[] bret = web.UploadFiles(url, up_file, col);
                string data = System.Text.Encoding.UTF8.GetString(bret);
                Console.WriteLine("在线文档上传完成：" + data);
                Newtonsoft.Json.Linq.JObject json_data = Newtonsoft.Json.Linq.JObject.Parse(data);
                retlist.Add(json_data);
            }
            return retlist;
        }

        /// <summary>
        /// Relays the Web object's failure event with its original sender and arguments.
        /// </summary>
        private void fileUpload_UploadFailed(object sender, EventArgs e)
        {
            if (OnFileUploadFailed != null) OnFileUploadFailed(sender, e);
        }

        /// <summary>
        /// 文件上传成功
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileUpload_UploadCompleted(object sender, EventArgs e)
        {
            if (OnFileUploadCompleted != null)
            {
                OnFileUploadCompleted(sender, e);
            }
        }

        /// <summary>
        /// Forwards progress at most once per second. With an upload starting at t=0, events at 0.4
        /// s and 0.9 s are dropped; the one at 1.2 s is forwarded and moves the mark, so the next
        /// goes out no earlier than 2.2 s. With no subscriber, nothing is checked or updated.
        /// </summary>
        private void fileUpload_UploadProgressChanged(object sender, EventArgs e)
        {
            if (OnFileUploadProgress != null)
            {
                if ((DateTime.Now - m_startDateTime).TotalSeconds < 1) return;
                m_startDateTime = DateTime.Now;
                OnFileUploadProgress(sender, e);
            }
        }

        public void UploadDir(String dirid, string dirlocationpath, ResultCallback func)
        {
        }

        public void DownloadFile(CloudFileBean fileinfo, string filename, string destPath)
        {
            string fileid = fileinfo.Id;
            // Ids starting with ftp_ are fetched from a path built from owner and directory: Id
            // ftp_a1, Owner u1, Dir d2 gives <base>/upload/clouddisk/u1/d2/ftp_a1. Any other id is
            // appended to the getStaffImg service address.
            string html_url = fileid.StartsWith("ftp_") ? Util.GetFullUrl() + "/upload/clouddisk/" + fileinfo.Owner + "/" + fileinfo.Dir + "/" + fileid : Util.GetFullUrl() + ServiceInterface.getStaffImg + fileid;
            // A non-empty destPath is used as the full target path, and filename is then ignored;
            // otherwise the file goes to filename inside IMSession's FileDir.
            DownloadWebFile dwf = new DownloadWebFile(Util.ParseRequestUrl(html_url), string.IsNullOrEmpty(destPath) ? IMSession.Instance().FileDir + "\\" + filename : destPath);
            
            dwf.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(oWc_DownloadFileCompleted);
            dwf.DownloadProgressChanged += new DownloadProgressChangedEventHandler(oWc_DownloadProgressChanged);
            // DownloadFileAsync starts the transfer and the method returns at once; results arrive
            // only through the relayed download events.
            dwf.DownloadFileAsync();
        }

        /// <summary>
        /// Copies the transfer totals onto the downloader and raises OnFileDownloadProgress with
        /// the downloader as sender and null arguments, so subscribers read progress from the
        /// sender. Without a subscriber, the downloader's fields are left unchanged.
        /// </summary>
        private void oWc_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            if (OnFileDownloadProgress != null)
            {
                DownloadWebFile downloader = sender as DownloadWebFile;
                IMSession oIMSession = IMSession.Instance();
                downloader.TotalBytes = e.TotalBytesToReceive;
                downloader.Bytes = e.BytesReceived;
                downloader.ProgressPercentage = e.ProgressPercentage;
                OnFileDownloadProgress(downloader, null);
            }
        }

        /// <summary>
        /// Sets ProgressPercentage to 100 and relays with the downloader as sender and null
        /// arguments; the AsyncCompletedEventArgs is not passed on.
        /// </summary>
        private void oWc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadWebFile downloader = sender as DownloadWebFile;
            if (OnFileDownloadCompleted != null)
            {
                IMSession oIMSession = IMSession.Instance();
                downloader.ProgressPercentage = 100;
                OnFileDownloadCompleted(downloader, null);
            }
        }

        /// <summary>
        /// 删除云盘文件
        /// </summary>
        /// <param name="fileid"></param>
        /// <returns></returns>
        public Hashtable RemoveFile(string fileid)
        {
            return null;
        }

        public Hashtable ModifyFileName(string fileid, string newname)
        {
            return null;
        }

        public Hashtable SendRoster(string fileid, string to)
        {
            return null;
        }


        public Hashtable SendGroup(string fileid, string to)
        {
            return null;
        }
    }
}
