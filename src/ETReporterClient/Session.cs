using System;

namespace ETReporterClient
{
    /// <summary>
    /// 连接状态,以本地端口为索引
    /// </summary>
    class Session
    {
        /// <summary>
        /// 远端ip
        /// </summary>
        public string ip;
        /// <summary>
        /// 远端端口
        /// </summary>
        public ushort port;
        /// <summary>
        /// 尚未计入协议统计的字节数
        /// </summary>
        public long pleft;
        /// <summary>
        /// 尚未计入文件类型统计的字节数
        /// </summary>
        public long fleft;
        /// <summary>
        /// 协议类型,255为未知
        /// </summary>
        public byte protocol = 255;
        /// <summary>
        /// 文件类型,255为未知
        /// </summary>
        public byte filetype = 255;
        /// <summary>
        /// 小报文的内容
        /// </summary>
        public byte[] packet = new byte[100];
        /// <summary>
        /// 已收到的小报文长度
        /// </summary>
        public ushort fragment;
        /// <summary>
        /// 每个协议的权值
        /// </summary>
        public double[] prtl;
        /// <summary>
        /// 是否在传输文件
        /// </summary>
        public bool isfile;
        /// <summary>
        /// 握手次数减去结束次数
        /// </summary>
        public int num;
        /// <summary>
        /// 是否收到过SYN
        /// </summary>
        public bool syn;
        /// <summary>
        /// 端口是否在系统连接表中
        /// </summary>
        public bool check;
        /// <summary>
        /// 是否已经报告过
        /// </summary>
        public bool old;
        /// <summary>
        /// 连接开始的时间
        /// </summary>
        public DateTime dt = DateTime.Now;

        /// <summary>
        /// 构造连接状态
        /// </summary>
        /// <param name="count">协议数量</param>
        public Session(int count)
        {
            // There is one weight per protocol, including the trailing "Others" slot. Analyzer
            // passes we.m_ProtocolCount, so these indexes line up with the global counters.
            prtl = new double[count];
        }
    }
}
