/*
 * Tracks the UDP peers that have logged in to the server and turns their datagrams into complete
 * messages. ClientList holds one ClientEntry per address and port; the receive loop looks a sender
 * up there and hands each parsed CommandEntry to ProcessMessage. Single frames are passed on at
 * once, while pieced frames are acknowledged one at a time and buffered in a CommandList until the
 * end piece arrives, then joined and passed to the Receiver. Each message pushes the client's
 * deadline forward, and the server timer pings all clients and drops those whose deadline has
 * passed.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace ExceedUDP
{
	public class CommandList:CollectionBase
	{
		/// <summary>
		/// Running total of DataPiece bytes held, so Assemble can size its buffer exactly; it is
		/// kept in step with the list under the same lock.
		/// </summary>
		private int length;
		public CommandList()
		{
			length = 0;
		}
		public void AddCommand(CommandEntry cmd)
		{
			lock(List.SyncRoot)
			{
				length += cmd.DataPiece.Length;
				List.Add(cmd);
			}
		}
		/// <summary>
		/// Returns the piece number of the last stored entry, or -1 when empty, so the next
		/// expected piece is this value plus one (0 for a new message).
		/// </summary>
		public int TopPieceNum()
		{
			lock(List.SyncRoot)
			{
				if(List.Count == 0)
					return -1;
				return ((CommandEntry)List[List.Count - 1]).PieceNum;
			}
		}
		/// <summary>
		/// Concatenates all stored pieces in arrival order into one buffer and then empties the
		/// list, so the next pieced message starts again from piece 0. Example: pieces of 1014,
		/// 1014 and 300 bytes give a 2328-byte buffer.
		/// </summary>
		public void Assemble(out byte[] Buffer)
		{
			lock(List.SyncRoot)
			{
				int Start = 0;
				Buffer = new byte[length];
				for(int i = 0;i < List.Count;i ++)
				{
					((CommandEntry)List[i]).DataPiece.CopyTo(Buffer,Start);
					Start += ((CommandEntry)List[i]).DataPiece.Length;
				}
				length = 0;
				List.Clear();
			}
		}
	}
	public class ClientEntry
	{
		private ServerClass m_Server;
		private CommandList cmdList;
		public string m_IP;
		public int m_Port;
		/// <summary>
		/// Deadline after which CleanTimeouts drops this client; set to now plus T_CLIENTTIMEOUT
		/// (60 s) here and again on every message.
		/// </summary>
		public DateTime m_Timeout;
		private ClientList m_ClientList;
		public ClientEntry(ServerClass sc,ClientList CL,string IP,int Port)
		{
			m_Server = sc;
			m_ClientList = CL;
			cmdList = new CommandList();
			m_IP = IP;
			m_Port = Port;
			m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_CLIENTTIMEOUT);
		}

		public void Ping()
		{
			m_Server.SendCommand(new Command(Consts.CMD_PING,0),m_IP,m_Port);
		}

		public void Disconnect()
		{
			m_Server.SendCommand(new Command(Consts.CMD_SERVERCLOSE,0),m_IP,m_Port);
		}

		public void ProcessMessage(CommandEntry cmd)
		{
			m_Timeout = DateTime.Now.AddMilliseconds(Consts.T_CLIENTTIMEOUT);
			// A logout removes the entry at once and sends no reply.
			if(cmd.logout)
			{
				m_Server.ActionDisplay("Client:" + m_IP + m_Port.ToString() + " disconnected from us.");
				m_ClientList.Remove(this);
			}
			else if(cmd.flag == 0)//single command frame
			{
				if(cmd.DataPiece != null)
					ProcessCommand(cmd.DataPiece);
				m_Server.SendCommand(new Command(Consts.CMD_SINGLEACK,0),m_IP,m_Port);
			}
			else if(cmd.flag == 1)//common framement.
			{
				m_Server.ActionDisplay("Got a pieced cmd,the piece number is : " + cmd.PieceNum.ToString());
				// Stop-and-wait check: a repeat of the last stored piece is only acked again, the
				// next piece is acked and stored, anything else is dropped without reply. Example:
				// with pieces 0 to 2 stored, piece 2 is re-acked, piece 3 is stored, piece 5 is
				// ignored.
				if(cmd.PieceNum == cmdList.TopPieceNum())//we know it already received,ack first.
					m_Server.SendCommand(new Command(Consts.CMD_PIECEACK,cmdList.TopPieceNum()),m_IP,m_Port);
				else if(cmd.PieceNum == cmdList.TopPieceNum() + 1)//it is really what we want.
				{
					m_Server.SendCommand(new Command(Consts.CMD_PIECEACK,cmdList.TopPieceNum() + 1),m_IP,m_Port);
					cmdList.AddCommand(cmd);
				}
				else //we just drop it.
					return;
			}
			else if(cmd.flag == 2)//the end of framement.
			{
				m_Server.ActionDisplay("Got the end of a pieced cmd.");
				// An empty list means the previous message was already assembled and cleared, so a
				// repeated end piece is acked again without being processed.
				if(cmdList.TopPieceNum() == -1)
				{
					m_Server.ActionDisplay("Not we want,maybe not receive our ack of last end.");
					// we already received the end,send ack back.
					m_Server.SendCommand(new Command(Consts.CMD_PIECEACK,cmd.PieceNum),m_IP,m_Port);
				}
				// last checking...
				else if(cmdList.TopPieceNum() + 1 != cmd.PieceNum)
				{
					m_Server.ActionDisplay("Not we want,just return? pieceNum : " + cmd.PieceNum.ToString());
					m_Server.ActionDisplay("our toppiecenum is : " + cmdList.TopPieceNum().ToString());
					// not we want,just return;
					return;
				}
				else
				{
					m_Server.ActionDisplay("the end is just we want.");
					// Assemble also clears the list, which is what makes a later repeat of this
					// end piece reach the empty-list branch above.
					cmdList.AddCommand(cmd);
					// checking completed,we surely get the end,we assemble the command,and process it.
					byte[] data;
					cmdList.Assemble(out data);
					m_Server.ActionDisplay("cmd assembled.");
					if(data != null)
						ProcessCommand(data);
				}
			}
			else if(cmd.flag == 3)// this should not happen here. it should go to serverClass;
			{
				// A login frame from a client already in the list gets ACCEPT again without adding
				// a second entry.
				m_Server.SendCommand(new Command(Consts.CMD_ACCEPT,0),m_IP,m_Port);
			}
		}
		/// <summary>
		/// Forwards the whole message, with the client's IP, to the Receiver shared by the server.
		/// </summary>
		public void ProcessCommand(byte[] ReceivedData)
		{
			m_Server.m_Receiver.Process(ReceivedData,m_IP);
		}
	}

	public class ClientList:CollectionBase
	{
		private ServerClass m_Server;
		public ClientList(ServerClass sc)
		{
			m_Server = sc;
		}

		/// <summary>
		/// Linear search for an exact IP string and port match; null when none, which the receive
		/// loop treats as a sender that has not logged in.
		/// </summary>
		public ClientEntry GetClientByIPPort(string IP,int Port)
		{
			lock(List.SyncRoot)
			{
				for(int i = 0;i < List.Count;i++)
				{
					ClientEntry cl = (ClientEntry)List[i];
					if(cl.m_IP == IP && cl.m_Port == Port)
						return cl;
				}
			}
			return null;
		}
		public int Size()
		{
			lock(List.SyncRoot)
			{
				return List.Count;
			}
		}
		/// <summary>
		/// No duplicate check here; the server calls this only after GetClientByIPPort found no
		/// entry for the address.
		/// </summary>
		public void AddClient(string IP,int Port)
		{
			lock(List.SyncRoot)
			{
				List.Add(new ClientEntry(m_Server,this,IP,Port));
			}
		}

		public void Remove(ClientEntry client)
		{
			lock(List.SyncRoot)
			{
				List.Remove(client);
			}
		}

		/// <summary>
		/// Sends SERVERCLOSE to every client before clearing; the server must still be listening
		/// for these sends to go out.
		/// </summary>
		public void RemoveAll()
		{
			lock(List.SyncRoot)
			{
				for(int i = 0;i < List.Count;i ++)
					((ClientEntry)List[i]).Disconnect();
				List.Clear();
			}
		}

		public void Ping()
		{
			lock(List.SyncRoot)
			{
				for(int i = 0;i < List.Count;i ++)
					((ClientEntry)List[i]).Ping();
			}
		}
		/// <summary>
		/// Expired entries are gathered first and removed in a second pass, since removing while
		/// walking the list by index would skip entries. Dropped clients are sent nothing.
		/// </summary>
		public void CleanTimeouts()
		{
			ArrayList DropList = new ArrayList();
			lock(List.SyncRoot)
			{
				for(int i = 0;i < List.Count;i ++)
				{
					if(((ClientEntry)List[i]).m_Timeout < DateTime.Now)
					{
						DropList.Add(List[i]);
					}
				}
				for(int i = 0;i < DropList.Count;i ++)
					List.Remove(DropList[i]);
			}
		}
	}
}
