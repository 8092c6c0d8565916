/*
 * Wraps one agsXMPP peer-to-peer file transfer, for sending or receiving. The send constructor
 * starts the transfer immediately. The IQ constructor only stores the offer; exec parses its SI
 * element, registers the instance with FileMananger and raises OnFileRequest, after which the
 * application calls Save, SaveAsFile or RefuseRecvFile. Progress handlers add up received chunk
 * sizes and refresh a readable rate, size and time-left text at most once per second. On
 * completion writeMsg stores a chat message that points to the file. Folder transfers are unzipped
 * after receiving and their temporary file is deleted after sending.
 */
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using agsXMPP.protocol.extensions.filetransfer;
using agsXMPP;
using agsXMPP.protocol.extensions.si;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.client;

namespace dravaza.sdk.win.Manager
{
    public class OnlineFile
    {
        /// <summary>
        /// Total file length in bytes, exposed as Size; GetHRRemainingTime uses it as the target
        /// when estimating time left.
        /// </summary>
        private long m_lFileLength;
        /// <summary>
        /// Time of the last progress report; the progress handlers compare against it to report at
        /// most once per second.
        /// </summary>
        private DateTime m_lastProgressUpdate;
        private DateTime m_startDateTime;
        IMSession session = IMSession.Instance();
        private FileTransfer ftOnlineFileSender = null;
        private FileTransfer ftOnlineFileRecver = null;

        private IQ _iq = null;
        /// <summary>
        /// Running byte total, reset to zero on start of transmission and increased by each
        /// progress chunk.
        /// </summary>
        private long m_bytesTransmitted = 0;
        /// <summary>
        /// Holds the initial text "0.0KB" until the first throttled progress update replaces it
        /// with HRSize output.
        /// </summary>
        public string acceptFileSize = "0.0KB";
        private string transferProgressDesc = "";
        public string LocalMessageID
        {
            get
            {
                return localMsgID;
            }
        }
        public string TransferProgressDesc
        {
            get
            {
                return transferProgressDesc;
            }
        }
        public int IsSend { get; set; }
        public string LocalPath { get; set; }
        public string FileName { get; set; }
        public long Size
        {
            get
            {
                return m_lFileLength;
            }
            set
            {
                m_lFileLength = value;
            }
        }
        public Jid From { get; set; }
        public Jid To { get; set; }
        /// <summary>
        /// Set by writeMsg to the id of the stored completion message; GetLocalMessage queries by
        /// it.
        /// </summary>
        private string localMsgID = "";
        public OnlineFile(IQ iq)
        {
            _iq = iq;
        }
        /// <summary>
        /// Send path: nothing starts unless the file exists and FileHelper reports it not open; if
        /// the stream-host lookup fails, Size and FileName are set but no transfer starts and the
        /// instance is not added to FileMananger.
        /// </summary>
        public OnlineFile(Jid to, string filePath)
        {
            To = to;
            From = session.XmppConn.MyJID;
            LocalPath = filePath;
            this.IsSend = 1;
            if (System.IO.File.Exists(filePath) && !FileHelper.Instance.IsOpen(filePath))
            {
                System.IO.FileInfo file = new System.IO.FileInfo(filePath);
                Size = file.Length;
                FileName = file.Name;

                ftOnlineFileSender = new FileTransfer(session.XmppConn);
                if (ftOnlineFileSender.isGetServerAddres)
                {
                    // Handlers are attached before SendFile so events raised once sending begins
                    // reach them.
                    ftOnlineFileSender.OnOffer_GetStreamHostUsed += new EventHandler(ftOnlineFileSender_OnOffer_GetStreamHostUsed);
                    ftOnlineFileSender.OnOffer_Refused += new EventHandler(ftOnlineFileSender_OnOffer_Refused);
                    ftOnlineFileSender.OnStartTransmit += new EventHandler(ftOnlineFileSender_OnStartTransmit);
                    ftOnlineFileSender.OnProgress += new EventHandler(ftOnlineFileSender_OnProgress);
                    ftOnlineFileSender.OnComplete += new EventHandler(ftOnlineFileSender_OnComplete);
                    ftOnlineFileSender.OnFailed += new EventHandler(ftOnlineFileSender_OnFailed);
                    ftOnlineFileSender.SendFile(filePath, to);
                    session.FileMananger.Add(this);

                }
            }

        }
        public OnlineFile(Jid to, string folderpath, bool isFolder)
        {
        }
        /// <summary>
        /// Receive path: acts only when the stored IQ's first child is an si element carrying a
        /// File offer; other IQs leave the instance unregistered.
        /// </summary>
        public void exec()
        {
            IsSend = 0;

            if (_iq.FirstChild != null && _iq.FirstChild.TagName.Equals("si"))
            {
                SI si = _iq.SelectSingleElement(typeof(SI)) as SI;

                File f = si.File;

                if (f != null)
                {
                    ftOnlineFileRecver = new FileTransfer(session.XmppConn, _iq);
                    if (ftOnlineFileRecver.isGetServerAddres)
                    {
                        ftOnlineFileRecver.OnRecv_SendStreamHostUsed += new EventHandler(ftOnlineFileRecver_OnRecv_SendStreamHostUsed);
                        ftOnlineFileRecver.OnStartTransmit += new EventHandler(ftOnlineFileRecver_OnStartTransmit);
                        ftOnlineFileRecver.OnProgress += new EventHandler(ftOnlineFileRecver_OnProgress);
                        ftOnlineFileRecver.OnComplete += new EventHandler(ftOnlineFileRecver_OnComplete);
                        ftOnlineFileRecver.OnFailed += new EventHandler(ftOnlineFileRecver_OnFailed);

                        FileName = f.Name;
                        Size = f.Size;
                        this.From = _iq.From;
                        this.To = _iq.To;
                        // Provisional target path built from FileDir and the offered name; Save
                        // recomputes it after stripping directory parts.
                        LocalPath = session.FileDir + "\\" + f.Name;
                        Hashtable fileBean = session.FileMananger.GetFileShowBean(this.From.ToString(), LocalPath);
                        fileBean["Size"] = session.FileMananger.SizeTransferChar(f.Size);
                        // guid carries the stream SID, the same value the Guid property returns
                        // for this receiver.
                        fileBean["guid"] = ftOnlineFileRecver.SID;
                        fileBean["dir"] = this.IsSend;


                        session.FileMananger.Add(this);
                        // Added before OnFileRequest fires, so a handler that immediately calls
                        // Save or RefuseRecvFile finds the instance in the manager.
                        session.FileMananger.OnFileRequest(this,fileBean);
                    }
                }
            }

        }
        public void Save()
        {
            // GetFileName keeps only the last path segment of the sender-supplied name, so an
            // offered "a\b.txt" is saved as FileDir\b.txt.
            LocalPath = System.IO.Path.Combine(session.FileDir, System.IO.Path.GetFileName(FileName));
            SaveAsFile(LocalPath);
        }


