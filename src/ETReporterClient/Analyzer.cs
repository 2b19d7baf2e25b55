/*
 * Classifies the local host's TCP traffic and reports it over ExceedUDP. Analyze takes raw IPv4
 * packets and keys each flow by its local port in the static Session array. It feeds payload text
 * to WeightEstimate to settle each flow's protocol and file type, and moves byte counts into the
 * static prtl and fltp totals once a class is known. CheckSession runs every 5 seconds from the
 * timer, and also at once when a flow's open/close count returns to zero. It drops flows absent
 * from the system TCP table, then hands unresolved flows, the totals and newly seen connections to
 * the sender and sends. Initialize creates the sender and timer, so it must run before
 * CheckSession is reached, and both paths lock the Session array.
 */
using System;
using System.Collections.Generic;
using ExceedUDP;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Collections;
using System.Net.Sockets;

namespace ETReporterClient
{
	/// <summary>
	/// 分析报文,报告运行信息
	/// </summary>
	class Analyzer
	{
        public delegate void ETEventHandler(ETEventArgs e);
        public delegate void RetryHandler();

        /// <summary>
        /// 发送事件
        /// </summary>
        public event RetryHandler Retry;
        /// <summary>
        /// ET日志事件
        /// </summary>
        public event ETEventHandler ETEvent;

        /// <summary>
        /// 连接状态类,用于代表数据包的属性,以端口为索引的静态数组
        /// </summary>
        static Session[] s = new Session[65536];
        /// <summary>
        /// 计时器变量
        /// </summary>
        private System.Threading.Timer tm = null;
        /// <summary>
        /// ExceedUDP发送类
        /// </summary>
        public static ExceedUDP.Sender sender = null;
        /// <summary>
        /// 计算权值类
        /// </summary>
        public static WeightEstimate we;
        /// <summary>
        /// 统计数据包协议类型个数的静态数组
        /// </summary>
        public static long[] prtl;
        /// <summary>
        /// 统计数据包文件类型个数的静态数组
        /// </summary>
        public static long[] fltp;

        /// <summary>
        /// 本地ip
        /// </summary>
        private string localip = "";
        /// <summary>
        /// 构造协议分析器
        /// </summary>
		public Analyzer()
		{
            // Takes the last address the host name resolves to; Analyze compares each packet's
            // destination string against it to tell incoming packets from outgoing ones.
            System.Net.IPHostEntry localhost = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            localip = localhost.AddressList[localhost.AddressList.Length - 1].ToString();
            // WeightEstimate is built first because its protocol count (which includes a trailing
            // catch-all slot) and its file-type count size the two static total arrays; each slot
            // of prtl and fltp holds cumulative bytes for that class.
            we = new WeightEstimate();
            we.ETEvent+=new WeightEstimate.ETEventHandler(we_ETEvent);
            prtl = new long[we.m_ProtocolCount];
            fltp = new long[we.m_FileTypeCount];
        }
        /// <summary>
        /// 初始化连接程序
        /// </summary>
        /// <param name="ServerIP">服务器IP</param>
        /// <param name="ServerPort">服务器端口</param>
        /// <param name="LocalIP">本地IP</param>
        /// <param name="LocalPort">本地端口</param>
        public void Initialize(string ServerIP, int ServerPort, string LocalIP, int LocalPort)
        {
            // Listening starts before the connect call, and the loop waits in 1 ms steps until the
            // sender reports Started. The timer's first tick comes 5 seconds later and then
            // repeats every 5 seconds on a thread-pool thread.
            sender = new ExceedUDP.Sender(ServerIP, ServerPort, LocalIP, LocalPort);
            sender.OnErrorOccur += new ExceedErrorHandler(sender_OnErrorOccur);
            sender.Retry += new ExceedUDP.Sender.RetryHandler(sender_Retry);
            sender.StartListen();
            while (!sender.Started)
            {
                System.Threading.Thread.CurrentThread.Join(1);
            }
 
            sender.ConnectToServer();
            tm = new System.Threading.Timer(new TimerCallback(CheckSession), null, 5 * 1000, 5 * 1000);
        }

        /// <summary>
        /// 发送事件处理函数
        /// </summary>
        public void sender_Retry()
        {
            // Relays the sender's retry notification to subscribers of this class's Retry event.
            Retry();
        }        
        /// <summary>
        /// 错误事件处理函数
        /// </summary>
        private void sender_OnErrorOccur(ExceedUDP.ETEventArgs ETA)
        {
        }

