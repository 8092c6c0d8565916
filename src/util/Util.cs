/*
 * Shared helpers: server URLs from the session's server and port, MD5 hex digests, send times read
 * from XMPP elements, and pinyin initials for names. They also turn media and face codes in chat
 * text into labels or img tags, ask the systeminfo service for media servers by IQ, and find free
 * ports or usable temp file names.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using dravaza.sdk.win.Client;
using Newtonsoft.Json.Linq;

namespace dravaza.sdk.win.util
{
    /// <summary>
    /// 通用工具
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// 登录服务器的HTTP地址，如 http://host:port
        /// </summary>
        public static string GetFullUrl()
        {
            IMSession s = IMSession.Instance();
            return s.Server + (s.Port > 0 ? ":" + s.Port : "");
        }

        public static string ObjectToString(object o)
        {
            return o == null ? "" : o.ToString();
        }

        /// <summary>
        /// 服务器路径（以/开头）转为完整地址；完整地址及其他值原样返回
        /// </summary>
        public static string ParseRequestUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            // Only a leading slash adds the server prefix, so /file/a.jpg becomes the server URL
            // plus that path. Null or empty gives an empty string.
            return url.StartsWith("/") ? GetFullUrl() + url : url;
        }

        public static string GetMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create()) return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        public static string GetMd5Hash(Stream input)
        {
            using (MD5 md5 = MD5.Create()) return Hex(md5.ComputeHash(input));
        }

        private static string Hex(byte[] b)
        {
            // Lowercase hex with no separators, 32 characters for an MD5 digest.
            return BitConverter.ToString(b).Replace("-", "").ToLower();
        }

        public static string GetSendtime(Element e)
        {
            Element t = e.SelectSingleElement("sendtime");
            // A sendtime child element wins over a sendtime attribute; with neither, the result is
            // an empty string.
            return t != null ? t.Value : ObjectToString(e.GetAttribute("sendtime"));
        }

        public static JObject JsonStrToArray(string json)
        {
            return JObject.Parse(json);
        }

        private static readonly int[] spellCode = { -20319, -20283, -19775, -19218, -18710, -18526, -18239, -17922, -17417, -16474, -16212, -15640, -15165, -14922, -14914, -14630, -14149, -14090, -13318, -12838, -12556, -11847, -11055 };
        private const string spellLetter = "ABCDEFGHJKLMNOPQRSTWXYZ";

        /// <summary>
        /// 汉字拼音首字母（GB2312一级汉字），其他字符原样（字母大写）
        /// </summary>
        public static string GetSpellFirst(string name)
        {
            // A null or empty name gives #.
            if (string.IsNullOrEmpty(name)) return "#";
            Encoding gb = Encoding.GetEncoding("gb2312");
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                byte[] b = gb.GetBytes(c.ToString());
                char r = char.ToUpper(c);
                // Only characters that encode to two GB2312 bytes are looked up. Single-byte
                // characters, including those GB2312 cannot encode, stay as their uppercased form.
                if (b.Length == 2)
                {
                    // The two bytes give a negative code: bytes 200 and 100 give 200*256+100-65536
                    // = -14236. The scan goes from the last table entry down and takes the letter
                    // at the first entry the code is not below, if the code is within the upper
                    // bound.
                    int code = b[0] * 256 + b[1] - 65536;
                    for (int i = spellCode.Length - 1; i >= 0; i--)
                        if (code >= spellCode[i] && code <= -10247) { r = spellLetter[i]; break; }
                }
                sb.Append(r);
            }
            return sb.ToString();
        }

        public static string GetSummryFromMsg(string content)
        {
            // Each placeholder holds a 32-character name and a 3 to 5 character extension. {[...]}
            // becomes the image label, {(...)} with an optional (voicesec:N) the voice label, and
            // {#...#} the video label.
            content = Regex.Replace(content, @"\{\[\w{32}\.\w{3,5}\]\}", "[图片]");
            content = Regex.Replace(content, @"\{\(\w{32}\.\w{3,5}\)\}(\(voicesec:\d{1,3}\))?", "[语音]");
            return Regex.Replace(content, @"\{#\w{32}\.\w{3,5}#\}", "[视频]");
        }

        /// <summary>
        /// 表情代码替换为图片：IMApplication.ChatFace为代码列表，ChatFaceString为图片目录
        /// </summary>
        public static string ReplacaeChatFace(string content)
        {
            IMApplication app = IMApplication.Instance();
            if (app.ChatFace == null) return content;
            // Codes are replaced in list order; the code at index i becomes ChatFaceString + i +
            // .gif, so index 3 points to 3.gif.
            for (int i = 0; i < app.ChatFace.Count; i++)
                content = content.Replace(ObjectToString(app.ChatFace[i]), "<img class='face' src='" + app.ChatFaceString + i + ".gif' />");
            return content;
        }

        public static void PrintTime(string s)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s);
        }

        /// <summary>
        /// 向systeminfo查询媒体服务器（fileproxy/udp/tcp/group_raw_swap），回复由IMConn.OnIq记录
        /// </summary>
        public static IQ GetServerIQ(string type, IqType iqType, XmppClientConnection conn, bool async)
        {
            // Sends with no callback and no wait, and always returns null.
            conn.IqGrabber.SendIq(ServerIQ(type, iqType, conn), null, null);
            return null;
        }

        /// <summary>
        /// 同上，等待回复（最多10秒），超时返回null
        /// </summary>
        public static IQ GetServerIQ(string type, IqType iqType, XmppClientConnection conn, bool async, string to)
        {
            IQ result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback stores the reply and releases the wait. With no reply within 10000 ms
            // the method returns null.
            conn.IqGrabber.SendIq(ServerIQ(type, iqType, conn), (sender, iq, data) => { result = iq; done.Set(); }, null);
            done.WaitOne(10000);
            return result;
        }

        private static IQ ServerIQ(string type, IqType iqType, XmppClientConnection conn)
        {
            IQ iq = new IQ();
            iq.Type = iqType;
            // Addressed to systeminfo at the connection's server, with the requested server type
            // as an attribute of querymediaserver.
            iq.To = new Jid("systeminfo@" + conn.Server);
            Element q = new Element("querymediaserver", "http://im.private-en.com/namespace/querymediaserver");
            q.SetAttribute("type", type);
            iq.AddChild(q);
            return iq;
        }

        public static string GetServerAddrAndPort(IQ iq)
        {
            Element e = iq == null ? null : iq.SelectSingleElement("querymediaserver");
            // No reply, no element or no server attribute gives an empty string. Otherwise server
            // and port are joined by a semicolon, e.g. host;5000.
            if (e == null || string.IsNullOrEmpty(e.GetAttribute("server"))) return "";
            return e.GetAttribute("server") + ";" + e.GetAttribute("port");
        }

        public static int GetAvailTCPListenPort()
        {
            // Binding port 0 lets the operating system pick a free port, which is read back and
            // released before returning.
            TcpListener l = new TcpListener(IPAddress.Any, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// 临时文件被占用时换一个名称
        /// </summary>
        public static string DealTempFileReName(string path)
        {
            string p = path;
            // Appends a rising number to the original path until a candidate is not held open. If
            // a.tmp is locked, a.tmp1 is tried, then a.tmp2. A missing file counts as free.
            for (int i = 1; FileHelper.Instance.IsOpen(p); i++) p = path + i;
            return p;
        }
    }
}
