using System;
using System.Net;

using TFTPServerStringResources;

namespace TFTPServer.Service.PacketParser
{
	/// <summary>
	/// A TFTP packet received from a client (RFC 1350).
	/// </summary>
	public abstract class Packet
	{
		public enum OpCodes : ushort
		{
			READ_REQUEST = 1,
			WRITE_REQUEST = 2,
			DATA = 3,
			ACKNOWLEDGEMENT = 4,
			ERROR = 5,
			OPTION_ACKNOWLEDGEMENT = 6
		}

		protected Packet(OpCodes opCode, IncomingPacket packet)
		{
			this.opCode = opCode;
			sender = packet.Sender;
		}

		public OpCodes OpCode
		{
			get { return opCode; }
		}

		/// <summary>
		/// The end point that the packet came from.
		/// </summary>
		public IPEndPoint Sender
		{
			get { return sender; }
		}

		/// <summary>
		/// Reads the packet's opcode and the rest of it by its type.
		/// </summary>
		public static Packet Parse(IncomingPacket packet)
		{
			OpCodes opCode = packet.ReadOpCode();
			switch (opCode)
			{
				case OpCodes.READ_REQUEST:
				case OpCodes.WRITE_REQUEST:
					return new RequestPacket(opCode, packet);
				case OpCodes.DATA:
					return new DataPacket(packet);
				case OpCodes.ACKNOWLEDGEMENT:
					return new AcknowledgePacket(packet);
				case OpCodes.ERROR:
					return new ErrorPacket(packet);
				default:
					throw new IncorrectTftpOperationException(TFTPServerStrings.TFTPServerService_Errors_UnknownOpCodeFormatString, (UInt16)opCode);
			}
		}

		private readonly OpCodes opCode;
		private readonly IPEndPoint sender;
	}
}
