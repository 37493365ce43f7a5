/*
 * Parses RRQ and WRQ bodies: the file name, the mode, then name and value pairs until no bytes
 * remain. Option names are lowercased before matching, and unknown options are read and dropped. A
 * value that does not parse as its option's type throws IncorrectTftpPacketException.
 */
using System;

using TFTPServerStringResources;

namespace TFTPServer.Service.PacketParser
{
	/// <summary>
	/// A read or write request with its options (RFC 2347 to 2349).
	/// </summary>
	public class RequestPacket : Packet
	{
		public RequestPacket(OpCodes opCode, IncomingPacket packet)
			: base(opCode, packet)
		{
			FileName = ReadString(packet);
			Mode = ReadString(packet);
			// Runs while bytes remain. If an option is repeated, the last value read wins.
			while (packet.UnreadBytes > 0)
			{
				String name = ReadString(packet).ToLowerInvariant();
				String value = ReadString(packet);
				if (name == StringConstants.INFO_BLKSIZE)
					BlockSize = ParseOption<UInt16>(name, value, UInt16.TryParse);
				else if (name == StringConstants.INFO_TSIZE)
					TransferSize = ParseOption<UInt64>(name, value, UInt64.TryParse);
				else if (name == StringConstants.INFO_TIMEOUT)
					Timeout = ParseOption<Byte>(name, value, Byte.TryParse);
			}
		}

		public String FileName { get; private set; }

		public String Mode { get; private set; }

		public UInt16? BlockSize { get; private set; }

		public UInt64? TransferSize { get; private set; }

		public Byte? Timeout { get; private set; }

		private delegate Boolean TryParse<T>(String text, out T value);

		/// <summary>
		/// Uses the target type's own TryParse, so a blksize of 70000 overflows UInt16 and is
		/// refused, as is a timeout above 255.
		/// </summary>
		private static T ParseOption<T>(String name, String value, TryParse<T> tryParse)
		{
			T result;
			if (!tryParse(value, out result))
				throw new IncorrectTftpPacketException(TFTPServerStrings.TFTPServerService_IncomingPacket_OptionValueFormatString, name, value);
			return result;
		}

		private static String ReadString(IncomingPacket packet)
		{
			// The offset is taken before reading, so the error names where the unterminated string
			// begins.
			Int32 offset = packet.CurrentReadingIndex;
			String result = packet.ReadString();
			if (result == null)
				throw new IncorrectTftpPacketException(TFTPServerStrings.TFTPServerService_IncomingPacket_NoStringEndFormatString, offset);
			return result;
		}
	}
}
