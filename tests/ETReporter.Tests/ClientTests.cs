/*
 * Tests the client side. The analyzer is fed hand-built IPv4 TCP packets whose local ports belong
 * to real loopback connections. Its reports to a Link receiver are checked for per-protocol and
 * per-file-type byte totals, for newly seen remote IPs and for sessions that are dropped. The
 * keyword weights, the file type found after a transfer command, the fallback without data files
 * and the decoding of the system TCP table are tested on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ETReporterClient;
using ExceedUDP;
using Xunit;

namespace ETReporter.Tests
{
    public class ClientTests
    {
        static readonly IPAddress Local = IPAddress.Parse("127.0.0.2");
        /// <summary>
        /// Holds every opened client by its local port, so its connection stays in the system table
        /// until a test closes it on purpose.
        /// </summary>
        static readonly Dictionary<int, TcpClient> Connections = new Dictionary<int, TcpClient>();

        /// <summary>
        /// An IPv4 TCP packet sent from 127.0.0.2:port to IP:remotePort.
        /// </summary>
        static byte[] Packet(int port, string IP, int remotePort, byte flags, string payload)
        {
            // Header layout with no options: bytes 0-19 are IPv4, bytes 20-39 are TCP, and the
            // payload starts at 40, so each packet counts 40 bytes plus its ASCII payload.
            byte[] p = new byte[40 + payload.Length];
            // 0x45 is version 4 with a 20-byte header. Bytes 2-3 hold the big-endian total length,
            // and byte 9 holds protocol number 6 for TCP.
            p[0] = 0x45;
            p[2] = (byte)(p.Length >> 8);
            p[3] = (byte)p.Length;
            p[9] = 6;
            Local.GetAddressBytes().CopyTo(p, 12);
            IPAddress.Parse(IP).GetAddressBytes().CopyTo(p, 16);
            p[20] = (byte)(port >> 8);
            p[21] = (byte)port;
            p[22] = (byte)(remotePort >> 8);
            p[23] = (byte)remotePort;
            // Byte 33 is the TCP flag byte. The tests use 2 for SYN, 16 for ACK, 17 for FIN+ACK
            // and 24 for PSH+ACK.
            p[33] = flags;
            Encoding.ASCII.GetBytes(payload).CopyTo(p, 40);
            return p;
        }

        static int[] OpenConnections(TcpListener listener, int count)
        {
            listener.Start();
            int[] ports = new int[count];
            for (int i = 0; i < count; i++)
            {
                TcpClient c = new TcpClient(new IPEndPoint(Local, 0));
                c.Connect((IPEndPoint)listener.LocalEndpoint);
                ports[i] = ((IPEndPoint)c.Client.LocalEndPoint).Port;
                Connections[ports[i]] = c;
            }
            return ports;
        }

        static OutputDataClass WaitForReport(Link link, long[] protocolBytes)
        {
            // Reports are added on the receiver's thread, so the list is read under its lock. The
            // newest report with the wanted protocol totals is returned, and WaitFor fails the
            // test if none arrives within 15 seconds.
            Func<OutputDataClass> report = () => { lock (link.Reports) return link.Reports.LastOrDefault(o => o.ProtocolBytes.SequenceEqual(protocolBytes)); };
            Link.WaitFor(() => report() != null, 15);
            return report();
        }

        [Fact]
        public void AnalyzerReportsClassifiedSessionsToTheServer()
        {
            TcpListener listener = new TcpListener(Local, 0);
            int[] ports = OpenConnections(listener, 3);
            using (Link link = new Link())
            {
                Analyzer analyzer = new Analyzer();
                analyzer.ETEvent += e => link.Errors.Add(e.message);
                analyzer.Retry += () => Analyzer.sender.ConnectToServer();
                // The client listens on a free loopback port of its own. The test waits for its
                // login before feeding packets, so reports can go out.
                analyzer.Initialize("127.0.0.1", link.Port, "127.0.0.2", Link.FreePort());
                Link.WaitFor(() => Analyzer.sender.Connected, 5);

                string[] smtp = { "HELO example\r\n", "MAIL FROM:<a@example.com>\r\n", "RCPT TO:<b@example.com>\r\n" };
                foreach (string line in smtp)
                    analyzer.Analyze(Packet(ports[1], "127.0.0.4", 25, 24, line));
                analyzer.Analyze(Packet(ports[2], "127.0.0.5", 25, 24, "HE"));
                analyzer.Analyze(Packet(ports[2], "127.0.0.5", 25, 24, "LO"));
                analyzer.Analyze(Packet(ports[0], "127.0.0.3", 80, 2, ""));
                string get = "GET /index.htm HTTP/1.1\r\nHost: example\r\n\r\n";
                analyzer.Analyze(Packet(ports[0], "127.0.0.3", 80, 24, get));
                analyzer.Analyze(Packet(ports[0], "127.0.0.3", 80, 17, ""));

                // SYN, GET and FIN; three SMTP commands; HELO alone, in two small packets, stays uncertain and the server counts it as SMTP
                long http = 3 * 40 + get.Length, mail = 3 * 40 + smtp.Sum(l => l.Length), helo = 2 * 40 + 4;
                // The GET text is 42 bytes and the three SMTP lines are 66. That makes http 3*40 +
                // 42 = 162, mail 3*40 + 66 = 186 and helo 2*40 + 4 = 84, so the expected totals
                // are {162, 0, 270, 0, 0}.
                OutputDataClass report = WaitForReport(link, new long[] { http, 0, mail + helo, 0, 0 });
                // the closed session reports again on its next packet: every total goes on adding up
                analyzer.Analyze(Packet(ports[0], "127.0.0.3", 80, 16, ""));
                // The ACK sent just before adds 40 header bytes to the HTTP total: 162 + 40 = 202.
                report = WaitForReport(link, new long[] { http + 40, 0, mail + helo, 0, 0 });
                // a session whose connection left the system table is dropped
                Connections[ports[2]].LingerState = new LingerOption(true, 0);
                Connections[ports[2]].Close();
                WaitForReport(link, new long[] { http + 40, 0, mail, 0, 0 });
                Analyzer.sender.Stop();

                Assert.Equal("127.0.0.2", report.HostIP);
                Assert.Equal(new[] { "HTTP", "FTP", "SMTP", "POP3", "Others" }, report.ProtocolName);
                Assert.Equal(new[] { "HTM", "TXT", "JPG", "ZIP", "EXE", "Others" }, report.FileTypeName);
                // The file types are HTM, TXT, JPG, ZIP, EXE and Others. The HTTP session's 202
                // bytes go to HTM because of the requested index.htm, and all SMTP bytes go to
                // Others.
                Assert.Equal(new long[] { http + 40, 0, 0, 0, 0, mail + helo }, report.FileTypeBytes);
                Assert.Contains((ushort)25, report.PortList);

                Dictionary<string, byte> seen = new Dictionary<string, byte>();
                lock (link.Reports)
                    foreach (OutputDataClass o in link.Reports)
                        for (int i = 0; i < o.NewIPList.Length; i++)
                            seen.Add(o.NewIPList[i], o.Value[i]);
                Assert.Equal(0, seen["127.0.0.3"]);
                Assert.Equal(2, seen["127.0.0.4"]);
                Assert.Equal(4, seen["127.0.0.5"]);
            }
            listener.Stop();
        }

        /// <summary>
        /// fileType is preset to 0, so a 255 afterwards was written by Calculate. The weight array
        /// is sized from the estimator's protocol count.
        /// </summary>
        static double[] Calculate(WeightEstimate we, string text, out byte fileType)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            double[] w = new double[we.m_ProtocolCount];
            fileType = 0;
            we.Calculate(ref data, false, ref w, ref fileType);
            return w;
        }

        [Fact]
        public void KeywordWeightsAddUpWithABonusForTheNextWord()
        {
            // The first text uses lower-case keywords with PASS before USER. Each keyword still
            // counts, but there is no next-word bonus, so POP3 gets only 1 + 1 + 0.5.
            WeightEstimate we = new WeightEstimate();
            byte fileType;
            // HTTP FTP SMTP POP3 Others: USER and PASS weigh 1.0 for FTP and POP3, QUIT 0.5 for FTP, SMTP and POP3
            Assert.Equal(new double[] { 0, 2.5, 0.5, 2.5, 0 }, Calculate(we, "pass x\r\nuser bob\r\nquit", out fileType));
            // USER then PASS adds 2.0 to POP3
            Assert.Equal(new double[] { 0, 2.5, 0.5, 4.5, 0 }, Calculate(we, "USER bob\r\nPASS x\r\nQUIT", out fileType));
        }

        [Fact]
        public void WithoutDataFilesEverythingIsOthers()
        {
            string folder = Environment.CurrentDirectory;
            // Switching to an empty temporary folder leaves the estimator no data files to load.
            // Only Others then remains, and the file type stays 255.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                WeightEstimate we = new WeightEstimate();
                byte fileType;
                Assert.Equal(new double[] { 0 }, Calculate(we, "GET /index.htm HTTP/1.1", out fileType));
                Assert.Equal(new[] { "Others" }, we.m_ProtocolType);
                Assert.Equal(255, fileType);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }

        [Fact]
        public void FileTypeFollowsTheTransferCommand()
        {
            WeightEstimate we = new WeightEstimate();
            string[] texts = { "RETR notes.txt\r\n", "GET /a.zip HTTP/1.1", "GET / HTTP/1.1", "STOR notes", "see notes.txt\r\n" };
            byte[] types = new byte[texts.Length];
            for (int i = 0; i < texts.Length; i++)
                Calculate(we, texts[i], out types[i]);
            // Indices follow the list HTM, TXT, JPG, ZIP, EXE, Others: RETR notes.txt gives 1,
            // a.zip gives 3 and a bare / gives 0. A name without an extension, or one with no
            // transfer command before it, stays 255.
            Assert.Equal(new byte[] { 1, 3, 0, 255, 255 }, types);
        }

        [Fact]
        public void TcpTableListsTheLocalAddressAndPortOfEachConnection()
        {
            TcpListener listener = new TcpListener(Local, 0);
            int[] ports = OpenConnections(listener, 1);
            int listening = ((IPEndPoint)listener.LocalEndpoint).Port;
            CMIB_TCPEXTABLE table = (CMIB_TCPEXTABLE)typeof(Analyzer).GetMethod("GetTcpExTable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            listener.Stop();

            List<int> local = new List<int>();
            foreach (CMIB_TCPROW row in table.table)
                if (row.get_localip() == "127.0.0.2")
                    local.Add(row.get_local_port());
            Assert.Contains(listening, local);
            Assert.Contains(ports[0], local);
        }
    }
}