        /// <summary>
        /// 计算协议流量比重事件处理方法
        /// </summary>
        /// <param name="e">ET事件消息</param>
        private void we_ETEvent(ETEventArgs e)
        {
            // Relays WeightEstimate messages to this class's ETEvent subscribers.
            ETEvent(e);
        }

        /// <summary>
        /// 分析数据包
        /// </summary>
        public void Analyze(byte[] packet)
        {
            if (packet == null)
                return;
            // 40 bytes is a 20-byte IPv4 header plus a 20-byte TCP header with no options, and
            // every later offset assumes that layout. Byte 9 is the IPv4 protocol field.
            if (packet.Length < 40)
                return;
            if (packet[9] != (byte)ProtocolType.Tcp)//IP数据包不是TCP数据报
                return;
            ushort index = 0;
            string tempip="";
            ushort tempport=0;

            // Addresses sit at offsets 12 and 16 and are read as raw 32-bit values. Ports are the
            // first four TCP bytes in network order, so bytes 0x00 0x50 give 80.
            string SrcIP = (new IPAddress(BitConverter.ToUInt32(packet, 12))).ToString();
            string DstIP = (new IPAddress(BitConverter.ToUInt32(packet, 16))).ToString();
            ushort SrcPort = (ushort)(packet[20] * 256 + packet[21]);
            ushort DstPort = (ushort)(packet[22] * 256 + packet[23]);
            // The session key is the local port: for an incoming packet that is DstPort with the
            // source as the remote side, otherwise SrcPort with the destination as the remote
            // side.
            if (DstIP == localip)//是服务端发来的
            {
                index = DstPort;
                tempport = SrcPort;
                tempip = SrcIP;
            }
            else//是本地主机发出的 
            {
                index = SrcPort;
                tempport = DstPort;
                tempip = DstIP;
            }

            //权值向量
            double[] proWeight = new double[we.m_ProtocolCount];
            //获取当前数据包的权值向量
            ushort TotalLength = (ushort)(packet[2] * 256 + packet[3]);
            // Bytes 2-3 hold the IPv4 total length, e.g. 0x05 0xDC gives 1500. The lock is shared
            // with CheckSession, which runs on the timer thread and rewrites the same slots.
            lock (s)
            {
                //如果某个连接为空,则新建
                if (s[index] == null)
                {
                    // A new session records the remote address and port; CheckSession later nulls
                    // the slot once the port leaves the system TCP table.
                    s[index] = new Session(we.m_ProtocolCount);
                    s[index].ip = tempip;
                    s[index].port = tempport;
                }
            
                //计算这个协议的已经传了多少
                s[index].pleft += TotalLength;
                // pleft and fleft hold bytes not yet credited to a protocol or file-type total, so
                // traffic seen before classification is still counted once the class is known.
                s[index].fleft += TotalLength;
                // 255 marks an unknown protocol or file type; payload inspection continues only
                // while either is unknown.
                if (s[index].protocol == 255 || s[index].filetype == 255)
                {
                    // Packets under 540 bytes are inspected as command text. Larger ones are
                    // treated as file data and only adjust the protocol decision.
                    if (TotalLength < 540)
                    {
                        if (TotalLength <= 45)
                        {
                            // Packets of at most 45 bytes carry at most 5 payload bytes, so they
                            // are appended to the session buffer. E.g. TotalLength 44 with a
                            // 44-byte packet copies 4 bytes at offset fragment, and the buffer
                            // grows by 100 bytes when the next copy would overflow it.
                            int payload = Math.Min((int)TotalLength, packet.Length) - 40;
                            if (payload < 0)
                                payload = 0;
                            if (s[index].fragment + payload > s[index].packet.Length)
                                Array.Resize(ref s[index].packet, s[index].packet.Length + 100);
                            //将报文内容拷贝到连接的报文内存中
                            Array.Copy(packet, 40, s[index].packet, s[index].fragment, payload);
                            s[index].fragment += (ushort)payload;
                            // Classifying the whole accumulated buffer without a header lets a
                            // command split over several tiny packets still match its keywords.
                            we.Calculate(ref s[index].packet, false, ref proWeight, ref s[index].filetype);

                        }
                        else
                            we.Calculate(ref packet, true, ref proWeight, ref s[index].filetype);
                        //进行权值非连续化处理，累加协议的权值
                        for (int i = 0; i < we.m_ProtocolCount; i++)
                        {
                            // Weights add up across packets, so a single matching packet rarely
                            // decides a flow.
                            s[index].prtl[i] += proWeight[i];
                        }

                        //求出当前最大的权值
                        byte id = Max(s[index].prtl);
                        // Max returns the first highest slot. A protocol is fixed once its summed
                        // weight reaches 5.0; e.g. three packets each adding 2.0 to slot 1 reach
                        // 6.0 and set protocol 1 on the third.
                        if (s[index].prtl[id] >= 5.0)
                            s[index].protocol = id;
                    }
                    //否则文件传输
                    else
                    {
                        //如果已经知道是文件了，那么分类权值的失败率可以降低
                        if (s[index].isfile)
                        {
                            //求出当前最大的权值
                            byte id = Max(s[index].prtl);
                            // A second or later large packet uses the lower 2.5 threshold; the
                            // first large packet only sets isfile.
                            if (s[index].prtl[id] >= 2.5)
                                s[index].protocol = id;
                        }

                        s[index].isfile = true;
                    }

                }
                //分类数组传到报告数组
                if (s[index].protocol != 255)
                {
                    // Once a flow is classified, its pending bytes move to the global total,
                    // including those seen before classification; e.g. 3000 pending bytes all land
                    // in that protocol's slot.
                    prtl[s[index].protocol] += s[index].pleft;
                    s[index].pleft = 0;
                }
                //传送文件类型
                if (s[index].filetype != 255)
                {
                    // Same hand-over for the file type, so the fltp slot keeps growing across
                    // packets and checks.
                    fltp[s[index].filetype] += s[index].fleft;
                    //生成文件信息后清除
                    s[index].fleft = 0;
                }
                //连续的三次握手
                ushort flags = (ushort)(packet[33] & 0x3F);
                // Byte 33 is the TCP flags byte (offset 20 + 13) masked to its low six bits: 2 is
                // a bare SYN, 17 is FIN+ACK and 20 is RST+ACK. num counts opens minus closes for
                // this port.
                if (flags == 2)
                {
                    s[index].num++;//标志位加1 说明传输开始
                    s[index].syn = true;
                }
                else if (flags == 17 || flags == 20)
                    s[index].num--;//标志位减1 说明传输结束
           
                if (s[index].num == 0 && s[index].syn)
                {
                    // When the count returns to zero after a SYN, the report runs at once.
                    // CheckSession locks s again, which the same thread may do while already
                    // holding it.
                    CheckSession(null);
                }
            }

        }
        /// <summary>
        /// 检查数组的最大点的下标
        /// </summary>
        /// <param name="arr">数组</param>
        /// <returns>最大点下标</returns>
        private byte Max(double[] arr)
        {
            // Linear scan for the index of the first largest element. Equal values keep the
            // earlier index, so an array of all equal values gives 0; the index is a byte, like
            // the protocol ids.
            double tmp = double.MinValue;
            byte t = 0;
            for (byte i = 0; i < arr.Length; i++)
            {
                if (tmp < arr[i])
                {
                    tmp = arr[i];
                    t = i;
                }
            }
            return t;
        }
        /// <summary>
        /// 对称式排序算法,用于自定义匹配的前三项的排序
        /// </summary>
        /// <param name="arr">数组</param>
        /// <param name="ar">存放排序后数组</param>
        /// <param name="key">排序后的协议类型数组</param>
        /// <param name="value">排序后的权值</param>
        private static void Sort(double[] arr,ref double[] ar, ref string[] key, ref double[] value)
        {
            // Picks the three largest entries by repeated scans. arr is cloned so that marking a
            // picked entry with MinValue leaves the caller's array alone; key receives protocol
            // names and value the ar entries at those indexes. E.g. weights {0.2, 1.5, 0.7, 0}
            // give indexes 1, 2, 0 and values 1.5, 0.7, 0.2.
            double tmp = double.MinValue;
            byte t = 0;
            arr = (double[])arr.Clone();
            for (byte j = 0; j < 3; j++)
            {
                tmp = double.MinValue;
                for (byte i = 0; i < arr.Length; i++)
                {
                    if (tmp < arr[i])
                    {
                        tmp = arr[i];
                        t = i;
                    }
                }
                key[j] = we.m_ProtocolType[t];
                value[j] = ar[t];
                arr[t] = double.MinValue;
            }
        }
        /// <summary>
        /// 处理这个算法估算出来的连接
        /// </summary>
        /// <param name="st">当前状态,采用回调函数,恒定为空,没有用</param>
        private static void CheckSession(Object st)
        {
            lock (s)
            {
                string strLocalIP = "";
                ushort uiLocalPort=0;
                //获取系统连接表
                CMIB_TCPEXROW[] rows = GetTcpExTable().table;
                for (int i = 0; i < rows.Length; i++)
                {
                    CMIB_TCPROW r = rows[i];
                    strLocalIP = r.get_localip();
                    if (strLocalIP != "0.0.0.0" && strLocalIP != "127.0.0.1")
                    {
                        uiLocalPort = r.get_local_port();
                        if (s[uiLocalPort] != null)
                            s[uiLocalPort].check = true;

                    }
                }
                //获取权值最大的3个的临时数组
                string[] topProtocols= new string[3];
                double[] topWeights = new double[3];
                //需要报告的连接数量
                int count = 0;
                // Second pass counts reportable sessions. An unresolved flow whose best weight is
                // under 0.1 gives its pending bytes to the last, catch-all protocol slot and is
                // not reported. An unknown file type gives its pending bytes to the last fltp slot
                // on every check.
                for (int i = 0; i < 65536; i++)
                {
                    if (s[i] != null)
                    {
                        if (!s[i].check)
                        {
                            s[i] = null;
                            continue;
                        }
                        //如果这个数据流的协议还未确定
                        if (s[i].protocol == 255)
                        {
                            //求出这个数据流最大的3个权值
                            Sort(s[i].prtl, ref s[i].prtl, ref topProtocols, ref topWeights);
                            //如果最大权值小于0.1,那么计入非自定义协议
                            if (topWeights[0] < 0.1)
                            {
                                prtl[prtl.Length - 1] += s[i].pleft;
                                s[i].pleft = 0;
                            }
                            //否则这个连接需要报告
                            else
                                count++;
                        }
                        else
                            count++;
                        //设置文件类型
                        if (s[i].filetype == 255)
                        {
                            fltp[fltp.Length - 1] += s[i].fleft;
                            s[i].fleft = 0;
                        }
                    }
                }

                // The arrays are sized from that count. The fill loop repeats the same Sort and
                // 0.1 test on unchanged data under the lock, so exactly the counted sessions are
                // written.
                string[] ips = new string[count];
                ushort[] ports = new ushort[count];
                string[][] protocols = new string[count][];
                double[][] weights = new double[count][];
                long[] bytes = new long[count];
                //遍历，获取最大的3个权重
                count = 0;
                for (int i = 0; i < 65536; i++)
                {
                    if (s[i] != null && s[i].check==true)
                    {
                        if (s[i].protocol == 255)
                        {
                            Sort(s[i].prtl, ref s[i].prtl, ref topProtocols, ref topWeights);
                            //最大权值不小于0.1
                            if (topWeights[0] >= 0.1)
                            {
                                // An unresolved flow reports its top three candidate protocols
                                // with their weights and the bytes still pending.
                                ips[count] = s[i].ip;
                                ports[count] = s[i].port;
                                protocols[count] = (string[])topProtocols.Clone();
                                weights[count] = (double[])topWeights.Clone();
                                bytes[count] = s[i].pleft;
                                count++;
                            }
                        }
                        //如果协议已经确定，那么将前三项赋值为空
                        else
                        {
                            ips[count] = s[i].ip;
                            ports[count] = s[i].port;
                            // A resolved flow reports one protocol with its summed weight and zero
                            // bytes, because its bytes already went into prtl.
                            protocols[count] = new string[3] { we.m_ProtocolType[s[i].protocol], "", "" };
                            weights[count] = new double[3] { s[i].prtl[s[i].protocol], 0.0, 0.0 };
                            bytes[count] = 0;
                            count++;
                        }
                    }
                }

                // prtl and fltp are passed as cumulative totals; nothing in this class resets them
                // between sends.
                sender.AddUncertain(ips, ports, protocols, weights, bytes);
                sender.AddProtocol(we.m_ProtocolType,prtl);
                sender.AddFileType(we.m_FileType, fltp);
                ArrayList ipList = new ArrayList();
                ArrayList timeList = new ArrayList();
                ArrayList protocolList = new ArrayList();
                ArrayList portList = new ArrayList();
                //循环遍历这个栈，如果标志位置位，那么加入新栈
                for (int i = 0; i < 65536; i++)
                {
                    // Third pass: clearing check means a session must show up in the system table
                    // again at the next check to survive. A session not yet reported is added once
                    // to the new-connection lists with its dt in binary form and its protocol,
                    // under the catch-all index if unresolved, and old then keeps it from being
                    // listed again.
                    if (s[i] != null)
                    {
                        //下次检查时须重新在系统连接表中出现
                        s[i].check = false;
                        //这个局部栈数据被客户端接收了吗?没有被接收加入，抗丢包
                        if (!s[i].old)
                        {
                            ipList.Add(s[i].ip);
                            portList.Add(s[i].port);
                            timeList.Add(s[i].dt.ToBinary());
                            if (s[i].protocol == 255)
                                protocolList.Add((byte)(prtl.Length - 1));
                            else
                                protocolList.Add(s[i].protocol);
                            s[i].old = true;
                        }
                    }
                }
                // The ArrayLists are copied into typed arrays for the sender.
                string[] newIPs = new string[ipList.Count];
                ushort[] newPorts = new ushort[portList.Count];
                long[] connectTimes = new long[timeList.Count];
                byte[] newProtocols = new byte[protocolList.Count];
                ipList.CopyTo(newIPs);
                portList.CopyTo(newPorts);
                timeList.CopyTo(connectTimes);
                protocolList.CopyTo(newProtocols);
                sender.AddIPList(newIPs, connectTimes, newProtocols);
                // A single Send follows all four Add calls, still under the lock.
                sender.Send();
            }

        }


