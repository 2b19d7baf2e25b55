using System; //DateTime API
using System.IO;  //MemoryStream API
using System.Collections; //Queue,BitArray,ArrayList API
using System.Net;  //Ip,Socket, EndPoint, IPEndPoint API
using System.Net.Sockets; //Socket API 
using System.Threading; //Thread, Timer

namespace ExceedUDP
{
	/// <summary>
	/// 发送命令表
	/// </summary>
	public class CmdList:Queue
	{
		private ClientClass m_Core;

		public CmdList (ClientClass cc)
		{
			m_Core = cc;
		}
        //得到队列的大小
		public int Size()
		{
			lock (this.SyncRoot)
			{
				return this.Count;
			}
		}
		//得到队列的顶部
		public CommandEntry Top() 
		{
			lock (this.SyncRoot)
			{
				// Returns null when empty, because Peek would throw.
				if(this.Count == 0) return null;
				else return this.Peek() as CommandEntry;
			}
		}
		//加入一个新的表项
		public void AddCommand(CommandEntry cmd)
		{
			lock (this.SyncRoot)
			{
				this.Enqueue(cmd);
			}
		}
		//pop出来pop顶部的一个表项
		public void Pop()
		{
			lock (this.SyncRoot)
			{
				// Popping an empty queue does nothing, because Dequeue would throw.
				if (this.Count == 0) return;
				
				//删掉队首
				this.Dequeue();
			}

		}
		//发送队首
		public void Resend()
		{
			// The lock stays held during SendCommand, so the head cannot be popped or cleared
			// mid-send. Only the head entry is ever resent.
			lock (this.SyncRoot)
			{
				if (this.Count == 0) return;
				//发送队首
				m_Core.SendCommand(this.Peek() as CommandEntry);
			}
		}
		//清除所有缓存表
		public void RemoveAll()
		{
			lock(this.SyncRoot)
			{
				if(this.Count == 0) return;
				this.Clear();
			}
		}
	}
}