        /// <summary>
        /// Requires exec to have created the receiver; an existing file at the target is deleted
        /// first, and both branches set LocalPath to the target.
        /// </summary>
        public void SaveAsFile(string fileName)
        {
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
                LocalPath = fileName;
            }
            else LocalPath = fileName;

            ftOnlineFileRecver.RecvFile(LocalPath);
        }

        public void RefuseRecvFile()
        {
            // Tells the sender the offer is declined, then drops this instance from the manager.
            ftOnlineFileRecver.RefuseRecvFile();
            session.FileMananger.Remove(this);
        }

        public string Guid
        {
            get
            {
                // The receiver's SID takes precedence; an instance with neither transfer yields an
                // empty string.
                if (ftOnlineFileRecver != null)
                    return ftOnlineFileRecver.SID;
                else if (ftOnlineFileSender != null)
                    return ftOnlineFileSender.SID;
                else
                    return "";
            }
        }

        /// <summary>
        /// Cancels and disposes whichever transfers exist, sending the peer a cancel IQ before each
        /// one. For folder transfers it also deletes the zip at LocalPath and ignores any deletion
        /// error.
        /// </summary>
        public void Cancel()
        {
            if (ftOnlineFileSender != null)
            {
                SendCancelIQ(ftOnlineFileSender.SID, "Cancel");
                ftOnlineFileSender.Cancel();
                ftOnlineFileSender.Dispose();
            }

            if (ftOnlineFileRecver != null)
            {
                SendCancelIQ(ftOnlineFileRecver.SID, "Cancel");
                ftOnlineFileRecver.Cancel();
                ftOnlineFileRecver.Dispose();
            }
            session.FileMananger.Remove(this);
            if (FileHelper.Instance.IsFolder(LocalPath))
            {
                try
                {
                    System.IO.FileInfo f = new System.IO.FileInfo(LocalPath);
                    if (f.Exists)
                    {
                        f.Delete();
                    }
                }
                catch { }


            }
        }
        /// <summary>
        /// The peer receives an error IQ with Forbidden condition, cancel type and message
        /// "sid|msg", for example "s1|Cancel", which identifies the stream being stopped.
        /// </summary>
        private void SendCancelIQ(string sid,string msg)
        {
            IQ iq = new IQ();
            iq.To = To;
            iq.Type = IqType.error;
            iq.Error = new Error(ErrorCondition.Forbidden);
            iq.Error.Code = ErrorCode.Forbidden;
            iq.Error.Type = ErrorType.cancel;
            iq.Error.Message = sid +"|"+msg;
            session.XmppConn.Send(iq);
        }

