/*
 * Network helpers: a connectivity probe that opens a TCP connection to the session server, plus
 * the same external IP and DNS lookups as the push helper. The parameterless IsConnected fills
 * pingUrl and telnetPort from IMSession when pingUrl is null. It then starts a background thread
 * running the TCP probe and returns NetConnetionLive at once, so it reports the outcome of an
 * earlier probe. The probe caches resolved addresses per server string in serverMappingIP. It
 * counts consecutive connect failures in scoketerrorcount before marking the connection down.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections;

using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Cache;
using dravaza.sdk.win.Log;

namespace dravaza.sdk.win.util
{

    public class NetHelper
    {
        /// <summary>
        /// Shared result of the probes. It starts true, so the first call to IsConnected() reports
        /// connected.
        /// </summary>
        public static bool NetConnetionLive = true;

        /// <summary>
        /// Consecutive connect failures. It is reset on a successful connect and after the fifth
        /// failure.
        /// </summary>
        private static int scoketerrorcount = 0;
        private static int telnetPort = 80;
        /// <summary>
        /// Server address with the scheme prefix removed. It is filled while still null, then
        /// reused.
        /// </summary>
        public static string pingUrl = null; 
        /// <summary>
        /// Maps a server string to an IPAddress. Writes happen under its SyncRoot lock; the reads
        /// below take no lock.
        /// </summary>
        private static Hashtable serverMappingIP = new Hashtable();
        
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        [DllImport("Sensapi.dll")]
        extern static bool IsNetworkAlive(out int connectionDescription);
 
        /// <summary>
        /// 通过单线程处理scoket异步问题
        /// </summary>
        /// <returns></returns>
        public static bool IsConnected()
        { 
            if (null == pingUrl)
            {
                pingUrl = Client.IMSession.Instance().Server.Replace("http://", "").Replace("https://", "");
                telnetPort = Client.IMSession.Instance().Port;
            } 

            // Each call starts a new thread, so the caller never waits on DNS or the connect. The
            // value returned below is the flag as it stood before this probe finishes.
            System.Threading.Thread mythread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                NetHelper.IsConnected(pingUrl, telnetPort);
            }
            ));
            mythread.Name = "IsCheckConnectedThread";
            mythread.Start();
            return NetConnetionLive;
        }

        /// <summary>
        /// 通过自定义socket 探测网络情况
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsConnected(string server, int port)
        {  
          
            try
            {
                // An empty server skips the probe and falls through to mark the connection down.
                if (!string.IsNullOrEmpty(server))
                {
                    IPAddress ip = null;//读取域名           
                    if (!serverMappingIP.ContainsKey(server))
                    {
                        // Strings that look like dotted IPv4 are parsed directly. Anything else is
                        // resolved through DNS, and the first address in the host entry is used.
                        Regex regex = new Regex(@"[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}");
                        if (!regex.IsMatch(server))
                        {
                            IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(server);//读取域名
                            ip = hostEntry.AddressList[0];
                        }
                        else
                            ip = IPAddress.Parse(server);
                        // Cached after the first lookup, so later probes to the same server skip
                        // DNS and keep using that address.
                        lock (serverMappingIP.SyncRoot) serverMappingIP[server] = ip;
                    }
                    else
                    {
                        ip = serverMappingIP[server] as IPAddress;
                    }
                    IPEndPoint ipe = new IPEndPoint(ip, port);//把ip和端口转化为IPEndPoint实例　
                    TcpClient c = null;
                    //创建一个TCP套接字.Connect-->
                    try
                    {
                        c = new TcpClient();
                        // Send and receive timeouts are 3 seconds. These settings apply to reads
                        // and writes, not to Connect.
                        c.ReceiveTimeout = c.SendTimeout = 3000;
                        c.Connect(ipe);
                      
                        // A successful connect marks the network live and clears the failure
                        // count.
                        NetConnetionLive = true;
                        scoketerrorcount = 0;
                        return true;
                    }
                    catch (Exception exp)
                    {
                        new LogWrite("Error", exp);
                        // Failures one to four return false without touching NetConnetionLive. The
                        // fifth resets the count and falls through to set the flag false. For
                        // example, after four failed probes in a row the flag is still true; after
                        // the fifth it is false.
                        scoketerrorcount++;
                        if (scoketerrorcount > 4)
                        {
                            scoketerrorcount = 0;
                        }
                        else
                            return false;//网络正常但无法连接当前网络
                    }
                    finally
                    {
                        c.Close();//关闭Socket
                    }
                }
            }
            catch {//网络不通
            }
            NetConnetionLive = false; 
            return false;
        }

        /// <summary>
        /// 获取外网IP
        /// </summary>
        /// <returns></returns> 
        public  static string GetInternetIP()
        {
            // Same lookup as the push helper. It posts an empty form, reads GB18030 text and
            // returns group 2 of the first match, which is the dotted IPv4 address between > and
            // <, or an empty string.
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
            // Returns this machine's first IPv4 address as text. It throws
            // IndexOutOfRangeException when the host has none.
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
            // With ContainIPV6 set, the DNS result is returned unfiltered. Otherwise only IPv4
            // entries remain, in DNS order.
            if (ContainIPV6)
            {
                addresses = addrs;
            }
            else
            {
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
