using System;
using System.IO;

namespace ETReporterServer
{
    /// <summary>
    /// ET event args is used to create an event so the forms class can log the string passed into the event args, to the log text box.
    /// 
    /// Since it derived from event args it simplifies forwarding an event to an
    /// Event listener. 
    /// </summary>
    public class ETEventArgs : EventArgs
    {
    
        public string message = "";
        public ETEventArgs(string msg)
        {
            message = msg;
        }

        public void Log()
        {
            StreamWriter sw = null;
            try
            {
                // Appends to Log.txt in the current working directory; any failure opening or
                // writing is swallowed so logging doesn't throw.
                sw = new StreamWriter("Log.txt", true);
                sw.WriteLine(DateTime.Now.ToString() + "|" + message);
            }
            catch
            {
 
            }
            // sw stays null when opening failed.
            if(sw!=null)
                sw.Close();
        }
    }
}
