/*
 * Moves a file to or from a UDP server by sending numbered commands through UdpClient and waiting
 * for a matching reply before going on, one request at a time. Uploads go in 1024-byte blocks.
 * Uploads and downloads each run on a background thread and report through OnProgress, OnComplete
 * and OnFailed, with the payload passed as the sender and null event args. Every exchange follows
 * the same order: reset mreWait, register the reply handler for the command, call SendUDPData,
 * then unregister the handler. SendUDPData resends until a handler sets PackageIsSend and mreWait.
 * Handlers pass results back through shared fields such as FileSizeOnServer, RcvRawData and
 * RcvOffSet, so two transfers on one instance would share that state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using dravaza.sdk.win.util;
using System.Threading;
using System.IO;

namespace Selvoza.BusClass.Net.Udp
{
    public class UdpFileService
    {
        /// <summary>
        /// Resolved once in the constructor; every request is addressed to this endpoint.
        /// </summary>
        private IPEndPoint IPServer;

        public event EventHandler OnComplete;
        public event EventHandler OnFailed;
        /// <summary>
        /// Raised first with the starting offset and then with the byte count of each block, so a
        /// listener sums the values; resuming at 2047 and then sending one full block reports 2047,
        /// then 1024.
        /// </summary>
        public event EventHandler OnProgress;

        /// <summary>
        /// Checked before each block and between send attempts; setting it stops the loops, and a
        /// cancelled transfer raises no OnComplete.
        /// </summary>
        public bool isCancel = false;

        /// <summary>
        /// Starts signalled; each exchange resets it, and the reply handler sets it to end
        /// SendUDPData's wait early.
        /// </summary>
        private ManualResetEvent mreWait = new ManualResetEvent(true);

        /// <summary>
        /// Set false by SendUDPData before sending and true by a handler that accepts a reply; this
        /// flag, not the wait result, decides whether to resend.
        /// </summary>
        private bool PackageIsSend = false;
        /// <summary>
        /// Second field of the last 30, 32, 33 or 35 reply, or 0 when that field is missing or not
        /// a number.
        /// </summary>
        private long FileSizeOnServer = 0;
        /// <summary>
        /// Data bytes of the last accepted 34 reply, with RcvOffSet as their file offset; null when
        /// the reply held no data.
        /// </summary>
        private byte[] RcvRawData = null;
        private long RcvOffSet = 0;

        /// <summary>
        /// Expected acknowledgement for the upload block in flight, "md5|offset"; replies to 31
        /// that differ are ignored.
        /// </summary>
        private string SendTokenString = "";
        /// <summary>
        /// Hash of the file being downloaded; 34 replies for another hash are ignored.
        /// </summary>
        private string RcvTokenString = "";

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Server">域名</param>
        /// <param name="Port">端口</param>
        public UdpFileService(string Server, int Port)
        {
            IPAddress[] IPList = Dns.GetHostAddresses(Server);
            // Uses the first resolved address and falls back to the loopback address when none is
            // returned.
            IPServer = new IPEndPoint(IPList == null || IPList.Length == 0 ? IPAddress.Parse("127.0.0.1") : IPList[0], Port);

        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="FilePath">文件完整路径名</param>
        public void UploadFile(string FilePath)
        {
            // Returns at once; the outcome arrives only through the events.
            Thread thread = new Thread(new ParameterizedThreadStart(UploadFileThread));
            thread.Name = "上传文件";
            thread.IsBackground = true;
            thread.Start(FilePath);
        }

        private void UploadFileThread(object Data)
        {
            string FilePath = (string)Data;
            string FileName = Path.GetFileName(FilePath);  //得到文件名
            try
            {
                byte[] buffer = new byte[1024];  //与服务器200的通信数据
                FileStream fsRead = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);  //文件流
                // Hashing reads from the stream, so the next step rewinds it before any block is
                // read.
                string md5File = Util.GetMd5Hash(fsRead);  //md5工具

                fsRead.Position = 0;

                // Clears a signal left by an earlier exchange so that the first wait in
                // SendUDPData actually blocks.
                mreWait.Reset();

                UdpClient.AddProcFunc("30", OnProcFunc_30);
                UDPData data = new UDPData();
                data.PkgData = new PackageData();
                data.PkgData.Command = "30";
                data.PkgData.IPRemote = IPServer;
                // Announce request "md5|length|filename"; the reply's second field tells how many
                // bytes the server already holds.
                data.PkgData.Data = Encoding.Default.GetBytes(string.Format("{0}|{1}|{2}", md5File, fsRead.Length, FileName));
                SendUDPData(data);
                UdpClient.DelProcFunc("30", OnProcFunc_30);


                UdpClient.AddProcFunc("31", OnProcFunc_31);
                // Resume point: when the server holds part of the file, restart one byte before
                // its end, so 2048 of 5000 held gives position 2047; a value larger than the local
                // file leaves the position at 0.
                if (FileSizeOnServer > 0 && FileSizeOnServer <= fsRead.Length)
                    fsRead.Position = FileSizeOnServer - 1;

                long FileOffset = fsRead.Position;
                if (OnProgress != null)
                    OnProgress(FileOffset, null);

                int rtn = fsRead.Read(buffer, 0, 1024);
                while (rtn > 0)
                {
                    if (isCancel)
                        break;
                    mreWait.Reset();
                    // Each block is "md5|offset|" followed by up to 1024 raw bytes; with offset
                    // 2047 the block covers bytes 2047 to 3070.
                    byte[] header = Encoding.Default.GetBytes(string.Format("{0}|{1}|", md5File, FileOffset));
                    // This header without its trailing separator must come back through
                    // OnProcFunc_31 before the next block is sent.
                    SendTokenString = Encoding.Default.GetString(header).Remove(header.Length - 1);
                    data = new UDPData();
                    data.PkgData = new PackageData();
                    data.PkgData.Command = "31";
                    data.PkgData.IPRemote = IPServer;
                    data.PkgData.Data = new byte[header.Length + rtn];
                    Buffer.BlockCopy(header, 0, data.PkgData.Data, 0, header.Length);
                    Buffer.BlockCopy(buffer, 0, data.PkgData.Data, header.Length, rtn);
                    SendUDPData(data);

                    if (OnProgress != null)
                        OnProgress((long)rtn, null);

                    // The offset advances by the bytes actually read, so a short last block gets
                    // the right offset, and the loop ends when Read returns 0.
                    FileOffset += rtn;
                    rtn = fsRead.Read(buffer, 0, 1024);
                }
                UdpClient.DelProcFunc("31", OnProcFunc_31);

                mreWait.Reset();

                // Finish request "md5|length"; it is also sent after a cancel, and its reply is
                // parsed but not used here.
                UdpClient.AddProcFunc("32", OnProcFunc_32);
                data = new UDPData();
                data.PkgData = new PackageData();
                data.PkgData.Command = "32";
                data.PkgData.IPRemote = IPServer;
                data.PkgData.Data = Encoding.Default.GetBytes(string.Format("{0}|{1}", md5File, fsRead.Length));
                SendUDPData(data);
                UdpClient.DelProcFunc("32", OnProcFunc_32);

                fsRead.Close();
                fsRead.Dispose();

                
                // The sender is an object array of message, hash and file name.
                if (!isCancel && OnComplete != null)
                        OnComplete(new object[] { "文件" + FileName + "发送完毕", md5File, FileName }, null);

            }
            catch (Exception e)
            {
                // Any exception, a missing file included, ends the upload here; the sender is an
                // array of message, exception and null.
                if (OnFailed != null)
                    OnFailed(new object[] { "文件" + FileName + "发送失败", e, null }, null);
            }
        }

        //回应请求上传文件
        private PackageData OnProcFunc_30(Object sender, PackageData data)
        {
            // Reset first so that a reply without a parsable second field reads as nothing stored
            // on the server.
            FileSizeOnServer = 0;
            if (data != null && data.Data != null)
            {
                string rcvStr = Encoding.Default.GetString(data.Data);
                string[] rcvStrs = rcvStr.Split('|');
                if (rcvStrs.Length >= 2)
                    Int64.TryParse(rcvStrs[1], out FileSizeOnServer);
            }

            PackageIsSend = true;
            mreWait.Set();
            return null;
        }

        //回应上传包的回应
        private PackageData OnProcFunc_31(Object sender, PackageData data)
        {
            if (data != null&&data.Data!=null)
            {
                string rcvStr = Encoding.Default.GetString(data.Data);
                // Only the acknowledgement for the block in flight releases the wait; an echo of
                // an older offset is dropped, and SendUDPData keeps resending.
                if (rcvStr != SendTokenString)
                    return null;

                PackageIsSend = true;
                mreWait.Set();
            }
            return null;
        }

        //回应上传后的回应
        private PackageData OnProcFunc_32(Object sender, PackageData data)
        {
            FileSizeOnServer = 0;
            if (data != null && data.Data != null)
            {
                string rcvStr = Encoding.Default.GetString(data.Data);
                string[] rcvStrs = rcvStr.Split('|');
                if (rcvStrs.Length >= 2)
                    Int64.TryParse(rcvStrs[1], out FileSizeOnServer);
            }

            PackageIsSend = true;
            mreWait.Set();
            return null;
        }

        /// <summary>
        /// 请求下载文件
        /// </summary>
        /// <param name="FileHashValue">标识文件唯一的MD5</param>
        public Int64 RequestDownloadFile(string FileHashValue)
        {
            // Runs on the caller's thread and blocks until a reply arrives or SendUDPData stops
            // retrying.
            mreWait.Reset();
            UdpClient.AddProcFunc("33", OnProcFunc_33);
            UDPData data = new UDPData();
            data.PkgData = new PackageData();
            data.PkgData.Command = "33";
            data.PkgData.IPRemote = IPServer;
            data.PkgData.Data = Encoding.Default.GetBytes(string.Format("{0}", FileHashValue));
            SendUDPData(data);
            UdpClient.DelProcFunc("33", OnProcFunc_33);

            // The value the reply handler stored: the second field of the reply, 0 when that field
            // is absent.
            return FileSizeOnServer;
        }

        //回应请求下载文件
        private PackageData OnProcFunc_33(Object sender, PackageData data)
        {
            FileSizeOnServer = 0;
            if (data != null && data.Data != null)
            {
                string rcvStr = Encoding.Default.GetString(data.Data);
                string[] rcvStrs = rcvStr.Split('|');
                if (rcvStrs.Length >= 2)
                    Int64.TryParse(rcvStrs[1], out FileSizeOnServer);
            }

            PackageIsSend = true;
            mreWait.Set();
            return null;
        }

        /// <summary>
        /// 开始下载文件
        /// </summary>
        /// <param name="FileHashValue">标识文件唯一的MD5</param>
        /// <param name="FilePath">本地保存文件的完整路径名</param>
        public void StartDownloadFile(string FileHashValue, string FilePath)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(StartDownloadFileThread));
            thread.Name = "下载文件";
            thread.IsBackground = true;
            thread.Start(new object[] { FileHashValue, FilePath});
        }

        private void StartDownloadFileThread(object Data)
        {
            object[] DataArr = (object[])Data;
            string FileHashValue = (string)DataArr[0];
            string FilePath = (string)DataArr[1];
            string FileName = Path.GetFileName(FilePath);
            try
            {
                bool isMarginFile = true;
                // Opens or creates the target and seeks to its end, so an existing partial file
                // continues from its current length.
                FileStream fsRead = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                if (isMarginFile)
                    fsRead.Seek(0, SeekOrigin.End);

                // Set before the handler is registered so that replies for other files are
                // filtered from the first request on.
                RcvTokenString = FileHashValue;
                UdpClient.AddProcFunc("34", OnProcFunc_34);
                long FileOffset = fsRead.Position;
                if (OnProgress != null)
                    OnProgress(FileOffset, null);

                int rtn = 0;
                do
                {
                    if (isCancel)
                        break;
                    mreWait.Reset();

                    UDPData data = new UDPData();
                    data.PkgData = new PackageData();
                    data.PkgData.Command = "34";
                    data.PkgData.IPRemote = IPServer;
                    // Each request asks for the block starting at FileOffset; the reply carries
                    // "hash|offset|" followed by data.
                    data.PkgData.Data = Encoding.Default.GetBytes(string.Format("{0}|{1}", FileHashValue, FileOffset));
                    SendUDPData(data);

                    rtn = 0;
                    if (RcvRawData != null)
                    {
                        // Writes at the offset the server reported, which can differ from the
                        // current end of the file.
                        if (RcvOffSet != fsRead.Position)
                        {
                            fsRead.Position = RcvOffSet;
                        }
                        rtn = RcvRawData.Length;
                        fsRead.Write(RcvRawData, 0, rtn);
                    }

                    if (OnProgress != null)
                        OnProgress((long)rtn, null);

                    // The next request starts where this write ended; a reply with no data leaves
                    // rtn at 0 and ends the loop.
                    FileOffset = fsRead.Position;
                } while (rtn > 0);

                UdpClient.DelProcFunc("34", OnProcFunc_34);

                // Reports the end of the transfer to the server, with the local file length.
                EndDownloadFile(FileHashValue, fsRead.Length);

                fsRead.Close();
                fsRead.Dispose();

                if (!isCancel && OnComplete != null)
                    OnComplete(new object[] { "文件" + FileName + "下载完毕", FileHashValue, FileName }, null);
            }
            catch (Exception e)
            {
                if (OnFailed != null)
                    OnFailed(new object[] { "文件" + FileName + "下载失败", e, null }, null);
            }
        }

        private PackageData OnProcFunc_34(Object sender, PackageData data)
        {
            // Cleared on entry so that an empty block reaches the download loop as null.
            RcvRawData = null;
            if (data != null && data.Data != null)
            {
                byte ch = Convert.ToByte('|');
                int FirstTokenIndex = Array.IndexOf(data.Data, ch);
                string FileHashValue = Encoding.Default.GetString(data.Data, 0, FirstTokenIndex);
                if (FileHashValue != RcvTokenString)
                    return null;

                // Only the first two separators are searched, so '|' bytes inside the file data
                // are kept; "h|1024|" followed by 500 bytes gives offset 1024 and a 500-byte
                // block.
                int SecondTokenIndex = Array.IndexOf(data.Data, ch, FirstTokenIndex + 1);
                Int64 FileOffset = Convert.ToInt64(Encoding.Default.GetString(data.Data, FirstTokenIndex + 1, SecondTokenIndex - FirstTokenIndex - 1));
                int BlockLength = data.Data.Length - SecondTokenIndex - 1;
                if (BlockLength > 0)
                {
                    RcvOffSet = FileOffset;
                    RcvRawData = new byte[BlockLength];
                    Buffer.BlockCopy(data.Data, SecondTokenIndex + 1, RcvRawData, 0, BlockLength);
                }
                // An empty block also counts as a reply, so the download loop sees rtn 0 and
                // stops.
                PackageIsSend = true;
                mreWait.Set();
            }
            return null;
        }

        /// <summary>
        /// 下载文件结束
        /// </summary>
        /// <param name="FileHashValue">标识文件唯一的MD5</param>
        /// <param name="FileSize">原始文件的长度</param>
        public void EndDownloadFile(string FileHashValue, Int64 FileSize)
        {
            // Public, but also called by the download thread; like RequestDownloadFile, it blocks
            // until a reply arrives or the retries run out.
            mreWait.Reset();
            UdpClient.AddProcFunc("35", OnProcFunc_35);
            UDPData data = new UDPData();
            data.PkgData = new PackageData();
            data.PkgData.Command = "35";
            data.PkgData.IPRemote = IPServer;
            data.PkgData.Data = Encoding.Default.GetBytes(string.Format("{0}|{1}", FileHashValue, FileSize));
            SendUDPData(data);
            UdpClient.DelProcFunc("35", OnProcFunc_35);
        }

        private PackageData OnProcFunc_35(Object sender, PackageData data)
        {
            FileSizeOnServer = 0;
            if (data != null && data.Data != null)
            {
                string rcvStr = Encoding.Default.GetString(data.Data);
                string[] rcvStrs = rcvStr.Split('|');
                if (rcvStrs.Length >= 2)
                    Int64.TryParse(rcvStrs[1], out FileSizeOnServer);
            }

            PackageIsSend = true;
            mreWait.Set();
            return null;
        }

        // 发送，多次尝试直到收到回应
        private void SendUDPData(UDPData udpData)
        {
            PackageIsSend = false;
            // Makes up to 10003 sends, each followed by a wait of up to 3000 ms, and leaves as
            // soon as a handler has set PackageIsSend or on cancel; after the last attempt it
            // returns without any error, and the caller continues.
            for (int i = 0; !isCancel && i < 10003; i++)
            {
                UdpClient.Send(udpData);
                mreWait.WaitOne(3000, false);
                if (PackageIsSend)
                    break;
            }
        }
    }
}
