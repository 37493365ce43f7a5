/*
 * Reads and writes TFTP ACK packets, which carry only the number of the block acknowledged.
 */
using System;

namespace TFTPServer.Service.PacketParser
{
	public class AcknowledgePacket : Packet
	{
		public AcknowledgePacket(IncomingPacket packet)
			: base(OpCodes.ACKNOWLEDGEMENT, packet)
		{
			BlockNumber = packet.ReadUShort();
		}

		public UInt16 BlockNumber { get; private set; }

		public static OutgoingPacket CreateOutgoingPacket(UInt16 blockNumber)
		{
			// Four bytes: two for opcode 4, then two for the block number.
			OutgoingPacket packet = new OutgoingPacket(4);
			packet.WriteUShort((UInt16)OpCodes.ACKNOWLEDGEMENT);
			packet.WriteUShort(blockNumber);
			return packet;
		}
	}
}
