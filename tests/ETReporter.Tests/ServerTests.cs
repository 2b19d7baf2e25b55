/*
 * Starts the server window on its own UI thread, feeds it UDP reports through a loopback link, and
 * checks the traffic list, the attack map text and where receiver errors are logged. Every control
 * read or click goes through Invoke on the form, and each test closes the form and joins the
 * thread. A second class calls the attack map builder directly with link tables and sighting
 * times.
 */
using System;
using System.Collections;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ETReporterServer;
using ExceedUDP;
using Xunit;

namespace ETReporter.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Runs the delegate on the form's UI thread through Invoke and waits for its result, since
        /// the controls may only be touched from that thread.
        /// </summary>
        static object Read(Form1 form, Func<object> read)
        {
            return form.Invoke(read);
        }

        static string Rows(Form1 form)
        {
            return (string)Read(form, () =>
            {
                string rows = "";
                // Each row becomes its first four columns joined by spaces, one line per row, so a
                // test can match a whole row with Contains.
                foreach (ListViewItem item in ((ListView)form.Controls["listViewTraffic"]).Items)
                    rows += string.Join(" ", new[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[3].Text }) + "\n";
                return rows;
            });
        }

        static Form1 Show(out Thread ui)
        {
            Form1 form = new Form1();
            // Application.Run gives the form its own message loop on this thread, which keeps
            // running until the form closes.
            ui = new Thread(() => Application.Run(form));
            ui.Start();
            return form;
        }

        [Fact]
        public void WindowShowsEachHostsTrafficAndTheAttackMap()
        {
            Thread ui;
            Form1 form = Show(out ui);
            DateTime start = DateTime.Now;
            using (Link link = new Link())
            {
                Sender sender = link.Connect(int.Parse(ConfigurationManager.AppSettings["ServerPort"]));
                string[] protocols = { "HTTP", "SMTP", "Others" };
                string[] files = { "HTM", "Others" };
                // The uncertain section is sent empty, so only protocol, file type and IP list
                // data reach the window.
                sender.AddUncertain(new string[0], new ushort[0], new string[0][], new double[0][], new long[0]);
                sender.AddProtocol(protocols, new long[] { 100, 0, 5 });
                sender.AddFileType(files, new long[] { 100, 5 });
                sender.AddIPList(new[] { "127.0.0.3" }, new[] { start.ToBinary() }, new byte[] { 0 });
                sender.Send();
                Link.WaitFor(() => Rows(form).Contains("127.0.0.1 Protocol HTTP 100\n"), 10);

                // running totals replace the host's figures; 127.0.0.4 reached the host after it was first seen
                sender.AddProtocol(protocols, new long[] { 150, 20, 5 });
                sender.AddFileType(files, new long[] { 150, 25 });
                sender.AddIPList(new[] { "127.0.0.4" }, new[] { start.AddSeconds(1).ToBinary() }, new byte[] { 1 });
                sender.Send();
                Link.WaitFor(() => Rows(form).Contains("127.0.0.1 Protocol HTTP 150\n"), 10);
            }
            // The exact text shows just five rows after both sends, so the second report replaced
            // the host's rows rather than adding to them.
            Assert.Equal("127.0.0.1 Protocol HTTP 150\n127.0.0.1 Protocol SMTP 20\n127.0.0.1 Protocol Others 5\n"
                + "127.0.0.1 File type HTM 150\n127.0.0.1 File type Others 25\n", Rows(form));

            // The click and the text read share one Invoke, so the map text is read only after the
            // click handler has run.
            string map = (string)Read(form, () =>
            {
                ((Button)form.Controls["buttonAttackMap"]).PerformClick();
                return form.Controls["textBoxAttackMap"].Text;
            });
            Assert.Contains("127.0.0.3 -> 127.0.0.1", map);
            Assert.Contains("Attack map from 127.0.0.4", map);
            Assert.DoesNotContain("127.0.0.4 ->", map);

            // Closing through Invoke ends Application.Run, and only then can Join return.
            form.Invoke(new MethodInvoker(form.Close));
            ui.Join();
        }

        [Fact]
        public void ReceiverErrorsGoToTheLogFileAndTheWindow()
        {
            int port = int.Parse(ConfigurationManager.AppSettings["ServerPort"]);
            using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // With address reuse off, this bind keeps the server's receiver from binding the
                // same port, which is what makes it report an error.
                taken.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                taken.Bind(new IPEndPoint(IPAddress.Loopback, port));
                Thread ui;
                Form1 form = Show(out ui);
                // IsHandleCreated is checked first, because Invoke cannot run before the form has
                // a window handle.
                Link.WaitFor(() => form.IsHandleCreated && ((string)Read(form, () => form.Controls["textBoxLog"].Text)).Contains("Receiver got a error"), 10);
                form.Invoke(new MethodInvoker(form.Close));
                ui.Join();
            }
            // The log file is read only after the form has closed and its thread has been joined.
            Assert.Contains("|Receiver got a error", File.ReadAllText("Log.txt"));
        }
    }

    public class AttackMapTests
    {
        /// <summary>
        /// Keys are "from-to" pairs, and each one is given the value "HTTP".
        /// </summary>
        static Hashtable Links(params string[] links)
        {
            Hashtable table = new Hashtable();
            foreach (string link in links)
                table[link] = "HTTP";
            return table;
        }

        /// <summary>
        /// Each IP seen one second after the one before it.
        /// </summary>
        static Hashtable SeenInOrder(params string[] ips)
        {
            // IP number i is seen i seconds after a fixed start, so an earlier position in the
            // list means an earlier sighting.
            Hashtable table = new Hashtable();
            for (int i = 0; i < ips.Length; i++)
                table[ips[i]] = new DateTime(2026, 1, 1).AddSeconds(i).ToBinary();
            return table;
        }

        static string Describe(AttackMap map)
        {
            // Null nodes and edges with a null From are skipped, so only filled entries show up in
            // the text.
            string text = string.Join(",", map.Nodes.Where(n => n != null));
            foreach (Edge edge in map.Edges.Where(e => e.From != null))
                text += " " + edge.From + ">" + edge.To;
            return text;
        }

        [Fact]
        public void EachRootGetsTheChainItReachesAndLaterSourcesAreDropped()
        {
            // D was first seen after B, so D-B is no attack on B and D stands alone
            AttackMapList maps = Attack.GetAttackMap(Links("A-B", "B-C", "D-B"), SeenInOrder("A", "B", "C", "D"));
            // Sorting the descriptions makes the check pass whatever order the maps come back in.
            Assert.Equal(new[] { "A,B,C A>B B>C", "D" }, maps.Cast<AttackMap>().Select(Describe).OrderBy(m => m));
        }

        [Fact]
        public void NoSightingsOrNoLinksGiveNoMap()
        {
            // With no links there is no map, whether or not any IPs were seen.
            Assert.Null(Attack.GetAttackMap(new Hashtable(), new Hashtable()));
            Assert.Null(Attack.GetAttackMap(new Hashtable(), SeenInOrder("A")));
        }
    }
}
