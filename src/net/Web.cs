/*
 * Wraps HttpWebRequest for gets, form posts and multipart uploads, and WebClient for downloads,
 * with one static CookieContainer on every request, so cookies from earlier responses go with
 * later calls. A failure comes back shaped like a server reply: JSON with returncode
 * IMConst.RESULT_ERROR and the exception message. Request returns it as a string and UploadFiles
 * as UTF-8 bytes. Upload progress is reported through the instance's counters and events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using dravaza.sdk.win.Client;

namespace dravaza.sdk.win.net
{
    /// <summary>
    /// HTTP访问；会话cookie由所有Web实例共享
    /// </summary>
    public class Web
    {
        /// <summary>
        /// Static and also used by DownloadWebFile.GetWebRequest, so every request in the process
        /// shares one set of cookies.
        /// </summary>
        public static CookieContainer Cookies = new CookieContainer();

        public event EventHandler UploadProgressChanged;
        public event EventHandler UploadCompleted;
        public event EventHandler UploadFailed;

        public long TotalBytes { get; set; }
        public long Bytes { get; set; }
        public int ProgressPercentage { get; set; }

        public string GetHttpResult(string url)
        {
            return Request(url, null, Encoding.UTF8);
        }

        // POST表单：调用方总是传post=true
        public string GetHttpResult(string url, Encoding enc, bool post, string data)
        {
            // Null data is sent as an empty body but still as POST, because any non-null body
            // selects POST in Request.
            return Request(url, enc.GetBytes(data ?? ""), enc);
        }

        public string GetHttpResults(string url, Encoding enc, bool post, string data)
        {
            return GetHttpResult(url, enc, post, data);
        }

        /// <summary>
        /// A null body means GET. Otherwise it is a urlencoded POST whose charset names the
        /// encoding used to write the body and read the reply. Only WebException becomes the error
        /// JSON; other exceptions reach the caller.
        /// </summary>
        private string Request(string url, byte[] body, Encoding enc)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.CookieContainer = Cookies;
                if (body != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded; charset=" + enc.WebName;
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), enc))
                    return r.ReadToEnd();
            }
            catch (WebException e)
            {
                // The error response is closed so its connection is released.
                if (e.Response != null) e.Response.Close();
                return Error(e.Message);
            }
        }

        private static string Error(string msg)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string> { { "returncode", IMConst.RESULT_ERROR }, { "msg", msg } });
        }

        /// <summary>
        /// multipart/form-data 上传文件
        /// </summary>
        public byte[] UploadFiles(string url, IEnumerable<UploadFile> files, NameValueCollection values)
        {
            try
            {
                string boundary = "----" + Guid.NewGuid().ToString("N");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.CookieContainer = Cookies;
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                // The whole body, fields then files, is built in memory before the request stream
                // is opened, so ContentLength is exact. Progress therefore follows copying into
                // this buffer, not network transfer.
                MemoryStream body = new MemoryStream();
                foreach (string key in values.AllKeys)
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + values[key] + "\r\n");
                List<UploadFile> list = new List<UploadFile>(files);
                TotalBytes = 0;
                Bytes = 0;
                // Progress is measured against the sum of all stream lengths, so every stream must
                // support Length.
                foreach (UploadFile f in list) TotalBytes += f.Stream.Length;
                foreach (UploadFile f in list)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Name + "\"; filename=\"" + Path.GetFileName(f.Filename)
                        + "\"\r\nContent-Type: " + (f.ContentType ?? "application/octet-stream") + "\r\n\r\n");
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = f.Stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        body.Write(buf, 0, n);
                        Bytes += n;
                        // Integer percent over all files: with files of 3000 and 5000 bytes,
                        // finishing the first gives 3000*100/8000 = 37. A total of zero reports
                        // 100.
                        ProgressPercentage = TotalBytes == 0 ? 100 : (int)(Bytes * 100 / TotalBytes);
                        if (UploadProgressChanged != null) UploadProgressChanged(this, EventArgs.Empty);
                    }
                    f.Stream.Close();
                    Write(body, "\r\n");
                }
                // The boundary followed by two dashes ends the multipart body.
                Write(body, "--" + boundary + "--\r\n");
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) body.WriteTo(s);
                byte[] ret;
                using (WebResponse resp = req.GetResponse())
                using (MemoryStream m = new MemoryStream())
                {
                    resp.GetResponseStream().CopyTo(m);
                    ret = m.ToArray();
                }
                if (UploadCompleted != null) UploadCompleted(this, EventArgs.Empty);
                return ret;
            }
            catch (Exception e)
            {
                WebException we = e as WebException;
                if (we != null && we.Response != null) we.Response.Close();
                // On any failure UploadFailed fires instead of UploadCompleted, and the error JSON
                // is returned as bytes.
                if (UploadFailed != null) UploadFailed(this, EventArgs.Empty);
                return Encoding.UTF8.GetBytes(Error(e.Message));
            }
            finally
            {
                // The given streams are closed on every path, success or failure.
                foreach (UploadFile f in files) f.Stream.Close();
            }
        }

        private static void Write(Stream s, string text)
        {
            // Part headers and field values are written as UTF-8.
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }
    }

    public class UploadFile
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string ContentType { get; set; }
        public Stream Stream { get; set; }
    }

    public static class ApiToken
    {
        public static string Token = "";

        public static void Set(string token)
        {
            Token = token;
        }
    }

    /// <summary>
    /// 下载文件，事件异步触发
    /// </summary>
    public class DownloadWebFile : WebClient
    {
        private string url;
        private string localPath;

        public long TotalBytes { get; set; }
        public long Bytes { get; set; }
        public int ProgressPercentage { get; set; }
        public string messageId { get; set; }
        public string guid { get; set; }

        public DownloadWebFile(string url, string localPath)
        {
            this.url = url;
            this.localPath = localPath;
        }

        public void DownloadFileAsync()
        {
            // Starts the base WebClient.DownloadFileAsync from a thread-pool thread with the
            // stored url and path, and returns at once.
            System.Threading.ThreadPool.QueueUserWorkItem(a => DownloadFileAsync(new Uri(url), localPath));
        }

        public void Abort()
        {
            // WebClient.CancelAsync ends the download, and the completion event reports it as
            // cancelled.
            CancelAsync();
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest req = base.GetWebRequest(address);
            // Only HTTP requests get the shared cookies.
            if (req is HttpWebRequest) ((HttpWebRequest)req).CookieContainer = Web.Cookies;
            return req;
        }
    }
}
