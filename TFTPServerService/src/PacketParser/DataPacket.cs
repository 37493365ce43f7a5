using System;

namespace TFTPServer.Service.PacketParser
{
	/// <summary>
	/// A block of a file's data.
	/// </summary>
	public class DataPacket : Packet
	{
		public DataPacket(IncomingPacket packet)
			: base(OpCodes.DATA, packet)
		{
			BlockNumber = packet.ReadUShort();
			Data = packet.Data;
			StartIndex = packet.CurrentReadingIndex;
			Length = packet.UnreadBytes;
		}

		public UInt16 BlockNumber { get; private set; }

		/// <summary>
		/// The received buffer; the payload starts at StartIndex.
		/// </summary>
		public Byte[] Data { get; private set; }

		public Int32 StartIndex { get; private set; }

		/// <summary>
		/// Number of payload bytes.
		/// </summary>
		public Int32 Length { get; private set; }

		public static OutgoingPacket CreateOutgoingPacket(UInt16 blockNumber, Byte[] data, UInt16 length)
		{
			OutgoingPacket packet = new OutgoingPacket(length + 4);
			packet.WriteUShort((UInt16)OpCodes.DATA);
			packet.WriteUShort(blockNumber);
			packet.WriteBytes(data, length);
			return packet;
		}
	}
}
