/*
 * Saves a list of lines to loginInfo.txt in the application base directory, replacing any earlier
 * file, and reads the whole file back as one string. Errors are swallowed in both directions: a
 * failed save gives no signal, and a failed or missing read returns an empty string.
 */
using System.Collections.Generic;
using System.IO;

namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 登录信息的保存与读取
    /// </summary>
    public class LoginInfo
    {
        private StreamWriter sw;
        private StreamReader sr;
        /// <summary>
        /// The path is fixed once, when the object is constructed.
        /// </summary>
        private string path = IMApplication.Instance().BaseDir + "\\loginInfo.txt";

        public LoginInfo()
        {
        }

        public void WriteInfo(List<string> lines)
        {
            Create(lines);
        }

        public void Create(List<string> lines)
        {
            try
            {
                // Both branches write the same lines. An existing file is deleted first, so the
                // new content replaces it.
                if (!File.Exists(path))
                {
                    sw = File.CreateText(path);
                    foreach (string line in lines)
                    {
                        sw.WriteLine(line);
                    }
                }
                else
                {
                    File.Delete(path);
                    sw = File.CreateText(path);
                    foreach (string line in lines)
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Closing in finally flushes whatever was written. An exception partway through
                // can therefore leave only some lines on disk.
                if (sw != null) sw.Close();
            }
        }

        public string ReadInfo()
        {
            try
            {
                if (File.Exists(path))
                {
                    sr = new StreamReader(path);
                    // WriteLine ended every line, so the returned text ends with a newline unless
                    // the list was empty.
                    return sr.ReadToEnd();
                }
                return "";
            }
            catch
            {
                return "";
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }
    }
}
