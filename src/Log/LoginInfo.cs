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
        private string path = IMApplication.Instance().BaseDir + "\\loginInfo.txt";

        public LoginInfo()
        {
        }

        public void WriteInfo(List<string> fg)
        {
            Create(fg);
        }

        public void Create(List<string> fg)
        {
            try
            {
                if (!File.Exists(path))
                {
                    sw = File.CreateText(path);
                    foreach (string line in fg)
                    {
                        sw.WriteLine(line);
                    }
                }
                else
                {
                    File.Delete(path);
                    sw = File.CreateText(path);
                    foreach (string line in fg)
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
