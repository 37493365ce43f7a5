/*
 * Reads the error packets a client sends and builds the ones the server sends: opcode 5, the error
 * code, then the message. TFTPSettings.ForceAsciiErrors decides how the message is encoded.
 */
using System;

namespace TFTPServer.Service.PacketParser
{
	public class ErrorPacket : Packet
	{
		public ErrorPacket(IncomingPacket packet)
			: base(OpCodes.ERROR, packet)
		{
			ErrorCode = (TFTPErrors)packet.ReadUShort();
			ErrorMessage = packet.ReadString();
		}

		public TFTPErrors ErrorCode { get; private set; }

		public String ErrorMessage { get; private set; }

		/// <summary>
		/// Creates an error packet; the message is formatted only when args are given.
		/// </summary>
		public static OutgoingPacket CreateOutgoingPacket(TFTPErrors code, String message, params Object[] args)
		{
			// Without args the message is sent as it stands, so braces in it are not treated as
			// placeholders.
			if (args.Length > 0)
				message = String.Format(message, args);

			OutgoingPacket packet = new OutgoingPacket();
			packet.WriteUShort((UInt16)OpCodes.ERROR);
			packet.WriteUShort((UInt16)code);
			// As the tests show, ASCII turns a character such as 'ä' into '?', while UTF-8 keeps
			// it.
			if (TFTPSettings.ForceAsciiErrors)
				packet.WriteString(message);
			else
				packet.WriteUtf8String(message);
			return packet;
		}
	}
}
