/*
 * Runs a UDP messaging endpoint on one shared socket bound to an OS-chosen port, served by three
 * background threads that start when the class is first used: one receives, one dispatches, one
 * sends. Received datagrams are parsed into a command and payload, queued, and passed to every
 * handler registered for that command. A non-null handler result is queued as a reply, and
 * unframed or unhandled datagrams go to the InvaildPackge event. Blocking helpers built on this
 * learn the public address and port through a STUN request or a "21" command, and probe a peer
 * with a "11" echo.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using dravaza.sdk.win.Log;

namespace dravaza.sdk.win.util
{
	/// <summary>
	/// 与服务器通信的客户端
	/// </summary>
	public class UdpClient
	{
		/// <summary>
		/// 侦听端口
		/// </summary>
		public static int ListenPort = 14478;

		#region private
		/// <summary>
		/// 侦听Socket
		/// </summary>
		private static System.Net.Sockets.UdpClient ucListen;

		/// <summary>
		/// 接收BeginReceive
		/// </summary>
		private static ManualResetEvent mreRecv = new ManualResetEvent(true);	

		/// <summary>
		/// 数据处理线程控制
		/// </summary>
		private static ManualResetEvent mreProcData = new ManualResetEvent(true);	

		/// <summary>
		/// 发送数据线程控制
		/// </summary>
		private static ManualResetEvent mreSend = new ManualResetEvent(true);	

		/// <summary>
		/// 接收数据队列
		/// </summary>
		private static Queue qRecvData = new Queue();

		/// <summary>
		/// 发送数据队列
		/// </summary>
		private static Queue qSendData = new Queue();

		/// <summary>
		/// 处理函数包含表
		/// </summary>
		public static Hashtable htProcFunc = new Hashtable();

		private class CommClientThread
		{
			public CommClientThread()
			{
				Thread thdListen = new Thread(new ThreadStart(UdpClient.Listen));
				thdListen.Name = "UdpClient侦听线程";
				thdListen.IsBackground = true;
				thdListen.Start();					

				Thread thdProcData = new Thread(new ThreadStart(UdpClient.ProcessData));
				thdProcData.Name = "UdpClient数据处理线程";
				thdProcData.IsBackground = true;
				thdProcData.Start();					

				Thread thdSend = new Thread(new ThreadStart(UdpClient.SendData));
				thdSend.Name = "UdpClient数据发送线程";
				thdSend.IsBackground = true;
				thdSend.Start();									
			}
		};
		/// <summary>
		/// Static initializers run in textual order, so the queues, events and handler table above
		/// already exist when this starts the threads.
		/// </summary>
		private static CommClientThread cct = new CommClientThread();


		/// <summary>
		/// 接收数据事件
		/// </summary>
		public static event ProcFuncHandle InvaildPackge;

		/// <summary>
		/// 侦听函数
		/// </summary>
		private static void Listen()
		{					

			// 建立Socket接收连接
			try
			{
				// Port 0 lets the OS choose a free port, which is published in ListenPort and
				// later used as the fallback external port.
				ucListen = new System.Net.Sockets.UdpClient(0);
				ListenPort = (ucListen.Client.LocalEndPoint as IPEndPoint).Port;		
			} catch(Exception e) {
				try
				{
					// A single retry; a second failure is swallowed and leaves ucListen null.
					ucListen = new System.Net.Sockets.UdpClient(0);
					ListenPort = (ucListen.Client.LocalEndPoint as IPEndPoint).Port;		
				}
				catch(Exception ex)
				{
				}
			}

			// 连续侦听接收数据
			while (true)
			{
				try
				{
					// Resetting before BeginReceive means a Set from ReceiveCallback, even a
					// synchronous one, cannot be lost, and only one receive is outstanding at a
					// time.
					mreRecv.Reset();
					ucListen.BeginReceive(new AsyncCallback(ReceiveCallback), null);
					mreRecv.WaitOne();
				}
				catch(Exception ex) {
				}
			}
		}


		/// <summary>
		/// 数据接收回调函数
		/// </summary>
		private static void ReceiveCallback(IAsyncResult ar)
		{			
			IPEndPoint ipepFrom = new IPEndPoint(IPAddress.Any,0);			
			byte[] byData = null;			
			try {				
				// The sender's endpoint lands in ipepFrom and becomes the reply address for any
				// handler result.
				byData = ucListen.EndReceive(ar, ref ipepFrom);
			}				
			catch(Exception ex) {}

			// Released before parsing so Listen can post the next receive; if EndReceive failed,
			// byData is null and nothing is queued.
			mreRecv.Set();
			if (byData == null)
				return;

			PackageData pd = new PackageData();
			pd.IPRemote = ipepFrom;			
			// A framed packet is a 2-byte command, a 4-byte big-endian length, then the payload,
			// accepted only when that length matches the bytes that follow. Example: 11 bytes with
			// 00 00 00 05 at bytes 2..5 give 5 = 11 - 6, so Data is the last five bytes.
			if(byData.Length >= 6 &&(pd.PackageLen = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(byData, 2))) == byData.Length - 6)
			{
				pd.Command = Encoding.Default.GetString(byData, 0, 2);
				pd.Data = new byte[byData.Length-6];
				Buffer.BlockCopy(byData, 6, pd.Data, 0, byData.Length-6);
			}
			else
			{
				// Any other datagram, such as a STUN response, keeps its full bytes with a null
				// Command and is routed to InvaildPackge.
				pd.Command = null;
				pd.Data = byData;
			}

			UDPData udpData = new UDPData();
			udpData.UDPListen = ucListen;
			udpData.PkgData = pd;
					
			lock(qRecvData.SyncRoot) {
				qRecvData.Enqueue(udpData);
			}
			mreProcData.Set();
		}


		/// <summary>
		/// 处理数据线程
		/// </summary>
		private static void ProcessData()
		{			
			UDPData udpData = null;
			while(true)
			{
				try
				{
					udpData = null;
					// Checking the queue and resetting under the same lock as Enqueue, with Set
					// done after Enqueue, guarantees the event is set whenever an item is waiting.
					lock(qRecvData.SyncRoot) {
						if (qRecvData.Count > 0)
							udpData = qRecvData.Dequeue() as UDPData;
						else
							mreProcData.Reset();
					}
					if (udpData == null)
						mreProcData.WaitOne();
					else
					{
						if(udpData.PkgData.Command != null && htProcFunc.Contains(udpData.PkgData.Command))
						{
							ArrayList al;
							lock(htProcFunc.SyncRoot) {
								// A clone taken under the lock lets handlers add or remove
								// handlers while this list is walked.
								al = (htProcFunc[udpData.PkgData.Command] as ArrayList).Clone() as ArrayList;
							}
							foreach(ProcFuncHandle pfh in al) {
								// Each non-null result becomes one reply, sent to its own
								// IPRemote; returning the received object answers the original
								// sender.
								PackageData pkgData = pfh(null, udpData.PkgData);
								if (pkgData != null)
								{
									udpData.PkgData = pkgData;
									Send(udpData);
								}
							}
						}
						else
						{
							if(InvaildPackge != null)
							{
								// A non-null result from the event is sent the same way as a
								// handler reply.
								PackageData pkgData = InvaildPackge(null, udpData.PkgData);
								if(pkgData!=null)
								{
									udpData.PkgData = pkgData;
									Send(udpData);
								}
							}
						}
					}
				}
				catch(Exception ex) {}
			}
		}


		/// <summary>
		/// 发送数据队列
		/// </summary>
		/// <param name="udpData"></param>
		public static void Send(UDPData udpData)
		{
			lock(qSendData.SyncRoot) {
				qSendData.Enqueue(udpData);
			}
			// Callable from any thread; the socket send happens later on the send thread.
			mreSend.Set();
		}


		/// <summary>
		/// 发送数据线程
		/// </summary>
		private static void SendData()
		{
			// Waits up to 1000 × 100 ms = 100 s for Listen to create the socket.
			for(int i=0; i<1000 && ucListen==null; i++) {
				Thread.Sleep(100);
			}

			UDPData udpData = null;
			while(true)
			{
				try
				{
					udpData = null;
					lock(qSendData.SyncRoot) {
						if (qSendData.Count > 0)
							udpData = qSendData.Dequeue() as UDPData;
						else
							mreSend.Reset();
					}
					if (udpData == null)
						mreSend.WaitOne();
					else
					{
						if(udpData.PkgData.Command != null)
						{
							// Framing mirrors ReceiveCallback. Example: Command "21" with empty
							// Data yields six bytes, the last four zero.
							byte[] sendData = new byte[udpData.PkgData.Data.Length+6];
							// Only the first two encoded bytes of Command are sent; a shorter
							// encoding throws and the catch drops the packet.
							Buffer.BlockCopy(Encoding.Default.GetBytes(udpData.PkgData.Command), 0, sendData, 0, 2);
							Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(udpData.PkgData.Data.Length)), 0, sendData, 2, 4);
							Buffer.BlockCopy(udpData.PkgData.Data, 0, sendData, 6, udpData.PkgData.Data.Length);
							// Sending from the listening socket makes ListenPort the source port,
							// so replies come back to ReceiveCallback.
							ucListen.Send(sendData, sendData.Length, udpData.PkgData.IPRemote);
						}
						else
						{
							// A null Command sends Data unframed, as the STUN request needs.
							ucListen.Send(udpData.PkgData.Data, udpData.PkgData.Data.Length, udpData.PkgData.IPRemote);
						}						
					}

				}
				catch(Exception ex) {}
			}
		}
		#endregion


		
		/// <summary>
		/// 添加处理函数
		/// </summary>
		public static void AddProcFunc(string cmd, ProcFuncHandle pfh)
		{
			lock(htProcFunc.SyncRoot) {
				ArrayList al =null;
				// The first registration creates the list; a delegate added twice runs twice per
				// packet.
				if(!htProcFunc.Contains(cmd))
				{
					al = new ArrayList();
					htProcFunc.Add(cmd, al);
				}
				else
					al = htProcFunc[cmd] as ArrayList;

				al.Add(pfh);
			}
		}
		

		/// <summary>
		/// 删除处理函数
		/// </summary>
		public static void DelProcFunc(string cmd, ProcFuncHandle pfh)
		{
			// An unknown command is ignored. Remove drops the first equal delegate, and a delegate
			// rebuilt from the same static method compares equal. An emptied list stays in the
			// table.
			if(!htProcFunc.Contains(cmd))
				return;
			
			ArrayList al = htProcFunc[cmd] as ArrayList;
			lock(htProcFunc.SyncRoot) {
				al.Remove(pfh);
			}
		}


		private class TestConnectedClass
		{
			public TestConnectedClass()
			{
				// Registers the responder that answers peers' "11" probes.
				UdpClient.AddProcFunc("11", OnProcFunc_11_Sender);
			}
		}
		private static TestConnectedClass tcc = new TestConnectedClass();
		
		
		public static string ExternalIPStr
		{
			get { 
				return ExternalIP.ToString(); 
			}
		}
		#region 外网IP套接口


		public static System.Net.IPAddress ExternalIP = IPAddress.Parse("127.0.0.1");
		
		public static int ExternalPort = 0;

		/// <summary>
		/// Shared by both refresh methods: reset at start, set by the accepting reply handler,
		/// waited on for up to 10 s.
		/// </summary>
		private static ManualResetEvent mreSTUN = new ManualResetEvent(true);

		/// <summary>
		/// 当前查询外网地址的服务器
		/// </summary>
		private static IPEndPoint externalQueryServer = null;

		/// <summary>
		/// 当前STUN请求的交易ID
		/// </summary>
		private static byte[] stunTransactionId = new byte[16];

		
		/// <summary>
		/// 获取外网IP和端口
		/// </summary>
		/// <param name="StunServer"></param>
		/// <param name="Port"></param>
		public static void RefreshExternalIPAndPort_STUN(string StunServer, int Port)
		{
			mreSTUN.Reset();
			// Clearing the server first makes the handlers reject replies until the new target is
			// recorded. Both refresh methods share this state, so their calls must not overlap.
			externalQueryServer = null;
			
			byte[] sendData = new byte[2];
			UInt16 MessageType = 1;
			UInt16 MessageClass = 0;
			// Interleaves method and class bits into the STUN message type; method 1 with class 0
			// gives 0x0001, written as 00 01.
			UInt16 stunMessageType = (UInt16)(((MessageType & 0x0080) << 2)|((MessageType & 0x0070) << 1)|(MessageType & 0x000F)|((MessageClass & 0x0002) << 7)|((MessageClass & 0x0001)<<4));	//消息类型
			sendData[0] = Convert.ToByte((stunMessageType & 0xff00)>>8);	// 消息类型
			sendData[1] = Convert.ToByte(stunMessageType & 0xff);	// 消息类型


			const string Software = "test";
			// A type/length/value attribute: "test" gives length 00 04 and an 8-byte item.
			const UInt16 SoftwareType = 0x8022;
			int softwareLen = Software.Length;	
            byte[] itemData = new byte[4 + softwareLen];
			itemData[0] = Convert.ToByte((SoftwareType & 0xff00)>>8);
			itemData[1] = Convert.ToByte(SoftwareType & 0xff);
			itemData[2] = Convert.ToByte((softwareLen & 0xff00)>>8);
			itemData[3] = Convert.ToByte(softwareLen & 0xff);
			Buffer.BlockCopy(Encoding.Default.GetBytes(Software), 0, itemData, 4, softwareLen);
				
			// 20-byte header: type, attribute length, and 16 random bytes at offsets 4..19 that
			// the response must echo, followed by the attribute.
			byte[] package=new byte[20+itemData.Length];
			Buffer.BlockCopy(sendData, 0, package, 0, 2);
			package[2] = Convert.ToByte((itemData.Length & 0xff00)>>8);
			package[3] = Convert.ToByte(itemData.Length & 0xff);
			//交易ID随机生成
			byte[] transactionId = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(transactionId);
			}
			Buffer.BlockCopy(transactionId, 0, package, 4, 16);
			Buffer.BlockCopy(itemData, 0, package, 20, itemData.Length);

			UDPData ud = new UDPData();
			ud.PkgData = new PackageData();
			ud.PkgData.Command = null;
			ud.PkgData.Data = package;
			System.Net.IPAddress[] ip = Dns.GetHostAddresses(StunServer);	
			ud.PkgData.IPRemote = new IPEndPoint(((ip==null || ip.Length==0)?System.Net.IPAddress.Parse("127.0.0.1"):ip[0]), Port);
			stunTransactionId = transactionId;
			externalQueryServer = ud.PkgData.IPRemote;
			// The local port and address are set first and are what remains if no valid reply
			// arrives.
			ExternalPort = ListenPort;
			ExternalIP = NetHelper.GetIP(Dns.GetHostName(), false)[0];			
			// The unframed response arrives with a null Command, so it is delivered through
			// InvaildPackge. The handler is attached only during this call.
			InvaildPackge += new ProcFuncHandle(UdpClient_InvaildPackge_STUN);
			Send(ud);


			mreSTUN.WaitOne(10000, false);
			InvaildPackge -= new ProcFuncHandle(UdpClient_InvaildPackge_STUN);
			return;
		}


		private static PackageData UdpClient_InvaildPackge_STUN(Object sender, PackageData data)
		{
			// Ignores any packet under 51 bytes, from another endpoint, or whose bytes 4..19
			// differ from the saved transaction id.
			if(data==null || data.Data==null || data.Data.Length<51)
				return null;

			IPEndPoint server = externalQueryServer;
			if(server==null || !server.Equals(data.IPRemote))
				return null;

			byte[] transactionId = stunTransactionId;
			for(int i=0; i<transactionId.Length; i++)
			{
				if(data.Data[4+i] != transactionId[i])
					return null;
			}

			// Reads the port and IPv4 address at fixed offsets 46 and 48. Example: bytes C3 50
			// give 50000; the ushort cast keeps ports above 32767 positive despite the signed
			// ToInt16.
			ExternalPort = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data.Data, 46));
			byte[] ad = new byte[4];
			Buffer.BlockCopy(data.Data, 48, ad, 0, 4);
			ExternalIP = new IPAddress(ad);
			mreSTUN.Set();
			return null;
		}


		/// <summary>
		/// 获取外网IP和端口
		/// </summary>
		/// <param name="Server"></param>
		/// <param name="Port"></param>
		public static void RefreshExternalIPAndPort(string Server, int Port)
		{
			mreSTUN.Reset();
			externalQueryServer = null;
			// The handler is registered before the request is sent, so an early reply is not
			// missed.
			AddProcFunc("21", OnProcFunc_21);
			ExternalPort = ListenPort;
			ExternalIP = NetHelper.GetIP(Dns.GetHostName(), false)[0];			
			try
			{
				UDPData ud = new UDPData();
				ud.PkgData = new PackageData();
				ud.PkgData.Command = "21";
				ud.PkgData.Data = new byte[0];
				System.Net.IPAddress[] ip = Dns.GetHostAddresses(Server);			
				ud.PkgData.IPRemote = new IPEndPoint(((ip==null || ip.Length==0)?System.Net.IPAddress.Parse("127.0.0.1"):ip[0]), Port);
				externalQueryServer = ud.PkgData.IPRemote;
				Send(ud);
			}
			catch(Exception e)
			{
				// Failures here are logged, and the caller still waits the full timeout with the
				// local fallback values.
				new LogWrite("Debug", "AppErr", e.Message, e.StackTrace);
			}
			

			mreSTUN.WaitOne(10000, false);
			DelProcFunc("21", OnProcFunc_21);
		}

		
		private static PackageData OnProcFunc_21(Object sender, PackageData data)
		{
			if(data==null || data.Data==null)
				return null; 

			IPEndPoint server = externalQueryServer;
			if(server==null || !server.Equals(data.IPRemote))
				return null;
			
			// The reply text is "address|port". Fewer than two fields are rejected, and a parse
			// failure throws into ProcessData's catch, leaving the wait to time out.
			string[] dataString = Encoding.Default.GetString(data.Data).Split('|');
			if(dataString.Length<2)
				return null;
			
			ExternalPort = Convert.ToUInt16(dataString[1]);
			ExternalIP = System.Net.IPAddress.Parse(dataString[0]);
			mreSTUN.Set();

			return null;
		}	
		#endregion



		#region 是否可用
		private static PackageData OnProcFunc_11_Sender(object sender, PackageData data)
		{
			string tmpData = Encoding.Default.GetString(data.Data);
			if(tmpData==null || tmpData.Length==0)
				return null;
			
			// Payloads not starting with '0', such as answers to this client's own probes, are
			// ignored.
			if(tmpData[0]!='0')
				return null;

			// "0|x" becomes "1|x" in the same object, which ProcessData sends back to the prober
			// under command "11".
			data.Data = Encoding.Default.GetBytes(String.Format("1|{0}", tmpData.Substring(2)));
			return data;
		}
		
		private static bool isUdpClientConnected = false;

		private static ManualResetEvent mreTestUdpClientConnected = new ManualResetEvent(true);
		/// <summary>
		/// The probe is "0|000000", and the expected answer is "1|000000".
		/// </summary>
		private static string TestConnectedData = "000000";
		
		
		/// <summary>
		/// 测试是否可用
		/// </summary>
		/// <returns></returns>
		public static bool TestUdpClientConnected(string host, int port)
		{
			isUdpClientConnected = false;
			mreTestUdpClientConnected.Reset();
		
			UDPData ud = new UDPData();
			ud.PkgData = new PackageData();
			// Only the first address is used; an empty lookup throws here, before any handler is
			// registered.
			ud.PkgData.IPRemote = new IPEndPoint(System.Net.Dns.GetHostAddresses(host)[0], port);
			ud.PkgData.Command = "11";
			ud.PkgData.Data = Encoding.Default.GetBytes(String.Format("0|{0}", TestConnectedData));
			AddProcFunc("11", OnProcFunc_11_Receiver);
			UdpClient.Send(ud);			
							
			// Returns false unless a matching answer arrives within 1 s.
			mreTestUdpClientConnected.WaitOne(1000, false);
			DelProcFunc("11", OnProcFunc_11_Receiver);
			return isUdpClientConnected;
		}

		private static PackageData OnProcFunc_11_Receiver(object sender, PackageData data)
		{
			// Matches only the exact expected text; the sender's address is not checked.
			if(!String.Format("1|{0}", TestConnectedData).Equals(Encoding.Default.GetString(data.Data)))
				return null;

			isUdpClientConnected = true;
			mreTestUdpClientConnected.Set();
			return null;
		}

		#endregion

	}
}
