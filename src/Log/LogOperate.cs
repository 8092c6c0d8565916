/*
 * Turns a log record into an indented XML fragment and appends it to a per-day file inside a
 * per-month folder, using a separate thread for the file I/O. Write is synchronized on the
 * instance: it builds the fragment, stores the target path, time and text in fields, then starts a
 * thread on a shallow copy of the object. That thread retries the day file while it is locked,
 * then falls back to numbered timestamp files in the same folder. If both attempts fail, the entry
 * is dropped without any report.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace dravaza.sdk.win.Log
{
    /// <summary>
    /// 日志写入操作
    /// </summary>
    public class LogOperate
    {
        /// <summary>
        /// OperateExp compares exceptions against this full type name and rethrows them instead of
        /// logging them.
        /// </summary>
        private const string APPERREXCEPTIONTYPENAME = "dravaza.sdk.win.Log.AppErrException";

        private string m_sMainPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Fafa\\log\\update";
        /// <summary>
        /// These are the delay between attempts on the day file, the number of those attempts, and
        /// the number of numbered fallback names to try. Init can replace all three.
        /// </summary>
        private int m_iSleepTime = 200;
        private int m_iTryCnt = 10;
        private int m_iTempTryCnt = 10;
        private string m_sPath = "";
        private string m_sFile = "";
        private string m_sTime = "";
        private FileStream m_fileStreamLog = null;
        /// <summary>
        /// Write fills this field only so that the copy handed to WriteToFile can carry the entry's
        /// text.
        /// </summary>
        private string m_sXmlLog = null;

        public LogOperate()
        {
        }

        public LogOperate(string p_sDirectory)
        {
            if (!string.IsNullOrEmpty(p_sDirectory))
            {
                // A folder name such as "Debug" gives BaseDir\Logs\Debug\ as the root for month
                // folders.
                m_sMainPath = IMApplication.Instance().BaseDir + "\\Logs\\" + p_sDirectory.Trim() + "\\";
            }
        }

        public void Init(XmlNode p_nd)
        {
            try
            {
                // Values are assigned in order. If a node is missing or a number fails to parse,
                // the empty catch keeps the values assigned so far and leaves the rest unchanged.
                // MainPath becomes relative to the working directory.
                m_sMainPath = ".\\" + p_nd.SelectSingleNode("MainPath").InnerText.Trim() + "\\";
                m_iSleepTime = int.Parse(p_nd.SelectSingleNode("SleepTime").InnerText);
                m_iTryCnt = int.Parse(p_nd.SelectSingleNode("TryCnt").InnerText);
                m_iTempTryCnt = int.Parse(p_nd.SelectSingleNode("TempTryCnt").InnerText);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock on this instance stops concurrent callers from interleaving on the shared path,
        /// file, time and text fields before the copy is taken.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Write(LogBase p_log)
        {
            MemoryStream stream = new MemoryStream();
            // The reader and writer share one MemoryStream: the writer fills it, and the reader
            // reads it back after seeking to the start.
            StreamReader reader = new StreamReader(stream, Encoding.Default);
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.Default);

            // A record built with the parameterless constructor has a null Time, so the parse
            // throws.
            DateTime time = DateTime.Parse(p_log.Time);
            // The "0#" format pads the month to two digits: May gives "05" and November gives
            // "11". The folder is MainPath plus year plus month, for example ...2024\05 style as
            // "YYYY05\".
            m_sPath = m_sMainPath + time.Year.ToString() + time.Month.ToString("0#") + "\\";
            Directory.CreateDirectory(m_sPath);
            // The file name is the year, two-digit month and two-digit day followed by .log, so
            // one file collects each day's entries.
            m_sFile = time.Year.ToString() + time.Month.ToString("0#") + time.Day.ToString("0#") + ".log";

            writer.Formatting = Formatting.Indented;
            string typeName = p_log.GetType().FullName;
            // The element name is the class's short name, such as LogErr. The checks below compare
            // against that name, so a subclass with any other name gets only the base fields.
            string logType = typeName.Substring(typeName.LastIndexOf(".") + 1).Trim();
            writer.WriteStartElement(logType);
            writer.WriteElementString("Time", p_log.Time);
            writer.WriteElementString("ProcessID", p_log.ProcessID.ToString());
            writer.WriteElementString("ThreadID", p_log.ThreadID.ToString());
            writer.WriteElementString("AddMsg", p_log.AddMsg);
            if (logType == "LogInfo")
            {
                writer.WriteElementString("Info", ((LogInfo)p_log).Info);
            }
            if (logType == "LogWarn")
            {
                writer.WriteElementString("Warn", ((LogWarn)p_log).Warn);
                writer.WriteElementString("StackTrace", ((LogWarn)p_log).stackTrace.ToString());
            }
            if (logType == "LogErr")
            {
                LogErr err = (LogErr)p_log;
                writer.WriteElementString("Message", err.Message);
                writer.WriteElementString("ExceptionStackTrace", err.ExceptionStackTrace);
                writer.WriteElementString("ExceptionStr", err.ExceptionStr);
                writer.WriteElementString("Source", err.Source);
                writer.WriteElementString("StackTrace", err.StackTrace);
            }
            writer.WriteEndElement();
            // Flush pushes the writer's buffered output into the stream before it is read back.
            writer.Flush();

            reader.BaseStream.Seek(0L, SeekOrigin.Begin);
            string xml = reader.ReadToEnd();
            // Line breaks around the fragment make each entry appended to the file start on its
            // own line.
            xml = "\r\n" + xml + "\r\n";
            writer.Close();
            reader.Close();
            stream.Close();

            // These fields only carry the entry to the copy made next.
            m_sTime = p_log.Time;
            m_sXmlLog = xml;
            //由本条日志的副本写文件，之后的Write不会改动它的路径、时间和内容
            Thread thread = new Thread(new ThreadStart(((LogOperate)MemberwiseClone()).WriteToFile));
            // The thread is not joined, so Write returns at once. Failures on that thread never
            // reach the caller.
            thread.Start();
        }

        private void WriteToFile()
        {
            string pathFile = m_sPath + m_sFile;
            // WriteToFile runs on the copy, so the stream stored here belongs to that copy alone.
            m_fileStreamLog = OpenLog(pathFile);
            if (m_fileStreamLog == null)
            {
                m_fileStreamLog = OpenTempLog(m_sPath, m_sTime);
            }
            if (m_fileStreamLog != null)
            {
                StreamWriter sw = new StreamWriter(m_fileStreamLog, Encoding.Default);
                sw.Write(m_sXmlLog);
                sw.Close();
                m_fileStreamLog.Close();
            }
        }

        private FileStream OpenLog(string p_sPathFile)
        {
            try
            {
                int tryCount = 0;
                while (true)
                {
                    try
                    {
                        // Append creates a missing file. Because FileShare.Read admits readers but
                        // not a second writer, concurrent writers get IOException and retry.
                        return new FileStream(p_sPathFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    catch (IOException)
                    {
                        tryCount++;
                        // With the defaults of 10 tries and 200 ms, nine sleeps (about 1.8 s) pass
                        // before it returns null.
                        if (tryCount >= m_iTryCnt)
                        {
                            return null;
                        }
                        Thread.Sleep(m_iSleepTime);
                    }
                }
            }
            catch (Exception)
            {
                // Other errors, such as access or path errors, return null at once with no retry.
                return null;
            }
        }

        private FileStream OpenTempLog(string p_sPath, string p_sTime)
        {
            try
            {
                int tryCount = 0;
                DateTime time = DateTime.Parse(p_sTime);
                // The stamp is yyyyMMddHHmmss. Names run stamp-0.log, stamp-1.log and so on, up to
                // TempTryCnt-1, with no sleep between attempts.
                string stamp = time.Year.ToString() + time.Month.ToString("0#") + time.Day.ToString("0#")
                    + time.Hour.ToString("0#") + time.Minute.ToString("0#") + time.Second.ToString("0#");
                while (true)
                {
                    try
                    {
                        string pathFile = p_sPath + stamp + "-" + tryCount.ToString() + ".log";
                        return new FileStream(pathFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                    }
                    catch (IOException)
                    {
                        tryCount++;
                        if (tryCount >= m_iTempTryCnt)
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void OperateExp(Exception p_ex)
        {
            OperateExp(p_ex, "", "");
        }

        public void OperateExp(Exception p_ex, string p_sAddMsg, string p_sShowMsg)
        {
            if (p_sAddMsg == null)
            {
                p_sAddMsg = "";
            }
            if (p_sShowMsg == null)
            {
                p_sShowMsg = "";
            }
            // Only the exact type name matches, so subclasses of that exception are logged and
            // replaced like any other.
            if (p_ex.GetType().FullName != APPERREXCEPTIONTYPENAME)
            {
                LogErr err = new LogErr(p_ex, p_sAddMsg);
                Write(err);
                // The caller receives a plain Exception holding only the display text. The
                // original exception is recorded only in the log entry.
                throw new Exception(p_sShowMsg);
            }
            throw p_ex;
        }

        public void WriteExp(Exception p_ex)
        {
            LogErr err = new LogErr(p_ex, "");
            // This logs the error with an empty extra message and, unlike OperateExp, does not
            // throw.
            Write(err);
        }
    }
}
