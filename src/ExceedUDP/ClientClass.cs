/*
 * Implements a UDP client that binds a local socket on a background thread and talks to a single
 * server address. Outgoing entries wait in a shared queue, and only the head of the queue is on
 * the wire at any time. A 500 ms timer resends the head until a matching ack pops it. The same
 * timer treats a server that stops pinging as gone: it disconnects and raises Retry. Login queues
 * a flag 3 entry, and the connection counts as open once CMD_ACCEPT arrives.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace ExceedUDP
{
	public class ClientClass
	{		
		/// <summary>
		/// 服务器的IP地址
		/// </summary>
		public string ServerIP;
		public int ServerPort;
		/// <summary>
		/// 本地的设置
		/// </summary>
		public string LocalIP;
		public int LocalPort;
		private Thread m_thread;
		private Socket m_Socket = null; //监听的Socket
		public bool bListenning = false;
		public bool bConnected = false;
		private IPEndPoint ServerIPE;
		private CmdList m_SendCache;
		/// <summary>
		/// Deadline for the next server ping. CMD_PING pushes it forward, and TimedMethod acts once
		/// it has passed.
		/// </summary>
		private DateTime m_Timeout;
		/// <summary>
		/// Earliest time TimedMethod may resend the head of the queue.
		/// </summary>
		private DateTime m_NextResend;
		private Timer m_Timer;
		private Sender m_Sender;

		public delegate void RetryHandler();

		public event RetryHandler Retry;
		public event ActionDisplayHandler OnActionDisplay;

		public void ActionDisplay(string msg)
		{
			if(OnActionDisplay != null)
				OnActionDisplay("Client: " + msg);
		}

		public ClientClass(string server_IP, int server_Port,  string IP, int Port,Sender sd)
		{		
			ServerIP = server_IP;
			ServerPort = server_Port;
			LocalIP = IP;
			LocalPort = Port;
			bListenning = false;
			bConnected = false;
			m_SendCache = new CmdList(this);
			m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_SERVERTIMEOUT);
			// Ticks every 500 ms, starting 500 ms after construction, so timeouts and resends are
			// only checked at that granularity.
			m_Timer = new Timer(new TimerCallback(TimedMethod), null, 500, 500);
			m_NextResend = DateTime.Now.AddMilliseconds(Consts.T_RESENDDELAY);
			m_Sender = sd;
		}

		public ClientClass(Sender sd)
		{
			bListenning = false;
			bConnected = false;
			if(ServerIP != null)
				ServerIPE = new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort);
			m_SendCache = new CmdList(this);
			m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_SERVERTIMEOUT);
			m_Timer = new Timer(new TimerCallback(TimedMethod), null, 500, 500);
			m_NextResend = DateTime.Now.AddMilliseconds(Consts.T_RESENDDELAY);
			m_Sender = sd;
		}

		public void StartListen()
		{
			if(bListenning) return;
			try
			{
				m_thread = new Thread(new ThreadStart(ReceiveLoop));
				m_thread.Start();
				ActionDisplay("listenning started.");
			}
			catch(Exception e)
			{
				ActionDisplay("Got a ex in StartListen : " + e.Message);
				ETEventArgs et = new ETEventArgs(e.Message);
				m_Sender.ErrorOccur(et);
			}
		}

		public void StopListen()
		{
			try
			{
				if(!bListenning) return;
				// Runs while bListenning is still true, because SendCommand returns early
				// otherwise and the close message would not go out.
				Disconnect(true);
				bListenning = false;
				if(m_Socket == null) return;
				try
				{
					// A socket that was never connected may throw here; that is ignored so Close
					// still runs.
					m_Socket.Shutdown(SocketShutdown.Both);
				}
				catch(SocketException)
				{
				}
				m_Socket.Close();
				ActionDisplay("Listenning stopped.");
			}
			catch(Exception e)
			{
				ActionDisplay("Got a ex in stoplisten : " + e.Message);
				ETEventArgs et = new ETEventArgs(e.Message);
				m_Sender.ErrorOccur(et);
			}
		}

		/// <summary>
		/// 发送数据的主体函数，功能：分包，组织数据包
		/// </summary>
		public void SendData(byte[] Data, int index, int length)
		{
			if(Data ==null) return;
			if(!bConnected) return;
			if(!bListenning) return;
			if(length <=0) return;
			ActionDisplay("Sending a message to server : " + ServerIP + ":" + ServerPort.ToString());
			byte [] cmd = new byte[length];
			Array.Copy(Data,index,cmd,0,length);
			// When the queue is empty, the entry is sent at once. Otherwise it waits until earlier
			// entries are acked and popped, and then goes out on a later resend tick.
			if(Data.Length <= Consts.MAXDATALENGTH)
			{
				CommandEntry entry = new CommandEntry(0, cmd, 0, false);
				m_SendCache.AddCommand(entry);
				if(m_SendCache.Size() == 1)
					SendCommand(entry);
				return;
			}

			// Example: with a limit of 100, a 250-byte message becomes pieces 0 and 1 of 100 bytes
			// each with flag 1, then piece 2 of 50 bytes with flag 2.
			int pos = 0;
			int pieceNum = 0;
			while(cmd.Length - pos > Consts.MAXDATALENGTH)
			{
				byte[] piece = new byte[Consts.MAXDATALENGTH];
				Array.Copy(cmd, pos, piece, 0, Consts.MAXDATALENGTH);
				pos += Consts.MAXDATALENGTH;
				CommandEntry entry = new CommandEntry(pieceNum, piece, 1, false);
				pieceNum++;
				// Only the first entry added to an empty queue is sent directly; later pieces are
				// resent one at a time from the head.
				if(m_SendCache.Size() == 0)
				{
					m_SendCache.AddCommand(entry);
					SendCommand(entry);
				}
				else
					m_SendCache.AddCommand(entry);
			}
			byte[] last = new byte[cmd.Length - pos];
			Array.Copy(cmd, pos, last, 0, last.Length);
			CommandEntry lastEntry = new CommandEntry(pieceNum, last, 2, false);
			if(m_SendCache.Size() == 0)
			{
				m_SendCache.AddCommand(lastEntry);
				SendCommand(lastEntry);
			}
			else
				m_SendCache.AddCommand(lastEntry);
		}

		public void SendCommand(CommandEntry cmd)
		{
			if(!bListenning) return;
			try
			{
				byte[] data = Util.GetBytes(cmd);
				// The endpoint is rebuilt from ServerIP on every send, so changing ServerIP or
				// ServerPort affects the next packet.
				IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort);
				int sent = m_Socket.SendTo(data, ep);
				ActionDisplay(sent.ToString() + " bytes was sent.");
			}
			catch(Exception e)
			{
				ETEventArgs et = new ETEventArgs(e.Message);
				m_Sender.ErrorOccur(et);
			}
		}

		private void ReceiveLoop()
		{
			try
			{
				IPEndPoint local = new IPEndPoint(IPAddress.Parse(LocalIP), LocalPort);
				m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				m_Socket.Bind(local);
				bListenning = true;
				while(bListenning)
				{
					try
					{
						IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
						EndPoint remote = sender;
						byte[] buffer = new byte[Consts.MAXBUFFERLEN];
						int len = m_Socket.ReceiveFrom(buffer, ref remote);
						ActionDisplay("Got a message .");
						Command cmd = Util.GetCommand(buffer, 0, len);
						if(cmd == null) continue;
						sender = (IPEndPoint)remote;
						// Packets from any other address or port are dropped, as are packets that
						// Util.GetCommand cannot parse.
						if(sender.Address.ToString() != ServerIP || sender.Port != ServerPort) continue;
						ProcessCommand(cmd);
					}
					catch(SocketException se)
					{
						ActionDisplay("Got a ex : " + se.Message);
						// Connection-reset and interrupted errors are not reported. Once
						// StopListen clears bListenning, the resulting exception from the closed
						// socket ends the thread.
						if(bListenning && (se.ErrorCode!=(int)SocketError.ConnectionReset)&&(se.ErrorCode!=(int)SocketError.Interrupted))
						{
							ETEventArgs et = new ETEventArgs(se.Message);
							m_Sender.ErrorOccur(et);
						}					
						if(!bListenning)
							return;							
					}
					catch (Exception e)
					{
						ActionDisplay("Got a ex : " + e.Message);
						ETEventArgs et = new ETEventArgs(e.Message);
						m_Sender.ErrorOccur(et);
					}				
				}
			}
			catch(Exception)
			{
				m_Sender.ErrorOccur(new ETEventArgs("Got a exception in Sender."));
			}
			// If the thread ends through an unexpected exception while still marked as listening,
			// it tears down the socket itself.
			if(bListenning)
				StopListen();
		}

		private void TimedMethod(object o)
		{
			if(!bListenning) return;
			// A timeout takes priority over resending. m_Timeout is reset before Retry, so Retry
			// fires at most once per timeout period.
			if(m_Timeout < DateTime.Now)
			{
				m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_SERVERTIMEOUT);
				Disconnect(false);
				if(Retry != null)
					Retry();
			}
			else if(m_NextResend < DateTime.Now)
			{
				ActionDisplay("Resending message.");
				m_SendCache.Resend();
				m_NextResend = DateTime.Now.AddMilliseconds(Consts.T_RESENDDELAY);
			}
		}

		public void Login()
		{
			if(bConnected) return;
			ActionDisplay("Sending login data to server.");
			CommandEntry entry = new CommandEntry(0, null, 3, false);
			if(m_SendCache.Size() == 0)
			{
				m_SendCache.AddCommand(entry);
				SendCommand(entry);
			}
			else
				m_SendCache.AddCommand(entry);
			ActionDisplay("Send login data completed.waitting for ack");
		}

		public void Disconnect(bool bSendMessage)
		{
			if(!bConnected) return;
			bConnected = false;
			// The queue is cleared before the close entry is sent. That entry is sent directly and
			// never queued, so it is not resent.
			m_SendCache.RemoveAll();
			if(bSendMessage)
			{
				SendCommand(new CommandEntry(0, null, 0, true));
			}
		}

		private void ProcessCommand(Command cmd)
		{
			if(!bConnected)
			{
				ActionDisplay("Got a ack packet, if it is login ack?");
				if(cmd.CommandCode == Consts.CMD_ACCEPT)
				{
					// All leading login entries are dropped, including duplicates queued by
					// repeated Login calls.
					while(m_SendCache.Size() > 0 && m_SendCache.Top().flag == 3)
						m_SendCache.Pop();
					bConnected = true;
				}
			}
			else if(cmd.CommandCode == Consts.CMD_PING)
			{
				m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_SERVERTIMEOUT);
			}
			else if(cmd.CommandCode == Consts.CMD_SERVERCLOSE)
			{
				Disconnect(false);
			}
			else
			{
				CommandEntry top = m_SendCache.Top();
				if(top == null) return;
				if(cmd.CommandCode == Consts.CMD_PIECEACK)
				{
					// A piece ack pops the head only if its number matches the head's piece
					// number, so stale acks for earlier pieces are ignored.
					if(cmd.Number == top.PieceNum && (top.flag == 1 || top.flag == 2))
						m_SendCache.Pop();
				}
				else if(cmd.CommandCode == Consts.CMD_SINGLEACK)
				{
					// A single ack carries no number check; it pops any flag 0 head.
					if(top.flag == 0)
						m_SendCache.Pop();
				}
			}
		}
	}
}
