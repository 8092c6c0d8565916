/*
 * Runs one file transfer over an XMPP connection, acting either as the sender or as the receiver.
 * The sender offers the file in an SI iq. Once the peer accepts bytestreams, the sender lists
 * stream hosts and listens on a free port. The host the peer reports as used then decides how data
 * goes: direct TCP, TCP through the proxy after activation, or UDP packets tagged with the session
 * id and offset. The receiver is built from the incoming SI iq and watches the connection's iqs.
 * It answers with the chosen method and resume offset, then tries the offered hosts on a
 * background thread. Both sides share SID, FileSize, the temporary file stream and the cancel
 * flag, and report through the start, progress, complete and failed events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text;
using File = System.IO.File;

using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.bytestreams;
using agsXMPP.protocol.extensions.filetransfer;
using agsXMPP.protocol.extensions.si;
using agsXMPP.protocol.x.data;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.extensions.featureneg;
using agsXMPP.protocol.x.stream;
using agsXMPP.protocol.Base;
using dravaza.sdk.win.Log;
using dravaza.sdk.win.Bean;

namespace dravaza.sdk.win.util
{
    /// <summary>
    /// 文件传输
    /// 
    /// 发送文件
    /// ----->发送  SI  IQ 
    /// <-----响应  SI   IQ
    /// ----->发送  文件传输的方式的协商
    /// <-----响应  文件传输的方式的协商
    /// <=====建立所选的传输通道   
    /// =#0#======开始传输文件,协助方1
    /// =#1#======开始传输文件,协助方2
    /// </summary>
    public class FileTransfer : IDisposable
    {
        #region property
        /// <summary>
        /// Defaults to the session's IM server and port 7777; the constructor overwrites both when
        /// a fileproxy value of the form host;port is known, e.g. "filehost;7777" gives PROXY
        /// "filehost" and PROXY_PORT 7777.
        /// </summary>
        private string PROXY = dravaza.sdk.win.Client.IMSession.Instance().IMServer;
        private int PROXY_PORT = 7777;
        XmppClientConnection XmppConn;

        /// <summary>
        /// 服务器地址
        /// </summary>
        private static string proxyServer = "";

        /// <summary>
        /// 为了支持断点续传
        /// </summary>
        private long StartSend = 0;

        Jid JidTo;
        string FilePath;
        string FileName;
        long FileSize;
        /// <summary>
        /// On the sending side this is the MD5 hash of the file path, so offering the same path
        /// again yields the same SID; on the receiving side it is copied from the incoming SI. It
        /// is matched against bytestream iqs, UDP packet prefixes and error messages.
        /// </summary>
        public string SID;//文件传输标示符,唯一标识一个文件传输会话
        IQ RecvedIQ;
        SI RecvedSI;
        FileStream RecvedFileStream;
        /// <summary>
        /// Received bytes go here first and are moved to FilePath only when the file's length
        /// equals FileSize, so a partial file survives for a later resume.
        /// </summary>
        string RecvTmpFilePath;//正在接收的文件的临时文件的路径

        /// <summary>
        /// 文件传输进度事件
        /// </summary>
        public event EventHandler OnProgress;//文件传输进度事件

        /// <summary>
        /// 文件发送或接收完毕事件
        /// </summary>
        public event EventHandler OnComplete;

        /// <summary>
        /// 文建发送或接收失败事件
        /// </summary>
        public event EventHandler OnFailed;

        /// <summary>
        /// 开始传输文件事件
        /// </summary>
        public event EventHandler OnStartTransmit;

        /// <summary>
        /// 是否取消传输文件
        /// </summary>
        private bool isCancel = false;

        #region -=-=-=-

        /// <summary>
        /// Sender's socket: first the listener opened in Offer_SendStreamHosts, then replaced by an
        /// outbound proxy connection if the peer picks the proxy; Offer_SendFile always sends
        /// through whichever one it holds.
        /// </summary>
        private JEP65Socket jep65sOffer = null;

        /// <summary>
        /// Receiver's socket, recreated for each stream host list and pointed at each offered host
        /// in turn until one connects.
        /// </summary>
        private JEP65Socket jep65sRecv = null;


        /// <summary>
        /// udp文件传输
        /// </summary>
        private ManualResetEvent mreSendFile_FAFAUdp = new ManualResetEvent(true);

        /// <summary>
        /// 控制
        /// </summary>
        private ManualResetEvent mreWait = new ManualResetEvent(true);

        /// <summary>
        /// 该数据包是否已经被发送
        /// </summary>
        private bool PackageIsSend = false;

        #endregion

        #endregion

        #region 构造函数
        /// <summary>
        /// Resolves the proxy address before anything else runs. The cached "fileproxy" entry of
        /// the file manager's table is used when present; otherwise the server is asked.
        /// isGetServerAddres records whether either route gave an address, and callers can read it
        /// after construction.
        /// </summary>
        public FileTransfer(XmppClientConnection AXmppConn)
        {
            this.XmppConn = AXmppConn;
            System.Collections.Hashtable hs = dravaza.sdk.win.Client.IMSession.Instance().FileMananger.MediaTransferServerPort;
            proxyServer = Util.ObjectToString(hs["fileproxy"]);
            if(string.IsNullOrEmpty(proxyServer))
            // 查询格式为systeminfo@im-server/conn-server-xxx的type为fileproxy的服务器地址
            {
                // This call blocks until the server's answer is parsed into a "host;port" string
                // or an empty one.
                IQ iqs = Util.GetServerIQ("fileproxy", IqType.get, XmppConn, false, "");
                string server = Util.GetServerAddrAndPort(iqs);
                if (!string.IsNullOrEmpty(server))
                {
                    isGetServerAddres = true;
                    proxyServer = server;
                    // The value is expected as host;port; TryParse leaves PROXY_PORT at 0 when the
                    // port part is not a number.
                    this.PROXY = server.Split(';')[0];
                    int.TryParse(server.Split(';')[1], out PROXY_PORT);
                }
                else
                {
                    isGetServerAddres = false;
                    new LogWrite("Debug", "info", "发送（接收）文件获取服务器地址失败", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "\r\n" + "请求文件传输代理服务器地址：" + server);
                    if (OnFailed != null)
                    {
                        // Here the failed event carries an object array as sender, unlike the
                        // calls that pass this and fill ErrorInfo.
                        OnFailed(new object[] { "请求服务器失败", null, null }, null);
                    }
                }
            }
            else
            {
                isGetServerAddres = true;
                PROXY = proxyServer.Split(';')[0];
                int.TryParse(proxyServer.Split(';')[1], out PROXY_PORT);
            }
            this.serverUdp = Util.ObjectToString(hs["udp"]);

            
        }

        private string serverUdp = "";

        /// <summary>
        /// 接收到的文件传输请求构造函数
        /// </summary>
        /// <param name="AXmppConn"></param>
        /// <param name="ARecvedIQ"></param>
        public FileTransfer(XmppClientConnection AXmppConn, IQ ARecvedIQ) : this(AXmppConn)
        {
            this.RecvedIQ = ARecvedIQ;
            JidTo = RecvedIQ.From;
            // The iq is expected to carry an SI element, since RecvedSI is dereferenced on the
            // next line.
            RecvedSI = RecvedIQ.SelectSingleElement(typeof(SI)) as SI;
            this.SID = RecvedSI.Id;
            FileName = RecvedSI.File.Name;
            FileSize = RecvedSI.File.Size;

            XmppConn.OnIq += new IqHandler(Recv_XmppConn_OnIq);
        }

        /// <summary>
        /// 取消操作
        /// </summary>
        public void Cancel()
        {
            // The flag is read by the TCP and UDP send loops and by both receive paths, which stop
            // at their next chunk; Dispose then closes the temporary stream and unsubscribes from
            // iqs.
            this.isCancel = true;
            Dispose();
        }
        #endregion

        #region 清除函数
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes a second call do nothing. Both the explicit and finalizer paths
        /// close the temporary stream and detach the iq handler. Removing a freshly built IqHandler
        /// works because delegates to the same method and target compare equal.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // 清理托管资源
                }
                if (RecvedFileStream != null)
                {
                    RecvedFileStream.Close();
                    RecvedFileStream.Dispose();
                    RecvedFileStream = null;
                }

                XmppConn.OnIq -= new IqHandler(Recv_XmppConn_OnIq);

                disposed = true;
            }
        }

        public string ErrorInfo = "";

        ~FileTransfer()
        {
            Dispose(false);
        }
        #endregion

        #region 发送文件
        /// <summary>
        /// 对方拒绝接收对方发来的文件事件
        /// </summary>
        public event EventHandler OnOffer_Refused;

        /// <summary>
        /// Raised once the peer's chosen stream host has been handled, with a status message string
        /// as the sender.
        /// </summary>
        public event EventHandler OnOffer_GetStreamHostUsed;

        /// <summary>
        /// 发送文件方使用的方式
        /// </summary>
        /// <param name="AFilePath"></param>
        /// <param name="to"></param>
        public void SendFile(string AFilePath, Jid to)
        {
            FilePath = AFilePath;
            JidTo = to;
            if (!File.Exists(FilePath))
            {
                ErrorInfo = "文件不存在";
                if (OnFailed != null) OnFailed(this, null);
            }
            else
            {
                if (FileHelper.Instance.IsOpen(FilePath))
                {
                    ErrorInfo = "文件正在被其他程序使用";
                    if (OnFailed != null) OnFailed(this, null);
                }
                else
                {
                    FileName = Path.GetFileName(FilePath);
                    FileSize = new FileInfo(FilePath).Length;
                    Offer_SendSIIq();//1:文件发送方先发送含有文件基本信息的si iq
                }
            }
        }
        /// <summary>
        /// 1:文件发送方先发送含有文件基本信息的si iq
        /// </summary>
        void Offer_SendSIIq()
        {
            //构造File标签
            agsXMPP.protocol.extensions.filetransfer.File f = new agsXMPP.protocol.extensions.filetransfer.File(FileName, FileSize);
            //设置Range标签,以指示断点续传的开始位置
            f.Range = new agsXMPP.protocol.extensions.filetransfer.Range();


            //构造featureneg服务器端的标签 x forms 
            Data data = new Data(XDataFormType.form);
            // A single-choice list named stream-method, which is the field SelectedByteStream
            // later looks for in the reply.
            Field field = new Field(FieldType.List_Single);
            field.Var = "stream-method";
            field.AddOption().SetValue("http://jabber.org/protocol/bytestreams");//可选的传输方式,对方会从中选择一个用于接收
            data.AddField(field);

            FeatureNeg fn = new FeatureNeg();
            fn.Data = data;



            //开始构造si iq
            //SID 为文件路径的哈希
            SID = Util.GetMd5Hash(FilePath);

            agsXMPP.protocol.extensions.si.SIIq siIq = new agsXMPP.protocol.extensions.si.SIIq(IqType.set, JidTo);
            siIq.SI.File = f;
            siIq.SI.FeatureNeg = fn;
            siIq.SI.Profile = "http://jabber.org/protocol/si/profile/file-transfer";
            siIq.SI.Id = SID;

            //发送si  iq
            XmppConn.IqGrabber.SendIq(siIq, new IqCB(Offer_SendSIIqResult), null);
        }
        /// <summary>
        /// 2:对方响应SIIQ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="data"></param>
        void Offer_SendSIIqResult(object sender, IQ iq, object data)
        {
            if (iq.Type == IqType.result)
            {
                SI si = iq.SelectSingleElement(typeof(SI)) as SI;
                if (si != null)
                {
                    agsXMPP.protocol.extensions.filetransfer.File f = si.File;
                    if (f != null && f.Range != null)
                    {
                        StartSend = f.Range.Offset;
                    }
                    FeatureNeg fn = si.FeatureNeg;
                    if (SelectedByteStream(fn))
                    {
                        new LogWrite("Debug", "info", "发送方收到接收方发来的文件接收指令", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "文件名称：" + this.FileName);
                        Offer_SendStreamHosts();
                    }
                }
            }
            else if (iq.Type == IqType.error)
            {
                if (iq.Error.Code == ErrorCode.Forbidden)
                {
                    string msg = string.Format("用户拒绝接收文件:{0}", FileName);
                    if (OnOffer_Refused != null) OnOffer_Refused(msg, null);
                }
            }
        }
        /// <summary>
        /// 是是用什么方式传输文件，目前是ByteStream
        /// </summary>
        /// <param name="fn"></param>
        /// <returns></returns>
        private bool SelectedByteStream(FeatureNeg fn)
        {
            // Returns true only when a stream-method field carries the bytestreams namespace; a
            // null form, no fields or any other value gives false.
            if (fn != null)
            {
                Data data = fn.Data;
                if (data != null)
                {
                    Field[] fs = data.GetFields();
                    foreach (Field f in fs)
                    {
                        if (f != null && f.Var == "stream-method")
                        {
                            if (f.GetValue() == "http://jabber.org/protocol/bytestreams") return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 3:发送方收到对方的响应后,需要开一个TCP监听,并发送streamHost IQ 
        /// </summary>
        void Offer_SendStreamHosts()
        {
            try
            {
                //开始构造streamHost iq
                ByteStreamIq bsIq = new ByteStreamIq();
                bsIq.To = JidTo;
                bsIq.Type = IqType.set;
                bsIq.Query.Sid = SID;

                int port = Util.GetAvailTCPListenPort();

                //定义传输方式：本机直连和代理传输
                foreach (System.Net.IPAddress ipa in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (ipa.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        bsIq.Query.AddStreamHost(XmppConn.MyJID, ipa.ToString(), port);

                
                // The proxy entry's JID is built from the host alone, which is the exact JID
                // Offer_SendStreamHostsResult compares against to detect a proxy choice.
                bsIq.Query.AddStreamHost(new Jid(PROXY), PROXY, PROXY_PORT);


                {
                    jep65sOffer = new JEP65Socket();
                    jep65sOffer.Initiator = XmppConn.MyJID;
                    jep65sOffer.Target = JidTo;
                    jep65sOffer.SID = SID;
                    jep65sOffer.OnConnect += new ObjectHandler(jep65sOffer_OnConnect);
                    jep65sOffer.OnError += new ErrorHandler(jep65sOffer_OnError);
                    jep65sOffer.OnDisconnect += new ObjectHandler(jep65sOffer_OnDisconnect);
                    jep65sOffer.Listen(port);
                }

                //开始发送iq
                XmppConn.IqGrabber.SendIq(bsIq, new IqCB(Offer_SendStreamHostsResult), null);
            }
            catch(Exception e)
            {
                new LogWrite(e);
            }
        }

        void jep65sOffer_OnConnect(object sender)
        {
        }

        void jep65sOffer_OnError(object sender, Exception ex)
        {
            if (OnFailed != null) OnFailed(new object[] { ex.Message, ex }, null);
        }

        void jep65sOffer_OnDisconnect(object sender)
        {
        }

        /// <summary>
        /// 接收对方对StreamHosts的响应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="data"></param>
        void Offer_SendStreamHostsResult(object sender, IQ iq, object data)
        {
            
            if (iq.Type == IqType.result)
            {
                //判断对方选择的是哪种传输方式
                string msg = "";
                ByteStream bs = iq.Query as ByteStream;
                if (bs != null)
                {
                    Jid used = bs.StreamHostUsed.Jid;
                    if (used != null && used.Equals(new Jid(XmppConn.MyJID.User, XmppConn.MyJID.Server, "fafaudp"), new agsXMPP.Collections.FullJidComparer()))//发送两个stremhosts一个是fafaudp，一个是tcp，如果对方选择的fafaudp，使用fafaudp，否则CSP
                    {
                        //如果对方选择的是fafaudp传输方式,通过udp发送文件
                        msg = "开始传输文件";
                        // The acknowledgement handler is registered before the send thread starts,
                        // so an answer to the first packet cannot arrive unhandled.
                        UdpClient.AddProcFunc("10", new ProcFuncHandle(OnProcFunc_10_Offer));
                        //在自己的线程里发送，不阻塞连接的IQ处理
                        new Thread(() => Offer_SendFile_FAFAUdp(bs.StreamHostUsed.GetAttribute("host"), bs.StreamHostUsed.GetAttributeInt("port"))) { IsBackground = true }.Start();
                    }
                    else if (used != null && used.Equals(XmppConn.MyJID, new agsXMPP.Collections.FullJidComparer()))
                    {
                        new LogWrite("Debug", "info", "发送方使用tcp直接传输文件", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "tcp服务器地址：" + bs.StreamHostUsed.GetAttribute("host") + "tcp服务器端口:" + bs.StreamHostUsed.GetAttributeInt("port") + "文件名称：" + this.FileName);
                        //如果对方选择的是本机直连方式,直接开始发送文件
                        msg = "开始传输文件";
                        // Direct TCP: the receiver has connected to the listener from
                        // Offer_SendStreamHosts, so sending starts at once on that socket.
                        Offer_SendFile(null);
                    }
                    else if (used != null && used.Equals(new Jid(PROXY), new agsXMPP.Collections.FullJidComparer()))
                    {
                        //如果对方选择的是代理方式,连接代理服务器后激活传输
                        msg = "开始传输文件";
                        // Proxy path: a new outbound socket replaces the listener and identifies
                        // the session at the proxy by SID, initiator and target; SyncConnect
                        // blocks until it connects or fails.
                        jep65sOffer = new JEP65Socket();
                        jep65sOffer.Address = PROXY;
                        jep65sOffer.Port = PROXY_PORT;
                        jep65sOffer.Target = JidTo;
                        jep65sOffer.Initiator = XmppConn.MyJID;
                        jep65sOffer.SID = SID;
                        jep65sOffer.SyncConnect();
                        new LogWrite("Debug", "info", "发送方tcp代理传输文件", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "tcp代理服务器地址：" + PROXY + "tcp代理服务器端口:" + PROXY_PORT + "文件名称：" + this.FileName);
                        // Activation is only requested once connected; sending starts in
                        // ActivateBytestreamResult, not here.
                        if (jep65sOffer.Connected) ActivateBytestream(new Jid(PROXY));
                    }

                    new LogWrite("Debug", "info", "文件收发双方已建立文件传输连接", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    if (OnOffer_GetStreamHostUsed != null) OnOffer_GetStreamHostUsed(msg, null);
                }
            }
        }

        /// <summary>
        /// 收到接收方对udp数据包的回应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        PackageData OnProcFunc_10_Offer(object sender, PackageData data)
        {
            PackageIsSend = true;
            mreSendFile_FAFAUdp.Set();
            return null;
        }


        /// <summary>
        /// 通过fafaudp发送文件
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        void Offer_SendFile_FAFAUdp(string host, int port)
        {
            FileStream fs = null;
            try
            {
                // Only the first resolved address of the reported host is used.
                IPEndPoint rmeIPepoint = new IPEndPoint(Dns.GetHostAddresses(host)[0], port);

                byte[] buf = new byte[1024];

                fs = new FileStream(FilePath, FileMode.Open);
                //设置继续发送的初始位置
                fs.Seek(StartSend, SeekOrigin.Begin);
                long haveReadCount = StartSend;
                //标记开始传输文件
                if (OnStartTransmit != null) OnStartTransmit(null, null);
                if (OnProgress != null) OnProgress(haveReadCount, null);
                int size = fs.Read(buf, 0, 1024);
                while (size > 0)
                {
                    // Reset at the top of each chunk so a wait only ends early on a signal that
                    // comes after this point.
                    mreSendFile_FAFAUdp.Reset();
                    if (isCancel)
                    {
                        break;
                    }
                    //开始发送一条数据
                    {
                        byte[] tmp = Encoding.Default.GetBytes(string.Format("{0}|{1}|", SID, haveReadCount));

                        UDPData du = new UDPData();
                        du.PkgData = new PackageData();
                        du.PkgData.Command = "10";
                        du.PkgData.IPRemote = rmeIPepoint;
                        du.PkgData.Data = new byte[tmp.Length + size];
                        Buffer.BlockCopy(tmp, 0, du.PkgData.Data, 0, tmp.Length);
                        Buffer.BlockCopy(buf, 0, du.PkgData.Data, tmp.Length, size);


                        //防止第一次发送丢包，如果等于false就重发
                        PackageIsSend = false;
                        // After the third unanswered try the loop moves on to the next chunk
                        // anyway, so the offset and progress still advance.
                        for (int i = 0; i < 3; i++)
                        {
                            UdpClient.Send(du);

                            mreSendFile_FAFAUdp.WaitOne(300, false);//等待过程可能被接收线程释放线程，
                            if (PackageIsSend)
                            {
                                break;
                            }
                        }
                        if (OnProgress != null) OnProgress((long)size, null);
                        haveReadCount += size;
                        size = fs.Read(buf, 0, 1024);

                        //传输文件结尾标记
                        if (size == 0)
                        {
                            // Offset -1 is the end marker OnProcFunc_10_Receiver looks for; the
                            // packet object is reused, so it goes to the same remote endpoint.
                            tmp = Encoding.Default.GetBytes(string.Format("{0}|{1}|0", SID, -1));
                            du.PkgData.Data = new byte[tmp.Length];
                            Buffer.BlockCopy(tmp, 0, du.PkgData.Data, 0, tmp.Length);
                            UdpClient.Send(du);
                        }
                    }
                    //结束发送一条数据
                }

                fs.Close();
                fs.Dispose();

                //发送结束
                if (!isCancel && OnComplete != null)
                {
                    // Names longer than 20 characters are cut to their first 20 plus "...", e.g. a
                    // 25-character name shows 20 of them.
                    string fileName = FileName.Length > 20 ? FileName.Substring(0, 20) + "..." : FileName;
                    OnComplete(new object[] { "文件" + fileName + "发送完毕", FileName }, null);
                }
            }
            catch (Exception e)
            {
                string fileName = FileName.Length > 20 ? FileName.Substring(0, 20) + "..." : FileName;
                // Every exception in this method, including a missing file or an unreachable host,
                // is reported through this one failed event with the exception as the second array
                // item.
                if (OnFailed != null) OnFailed(new object[] { "用户取消接收文件" + fileName, e , null}, null);


                new LogWrite("Debug", "info", "用户取消文件发送【udp传输】", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "文件名称：" + this.FileName);

                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            finally
            {
                // Unregistering in finally means later command "10" packets no longer reach this
                // instance, whether the send ended normally, by cancel or by an exception.
                UdpClient.DelProcFunc("10", new ProcFuncHandle(OnProcFunc_10_Offer));

            }
        }


        /// <summary>
        /// tcp文件传输
        /// </summary>
        /// <param name="ar"></param>
        void Offer_SendFile(System.IAsyncResult ar)
        {
            FileStream fs = null;
            try
            {
                byte[] buf = new byte[1024];
                //第一调用开始发送
                if (ar == null)
                {
                    fs = new FileStream(FilePath, FileMode.Open);
                    //设置继续发送的初始位置
                    fs.Seek(StartSend, SeekOrigin.Begin);
                    
                    //标记开始传输文件
                    if (OnStartTransmit != null) OnStartTransmit(null, null);
                    if (OnProgress != null) OnProgress(StartSend, null);
                }
                else//第二次调用是，前次的数据已发送成功，则开始继续发送
                {
                    if (jep65sOffer.Socket.Connected) jep65sOffer.Socket.EndReceive(ar);
                    //给文件状态的变量复制,继续读下一段数据
                    fs = ar.AsyncState as FileStream;
                }

                int size = fs.Read(buf, 0, 1024);
                // Reported as an increment on top of the StartSend base given on the first call;
                // the final read of 0 reports 0.
                if (OnProgress != null) OnProgress((long)size, null);
                if (isCancel)
                {
                    size = 0;
                }
                if (size > 0)//如果这边已经读到文件末尾，size为0,则停止继续发送
                {
                    try
                    {
                        //开始发送数据到对方，第二次调用方法仍然为==============Offer_SendFile
                        jep65sOffer.Socket.BeginSend(buf, 0, size, SocketFlags.None, new AsyncCallback(Offer_SendFile), fs);//BeginSend 和 Send这两个异步和同步方法，大家接收的顺序不一样
                    }
                    catch (Exception e)
                    {
                        if (fs != null)
                        {
                            fs.Close();
                            fs.Dispose();

                        }
                        new LogWrite("Debug", "info", "文件发送失败", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "文件名称：" + this.FileName + "\r\n" + e.Message + "\r\n" + e.StackTrace);
                        // Rethrown so the outer handlers below set ErrorInfo, raise OnFailed and
                        // disconnect; closing the stream a second time there has no effect.
                        throw e;
                    }

                }
                else
                {
                    fs.Close();
                    fs.Dispose();

                    //发送结束
                    jep65sOffer.Disconnect();
                    if (!isCancel && OnComplete != null)
                    {
                        OnComplete(this, null);
                    }
                }
            }
            catch (ObjectDisposedException)
            {//对方取消了接收文件
                ErrorInfo = "对方取消了接收文件";

                if (OnFailed != null) OnFailed(this, null);
                if (jep65sOffer != null && jep65sOffer.Connected) jep65sOffer.Disconnect();
                if (fs != null) fs.Close();
            }
            catch (SocketException )
            {
                ErrorInfo = "网络连接中断，文件发送失败";
                if (OnFailed != null) OnFailed(this, null);
                if (jep65sOffer != null && jep65sOffer.Connected) jep65sOffer.Disconnect();
                if (fs != null) fs.Close();
            }
            catch (Exception e)
            {
                ErrorInfo = e.Message;
                if (OnFailed != null) OnFailed(this, null);
                if (jep65sOffer != null && jep65sOffer.Connected) jep65sOffer.Disconnect();
                if (fs != null) fs.Close();
            }
        }
        /// <summary>
        /// 激活接收
        /// </summary>
        /// <param name="streamHost"></param>
        void ActivateBytestream(Jid streamHost)
        {
            ByteStreamIq bsIq = new ByteStreamIq();
            bsIq.To = streamHost;
            bsIq.Type = IqType.set;
            bsIq.Query.Sid = SID;
            bsIq.Query.Activate = new Activate(JidTo);
            XmppConn.IqGrabber.SendIq(bsIq, new IqCB(ActivateBytestreamResult), null);
        }
        void ActivateBytestreamResult(object sender, IQ iq, object dat)
        {
            // An error answer from the proxy is dropped here, so no send starts and no event is
            // raised.
            if (iq.Type == IqType.result)
            {
                Offer_SendFile(null);
            }
        }
        #endregion

        #region 接收文件
        /// <summary>
        /// Raised after the receiver has answered with the host it used, with a status message
        /// string as sender.
        /// </summary>
        public event EventHandler OnRecv_SendStreamHostUsed;


        /// <summary>
        /// 文件接收方依次尝试发送方提供的StreamHost，连接成功后响应发送方
        /// </summary>
        /// <param name="bs"></param>
        /// <param name="iq"></param>
        void Recv_HandleStreamHost(ByteStream bs, IQ iq)
        {
            if (bs != null)
            {
                jep65sRecv = new JEP65Socket();
                jep65sRecv.OnConnect -= new ObjectHandler(jep65sRecv_OnConnect);
                jep65sRecv.OnReceive -= new agsXMPP.net.BaseSocket.OnSocketDataHandler(jep65sRecv_OnReceive);
                jep65sRecv.OnDisconnect -= new ObjectHandler(jep65sRecv_OnDisconnect);
                jep65sRecv.OnError -= new ErrorHandler(jep65sRecv_OnError);
                jep65sRecv.OnConnect += new ObjectHandler(jep65sRecv_OnConnect);
                jep65sRecv.OnReceive += new agsXMPP.net.BaseSocket.OnSocketDataHandler(jep65sRecv_OnReceive);
                jep65sRecv.OnDisconnect += new ObjectHandler(jep65sRecv_OnDisconnect);
                jep65sRecv.OnError += new ErrorHandler(jep65sRecv_OnError);

                //开始构造SteamHost阻塞式Socket
                StreamHost[] streamHosts = bs.GetStreamHosts();
                bool used = false;
                foreach (StreamHost sh in streamHosts)
                {
                    try
                    {
                        if (sh.Host != null)
                        {
                            if ("fafaudp".Equals(sh.GetAttribute("mode")))//当对方发来的是fafaudp传输模式时，测试能否fafaudp传输文件
                            {
                                // The || chain runs the same test up to three times and stops at
                                // the first success.
                                if (UdpClient.TestUdpClientConnected(sh.Host, sh.Port) || UdpClient.TestUdpClientConnected(sh.Host, sh.Port) || UdpClient.TestUdpClientConnected(sh.Host, sh.Port))
                                {
                                    UdpClient.AddProcFunc("10", new ProcFuncHandle(OnProcFunc_10_Receiver));
                                    Recv_SendStreamHostUsedResponse(sh, iq);
                                    used = true;
                                    break;
                                }
                                continue;
                            }
                            else
                            {
                                jep65sRecv.Address = sh.Host;
                                jep65sRecv.Port = sh.Port;

                                jep65sRecv.Target = XmppConn.MyJID;

                                jep65sRecv.Initiator = JidTo;
                                jep65sRecv.SID = SID;

                                // Only a host whose name contains "fileproxy" (case ignored) on
                                // port 7777 keeps the socket's default timeout; e.g.
                                // "FileProxy.srv":7777 keeps it, while any direct address gets
                                // 3000 ms.
                                if (!(sh.Host.ToLower().IndexOf("fileproxy") >= 0 && sh.Port == 7777))
                                //如果走的是代理模式传输地址不是fileprox且端口不是7777则是走tcp直接传输把超时时间延长至3000ms
                                {
                                    jep65sRecv.ConnectTimeout = 3000;
                                }
                                // A successful connect raises jep65sRecv_OnConnect, which opens
                                // the temporary file before data arrives.
                                jep65sRecv.SyncConnect();

                                if (jep65sRecv.Connected)
                                {
                                    Recv_SendStreamHostUsedResponse(sh, iq);
                                    used = true;
                                    break;
                                }
                            }

                        }
                    }
                    catch (Exception e)
                    {
                    }

                }
                if (!used)
                {
                    ErrorInfo = "无法连接对方提供的文件传输地址";
                    if (OnFailed != null) OnFailed(this, null);
                }
            }
        }

        /// <summary>
        /// 响应发送文件的流主机列表
        /// </summary>
        /// <param name="sh"></param>
        /// <param name="iq"></param>
        void Recv_SendStreamHostUsedResponse(StreamHost sh, IQ iq)
        {
            string msg = "";
            ByteStreamIq bsIq = new ByteStreamIq(IqType.result, JidTo);
            bsIq.Id = iq.Id;
            bsIq.Query.StreamHostUsed = new StreamHostUsed(sh.Jid);
            if ("fafaudp".Equals(sh.GetAttribute("mode")))//传输的优先级是fafaudp>tcp
            {
                IQ iqs = Util.GetServerIQ("udp", IqType.get, XmppConn, false, "");
                string server = Util.GetServerAddrAndPort(iqs);
                if (!string.IsNullOrEmpty(server))
                {
                    UdpClient.RefreshExternalIPAndPort(server.Split(';')[0], Convert.ToInt32(server.Split(';')[1]));
                }
                else
                {
                    ErrorInfo = "请求服务器失败";
                    if (OnFailed != null) OnFailed(this, null);
                    return;
                }

                bsIq.Query.StreamHostUsed.SetAttribute("host", UdpClient.ExternalIPStr);//接收方通过UDP接收文件，告知发送方本机外网地址和端口
                bsIq.Query.StreamHostUsed.SetAttribute("port", UdpClient.ExternalPort);
                bsIq.Query.StreamHostUsed.SetAttribute("mode", "fafaudp");
                msg = "开始传输文件";
            }
            else//CSP 代理传输
            {
                
                msg = "开始传输文件";
            }
            
            XmppConn.Send(bsIq);

            new LogWrite("Debug", "info", "文件接收方发送StreamResponse给文件发送方【已准备好开始传输】", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            if (OnRecv_SendStreamHostUsed != null) OnRecv_SendStreamHostUsed(msg, null);

        }

        /// <summary>
        /// Opens or creates the temporary file and seeks to its end, so bytes are appended after
        /// what an earlier attempt left. This matches the Range offset RecvFile advertised: with
        /// 4096 bytes already present, the sender starts at 4096 and the receiver writes from 4096.
        /// The current length is reported as the progress base.
        /// </summary>
        void jep65sRecv_OnConnect(object sender)
        {
            try
            {
                RecvedFileStream = new FileStream(RecvTmpFilePath, FileMode.OpenOrCreate);
            }
            catch
            {
                // A fresh random suffix below 1000000 is used when the planned temp file cannot be
                // opened; that new file starts empty.
                RecvTmpFilePath = FilePath + ".tmp" + new Random().Next(1000000);
                RecvedFileStream = new FileStream(RecvTmpFilePath, FileMode.OpenOrCreate);
            }
            RecvedFileStream.Seek(0, SeekOrigin.End);
            //标记开始传输文件
            if (OnStartTransmit != null) OnStartTransmit(null, null);
            if (OnProgress != null) OnProgress(RecvedFileStream.Length, null);
        }

        /// <summary>
        /// Appends each received block at the stream's current end. On cancel, it disconnects
        /// instead of writing, which leads to jep65sRecv_OnDisconnect. A failed write disconnects,
        /// sets a disk space or permission message and raises OnFailed.
        /// </summary>
        void jep65sRecv_OnReceive(object sender, byte[] data, int count)
        {
            if (isCancel)
            {
                jep65sRecv.Disconnect();
            }
            else
            {
                try
                {
                    RecvedFileStream.Write(data, 0, count);
                }
                catch
                {
                    jep65sRecv.Disconnect();
                    ErrorInfo = "文件写入失败，请检查磁盘空间是否已满或文件写入权限！";
                    if (OnFailed != null) OnFailed(this, null);
                    return;
                }
                if (OnProgress != null) OnProgress((long)count, null);
            }
        }

        /// <summary>
        /// Decides the outcome by length alone. If the temp file has exactly FileSize bytes, any
        /// existing target is deleted, the temp file moved into place and OnComplete raised.
        /// Otherwise OnFailed asks for a resend: e.g. FileSize 10000 with 8192 bytes received fails
        /// and keeps the temp file for a resume. The UDP path also calls this for its end marker
        /// and on cancel. The stream is always closed and cleared in finally.
        /// </summary>
        void jep65sRecv_OnDisconnect(object sender)
        {
            try
            {
                if (RecvedFileStream != null)
                {
                    long fl = RecvedFileStream.Length;

                    RecvedFileStream.Flush();
                    if (fl == FileSize)
                    {
                        if (File.Exists(FilePath))
                        {
                            File.Delete(FilePath);
                        }

                        if (FileHelper.Instance.IsOpen(RecvTmpFilePath))
                        {
                            Console.WriteLine(RecvTmpFilePath + "========================used!");
                            RecvedFileStream.Close();
                        }

                        if (FileHelper.Instance.IsOpen(FilePath))
                        {
                            Console.WriteLine(FilePath + "========================used!");
                        }

                        File.Move(RecvTmpFilePath, FilePath);
                        if (OnComplete != null) OnComplete(this, null);

                        File.Delete(RecvTmpFilePath);
                    }
                    else
                    {
                        ErrorInfo = "由于网络原因,文件接收失败,您需要请求对方重传！";
                        if (OnFailed != null) OnFailed(this, null);
                    }
                }
            }
            catch
            {
                ErrorInfo = "由于网络原因,被迫取消传输文件";
                if (OnFailed != null) OnFailed(this, null);
            }
            finally
            {
                if (RecvedFileStream != null)
                {
                    RecvedFileStream.Close();
                    RecvedFileStream.Dispose();
                    RecvedFileStream = null;
                }
            }
        }

        /// <summary>
        /// Only a PathTooLongException whose message contains that text, and only when OnFailed has
        /// a subscriber, cancels the transfer and reports it; every error is logged.
        /// </summary>
        void jep65sRecv_OnError(object sender, Exception ex)
        {
            if (ex.GetType().Name.Equals("PathTooLongException"))
            {
                if (ex.Message.Contains("指定的路径或文件名太长"))
                {
                    if (OnFailed != null)
                    {
                        this.Cancel();
                        ErrorInfo = ex.Message;
                        OnFailed(this, null);
                        if (RecvedFileStream != null)
                        {
                            RecvedFileStream.Close();
                            RecvedFileStream.Dispose();
                            RecvedFileStream = null;
                        }
                    }
                }
            }

            new LogWrite("Debug", "info", "接收文件：" + this.FileName + "出错", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff") + "\r\n" + ex.Message + ex.StackTrace);
        }


        /// <summary>
        /// 开始监听收到的数据包
        /// 查询是不是这个包中的内容，而不是拆成一条发送
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        PackageData OnProcFunc_10_Receiver(object sender, PackageData data)
        {
            try
            {
                if (data == null || data.Data == null)
                {
                    return null;
                }
                byte split = Convert.ToByte('|');
                int startIdx = Array.IndexOf(data.Data, split);
                // A result of -1 (no separator) or 0 (empty SID) rejects the packet.
                if (startIdx <= 0) return null;
                string tmp = Encoding.Default.GetString(data.Data, 0, startIdx);
                if (!SID.Equals(tmp)) return null;
                if (data.Data.Length <= startIdx + 1) return null;
                int endIdx = Array.IndexOf(data.Data, split, startIdx + 1);
                if (endIdx <= 0) return null;

                long seek = Convert.ToInt64(Encoding.Default.GetString(data.Data, startIdx + 1, endIdx - startIdx - 1).Trim());

                // In UDP mode no socket connect event runs, so the temporary file is opened on the
                // first packet of this session.
                if (RecvedFileStream == null)
                {
                    RecvedFileStream = new FileStream(RecvTmpFilePath, FileMode.OpenOrCreate);
                    //标记开始传输文件
                    if (OnStartTransmit != null) OnStartTransmit(null, null);
                }
                if (seek == -1)//文件发送完毕
                {
                    // The handler is removed before finishing so later packets are not written
                    // into a closed stream.
                    UdpClient.DelProcFunc("10", new ProcFuncHandle(OnProcFunc_10_Receiver));
                    jep65sRecv_OnDisconnect(null);
                }
                else
                {
                    int datacount = data.Data.Length - endIdx - 1;
                    RecvedFileStream.Seek(seek, SeekOrigin.Begin);
                    RecvedFileStream.Write(data.Data, endIdx + 1, datacount);

                    if (OnProgress != null) OnProgress((long)datacount, null);
                }
                // Cancelling ends through the same completion check, so it reports failure unless
                // the file happens to be complete.
                if (isCancel) jep65sRecv_OnDisconnect(null);
            }
            catch(Exception ex)
            {
                new LogWrite("Debug", "info", "文件接收出错", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "文件名称：" + FileName + "\r\n" +ex.Message + "\r\n" + ex.StackTrace);
                return null;
            }
            // Exceptions and rejected packets return null; a handled packet comes back with its
            // payload emptied.
            data.Data = new byte[0];
            return data;
        }

        /// <summary>
        /// 文件接收方取消接收文件
        /// </summary>
        public void RefuseRecvFile()
        {
            IQ iq = new IQ();
            iq.To = JidTo;
            iq.Id = RecvedIQ.Id;
            iq.Type = IqType.error;
            iq.Error = new Error(ErrorCondition.Forbidden);
            iq.Error.Code = agsXMPP.protocol.client.ErrorCode.Forbidden;
            iq.Error.Type = agsXMPP.protocol.client.ErrorType.cancel;
            XmppConn.Send(iq);
        }
        private dravaza.sdk.win.Bean.UserFileInfo fileBean = null;
        /// <summary>
        /// 文件接收方处理传过来的：包括了文件系统信息
        /// </summary>
        /// <param name="ASaveFilePath"></param>
        public void RecvFile(string ASaveFilePath)
        {
            FilePath = ASaveFilePath;
            FileName = Path.GetFileName(FilePath);
            RecvTmpFilePath = FilePath + ".tmp";
            RecvTmpFilePath = Util.DealTempFileReName(RecvTmpFilePath);
            if (RecvTmpFilePath.Length > 260)
            {
                if (OnFailed != null)
                {
                    ErrorInfo = "指定的路径或文件名太长。";
                    OnFailed(this, null);
                }
                return;
            }
            FeatureNeg fn = RecvedSI.FeatureNeg;
            if (fn != null)
            {
                Data data = fn.Data;
                if (data != null)
                {
                    Field[] fs = data.GetFields();
                    if (fs.Length < 1) return;
                    Dictionary<string, string> optionValue = new Dictionary<string, string>();
                    foreach (Option op in fs[0].GetOptions())
                    {
                        string key = op.GetValue();
                        optionValue.Add(key, key);
                    }
                    if (optionValue.ContainsKey("http://jabber.org/protocol/bytestreams"))
                    {
                        SIIq siIq = new SIIq();
                        siIq.Id = RecvedIQ.Id;
                        siIq.To = RecvedIQ.From;
                        siIq.Type = IqType.result;
                        siIq.SI.Id = RecvedSI.Id;
                        if (File.Exists(RecvTmpFilePath))
                        {
                            // The size sent back is 0; only the Range offset is read by the
                            // sender.
                            siIq.SI.File = new agsXMPP.protocol.extensions.filetransfer.File(FileName, 0);
                            siIq.SI.File.Range = new agsXMPP.protocol.extensions.filetransfer.Range();
                            siIq.SI.File.Range.Offset = new FileInfo(RecvTmpFilePath).Length;
                        }
                        siIq.SI.FeatureNeg = new FeatureNeg();
                        Data d = new Data();
                        d.Type = XDataFormType.submit;
                        Field f = new Field();
                        f.Var = "stream-method";
                        f.AddValue("http://jabber.org/protocol/bytestreams");
                        d.AddField(f);
                        siIq.SI.FeatureNeg.Data = d;

                        XmppConn.Send(siIq);

                        new LogWrite("Debug", "info", "接收方发送接收文件的指令", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + "文件名称：" + this.FileName);
                    }
                }
            }

        }

        void ufsOfflineFileReciver_OnComplete(object sender, EventArgs e)
        {
            // Raises OnComplete with an array holding a display message, which uses HTML
            // non-breaking spaces, and the file name.
            if (OnComplete != null) OnComplete(new object[] { "文件:" + FileName + "&nbsp;&nbsp;接收完毕", FileName }, null);
        }
        private void GetFileError()
        {
            // Opens or creates FileName in the session's file folder with shared read and write
            // and writes zero bytes, so it only checks that the file can be opened; any failure
            // reaches the caller.
            FileStream fs = null;
            try
            {
                string p= dravaza.sdk.win.Client.IMSession.Instance().FileDir + "\\" + FileName;
                 fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Write(new byte[1024], 0, 0);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// 文件接收方接收文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        void Recv_XmppConn_OnIq(object sender, IQ iq)
        {
            //如果不是当前文件的会话事件重铸，直接返回
            if (!(iq != null && iq.From != null && JidTo != null) || iq.From.Bare != JidTo.Bare) return;

            if (iq.Query != null && iq.Query.GetType() == typeof(ByteStream))
            {
                //文件接收方收到文件发送方的streamHosts
                ByteStream bs = iq.Query as ByteStream;
                if (bs.Sid == SID)//如果是当前文件的标记，则开始处理
                {
                    Thread thr = new Thread(delegate()
                    {
                        Recv_HandleStreamHost(bs, iq);
                    });
                    thr.Name = "LoopStreamHosts";
                    thr.IsBackground = true;
                    thr.Start();
                    new LogWrite("Debug", "info", "成功收到文件发送方的StreamHosts", "时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            else if (iq.Type == IqType.error)
            {
                if (iq.Error != null && iq.Error.Code == ErrorCode.Forbidden)
                {
                    if (iq.Error.Message != null && iq.Error.Message.Split('|')[0] == this.SID)
                    {
                        if (iq.Error.Message.Split('|')[1] == "Cancel")
                        {
                            ErrorInfo = "对方取消了文件发送";
                        }
                        else if (iq.Error.Message.Split('|')[1] == "OfflineFile")
                        {
                            ErrorInfo = "对方已改为发送离线文件";
                        }
                        if (OnFailed != null) OnFailed(this, null);
                    }
                }
            }

        }
        #endregion



        /// <summary>
        /// Set by the constructor; false means no proxy address could be found, which callers can
        /// check right after construction.
        /// </summary>
        public bool isGetServerAddres = true;
    }
}
