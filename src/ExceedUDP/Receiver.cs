/*
 * Receives reports through a UDP server and settles which protocol each uncertain session carries
 * by pooling the votes of all connected clients. Process deserializes a report, merges each
 * session's candidate protocols and weights into a shared table keyed by remote IP and port, adds
 * the session's bytes to the leading protocol's total and raises OnOutputData. Once a protocol's
 * pooled score passes SCORELIMITE times the client count it is fixed for that key. A 500 ms timer
 * removes entries whose time has passed.
 */
using System;
using System.Collections;
using System.Threading;

namespace ExceedUDP
{
	public delegate void OutputDataClassHandler(OutputDataClass output);

	public class Receiver
	{
		private ServerClass m_Server;
		/// <summary>
		/// Per-session tally of the best protocols and scores; after a merge the arrays hold up to
		/// six slots, of which only the first three are read again.
		/// </summary>
		private class MaxScore
		{
			public double[] Score;
			public string[] Protocol;
			/// <summary>
			/// Expiry time, set only at creation to T_SESSIONCHANGE ahead, so each entry lasts
			/// about 3 s from its first report whatever arrives later.
			/// </summary>
			public DateTime m_Time;
			public string ProtocolType;
			/// <summary>
			/// Once true, ProtocolType is used for the key without further voting.
			/// </summary>
			public bool Fixed;
			public MaxScore()
			{
				Score = new double[3];
				Protocol = new string[3];
				m_Time = DateTime.Now.AddMilliseconds(Consts.T_SESSIONCHANGE);
				Fixed = false;
			}
		}
		public event ExceedErrorHandler OnErrorOccur;
		public event OutputDataClassHandler OnOutputData;
		public void ErrorOccur(ETEventArgs ete)
		{
			if(OnErrorOccur != null)
				OnErrorOccur(ete);
		}
		private Hashtable SessionTable;
		private System.Threading.Timer m_Timer;

		public bool Started
		{
			get
			{
				return m_Server.bListenning;
			}
		}

		/// <summary>
		/// The timer starts here, before listening begins, and prunes the session table every 500
		/// ms.
		/// </summary>
		public Receiver(string IP, int Port)
		{
			m_Server = new ServerClass(this);
			m_Server.m_IP = IP;
			m_Server.m_Port = Port;
			SessionTable = new Hashtable();
			m_Timer = new System.Threading.Timer(new System.Threading.TimerCallback(this.TimedMethod),null,500,500);
		}

		public void StartListen()
		{
			m_Server.StartListen();
		}

		public void StopListen()
		{
			m_Server.StopListen();
		}

