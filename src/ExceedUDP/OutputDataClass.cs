/*
 * Result that Receiver.Process passes to OnOutputData: the report's totals, with uncertain
 * sessions' bytes added to their chosen protocol, plus the sending host's IP.
 */
namespace ExceedUDP
{
	public class OutputDataClass
	{
		public string[] ProtocolName;
		public string[] FileTypeName;
		public string[] NewIPList;
		public long[] ProtocolBytes;
		public long[] FileTypeBytes;
		public long[] IPConnectTime;
		public ushort[] PortList;
		public byte[] Value;
		public string HostIP;
	}
}
