/*
 * Client-side front end that gathers the parts of one report and ships it to the server. The Add
 * methods fill a single DataClass kept between sends, so fields not set again are resent with
 * their last values; Send serializes it and hands the bytes to the ClientClass, whose Retry event
 * is passed on.
 */
using System;
using System.Net.Sockets;

namespace ExceedUDP
{
	public class Sender
	{
		private DataClass m_Data;
		private ClientClass m_Client;

		public bool Connected
		{
			get
			{
				return m_Client.bConnected;
			}
		}

		public bool Started
		{
			get
			{
				return m_Client.bListenning;
			}
		}

		/// <summary>
		/// ConnectToServer logs in through the ClientClass created here, and Send goes out through
		/// it as well.
		/// </summary>
		public Sender(string ServerIP,int ServerPort,string LocalIP,int LocalPort)
		{
			m_Client = new ClientClass(ServerIP,ServerPort,LocalIP,LocalPort,this);
			m_Client.Retry += new ClientClass.RetryHandler(m_Client_Retry);
			m_Data = new DataClass();
		}

		public delegate void RetryHandler();

		public event ExceedErrorHandler OnErrorOccur;
		public event RetryHandler Retry;
		public void ErrorOccur(ETEventArgs ete)
		{
			if(OnErrorOccur != null)
				OnErrorOccur(ete);
		}

		private void m_Client_Retry()
		{
			if(Retry != null)
				Retry();
		}
		public void StartListen()
		{
			m_Client.StartListen();
		}
		public void ConnectToServer()
		{
			m_Client.Login();
		}
		public void Stop()
		{
			m_Client.StopListen();
		}
		/// <summary>
		/// Stores the caller's arrays, not copies, so later changes to them show up in the next
		/// Send.
		/// </summary>
		public void AddProtocol(String[] ProtocolName, long[] ProtocolBytes)
		{
			m_Data.ProtocolBytes = ProtocolBytes;
			m_Data.ProtocolName = ProtocolName;
		}

		public void AddFileType(String[] FileTypeName, long[] FileTypeBytes)
		{
			m_Data.FileTypeBytes = FileTypeBytes;
			m_Data.FileTypeName = FileTypeName;
		}
		
		public void AddIPList(String[] NewIPList,long[] IPConnectTime,Byte[] value)
		{
			m_Data.NewIPList = NewIPList;
			m_Data.IPConnectTime = IPConnectTime;
			m_Data.Value = value;
		}

		/// <summary>
		/// The five arrays are parallel per session; Receiver reads at least three protocol names
		/// and weights for each.
		/// </summary>
		public void AddUncertain(String[] IP, UInt16[] Port, String[][] Protocol, double[][] weight, long[] UCTProtocolBytes)
		{
			m_Data.UCTPortList = Port;
			m_Data.UCTProtocolList = Protocol;
			m_Data.UCTrmtIPList = IP;
			m_Data.UCTWightList = weight;
			m_Data.UCTProtocolBytes = UCTProtocolBytes;
		}
		
		/// <summary>
		/// Nothing is sent when serialization fails.
		/// </summary>
		public void Send()
		{
			Byte[] data = Util.GetBytes(m_Data);
			if(data == null)
				return;
			m_Client.SendData(data,0,data.Length);
		}
	}
}