        /// <summary>
        /// Treats closing as a failure: it sets a fixed termination text as ErrorInfo and calls the
        /// failure handlers with null args, so they report that text wrapped in IMEventArgs.
        /// </summary>
        public void Close()
        {
            session.FileMananger.Remove(this);
            if (ftOnlineFileSender != null)
            {
                ftOnlineFileSender.ErrorInfo = "文件传输终止或者对方已离线";
                ftOnlineFileSender_OnFailed(ftOnlineFileSender, null);
                ftOnlineFileSender.Dispose();
            }

            if (ftOnlineFileRecver != null)
            {
                ftOnlineFileRecver.ErrorInfo = "文件传输终止或者对方已离线";
                ftOnlineFileRecver_OnFailed(ftOnlineFileSender, null);
                ftOnlineFileRecver.Dispose();
            }
        }

        void ftOnlineFileRecver_OnRecv_SendStreamHostUsed(object sender, EventArgs e)
        {
        }
        void ftOnlineFileRecver_OnStartTransmit(object sender, EventArgs e)
        {
            // Resets timing and byte count so rate and remaining-time figures measure only this
            // transmission.
            m_startDateTime = DateTime.Now;
            m_lastProgressUpdate = DateTime.Now;
            m_bytesTransmitted = 0;
            
            session.FileMananger.OnReceiveStart(sender, e);
        }
        void ftOnlineFileRecver_OnProgress(object sender, EventArgs e)
        {
          
            // The transfer passes the chunk's byte count as a boxed long in sender; any other
            // sender type makes this cast throw.
            long size = (long)sender;
            m_bytesTransmitted += size;
            // Throttle: with chunks every 200 ms, only about every fifth chunk passes the
            // one-second check, so the text and the OnReceiveProgress call update about once a
            // second.
            if ((DateTime.Now - m_lastProgressUpdate).TotalSeconds >= 1)
            {
                acceptFileSize = OnlineFile.HRSize(this.m_bytesTransmitted);
                // Combines average rate, bytes received so far and estimated time left, all in
                // human-readable form.
                transferProgressDesc = string.Format("{0}【{1} {2}】", GetHRByteRateString(), acceptFileSize, GetHRRemainingTime());
                m_lastProgressUpdate = DateTime.Now;
                session.FileMananger.OnReceiveProgress(this, this.m_bytesTransmitted);
            }

           
        }
        void ftOnlineFileRecver_OnComplete(object sender, EventArgs e)
        {
            // Completion order: store the chat message, notify finish, unregister, dispose, then
            // unzip folder transfers in the background.
            writeMsg(From.Bare, To.Bare, LocalPath);
            session.FileMananger.OnReceiveFinish(this, e);
            session.FileMananger.Remove(this);
            if (ftOnlineFileSender != null)
            {
                ftOnlineFileSender.Dispose();
            }

            if (ftOnlineFileRecver != null)
            {
                ftOnlineFileRecver.Dispose();
            }
            // For folder transfers the received zip is extracted beside itself into a folder named
            // by GetZipFolderName, then deleted; a failed delete is ignored.
            if (FileHelper.Instance.IsFolder(LocalPath))
            {
                //文件解压
                new System.Threading.Thread(() =>
                {
                    System.IO.FileInfo f = new System.IO.FileInfo(LocalPath);
                    if (f.Exists)
                    {
                        //接受者
                        var dir = System.IO.Path.Combine(f.Directory.FullName, FileHelper.Instance.GetZipFolderName(LocalPath));
                        new ZipTool().UnZip(LocalPath, dir);

                        try
                        {
                            f.Delete();
                        }
                        catch { }
                    }

                }).Start();
            }

        }
        void ftOnlineFileRecver_OnFailed(object sender, EventArgs e)
        {
            // When both transfers exist, the sender's ErrorInfo overwrites the receiver's as the
            // final description.
            if (ftOnlineFileRecver != null)
            {
                transferProgressDesc = ftOnlineFileRecver.ErrorInfo;
                ftOnlineFileRecver.Dispose();
            }
            if (ftOnlineFileSender != null)
            {
                transferProgressDesc = ftOnlineFileSender.ErrorInfo;
                ftOnlineFileSender.Dispose();
            }

            // Null args, as from Close, are replaced by IMEventArgs carrying the failure
            // description.
            session.FileMananger.OnReceiveFail(this, e == null ? new IMEventArgs(transferProgressDesc) : e);
            session.FileMananger.Remove(this);
            
        }