		public void Process(Byte[] data,string HostIP)
		{
			DataClass report = Util.GetDataClass(data);
			if(report == null)
				return;
			// Each session must supply at least three protocol names and weights at its index,
			// since an existing entry is merged by reading positions 0 to 2.
			for(int i = 0; i < report.UCTrmtIPList.Length;i ++)
			{
				string Key = report.UCTrmtIPList[i] + ":" + report.UCTPortList[i].ToString();
				string[] UCTProtocol = report.UCTProtocolList[i];
				double[] UCTWeight = report.UCTWightList[i];
				string PtclType;
				lock(SessionTable.SyncRoot)
				{
					if(SessionTable.Contains(Key))
					{
						MaxScore m = (MaxScore)SessionTable[Key];
						if(m.Fixed == true)
						{
							PtclType = m.ProtocolType;
						}
						else
						{
							// Six slots are enough: the three held entries plus at most three new
							// names from this report.
							double[] TmpMaxScore = new double[6];
							string[] TmpProtocolType = new string[6];
							TmpMaxScore[0] = m.Score[0];
							TmpMaxScore[1] = m.Score[1];
							TmpMaxScore[2] = m.Score[2];
							TmpProtocolType[0] = m.Protocol[0];
							TmpProtocolType[1] = m.Protocol[1];
							TmpProtocolType[2] = m.Protocol[2];
							int count = 3;
							// Count the sum of all protocol bytecounted
							for(int j = 0; j < 3; j ++)
							{
								int index = 0;
								for(;index < count;index ++)
								{
									if(UCTProtocol[j] == TmpProtocolType[index])
									{
										TmpMaxScore[index] += UCTWeight[j];
										break;
									}
								}
								// A name not already held is appended as a new slot with its
								// weight.
								if(index == count)
								{
									TmpProtocolType[count] = UCTProtocol[j];
									TmpMaxScore[count] = UCTWeight[j];
									count ++;
								}
							}
							// Bubble sort out the maxscore protocol type
							for(int j = 0; j < 3; j ++)
							{
								// Only the first three positions are ordered, each receiving the
								// largest remaining score. Example: held A 0.5, B 0.3, C 0.2 with
								// report B 0.6, D 0.3, A 0.1 merges to A 0.6, B 0.9, C 0.2, D 0.3
								// and sorts to B 0.9, A 0.6, D 0.3, C 0.2; with 2 clients the
								// limit is 0.8, so B is fixed.
								for(int n = j + 1; n < count; n ++)
								{
									if(TmpMaxScore[n] > TmpMaxScore[j])
									{
										double a = TmpMaxScore[j];
										TmpMaxScore[j] = TmpMaxScore[n];
										TmpMaxScore[n] = a;
										string b = TmpProtocolType[j];
										TmpProtocolType[j] = TmpProtocolType[n];
										TmpProtocolType[n] = b;
									}
								}
							}
							PtclType = TmpProtocolType[0];
							m.Protocol = TmpProtocolType;
							m.Score = TmpMaxScore;
							if(TmpMaxScore[0] > Consts.SCORELIMITE * m_Server.m_ClientList.Size())
							{
								m.ProtocolType = TmpProtocolType[0];
								m.Fixed = true;
							}
						}
					}
					else
					{
						// When the table holds more than MAXSESSIONTABLE keys a new session is
						// skipped entirely, including the byte count below.
						if(SessionTable.Count > Consts.MAXSESSIONTABLE)
							continue;
						MaxScore new_m = new MaxScore();
						new_m.Score = UCTWeight;
						new_m.Protocol = UCTProtocol;
						PtclType = UCTProtocol[0];
						// A first report can fix the protocol at once if its top weight already
						// passes the limit.
						if(UCTWeight[0] > Consts.SCORELIMITE * m_Server.m_ClientList.Size())
						{
							new_m.Fixed = true;
							new_m.ProtocolType = PtclType;
						}
						SessionTable.Add(Key,new_m);
					}
				}					
				int k;
				for(k = 0;k < report.ProtocolName.Length;k ++)
				{
					if(report.ProtocolName[k] == PtclType)
						break;
				}
				// Bytes are added to the chosen protocol only if the report lists that name;
				// otherwise they are not counted.
				if(k != report.ProtocolName.Length)
					report.ProtocolBytes[k] += report.UCTProtocolBytes[i];
			}
			// attend OutputEvents
			OutputDataClass Output = new OutputDataClass();
			Output.FileTypeBytes = report.FileTypeBytes;
			Output.FileTypeName = report.FileTypeName;
			Output.IPConnectTime = report.IPConnectTime;
			Output.Value = report.Value;
			Output.NewIPList = report.NewIPList;
			Output.PortList = report.UCTPortList;
			Output.ProtocolBytes = report.ProtocolBytes;
			Output.ProtocolName = report.ProtocolName;
			Output.HostIP = HostIP;
			if(OnOutputData != null)
				OnOutputData(Output);
		}

		/// <summary>
		/// Expired keys are collected first and removed afterwards, since a Hashtable cannot be
		/// changed while its keys are being enumerated.
		/// </summary>
		public void TimedMethod(Object o)
		{
			//ClearSessionTable.
			lock(SessionTable.SyncRoot)
			{
				if(SessionTable.Count == 0)
					return;
				ArrayList aList = new ArrayList();
				foreach(String str in SessionTable.Keys)
				{
					if(((MaxScore)SessionTable[str]).m_Time < DateTime.Now)
						aList.Add(str);
				}
				for(int i = 0;i < aList.Count;i ++)
					SessionTable.Remove(aList[i]);
			}
		}
	}
}
