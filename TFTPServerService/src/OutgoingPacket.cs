using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TFTPServerStringResources;

namespace TFTPServer.Service
{
	public class OutgoingPacket
	{
		#region Constructors

		/// <summary>
		/// Creates buffer length of 1024 bytes
		/// </summary>
		public OutgoingPacket(): this(1024) {}

		/// <summary>
		/// Initializes the buffer length to large enough value. 
		/// The length is inflexible, exceeding it may result in an exception.
		/// </summary>
		public OutgoingPacket(Int32 dataLength)
		{
			data = new List<Byte>(dataLength);
			maxPacketPayload = dataLength - 1;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Returns copy of internal buffer.
		/// </summary>
		public Byte[] Data
		{
			get { return data.ToArray(); }
		}

		/// <summary>
		/// Returns the type of packet ("opcode" in standard terms).
		/// </summary>
		public UInt32 PDUType
		{
			get { return ((UInt32)(data[0]) << 8) + data[1]; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Writes a 16-bit value into the packet buffer, high byte first.
		/// </summary>
		public void WriteUShort(UInt16 number)
		{
			data.Add((Byte) ((number >> 8) & 0xFF));
			data.Add((Byte) (number & 0xFF));
		}
		
		private static string TRUNCATED
		{
			get
			{
				if (TFTPSettings.ForceAsciiErrors)
				{
					return "[MESSAGE TRUNCATED]";
				}
				return TFTPServerStrings.TFTPServerService_TFTPServer_MessageTruncated;
			}
		}

		/// <summary>
		/// Writes a string into packet buffer. 
		/// String is ASCII-encoded, with a zero terminator at the string's tail.
		/// </summary>
		/// <param name="str">String to write</param>
		public void WriteString(String str)
		{
			if (str.Length > maxPacketPayload)
			{
				str = str.Substring(0, maxPacketPayload - TRUNCATED.Length) + TRUNCATED;
			}
			Byte[] bytes = Encoding.ASCII.GetBytes(str);
			data.AddRange(bytes);
			data.Add(0);
		}

		public void WriteUtf8String(String str)
		{
			int size = Encoding.UTF8.GetByteCount(str);
			List<Byte> bytes = null;

			if (Encoding.UTF8.GetByteCount(str) > maxPacketPayload)
			{
				byte[] truncMark = Encoding.UTF8.GetBytes(TRUNCATED);
				while (size + truncMark.Length > maxPacketPayload)
				{
					str = str.Remove(str.Length - 1, 1);
					size = Encoding.UTF8.GetByteCount(str);
				}

				bytes = new List<Byte>(Encoding.UTF8.GetBytes(str));
				bytes.AddRange(truncMark);
			}
			else
			{
				bytes = new List<Byte>(Encoding.UTF8.GetBytes(str));
			}
			
			data.AddRange(bytes);
			data.Add(0);
		}

		/// <summary>
		/// Inserts array of bytes into buffer packed "as is" -- without zero tail and length field.
		/// Used for transmitting large datagrams of data which do not need encoding.
		/// Be sure to write those packets in the end of packet buffer.
		/// </summary>
		public void WriteBytes(Byte[] buffer, UInt16 numberOfBytesToSend)
		{
			Byte[] bytes = new Byte[numberOfBytesToSend];
			Array.Copy(buffer, 0, bytes, 0, numberOfBytesToSend);

			data.AddRange(bytes);
		}
		#endregion

		#region Instance variables

		/// <summary>
		/// Internal buffer to hold packet data.
		/// </summary>
		private readonly List<Byte> data;

		private Int32 maxPacketPayload;

		#endregion
	}
}