        void ftOnlineFileSender_OnOffer_GetStreamHostUsed(object sender, EventArgs e)
        {
          
        }
        void ftOnlineFileSender_OnOffer_Refused(object sender, EventArgs e)
        {
            // Declined offer: the rejection goes to FileMananger, the instance is unregistered and
            // a folder's temporary zip is removed with errors ignored.
            session.FileMananger.OnReceiveReject( this, e);
            session.FileMananger.Remove(this);
            if (FileHelper.Instance.IsFolder(LocalPath))
            {
                try 
                {
                    System.IO.FileInfo f = new System.IO.FileInfo(LocalPath);
                    if (f.Exists)
                    {
                        f.Delete();
                    }
                }
                catch { }
             

            }
        }
        /// <summary>
        /// Unlike the receive side, starting to send only resets counters and notifies FileMananger
        /// of nothing.
        /// </summary>
        void ftOnlineFileSender_OnStartTransmit(object sender, EventArgs e)
        {
            m_startDateTime = DateTime.Now;
            m_lastProgressUpdate = DateTime.Now;
            m_bytesTransmitted = 0;
        }
        void ftOnlineFileSender_OnProgress(object sender, EventArgs e)
        {
          

            long size = (long)sender;
            m_bytesTransmitted += size;
            if ((DateTime.Now - m_lastProgressUpdate).TotalSeconds >= 1)
            {
                // Same one-second throttle as the receive side, reported through OnSendProgress.
                acceptFileSize = OnlineFile.HRSize(this.m_bytesTransmitted);
                transferProgressDesc = string.Format("{0}【{1} {2}】", GetHRByteRateString(), acceptFileSize, GetHRRemainingTime());
                m_lastProgressUpdate = DateTime.Now;

                
                session.FileMananger.OnSendProgress(this, this.m_bytesTransmitted);
            }

           
        }
        void ftOnlineFileSender_OnComplete(object sender, EventArgs e)
        {
            writeMsg(From.Bare, To.Bare, LocalPath);
            // Blocks the thread raising OnComplete for half a second between storing the message
            // and raising OnSendFinish.
            System.Threading.Thread.Sleep(500);
            session.FileMananger.OnSendFinish(this, e);
            session.FileMananger.Remove(this);
            //发送文件完成后 删掉临时文件
            System.IO.FileInfo f = new System.IO.FileInfo(LocalPath);
            // Only folder transfers delete LocalPath, the temporary zip; a plain sent file is left
            // in place.
            if (FileHelper.Instance.IsFolder(LocalPath))
            {
                System.IO.File.Delete(LocalPath);
            }
        }
        void ftOnlineFileSender_OnFailed(object sender, EventArgs e)
        {
            if (ftOnlineFileRecver != null)
                transferProgressDesc = ftOnlineFileRecver.ErrorInfo;
            if (ftOnlineFileSender != null)
                transferProgressDesc = ftOnlineFileSender.ErrorInfo;

            session.FileMananger.OnSendFail(this, e == null ? new IMEventArgs(transferProgressDesc) : e);
            session.FileMananger.Remove(this);

  
        }

