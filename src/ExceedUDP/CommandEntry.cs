/*
 * Defines the wire units and shared constants of the UDP protocol and converts between them and
 * bytes. CommandEntry is a client-to-server frame with a 10-byte header (total size, flag, logout
 * byte, piece number) followed by optional data; Command is the 8-byte server reply of code and
 * number. Util builds and parses both, and serializes the DataClass report with BinaryFormatter,
 * limiting which types may be read back to those the report uses.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;

namespace ExceedUDP
{
	//Command's entry of qequence.
	//flag = 0:single command.
	// = 1:common framement .
	// = 2:the end of framement.
	// = 3:log in.

	public class CommandEntry
	{
		public byte[] DataPiece;
		public int PieceNum;
		public byte flag;
		public bool logout;
		/// <summary>
		/// Full frame length on the wire: 10 header bytes plus the data length, e.g. 10 with no
		/// data or 1024 for a full 1014-byte piece.
		/// </summary>
		public int size;
		public CommandEntry(Int32 n,byte[] Data,byte f,bool logout)
		{
			PieceNum = n;
			DataPiece = Data;
			flag = f;
			this.logout = logout;
			if(Data == null)
				size = 10;
			else
				size = Data.Length + 10;
		}
	}

	public class Command
	{
		/// <summary>
		/// One of the CMD_ codes in Consts.
		/// </summary>
		public int CommandCode;
		/// <summary>
		/// For CMD_PIECEACK this carries the acknowledged piece number; the other replies send 0.
		/// </summary>
		public int Number;
		public Command(int cmdCode,int n)
		{
			this.CommandCode = cmdCode;
			Number = n;
		}
	}

	public class Consts
	{
		public Consts()
		{
		}
		public static int CMD_PING = 1;
		public static int CMD_ACCEPT = 2;
		public static int CMD_SINGLEACK = 3;
		public static int CMD_PIECEACK = 4;
		public static int CMD_SERVERCLOSE = 5;
		/// <summary>
		/// Timer values in milliseconds.
		/// </summary>
		public static int T_PINGDELAY = 3000;
		public static int T_CLIENTTIMEOUT = 60000;
		public static int T_CLEANDELAY = 3000;
		public static int T_SERVERTIMEOUT = 10000;
		public static int T_RESENDDELAY = 500;
		public static int T_SESSIONCHANGE = 3000;
		public static int MAXBUFFERLEN = 1024;
		/// <summary>
		/// Largest data piece that fits one receive buffer after the 10-byte header: 1024 - 10 =
		/// 1014.
		/// </summary>
		public static int MAXDATALENGTH = MAXBUFFERLEN - 10;
		public static int MAXSESSIONTABLE = 30000;
		/// <summary>
		/// Fraction of the connected client count that a session's top protocol score must exceed
		/// before Receiver fixes its protocol; e.g. 5 clients need a score above 2.0.
		/// </summary>
		public static double SCORELIMITE = 0.4;
	}

	public class Util
	{
		/// <summary>
		/// Restricts deserialization to the report class and the string and array types its fields
		/// use; any other type name throws, which GetDataClass turns into null.
		/// </summary>
		private sealed class DataClassBinder : SerializationBinder
		{
			private static readonly Type[] AllowedTypes = new Type[] {
				typeof(DataClass), typeof(string), typeof(string[]), typeof(string[][]),
				typeof(long[]), typeof(ushort[]), typeof(double[]), typeof(double[][]), typeof(byte[]) };

			public override Type BindToType(string assemblyName, string typeName)
			{
				foreach(Type t in AllowedTypes)
				{
					if(t.FullName == typeName)
						return t;
				}
				throw new SerializationException("Unexpected type in data: " + typeName);
			}
		}

		/// <summary>
		/// Produces 8 bytes: CommandCode then Number, each as a 32-bit integer in the host's byte
		/// order.
		/// </summary>
		public static byte[] GetBytes(Command cmd)
		{
			int i = 0;
			Byte[] result = new Byte[8];
			BitConverter.GetBytes(cmd.CommandCode).CopyTo(result,i);
			i += 4;
			BitConverter.GetBytes(cmd.Number).CopyTo(result,i);
			return result;
		}

		/// <summary>
		/// Layout matches GetCommandEntry: size at 0, flag at 4, logout at 5, piece number at 6,
		/// data from 10. The flag is written as a 16-bit value that also covers offset 5, so the
		/// logout write must come after it.
		/// </summary>
		public static byte[] GetBytes(CommandEntry cmd)
		{
			int i = 0;
			Byte[] result = new Byte[cmd.size];
			BitConverter.GetBytes(cmd.size).CopyTo(result,i);
			i += 4;
			BitConverter.GetBytes((Int16)cmd.flag).CopyTo(result,i);
			i ++;
			BitConverter.GetBytes(cmd.logout).CopyTo(result,i);
			i ++;
			BitConverter.GetBytes(cmd.PieceNum).CopyTo(result,i);
			i += 4;
			if(cmd.DataPiece == null)
				return result;
			cmd.DataPiece.CopyTo(result,i);
			return result;
		}

		/// <summary>
		/// Returns null when serialization fails or yields no bytes, which Sender.Send treats as
		/// nothing to send.
		/// </summary>
		public static byte[] GetBytes(DataClass dc)
		{
			try
			{
				MemoryStream memStream = new MemoryStream();
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(memStream,dc);
				if(memStream.Length == 0)
					return null;
				memStream.Seek(0,SeekOrigin.Begin);
				Byte[] a = new Byte[memStream.Length];
				memStream.Read(a,0,a.Length);
				return a;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns null on any failure, including a type the binder rejects, so Receiver.Process
		/// simply ignores such reports.
		/// </summary>
		public static DataClass GetDataClass(Byte[] buf)
		{
			try
			{
				MemoryStream memStream = new MemoryStream();
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new DataClassBinder();
				memStream.Write(buf,0,buf.Length);
				memStream.Seek(0,SeekOrigin.Begin);
				DataClass Result = (DataClass)formatter.Deserialize(memStream);
				return Result;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads the code from index and the number from index + 4; a read past the buffer end is
		/// caught and gives null.
		/// </summary>
		public static Command GetCommand(Byte[] buf,int index,int length)
		{
			try
			{
				Command Result = new Command(0,0);
				Result.CommandCode = BitConverter.ToInt32(buf,index);
				Result.Number = BitConverter.ToInt32(buf,index+4);
				return Result;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads the header from the start of buf and copies Size - 10 data bytes; a Size that does
		/// not fit the buffer throws inside the try and yields null, so the receive loop skips the
		/// datagram.
		/// </summary>
		public static CommandEntry GetCommandEntry(Byte[] buf,int index,int length)
		{
			try
			{
				int Start = 4;
				int Size = BitConverter.ToInt32(buf,0);
				byte flag = buf[Start];
				Start ++;
				bool logout = BitConverter.ToBoolean(buf,Start);
				Start ++;
				int PieceNum = BitConverter.ToInt32(buf,Start);
				Start += 4;
				byte[] DataPiece = null;
				if(Size == 10)
					DataPiece = null;
				else
				{
					DataPiece = new byte[Size - 10];
					Array.Copy(buf,Start,DataPiece,0,Size - 10);
				}
				CommandEntry Result = new CommandEntry(PieceNum,DataPiece,flag,logout);
				return Result;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
