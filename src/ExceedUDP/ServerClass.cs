/*
 * Runs the UDP side of the receiver: a background thread binds a socket, reads datagrams of up to
 * 1024 bytes and parses each into a CommandEntry. Frames from unknown addresses are accepted only
 * as login requests, which add a ClientEntry and answer ACCEPT; frames from known clients go to
 * that client's ProcessMessage. Replies go out through SendCommand on the same socket, and only
 * while bListenning is set. A 500 ms timer drops timed-out clients and pings the rest every few
 * seconds while listening.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExceedUDP
{
	public delegate void ActionDisplayHandler(string msg);

	public class ServerClass
	{
		public ClientList m_ClientList;
		public string m_IP;
		public int m_Port;

		private System.Threading.Timer m_Timer;
		private DateTime m_NextPing;
		private DateTime m_NextCleanTimeout;
		/// <summary>
		/// Set by the receive thread once the socket is bound, so it may still be false just after
		/// StartListen returns; cleared by StopListen to end the loop.
		/// </summary>
		public bool bListenning;
		private System.Threading.Thread m_thread;
		private Socket m_Socket;

		public event ActionDisplayHandler OnActionDisplay;

		public void ActionDisplay(string msg)
		{
			if(OnActionDisplay != null)
				OnActionDisplay("Server: " + msg);
		}

		public Receiver m_Receiver;

		public ServerClass(string IP,int Port,Receiver rcer)
		{
			m_IP = IP;
			m_Port = Port;
			m_ClientList = new ClientList(this);
			m_NextPing = System.DateTime.Now.AddMilliseconds(Consts.T_PINGDELAY);
			m_NextCleanTimeout = System.DateTime.Now.AddMilliseconds(Consts.T_CLEANDELAY);
			m_Timer = new System.Threading.Timer(new System.Threading.TimerCallback(this.TimedMethod),null,500,500);
			bListenning = false;
			m_Receiver = rcer;
		}

		public ServerClass(Receiver rcer)
		{
			m_ClientList = new ClientList(this);
			m_NextPing = System.DateTime.Now.AddMilliseconds(Consts.T_PINGDELAY);
			m_NextCleanTimeout = System.DateTime.Now.AddMilliseconds(Consts.T_CLEANDELAY);
			m_Timer = new System.Threading.Timer(new System.Threading.TimerCallback(this.TimedMethod),null,500,500);
			bListenning = false;
			m_Receiver = rcer;
		}

		public void StartListen(string IP,int Port)
		{
			m_IP = IP;
			m_Port = Port;
			StartListen();
		}

		/// <summary>
		/// Returns at once if already listening; the socket is created and bound on the new thread,
		/// so bind errors arrive later through ErrorOccur rather than here.
		/// </summary>
		public void StartListen()
		{
			if(bListenning)
				return;
			try
			{
				m_thread = new Thread(new ThreadStart(ReceiveLoop));
				m_thread.Start();
				ActionDisplay("Server listenning started.");
			}
			catch (Exception ex)
			{
				ActionDisplay("Got a ex when starting listen." + ex.Message);
				ETEventArgs ete = new ETEventArgs(ex.Message);
				m_Receiver.ErrorOccur(ete);
			}
		}

		public void StopListen()
		{
			try
			{
				if(!bListenning)
					return;
				// Clients are sent SERVERCLOSE before bListenning is cleared, since SendCommand
				// sends nothing once it is false.
				if(m_ClientList.Size() > 0)
					m_ClientList.RemoveAll();
				bListenning = false;
				m_thread = null;
				if(m_Socket != null)
				{
					try
					{
						// Shutdown may throw on a connectionless socket; the error is ignored so
						// Close still runs, and closing makes the blocked ReceiveFrom fail so the
						// loop sees bListenning false and exits.
						m_Socket.Shutdown(SocketShutdown.Both);
					}
					catch(SocketException)
					{
					}
					m_Socket.Close();
				}
			}
			catch (Exception ex)
			{
				ETEventArgs ete = new ETEventArgs(ex.Message);
				m_Receiver.ErrorOccur(ete);
			}
		}

		private void ReceiveLoop()
		{
			// With no address given, the socket binds to all local interfaces.
			if(m_IP == null)
				m_IP = IPAddress.Any.ToString();
			try
			{
				IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(m_IP),m_Port);
				
				m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				m_Socket.Bind(ipep);
				bListenning = true;
				while(bListenning)
				{
					try
					{
						IPEndPoint sender = new IPEndPoint(IPAddress.Any,0);
						EndPoint tmpRemote = sender;

						Byte[] receiveBuffer = new Byte[Consts.MAXBUFFERLEN];
						Int32 receiveLength = m_Socket.ReceiveFrom(receiveBuffer,ref tmpRemote);

						// Datagrams that cannot be parsed are dropped without reply.
						CommandEntry p = Util.GetCommandEntry(receiveBuffer,0,receiveLength);
						if(p == null)
							continue;
						sender = (IPEndPoint)tmpRemote;
						ClientEntry Cl = null;
						if((Cl = m_ClientList.GetClientByIPPort(sender.Address.ToString(),sender.Port)) == null)
						{
							ActionDisplay("Got a connectionless packet.");
							ProcessConnectionlesscmd(p,sender.Address.ToString(),sender.Port);
						}
						else
						{
							ActionDisplay("Got a connection packet");
							Cl.ProcessMessage(p);
						}
					}
					catch (SocketException s)
					{
						ActionDisplay("Got a sex . :" + s.Message);
						// Connection-reset and interrupted errors, and any error after stopping,
						// are only logged, not raised; the loop keeps reading unless listening has
						// ended.
						if(bListenning && s.ErrorCode != (int)SocketError.ConnectionReset && s.ErrorCode != (int)SocketError.Interrupted)
						{
							ETEventArgs ets = new ETEventArgs(s.Message);
							m_Receiver.ErrorOccur(ets);
						}
						// socket error
						if(!bListenning)
							return;
					}
					catch (Exception ex)
					{
						ActionDisplay("Got a ex : " + ex.Message);
						ETEventArgs ete = new ETEventArgs(ex.Message);
						m_Receiver.ErrorOccur(ete);
					}
				}
			}
			catch (Exception)
			{
				m_Receiver.ErrorOccur(new ETEventArgs("Receiver got a error"));
			}
			// Runs StopListen, which tells the clients and closes the socket, if the loop ended
			// while still marked as listening.
			if(bListenning)
				StopListen();
		}

		public void SendCommand(Command cmd,string rmtIP,int rmtPort)
		{
			ActionDisplay("Sending a cmd.");
			// No reply is sent while not listening, because the socket may be absent or closed.
			if(!bListenning)
				return;
			try
			{
				Byte[] data = Util.GetBytes(cmd);
				if(data == null)
				{
					ActionDisplay("Got a null byte array from the cmd!");
					return;
				}
				IPEndPoint remote = new IPEndPoint(IPAddress.Parse(rmtIP),rmtPort);
				ActionDisplay("trying to send the cmd.");
				m_Socket.SendTo(data,remote);
				ActionDisplay("cmd sent just now to :" + remote.ToString());
			}
			catch (Exception ex)
			{
				ActionDisplay("Got a ex when sending "+ ex.Message);
				ETEventArgs ets = new ETEventArgs(ex.Message);
				m_Receiver.ErrorOccur(ets);
			}
		}

		public void ProcessConnectionlesscmd(CommandEntry cmd,string IP,int Port)
		{
			// Only flag 3 (log in) is accepted from an unknown address; anything else is ignored
			// without reply.
			if(cmd.flag != 3)
			{
				ActionDisplay("Got a connectionless cmd but it is not flaged 3.");
				return;
			}
			ActionDisplay("Got a log in request. " + IP + " " + Port.ToString());
			m_ClientList.AddClient(IP,Port);
			SendCommand(new Command(Consts.CMD_ACCEPT,0),IP,Port);
		}

		private void TimedMethod(Object o)
		{
			ActionDisplay("Entered the timed method.");
			if(!bListenning)
				return;
			// Each task runs only once its own deadline has passed and then schedules the next one
			// T_CLEANDELAY or T_PINGDELAY later, so on a 500 ms tick both happen roughly every 3
			// to 3.5 s.
			if(m_NextCleanTimeout < System.DateTime.Now)
			{
				m_ClientList.CleanTimeouts();
				ActionDisplay("Cleaning timeout clients completed.");
				m_NextCleanTimeout = System.DateTime.Now.AddMilliseconds(Consts.T_CLEANDELAY);
			}
			if(m_NextPing < System.DateTime.Now)
			{
				m_ClientList.Ping();
				ActionDisplay("Ping to every client completed.");
				m_NextPing = System.DateTime.Now.AddMilliseconds(Consts.T_PINGDELAY);
			}
		}
	}
}