        /// <summary>
        /// Formats a byte count for display: up to 1024 bytes prints a whole number with the byte
        /// unit, below 1048576 prints KB and above that MB, both with two decimals. For example
        /// 1024 stays in bytes, 1536 gives "1.50KB" and 3145728 gives "3.00MB".
        /// </summary>
        public static string HRSize(long lBytes)
        {
            StringBuilder sb = new StringBuilder();
            string strUnit = "字节";
            float fBytes = 0.0f;
            if (lBytes > 1024)
            {
                if (lBytes < 1048576)
                {
                    strUnit = "KB";

                    fBytes = (Convert.ToSingle(lBytes) / 1024.0f);
                }
                else
                {
                    strUnit = "MB";
                    fBytes = (Convert.ToSingle(lBytes) / 1048576.0f);
                }
                sb.AppendFormat("{0:0.00}{1}", fBytes, strUnit);

            }
            else
            {

                fBytes = Convert.ToSingle(lBytes);
                sb.AppendFormat("{0:0}{1}", fBytes, strUnit);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Average rate since start, not the current rate; 3145728 bytes over 2 seconds gives
        /// 1572864.
        /// </summary>
        private long GetBytePerSecond()
        {
            TimeSpan ts = DateTime.Now - m_startDateTime;
            double bytepersecond = m_bytesTransmitted / ts.TotalSeconds;
            return (long)bytepersecond;
        }
        private string GetHRByteRateString()
        {
            TimeSpan ts = DateTime.Now - m_startDateTime;
            // Guards against dividing by zero when called at the very moment of start.
            if (ts.TotalSeconds == 0)
            {
                return HRSize(0) + "/S";
            }
            double bytepersecond = m_bytesTransmitted / ts.TotalSeconds;
            long k = Convert.ToInt64(bytepersecond);
            return HRSize(k) + "/S";

        }

        /// <summary>
        /// 获取剩余时间
        /// </summary>
        /// <returns></returns>
        private string GetHRRemainingTime()
        {
            // Remaining time is (length − transferred) / rate, clamped at zero: length 10000000,
            // transferred 4000000 and rate 1000000 give 6 seconds, shown as seconds only.
            float fSeconds = 0f;
            float fFileLen = m_lFileLength;
            float fAlreadyRead = m_bytesTransmitted;

            float fBytePerSecond = GetBytePerSecond();

            StringBuilder sb = new StringBuilder();
            if (fBytePerSecond != 0)
            {
                fSeconds = (fFileLen - fAlreadyRead) / fBytePerSecond;

                if (fSeconds <= 0) fSeconds = 0;
            }

            // A zero or negative rate, for example before any bytes arrive, shows zero seconds
            // instead of dividing by it.
            if (fBytePerSecond <= 0)
            {
                fSeconds = 0;
            }
            TimeSpan ts = TimeSpan.FromSeconds(fSeconds);
            string result = "";
            // Hours is the 0–23 hour component of the TimeSpan, so whole days are not included in
            // the text.
            if (ts.Hours > 0)
            {
                result = string.Format("{0:0}时{1:0}分", ts.Hours, ts.Minutes);
            }
            else if (ts.Minutes > 0)
            {
                result = string.Format("{0:0}分{1:0}秒", ts.Minutes, ts.Seconds);
            }
            else
                result = string.Format("{0:0}秒", ts.Seconds);
            return result;


        }

        private void writeMsg(string from, string to, string filepath)
        {
            string localMsgID;

            DateTime chatTime = DateTime.Now;
            localMsgID = chatTime.ToBinary().ToString();

            this.localMsgID = localMsgID;
            string chatMsg = "{file://" + filepath + "}";

            MessageBean msg = new MessageBean(localMsgID, from, to, "", DateTime.Now.ToLocalTime().ToString(), IMConst.IM_MESSAGE_TYPE.chat, chatMsg);

            IMApplication.Instance().MDM.writeMsg(msg);
            IMApplication.Instance().MDM.clearRepeat(localMsgID, true, "chat");

            if (SnapChat.instance().IsStart(to))
            {
                SnapChat.instance().AddMsg(localMsgID, from);
            }
        }

        /// <summary>
        /// 获取本地缓存消息
        /// </summary>
        /// <returns></returns>
        public List<Hashtable> GetLocalMessage()
        {
            // Looks up cached messages by the id writeMsg stored.
            return new Message().GetMessageListByID(localMsgID);
        }


    }
}
