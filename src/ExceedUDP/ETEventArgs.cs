/*
 * Carries an error message to error subscribers and can append it, with a timestamp, to Log.txt in
 * the working directory; write failures are ignored.
 */
using System;
using System.IO;
namespace ExceedUDP
{
	public class ETEventArgs:EventArgs
	{
		public string message = "";
		public ETEventArgs (String msg)
		{
			message = msg;
		}
		public void Log ()
		{
			StreamWriter sw = null;
			try {
				sw = new StreamWriter ("Log.txt", true);
				sw.WriteLine (DateTime.Now.ToString () + " : " + this.message);
			} catch {
			}
			if (sw != null)
				sw.Close ();
		}
	}
}
