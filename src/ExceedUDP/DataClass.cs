/*
 * Serializable report that a sender fills in and the receiver deserializes. The UCT arrays run in
 * parallel per session: remote IP, port, candidate protocol names with their weights, and the
 * session's byte count.
 */
using System;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace ExceedUDP
{
	[Serializable]
	public class DataClass
	{
		public string[] ProtocolName;
		public long[] ProtocolBytes;
		public string[] FileTypeName;
		public long[] FileTypeBytes;
		public long[] IPConnectTime;
		public string[] NewIPList;
		public string[] UCTrmtIPList;
		public ushort[] UCTPortList;
		public string[][] UCTProtocolList;
		public double[][] UCTWightList;
		public long[] UCTProtocolBytes;
		public byte[] Value;
	}
}
