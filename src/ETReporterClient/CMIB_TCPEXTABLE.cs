/*
 * Reads the system TCP connection table from the raw memory a native call fills, and turns each
 * row's network-order local address and port into a dotted IP string and a host-order port number.
 */
using System;
using System.Net;

namespace ETReporterClient
{
    /// <summary>
    /// 系统TCP连接表
    /// </summary>
    class CMIB_TCPEXTABLE
    {
        public CMIB_TCPEXROW[] table;

        /// <summary>
        /// 解析AllocateAndGetTcpExTableFromStack填写的内存:4字节的数量,然后每行24字节
        /// </summary>
        /// <param name="buf">连接表内存</param>
        public void decode(byte[] buf)
        {
            // The first four bytes give the row count; a count of zero yields an empty array.
            table = new CMIB_TCPEXROW[BitConverter.ToInt32(buf, 0)];
            for (int i = 0; i < table.Length; i++)
            {
                // Rows lie 24 bytes apart after the count, so row 2 starts at 4 + 2*24 = 52.
                int pos = 4 + i * 24;
                table[i] = new CMIB_TCPEXROW();
                table[i].row.dwState = BitConverter.ToUInt32(buf, pos);
                table[i].row.dwLocalAddr = BitConverter.ToUInt32(buf, pos + 4);
                table[i].row.dwLocalPort = BitConverter.ToUInt32(buf, pos + 8);
                table[i].row.dwRemoteAddr = BitConverter.ToUInt32(buf, pos + 12);
                table[i].row.dwRemotePort = BitConverter.ToUInt32(buf, pos + 16);
            }
        }
    }

    /// <summary>
    /// 带进程号的TCP连接
    /// </summary>
    class CMIB_TCPEXROW : CMIB_TCPROW
    {
    }

    /// <summary>
    /// TCP连接,地址和端口为网络字节序
    /// </summary>
    class CMIB_TCPROW
    {
        public MIB_TCPROW row;

        public string get_localip()
        {
            return new IPAddress(row.dwLocalAddr).ToString();
        }

        public ushort get_local_port()
        {
            // The port sits in the low 16 bits in network order: port 80 reads as 0x5000, and
            // swapping its bytes gives 80. The ushort cast keeps ports above 32767 positive.
            return (ushort)IPAddress.NetworkToHostOrder((short)row.dwLocalPort);
        }
    }
}
