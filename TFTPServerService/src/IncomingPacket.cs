using System;
using System.Linq;
using System.Text;
using System.Net;

using TFTPServer.Service.PacketParser;
using TFTPServerStringResources;

using ValteMex.Logging;

namespace TFTPServer.Service
{
	public class IncomingPacket
	{
		/// <summary>
		/// Creates instance of IncomingPacket structure with data read from socket.
		/// </summary>
		public IncomingPacket(Int32 length, IPEndPoint sender, Byte[] data)
		{
			if (length < 4)
			{
				throw new IncorrectTftpPacketException(TFTPServerStrings.TFTPServerService_IncomingPacket_ZeroPacketFormatString, length);
			}

			this.length = length;
			this.sender = sender;
			this.data = data;

			currentReadingIndex = 0;
		}

		#region Properties

		/// <summary>
		/// Length of the packet in bytes
		/// </summary>
		public Int32 Length
		{
			get { return length; }
		}

		/// <summary>
		/// The sender of the packet.
		/// </summary>
		public IPEndPoint Sender
		{
			get { return sender; }
		}

		/// <summary>
		/// Raw packet data.
		/// </summary>
		public Byte[] Data
		{
			get { return data;  }
		}

		/// <summary>
		/// Index of the first unread byte in the packet.
		/// </summary>
		public Int32 CurrentReadingIndex
		{
			get { return currentReadingIndex; }
		}

		/// <summary>
		/// Gets number of unread BYTES left.
		/// </summary>
		public Int32 UnreadBytes
		{
			get { return length - currentReadingIndex; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Reads ASCII-encoded text string without \0 from packet structure. 
		/// Returns null when unable to find \0.
		/// </summary>
		public String ReadString()
		{
			Int32 nextIndexOfZero = Array.IndexOf(data, (Byte)0, currentReadingIndex, length - currentReadingIndex);
			if (nextIndexOfZero == currentReadingIndex)
			{
				_log.InfoFormat("Zero-length string at offset: {0}", currentReadingIndex);
				// skip 0
				currentReadingIndex++;
				return "";
			}

			if (nextIndexOfZero == -1)
			{
				_log.InfoFormat("String without ending zero at offset: {0}", currentReadingIndex);
				return null;
			}

			String result = Encoding.ASCII.GetString(data, currentReadingIndex, nextIndexOfZero - currentReadingIndex);
			currentReadingIndex = nextIndexOfZero + 1; // skip 0
			return result;
		}

		/// <summary>
		/// Reads 16-bit value from packet starting from current offset.
		/// </summary>
		public UInt16 ReadUShort()
		{
			return (UInt16)((data[currentReadingIndex++] << 8) + data[currentReadingIndex++]);
		}

		/// <summary>
		/// Reads OpCode from the packet.
		/// </summary>
		public Packet.OpCodes ReadOpCode()
		{
			return (Packet.OpCodes)ReadUShort();
		}

		#endregion

		#region Instance variables

		private readonly Int32 length;
		private readonly IPEndPoint sender;
		private readonly Byte[] data;
		private Int32 currentReadingIndex;

		/// <summary>
		/// Logging facility for the outer class
		/// </summary>
		private static readonly Log _log = new Log();

		#endregion
	}
}
