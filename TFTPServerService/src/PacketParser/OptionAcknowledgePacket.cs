/*
 * Any option passed as null is left out, so the packet lists only the options given a value,
 * always in the order block size, transfer size, timeout.
 */
using System;

namespace TFTPServer.Service.PacketParser
{
	/// <summary>
	/// Writes the acknowledgement of a request's options (RFC 2347).
	/// </summary>
	public static class OptionAcknowledgePacket
	{
		public static OutgoingPacket CreateOutgoingPacket(UInt16? blockSize, UInt64? transferSize, Byte? timeout)
		{
			OutgoingPacket packet = new OutgoingPacket();
			packet.WriteUShort((UInt16)Packet.OpCodes.OPTION_ACKNOWLEDGEMENT);
			WriteOption(packet, StringConstants.INFO_BLKSIZE, blockSize);
			WriteOption(packet, StringConstants.INFO_TSIZE, transferSize);
			WriteOption(packet, StringConstants.INFO_TIMEOUT, timeout);
			return packet;
		}

		private static void WriteOption(OutgoingPacket packet, String name, Object value)
		{
			if (value == null)
				return;
			packet.WriteString(name);
			// Name and value go out as zero-ended strings, so tsize 2053 gives "tsize\02053\0".
			packet.WriteString(value.ToString());
		}
	}
}
