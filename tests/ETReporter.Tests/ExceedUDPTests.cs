/*
 * Tests the UDP report link between Sender and Receiver. Link starts a Receiver on a loopback port
 * chosen once, collects its reports and errors under locks, and can log a Sender in to it. Calling
 * Listen again restarts the receiver on that same port. The tests cover reports split into pieces,
 * a new login after the server returns, resending a single frame until it is acknowledged, frame
 * encoding, piece reassembly, the vote on uncertain sessions and which serialized types are read
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ExceedUDP;
using Xunit;

namespace ETReporter.Tests
{
    /// <summary>
    /// A Receiver on 127.0.0.1 that keeps every report, and the Senders logged in to it.
    /// </summary>
    public class Link : IDisposable
    {
        /// <summary>
        /// Chosen once, so a Receiver restarted by Listen takes the port the Sender already
        /// targets.
        /// </summary>
        public int Port = FreePort();
        public Receiver Receiver;
        public Sender Sender;
        public List<OutputDataClass> Reports = new List<OutputDataClass>();
        public List<string> Errors = new List<string>();

        public Link()
        {
            Listen();
        }

        /// <summary>
        /// Starts a new Receiver on Port.
        /// </summary>
        public void Listen()
        {
            // Each call builds a new Receiver on the same Port. The reconnection test stops the
            // old one before calling this again.
            Receiver = new Receiver("127.0.0.1", Port);
            // Both handlers run on the receiver's threads, so each list is changed only under its
            // lock.
            Receiver.OnErrorOccur += e => { lock (Errors) Errors.Add(e.message); };
            Receiver.OnOutputData += o => { lock (Reports) Reports.Add(o); };
            Receiver.StartListen();
            WaitFor(() => Receiver.Started, 5);
        }

        public static int FreePort()
        {
            // Binding a UDP socket to port 0 lets the system pick a free loopback port. That port
            // is read back and released when the socket is disposed.
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 50 ms. done is checked once more after the deadline, so a late success
            // still passes.
            while (!done() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// A Sender on 127.0.0.1 that has logged in to the server at 127.0.0.1:port.
        /// </summary>
        public Sender Connect(int port)
        {
            Sender s = new Sender("127.0.0.1", port, "127.0.0.1", FreePort());
            s.OnErrorOccur += e => { lock (Errors) Errors.Add(e.message); };
            // With an empty Retry handler, this Sender does not log in again by itself. The
            // reconnection test adds a handler that does.
            s.Retry += () => { };
            s.StartListen();
            WaitFor(() => s.Started, 5);
            s.ConnectToServer();
            WaitFor(() => s.Connected, 5);
            return Sender = s;
        }

        public void Dispose()
        {
            if (Sender != null)
                Sender.Stop();
            Receiver.StopListen();
        }
    }

    public class ExceedUDPTests
    {
        static DataClass Report(string[] uncertainProtocols, double[] weights, long uncertainBytes)
        {
            DataClass d = new DataClass();
            d.ProtocolName = new string[] { "HTTP", "FTP", "SMTP", "Others" };
            d.ProtocolBytes = new long[] { 1, 2, 3, 4 };
            d.FileTypeName = new string[] { "HTM", "Others" };
            d.FileTypeBytes = new long[] { 5, 6 };
            d.NewIPList = new string[0];
            d.IPConnectTime = new long[0];
            d.Value = new byte[0];
            d.UCTrmtIPList = new string[] { "127.0.0.5" };
            d.UCTPortList = new ushort[] { 80 };
            d.UCTProtocolList = new string[][] { uncertainProtocols };
            d.UCTWightList = new double[][] { weights };
            d.UCTProtocolBytes = new long[] { uncertainBytes };
            return d;
        }

        [Fact]
        public void SenderDeliversAReportTooBigForOneFrameToTheReceiver()
        {
            // 120 entries make the serialized report longer than one frame, so the Sender has to
            // split it into pieces.
            string[] ips = new string[120];
            long[] times = new long[120];
            byte[] values = new byte[120];
            for (int i = 0; i < ips.Length; i++)
            {
                ips[i] = "127.0.1." + i;
                times[i] = DateTime.Now.AddSeconds(i).ToBinary();
                values[i] = (byte)(i % 4);
            }
            using (Link link = new Link())
            {
                link.Connect(link.Port);
                link.Sender.AddProtocol(new string[] { "HTTP", "FTP", "SMTP", "Others" }, new long[] { 100, 200, 300, 400 });
                link.Sender.AddFileType(new string[] { "HTM", "Others" }, new long[] { 50, 60 });
                link.Sender.AddIPList(ips, times, values);
                // Every test adds the four parts in the same order before Send: protocols, file
                // types, IP list and uncertain sessions.
                link.Sender.AddUncertain(new string[0], new ushort[0], new string[0][], new double[0][], new long[0]);
                link.Sender.Send();
                Link.WaitFor(() => link.Reports.Count > 0, 10);

                OutputDataClass o = link.Reports[0];
                Assert.Equal("127.0.0.1", o.HostIP);
                Assert.Equal(new long[] { 100, 200, 300, 400 }, o.ProtocolBytes);
                Assert.Equal(new string[] { "HTM", "Others" }, o.FileTypeName);
                Assert.Equal(new long[] { 50, 60 }, o.FileTypeBytes);
                Assert.Equal(ips, o.NewIPList);
                Assert.Equal(times, o.IPConnectTime);
                Assert.Equal(values, o.Value);
                Assert.Empty(link.Errors);
            }
            // The IP list alone serializes past MAXDATALENGTH, which confirms that the report
            // above crossed piece boundaries.
            DataClass sent = new DataClass();
            sent.NewIPList = ips;
            Assert.True(Util.GetBytes(sent).Length > Consts.MAXDATALENGTH);
        }

        [Fact]
        public void SenderLogsInAgainWhenTheServerComesBackAfterTheTimeout()
        {
            int timeout = Consts.T_SERVERTIMEOUT;
            // The timeout is a shared static. It is shortened to 5 seconds here and restored in
            // finally, so other tests see the usual value.
            Consts.T_SERVERTIMEOUT = 5000;
            try
            {
                using (Link link = new Link())
                {
                    Sender sender = link.Connect(link.Port);
                    sender.Retry += () => sender.ConnectToServer();
                    link.Receiver.StopListen();
                    Link.WaitFor(() => !sender.Connected, 5);
                    // After the Sender notices the lost server, the test sleeps 1.5 seconds past
                    // the timeout before the server comes back.
                    Thread.Sleep(Consts.T_SERVERTIMEOUT + 1500);

                    // A new Receiver starts on the same Port. The Sender logs in to it through the
                    // Retry handler added above, and a report with totals 7 and 8 then reaches it.
                    link.Listen();
                    Link.WaitFor(() => sender.Connected, 5);
                    sender.AddProtocol(new string[] { "HTTP", "Others" }, new long[] { 7, 8 });
                    sender.AddFileType(new string[] { "Others" }, new long[] { 9 });
                    sender.AddIPList(new string[0], new long[0], new byte[0]);
                    sender.AddUncertain(new string[0], new ushort[0], new string[0][], new double[0][], new long[0]);
                    sender.Send();
                    Link.WaitFor(() => link.Reports.Count > 0, 5);
                    Assert.Equal(new long[] { 7, 8 }, link.Reports[0].ProtocolBytes);
                }
            }
            finally
            {
                Consts.T_SERVERTIMEOUT = timeout;
            }
        }

        [Fact]
        public void ASingleFrameIsResentUntilItsAck()
        {
            // A bare UdpClient plays the server so each frame and ack can be handled by hand. The
            // 5-second receive timeout turns a missing frame into a failure instead of a hang.
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.Client.ReceiveTimeout = 5000;
                Sender sender = new Sender("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port, "127.0.0.1", Link.FreePort());
                sender.StartListen();
                Link.WaitFor(() => sender.Started, 5);
                sender.ConnectToServer();
                IPEndPoint client = null;
                // The first datagram is the login. Answering it with an 8-byte CMD_ACCEPT command
                // lets the Sender become connected.
                server.Receive(ref client);
                server.Send(Util.GetBytes(new Command(Consts.CMD_ACCEPT, 0)), 8, client);
                Link.WaitFor(() => sender.Connected, 5);
                Func<long, DataClass> send = bytes =>
                {
                    sender.AddProtocol(new string[] { "Others" }, new long[] { bytes });
                    sender.Send();
                    CommandEntry frame;
                    // Frames with a nonzero flag are skipped. The first frame with flag 0 carries
                    // the whole report in one piece.
                    while ((frame = Util.GetCommandEntry(server.Receive(ref client), 0, 0)).flag != 0)
                        ;
                    return Util.GetDataClass(frame.DataPiece);
                };

                Assert.Equal(new long[] { 1 }, send(1).ProtocolBytes);
                // With no ack sent, the same frame arrives again and still holds 1.
                CommandEntry again = Util.GetCommandEntry(server.Receive(ref client), 0, 0);
                Assert.Equal(new long[] { 1 }, Util.GetDataClass(again.DataPiece).ProtocolBytes);
                // After CMD_SINGLEACK the Sender moves on, and the next report carries 2.
                server.Send(Util.GetBytes(new Command(Consts.CMD_SINGLEACK, 0)), 8, client);
                Assert.Equal(new long[] { 2 }, send(2).ProtocolBytes);
                sender.Stop();
            }
        }

        [Fact]
        public void StoppingBeforeAnythingWasSentReportsNoError()
        {
            // The Sender never logs in. Stop and the Link's shutdown must raise no error, and the
            // 500 ms sleep gives any late error event time to arrive before the check.
            Link link = new Link();
            Sender sender = new Sender("127.0.0.1", link.Port, "127.0.0.1", Link.FreePort());
            sender.OnErrorOccur += e => { lock (link.Errors) link.Errors.Add(e.message); };
            sender.StartListen();
            Link.WaitFor(() => sender.Started, 5);
            sender.Stop();
            link.Dispose();
            Thread.Sleep(500);
            Assert.Empty(link.Errors);
        }

        [Fact]
        public void EventsNeedNoHandler()
        {
            // Port 1 is never contacted. Nothing subscribes here, so raising these events without
            // handlers must not throw.
            Sender sender = new Sender("127.0.0.1", 1, "127.0.0.1", 1);
            sender.ErrorOccur(new ETEventArgs("error"));
            typeof(Sender).GetMethod("m_Client_Retry", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sender, null);
            new Receiver("127.0.0.1", 1).ErrorOccur(new ETEventArgs("error"));
            Assert.Null(new ClientClass(sender).ServerIP);
        }

        [Fact]
        public void FramesSurviveEncoding()
        {
            // The decode calls are given 13 bytes for the entry with three data bytes, 10 for the
            // logout entry without data and 8 for a command.
            CommandEntry e = Util.GetCommandEntry(Util.GetBytes(new CommandEntry(7, new byte[] { 1, 2, 3 }, 2, false)), 0, 13);
            Assert.Equal(7, e.PieceNum);
            Assert.Equal(2, e.flag);
            Assert.False(e.logout);
            Assert.Equal(new byte[] { 1, 2, 3 }, e.DataPiece);
            CommandEntry logout = Util.GetCommandEntry(Util.GetBytes(new CommandEntry(0, null, 0, true)), 0, 10);
            Assert.True(logout.logout);
            Assert.Null(logout.DataPiece);
            Command c = Util.GetCommand(Util.GetBytes(new Command(Consts.CMD_PIECEACK, 9)), 0, 8);
            Assert.Equal(Consts.CMD_PIECEACK, c.CommandCode);
            Assert.Equal(9, c.Number);
        }

        [Fact]
        public void ClientEntryAssemblesPiecesOnceInOrder()
        {
            // Port 0 and no StartListen: ProcessMessage is called directly, so nothing goes over
            // the network.
            Receiver r = new Receiver("127.0.0.1", 0);
            List<OutputDataClass> reports = new List<OutputDataClass>();
            r.OnOutputData += o => reports.Add(o);
            ServerClass server = new ServerClass(r);
            ClientEntry client = new ClientEntry(server, server.m_ClientList, "127.0.0.9", 1);
            byte[] data = Util.GetBytes(Report(new string[] { "HTTP", "FTP", "SMTP" }, new double[] { 1, 0, 0 }, 10));
            // The last piece takes the remainder; for 1000 bytes the pieces would be 333, 333 and
            // 334.
            int third = data.Length / 3;
            byte[][] pieces = new byte[3][];
            for (int i = 0; i < 3; i++)
            {
                int length = i == 2 ? data.Length - 2 * third : third;
                pieces[i] = new byte[length];
                Array.Copy(data, i * third, pieces[i], 0, length);
            }

            // A repeated piece 0, and the final piece (flag 2) arriving before piece 1, must not
            // produce a report while piece 1 is still missing.
            client.ProcessMessage(new CommandEntry(0, pieces[0], 1, false));
            client.ProcessMessage(new CommandEntry(0, pieces[0], 1, false));
            client.ProcessMessage(new CommandEntry(2, pieces[2], 2, false));
            Assert.Empty(reports);
            // Once piece 1 arrives, the repeats of pieces 1 and 2 still yield just one report.
            client.ProcessMessage(new CommandEntry(1, pieces[1], 1, false));
            client.ProcessMessage(new CommandEntry(1, pieces[1], 1, false));
            client.ProcessMessage(new CommandEntry(2, pieces[2], 2, false));
            client.ProcessMessage(new CommandEntry(2, pieces[2], 2, false));

            Assert.Single(reports);
            Assert.Equal("127.0.0.9", reports[0].HostIP);
            // HTTP's weight of 1 passes the one-client limit, so the 10 uncertain bytes join HTTP:
            // 1 + 10 = 11.
            Assert.Equal(new long[] { 11, 2, 3, 4 }, reports[0].ProtocolBytes);
        }

        [Fact]
        public void ReceiverVotesOnUncertainSessionsUntilTheScoreLimit()
        {
            using (Link link = new Link())
            {
                link.Connect(link.Port);
                // The asserts expect the bytes to go to the largest summed weight until one passes
                // 0.4. HTTP's 0.3 beats FTP's 0.2, then FTP leads with 0.35, then HTTP's added 0.2
                // makes 0.5. Once past the limit, the 3 later added to FTP no longer moves the
                // session off HTTP.
                string[] order = { "HTTP", "FTP", "SMTP" };
                // one client: a protocol is fixed once its summed weight passes SCORELIMITE * 1 = 0.4
                link.Receiver.Process(Util.GetBytes(Report(order, new double[] { 0.3, 0.2, 0.1 }, 10)), "127.0.0.1");
                link.Receiver.Process(Util.GetBytes(Report(new string[] { "FTP", "SMTP", "HTTP" }, new double[] { 0.15, 0, 0 }, 10)), "127.0.0.1");
                link.Receiver.Process(Util.GetBytes(Report(order, new double[] { 0.2, 0, 0 }, 10)), "127.0.0.1");
                link.Receiver.Process(Util.GetBytes(Report(new string[] { "FTP", "SMTP", "HTTP" }, new double[] { 3, 0, 0 }, 10)), "127.0.0.1");

                Assert.Equal(new long[] { 11, 2, 3, 4 }, link.Reports[0].ProtocolBytes);
                Assert.Equal(new long[] { 1, 12, 3, 4 }, link.Reports[1].ProtocolBytes);
                Assert.Equal(new long[] { 11, 2, 3, 4 }, link.Reports[2].ProtocolBytes);
                Assert.Equal(new long[] { 11, 2, 3, 4 }, link.Reports[3].ProtocolBytes);
            }
        }

        [Serializable]
        public class OtherData : DataClass
        {
        }

        [Fact]
        public void OnlyListedTypesAreRead()
        {
            MemoryStream m = new MemoryStream();
            new BinaryFormatter().Serialize(m, new OtherData());
            // The serializable subclass comes back as null, while a plain DataClass decodes.
            Assert.Null(Util.GetDataClass(m.ToArray()));
            Assert.NotNull(Util.GetDataClass(Util.GetBytes(new DataClass())));
        }
    }
}
