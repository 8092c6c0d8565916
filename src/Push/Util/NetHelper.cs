/*
 * Network helpers: a connectivity check through the Windows Sensapi IsNetworkAlive call, an
 * external IP lookup that pulls an address out of a web page, and local or named-host address
 * lookups through DNS. IsConnected stores its result in the shared NetConnetionLive flag as well
 * as returning it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices; 
using System.Text.RegularExpressions;
using System.Net.Sockets;

namespace dravaza.sdk.win.Push.Util
{
    public class NetHelper
    {
        /// <summary>
        /// Starts true. Within this class, only IsConnected overwrites it.
        /// </summary>
        public static bool NetConnetionLive = true; 
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        [DllImport("Sensapi.dll")]
        extern static bool IsNetworkAlive(out int connectionDescription);

        /// <summary>
        /// 通过Sensapi判断是否联网
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected()
        {
            int connectionDescription = 0;
            NetConnetionLive = IsNetworkAlive(out connectionDescription);
            return NetConnetionLive;
        }
        /// <summary>
        /// 获取外网IP
        /// </summary>
        /// <returns></returns> 
        public  static string GetInternetIP()
        {
            // Posts an empty form body and reads the reply as GB18030 text. It returns the first
            // IPv4 address found between a > and a < in that text, or an empty string.
            Uri url = new Uri("http://www.ikaka.com/ip/index.asp");
            HttpWebRequest _httpRequest = (HttpWebRequest)WebRequest.Create(url);
            _httpRequest.Method = "POST";
            _httpRequest.ContentType = "application/x-www-form-urlencoded";
            _httpRequest.ContentLength = 0;
            _httpRequest.CookieContainer = new CookieContainer();
            using (Stream requestStream = _httpRequest.GetRequestStream()) requestStream.Write(new byte[] { }, 0, 0);
            string returnHtml;
            using (HttpWebResponse _httpResponse = (HttpWebResponse)_httpRequest.GetResponse())
            using (StreamReader _streamReader = new StreamReader(_httpResponse.GetResponseStream(), Encoding.GetEncoding("GB18030")))
                returnHtml = _streamReader.ReadToEnd();
            _httpRequest.Abort();

            Regex regex = new Regex(@"(>)((([1-9]|([1-9]\d)|(1\d\d)|(2([0-4]\d|5[0-5])))\.)((\d|([1-9]\d)|(1\d\d)|(2([0-4]\d|5[0-5])))\.){2}([1-9]|([1-9]\d)|(1\d\d)|(2([0-4]\d|5[0-5]))))(<)");
            Match m = regex.Match(returnHtml);
            if (m.Success)
            {
                return m.Groups[2].Value;
            }
            else
            {
                return string.Empty;
            }
        }
       
        /// <summary>
        /// 得到本机IP
        /// </summary>
        /// <returns></returns>
        public static string GetIP()
        {
            // Resolves this machine's host name and returns its first IPv4 address as text. With
            // no IPv4 address, the [0] index throws IndexOutOfRangeException.
            return GetIP(System.Net.Dns.GetHostName(), false)[0].ToString();
        }

        /// <summary>
        /// 得到指定域名称的IP
        /// </summary>
        /// <param name="hostname">域名</param>
        /// <param name="ContainIPV6">是否获取IPV6?</param>
        /// <returns></returns>
        public static System.Net.IPAddress[] GetIP(string hostname, bool ContainIPV6)
        {
            System.Net.IPAddress[] addresses = null;
            System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses(hostname);
            if (ContainIPV6)
            {
                addresses = addrs;
            }
            else
            {
                // Keeps only InterNetwork (IPv4) entries, in the order DNS returned them.
                List<IPAddress> v4s = new List<IPAddress>();
                foreach (IPAddress addr in addrs)
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        v4s.Add(addr);
                addresses = v4s.ToArray();
            }
            return addresses;
        }
    }
}
