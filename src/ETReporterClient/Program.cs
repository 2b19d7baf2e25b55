/*
 * Entry point of the client. It checks four arguments, then sets up the analyzer with its event
 * handlers and its link to the server. It then captures every TCP packet on the local address with
 * a raw socket and hands each one to the analyzer, without end. Events are printed and logged, and
 * a server that stops answering makes the client log in again.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ETReporterClient
{
    /// <summary>
    /// 客户端入口:抓取本机的TCP报文,分析后报告给服务器
    /// </summary>
    class Program
    {
        /// <summary>
        /// 协议分析器
        /// </summary>
        private static Analyzer analyzer;

        /// <summary>
        /// 参数:ServerIP ServerPort LocalIP LocalPort
        /// </summary>
        static void Main(string[] args)
        {
            IPAddress ServerIP, LocalIP;
            int ServerPort, LocalPort;
            // A wrong argument count or an unparsable address or port prints the usage line and
            // exits before anything is opened.
            if (args.Length != 4 || !IPAddress.TryParse(args[0], out ServerIP) || !int.TryParse(args[1], out ServerPort)
                || !IPAddress.TryParse(args[2], out LocalIP) || !int.TryParse(args[3], out LocalPort))
            {
                Console.WriteLine("Usage: ETReporterClient ServerIP ServerPort LocalIP LocalPort");
                return;
            }
            analyzer = new Analyzer();
            analyzer.ETEvent += new Analyzer.ETEventHandler(analyzer_ETEvent);
            analyzer.Retry += new Analyzer.RetryHandler(analyzer_Retry);
            analyzer.Initialize(args[0], ServerPort, args[2], LocalPort);

            //原始套接字,接收本地IP上的所有TCP报文,需要root权限;Windows上须以IP协议打开并置为全部接收
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, windows ? ProtocolType.IP : ProtocolType.Tcp);
            raw.Bind(new IPEndPoint(LocalIP, 0));
            if (windows)
                raw.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(1), null);
            // 65536 bytes hold the largest IPv4 packet, whose total-length field is 16 bits.
            byte[] buffer = new byte[65536];
            while (true)
            {
                int len = raw.Receive(buffer);
                // The next Receive reuses the buffer, so each packet is first copied into an array
                // of its exact length.
                byte[] packet = new byte[len];
                Array.Copy(buffer, packet, len);
                analyzer.Analyze(packet);
            }
        }

        /// <summary>
        /// 打印并记录日志
        /// </summary>
        private static void analyzer_ETEvent(ETEventArgs e)
        {
            Console.WriteLine(e.message);
            e.Log();
        }

        /// <summary>
        /// 服务器不再应答时重新登录
        /// </summary>
        private static void analyzer_Retry()
        {
            // Analyzer.sender is static, so reconnecting needs no analyzer instance here.
            Analyzer.sender.ConnectToServer();
        }
    }
}
