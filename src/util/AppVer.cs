/*
 * Checks the server for an application update and launches an external updater. check_version
 * posts the caller's preformatted parameter string and parses the reply into a Hashtable. Upgrade
 * starts the updater from the application base directory. It passes the download URL, version,
 * notes and the main executable name as quoted command-line arguments.
 */
using System;
using System.Collections;
using System.Data.SQLite;
using System.IO;
using System.Text;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.net;
using Newtonsoft.Json;
using dravaza.sdk.win;
using System.Diagnostics;

namespace dravaza.sdk.win.util
{
    public static class AppVer
    {
        public static Hashtable check_version(string parameter)
        { 
            string url = Util.GetFullUrl() +ServiceInterface.check_version ;
          
            Web web = new Web();
            string html = web.GetHttpResult(url, System.Text.Encoding.UTF8, true, parameter); 
           
            return (Hashtable)JsonConvert.DeserializeObject(html, typeof(Hashtable));
        }

        public static void  Upgrade(string version, string down_url, string content)
        {
            //传递update.exe   下载地址做为参数
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = AppDomain.CurrentDomain.BaseDirectory + "elionpcupdate.exe"; 
            // If the updater file is not in the base directory, nothing is started and no error is
            // reported.
            if (!System.IO.File.Exists(info.FileName))
                return;  
            string[] argss = new string[]{QuoteArgument(down_url), QuoteArgument(version), QuoteArgument(content), "\"elionpc.exe\""};
            info.Arguments = string.Format("{0} {1} {2} {3}",argss);
            info.WindowStyle = ProcessWindowStyle.Normal;
            Process.Start(info);
        }

        /// <summary>
        /// Quotes one argument so that a standard Windows command-line parser reads it back
        /// unchanged. Backslashes before a quote are doubled, plus one more to escape the quote,
        /// and trailing backslashes are doubled before the closing quote. For example, a\"b becomes
        /// a\\\"b, C:\dir\ becomes C:\dir\\, and null becomes an empty pair of quotes, each wrapped
        /// in quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                value = "";
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                // Backslashes are only counted here, because how many to write depends on whether
                // a quote follows them.
                if (ch == '\\') { backslashes++; continue; }
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
    
}
