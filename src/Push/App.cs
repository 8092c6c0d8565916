/*
 * Supplies the push client's shared connection settings and the calls that reach the push server
 * for staff lookups and file or picture uploads. App keeps static state: Server and PushAppID must
 * be set before AppInfo, Staff or FileMgr are used, because each request URL here starts with
 * App.Server and the app info request carries the stored app id. FileMgr checks a local path,
 * posts the file as multipart form data, and on an err0105 reply clears the API token and repeats
 * the whole call. An http address skips the upload and comes back as the path.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Specialized;
using System.Text;



using dravaza.sdk.win.net;
using dravaza.sdk.win.Push.Util;
using dravaza.sdk.win.Client;
using Newtonsoft.Json;

namespace dravaza.sdk.win.Push
{
    /// <summary>
    /// 推送应用工具
    /// </summary>
    public class App
    {
        //应用信息
        static Hashtable info = null;

        /// <summary>
        /// 获取App注册信息
        /// </summary>
        public static Hashtable AppInfo
        {
            get
            {
                // The app record is fetched on first read and then cached in info. Assigning null
                // through the setter makes the next read fetch it again. A reply that deserializes
                // to null is also fetched again on the next read.
                if (info == null)
                {
                    String url = Server + ServiceInterface.appInfo;
                    // The body is built by plain concatenation as params={"appid":"..."} with the
                    // id inserted verbatim. It reads _appid, so PushAppID must already be set.
                    String json = new Web().GetHttpResult(url, Encoding.UTF8, true, "params={\"appid\":\"" + _appid + "\"}");
                    info = (Hashtable)JsonConvert.DeserializeObject(json, typeof(Hashtable));
                }
                return info;
            }
            set
            {
                info = value;
            }
        }

        static String _server = "";

        /// <summary>
        /// 获取或设置推送服务域名
        /// </summary>
        public static String Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = (value.StartsWith("http") ? "" : "http://") + value;
            }
        }

        static String _appid = "";

        /// <summary>
        /// 获取或设置推送应用编号
        /// </summary>
        public static String PushAppID
        {
            get
            {
                return _appid;
            }
            set
            {
                _appid = value;
            }
        }

        /// <summary>
        /// 推送应用标识
        /// </summary>
        public static String PushAppKey = "";

    }

    /// <summary>
    /// 推送服务的员工查询（getstaffcard，返回含staff_full的结果）
    /// </summary>
    class Staff
    {
        /// <summary>
        /// Posts "staff=" plus the id to the staff card path and returns the parsed reply.
        /// Message.sendChat reads its returncode and staff_full entries.
        /// </summary>
        public Hashtable GetInfo(String staffid)
        {
            String json = new Web().GetHttpResult(App.Server + ServiceInterface.getStaff, Encoding.UTF8, true, "staff=" + staffid);
            return (Hashtable)JsonConvert.DeserializeObject(json, typeof(Hashtable));
        }
    }

    /// <summary>
    /// Holds one trimmed path or URL and offers three uploads against it. The methods run the same
    /// path checks and differ in form field name, extra form values, size limit and endpoint.
    /// </summary>
    class FileMgr
    {

        //文件路径
        string _path = "";

        public FileMgr(String path)
        {
            // Trimming lets the http prefix test and FileInfo see the bare path. A null path
            // throws here.
            _path = path.Trim();
        }

        public Hashtable ParsePicture()
        {
            if (String.IsNullOrEmpty(_path))
                return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("图片路径或地址不能为空"), typeof(Hashtable));


            // Anything whose first four characters are not "http", in any case, is treated as a
            // local file, so both http and https addresses take the else branch.
            if (!_path.Substring(0, 4).ToLower().Equals("http"))
            {
                FileInfo file = new FileInfo(_path);
                if (!file.Exists)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("无效图片路径"), typeof(Hashtable));

                }
                String extend = file.Extension.ToLower();
                // An extension is accepted when it occurs anywhere in this comma-separated text.
                // For example, ".png" is found at index 5. Upper-case extensions pass because of
                // the ToLower above.
                if (".jpg,.png,.bmp,.gif".IndexOf(extend) == -1)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("无效的图片格式，请上传jpg、png、bmp等格式的图片"), typeof(Hashtable));

                }
                //文件最大不超过2M
                if (file.Length > 2097152)
                {
                    // 2097152 is 2 × 1024 × 1024 bytes, so a file of exactly 2 MiB passes and one
                    // byte more is rejected.
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("图片大小超出限制(2M)"), typeof(Hashtable));
                }
                string fileName = Path.GetFileName(_path);
                // The multipart part named image_uploadFile carries the opened file stream. The
                // form adds the bare file name and the current user's id as openid.
                UploadFile[] files =
                   new[]{
                        new UploadFile{ Name = "image_uploadFile", Filename = _path, ContentType = "text/plain", Stream = File.Open(_path,FileMode.Open)},
                    };
                NameValueCollection nvc = new NameValueCollection { 
                               { "filename", fileName },
                                { "openid", User.Current_User_ID }
                    };
                String uri = App.Server + ServiceInterface.picUpload;
                byte[] responseData = new Web().UploadFiles(uri, files, nvc);
                string response = Encoding.Default.GetString(responseData);
                
                Hashtable result = (Hashtable)JsonConvert.DeserializeObject(response, typeof(Hashtable));
                //账号过期或方法token为null
                if (result.ContainsKey("code") && result["code"].Equals("err0105"))
                {
                    // Clearing the stored token and calling ParsePicture again repeats the checks
                    // and the upload. This recursion goes on for as long as the server keeps
                    // answering err0105.
                    net.ApiToken.Set("");
                    return ParsePicture();
                }

                if (result.ContainsKey("filepath"))
                {
                    // A reply containing filepath is reshaped into the returncode/data form that
                    // the http branch also returns, with data.path holding the server path.
                    // Hashtable.Add requires that the reply did not already contain returncode or
                    // data.
                    Hashtable r = new Hashtable();
                    r.Add("path", result["filepath"]);
                    result.Add("returncode", IMConst.RESULT_OK);
                    result.Add("data", r);
                }
                else
                {
                    result.Add("returncode", IMConst.RESULT_ERROR);
                }
                return result;


            }
            else
            {
                // A remote address is neither downloaded nor checked. It is wrapped by
                // ResultWrap.WrapOK and parsed back, so both branches return a Hashtable.
                Hashtable r = new Hashtable();
                r.Add("path", _path);
                return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapOK(r), typeof(Hashtable));
            }

        }

        /// <summary>
        /// A local file is uploaded as photofile with the staff id. An http address is sent instead
        /// as the url form value to the same staff_photoChange path. Unlike ParsePicture, the
        /// server reply is returned as parsed.
        /// </summary>
        public Hashtable UploadPhoto(string staffid)
        {
            if (String.IsNullOrEmpty(_path))
                return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("图片路径或地址不能为空"), typeof(Hashtable));


            if (!_path.Substring(0, 4).ToLower().Equals("http"))
            {
                FileInfo file = new FileInfo(_path);
                if (!file.Exists)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("无效图片路径"), typeof(Hashtable));

                }
                String extend = file.Extension.ToLower();
                if (".jpg,.png,.bmp,.gif".IndexOf(extend) == -1)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("无效的图片格式，请上传jpg、png、bmp等格式的图片"), typeof(Hashtable));

                }
                //文件最大不超过2M
                if (file.Length > 2097152)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("图片大小超出限制(2M)"), typeof(Hashtable));
                }
                string fileName = Path.GetFileName(_path);
                UploadFile[] files =
                   new[]{
                        new UploadFile{ Name = "photofile", Filename = _path, ContentType = "text/plain", Stream = File.Open(_path,FileMode.Open)},
                    };
                NameValueCollection nvc = new NameValueCollection { 
                               { "filename", fileName },
                                { "staff", staffid }
                    };
                String uri = App.Server + ServiceInterface.staff_photoChange;
                byte[] responseData = new Web().UploadFiles(uri, files, nvc);
                string response = Encoding.Default.GetString(responseData);
                Hashtable result = (Hashtable)JsonConvert.DeserializeObject(response, typeof(Hashtable));
                //账号过期或方法token为null
                if (result.ContainsKey("code") && result["code"].Equals("err0105"))
                {
                    net.ApiToken.Set("");
                    return UploadPhoto(staffid);
                }

                return result;


            }
            else
            {
                string url = App.Server + ServiceInterface.staff_photoChange;
                string json = new Web().GetHttpResult(url, Encoding.UTF8, true, "staff=" + staffid + "&url=" + _path);
                 Hashtable result = (Hashtable)JsonConvert.DeserializeObject(json, typeof(Hashtable));
                //账号过期或方法token为null
                if (result.ContainsKey("code") && result["code"].Equals("err0105"))
                {
                    net.ApiToken.Set("");
                    return UploadPhoto(staffid);
                }

                return result;
            }
        }
        /// <summary>
        /// Uploads any file type up to 20971520 bytes (20 × 1024 × 1024) as userfile, with openid,
        /// to SendFile. The parsed reply is returned without the returncode and data entries that
        /// ParsePicture adds.
        /// </summary>
        public Hashtable ParseFile()
        {
            if (String.IsNullOrEmpty(_path))
                return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("文件路径或地址不能为空"), typeof(Hashtable));


            if (!_path.Substring(0, 4).ToLower().Equals("http"))
            {

                FileInfo file = new FileInfo(_path);
                if (!file.Exists)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("无效文件路径"), typeof(Hashtable));

                }
                //文件最大不超过20M
                if (file.Length > 20971520)
                {
                    return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapError("文件大小超出限制(20M)"), typeof(Hashtable));
                }

                string fileName = Path.GetFileName(_path);
                UploadFile[] files =
                   new[]{
                        new UploadFile{ Name = "userfile", Filename = _path, ContentType = "text/plain", Stream = File.Open(_path,FileMode.Open)},
                    };
                NameValueCollection nvc = new NameValueCollection { 
                               { "filename", fileName },
                                { "openid", User.Current_User_ID } 
                    };
                String uri = App.Server + ServiceInterface.SendFile;
                byte[] responseData = new Web().UploadFiles(uri, files, nvc);
                string response = Encoding.Default.GetString(responseData);
                Hashtable result = (Hashtable)JsonConvert.DeserializeObject(response, typeof(Hashtable));
                //账号过期或方法token为null
                if (result.ContainsKey("code") && result["code"].Equals("err0105"))
                {
                    net.ApiToken.Set("");
                    return ParseFile();
                }
                return result;

            }
            else
            {

                Hashtable r = new Hashtable();
                r.Add("path", _path);
                return (Hashtable)JsonConvert.DeserializeObject(ResultWrap.WrapOK(r), typeof(Hashtable));

            }

        }
    }

   
}