        #region Pinvoke
        /// <summary>
        /// 获取TCP函数
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern uint AllocateAndGetTcpExTableFromStack(ref IntPtr pTcpTable, bool bOrder, IntPtr heap, uint zero, uint flags);

        /// <summary>
        /// Supplies the process heap that AllocateAndGetTcpExTableFromStack allocates the table
        /// from.
        /// </summary>
        [DllImport("kernel32")]
        private static extern IntPtr GetProcessHeap();
        /// <summary>
        /// 获取TCP连接表
        /// </summary>
        private static CMIB_TCPEXTABLE GetTcpExTable()
        {
            // The table starts with a 4-byte entry count followed by 24-byte rows, so its size is
            // count * 24 + 4; e.g. 10 rows give 244 bytes. bufferSize does not limit the native
            // call, which allocates on its own. It only decides whether to fetch again and, once
            // reset to the computed size, how many bytes are copied.
            int bufferSize = 20 * 360 + 4;
            //连接表由AllocateAndGetTcpExTableFromStack申请
            IntPtr tmpTable = IntPtr.Zero;
            uint res = AllocateAndGetTcpExTableFromStack(ref tmpTable, true, GetProcessHeap(), 0, (uint)AddressFamily.InterNetwork);
            if (res != 0)
                return null;

            int dwNumEntries = (int)Marshal.ReadIntPtr(tmpTable);
            int SizeofExtTable = dwNumEntries * 24 + 4;
            if (bufferSize < SizeofExtTable)
            {
                // A count larger than the starting estimate triggers a second fetch, but the size
                // computed from the first fetch is the one kept.
                Marshal.FreeHGlobal(tmpTable);
                bufferSize = SizeofExtTable;
                tmpTable = IntPtr.Zero;
                res = AllocateAndGetTcpExTableFromStack(ref tmpTable, true, GetProcessHeap(), 0, (uint)AddressFamily.InterNetwork);
                if (res != 0)
                    return null;
            }

            bufferSize = SizeofExtTable;
            byte[] tb = new byte[bufferSize];
            // The native block is copied into a managed byte array and released, and decode then
            // parses the rows from those bytes.
            Marshal.Copy(tmpTable, tb, 0, bufferSize);
            Marshal.FreeHGlobal(tmpTable);
            //解析为系统TCP表结构
            CMIB_TCPEXTABLE n = new CMIB_TCPEXTABLE();
            n.decode(tb);

            return n;
        }
        #endregion

    }
}
