/*
 * Opens the main server window only when no other process holds the named mutex, and lets go of
 * that mutex on application exit.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace ETReporterServer
{
    static class Program
    {
        private static Mutex m_Mutex;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            m_Mutex = new Mutex(false, "ServerMutex");
            // A zero timeout makes a second instance return at once, skipping Run and ending.
            if (m_Mutex.WaitOne(TimeSpan.Zero, false))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // OnExit frees the mutex so a later launch can acquire it.
                Application.ApplicationExit += new EventHandler(OnExit);
                Application.Run(new Form1());
            }
        }

        private static void OnExit(object sender,EventArgs args)
        {
            m_Mutex.ReleaseMutex();
            m_Mutex.Close();
        }

        


    }
}
