using System;
using System.Collections;
using System.Configuration;
using System.Windows.Forms;
using ExceedUDP;

namespace ETReporterServer
{
    /// <summary>
    /// The server's main window. It receives the clients' reports, shows each host's traffic,
    /// builds the attack map from the connections the clients saw and logs errors.
    /// </summary>
    public partial class Form1 : Form
    {
        private Receiver m_Receiver;
        /// <summary>
        /// Links "remoteIP-HostIP" to the protocol of that connection
        /// </summary>
        private Hashtable LinkList = new Hashtable();
        /// <summary>
        /// The earliest time each IP was seen, as a DateTime binary long
        /// </summary>
        private Hashtable IPState = new Hashtable();

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // int.Parse throws if ServerPort is missing or not a number, before listening starts.
            m_Receiver = new Receiver(ConfigurationManager.AppSettings["ServerIP"], int.Parse(ConfigurationManager.AppSettings["ServerPort"]));
            m_Receiver.OnOutputData += new OutputDataClassHandler(m_Receiver_OnOutputData);
            m_Receiver.OnErrorOccur += new ExceedErrorHandler(m_Receiver_OnErrorOccur);
            m_Receiver.StartListen();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_Receiver.StopListen();
        }

        /// <summary>
        /// A report arrives on the receiver's thread: hand it to the window's thread.
        /// </summary>
        private void m_Receiver_OnOutputData(OutputDataClass data)
        {
            // Invoke blocks the receiver's thread until ShowReport finishes, so reports are
            // applied one at a time.
            Invoke(new OutputDataClassHandler(ShowReport), data);
        }

        /// <summary>
        /// Replaces the host's figures with the running totals it sent, and keeps its new links.
        /// </summary>
        private void ShowReport(OutputDataClass data)
        {
            // Walks backwards so RemoveAt does not shift rows that are still to be checked.
            for (int i = listViewTraffic.Items.Count - 1; i >= 0; i--)
            {
                if (listViewTraffic.Items[i].Text == data.HostIP)
                    listViewTraffic.Items.RemoveAt(i);
            }
            for (int i = 0; i < data.ProtocolName.Length; i++)
                listViewTraffic.Items.Add(new ListViewItem(new string[] { data.HostIP, "Protocol", data.ProtocolName[i], data.ProtocolBytes[i].ToString() }));
            for (int i = 0; i < data.FileTypeName.Length; i++)
                listViewTraffic.Items.Add(new ListViewItem(new string[] { data.HostIP, "File type", data.FileTypeName[i], data.FileTypeBytes[i].ToString() }));

            for (int i = 0; i < data.NewIPList.Length; i++)
            {
                // Value[i] indexes ProtocolName, so each new IP's protocol must be among the names
                // in the same report. The "remote-host" order is what Attack splits into From and
                // To. A repeated link keeps the latest protocol.
                LinkList[data.NewIPList[i] + "-" + data.HostIP] = data.ProtocolName[data.Value[i]];
                // Both ends are stamped because Attack drops any edge whose ends have no time.
                SeenAt(data.NewIPList[i], data.IPConnectTime[i]);
                SeenAt(data.HostIP, data.IPConnectTime[i]);
            }
        }

        /// <summary>
        /// Keeps the earliest time the IP was seen.
        /// </summary>
        private void SeenAt(string IP, long time)
        {
            // Only an earlier time replaces the stored one.
            if (!IPState.Contains(IP) || DateTime.FromBinary(time) < DateTime.FromBinary((long)IPState[IP]))
                IPState[IP] = time;
        }

        private void m_Receiver_OnErrorOccur(ExceedUDP.ETEventArgs ETA)
        {
            ETEventArgs e = new ETEventArgs(ETA.message);
            e.Log();
            // The text box is only touched on the window's thread.
            Invoke(new MethodInvoker(delegate { textBoxLog.AppendText(e.message + Environment.NewLine); }));
        }

        private void buttonAttackMap_Click(object sender, EventArgs e)
        {
            // LinkList and IPState are read on the window's thread, the same thread ShowReport
            // writes them on, so reads and writes never overlap.
            AttackMapList maps = Attack.GetAttackMap(LinkList, IPState);
            if (maps == null)
            {
                textBoxAttackMap.Text = "No attack map.";
                return;
            }
            textBoxAttackMap.Clear();
            foreach (AttackMap map in maps)
            {
                // Nodes[0] is always the root of the map.
                textBoxAttackMap.AppendText("Attack map from " + map.Nodes[0] + Environment.NewLine);
                foreach (string node in map.Nodes)
                {
                    // Unused node slots are null.
                    if (node != null)
                        textBoxAttackMap.AppendText("  " + node + Environment.NewLine);
                }
                foreach (Edge edge in map.Edges)
                {
                    // Unused edge slots are default and have a null From.
                    if (edge.From != null)
                        textBoxAttackMap.AppendText("  " + edge.From + " -> " + edge.To + Environment.NewLine);
                }
            }
        }
    }
}
