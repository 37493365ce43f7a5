/*
 * Unit tests that parse and build packets from byte arrays alone, with no socket. They cover
 * option reading, the exception types for malformed input, and the encoding chosen for error
 * messages.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

using TFTPServer.Service;
using TFTPServer.Service.PacketParser;
using Xunit;

namespace TFTPServerService.Tests
{
	public class PacketParserTests
	{
		/// <summary>
		/// Parses the bytes as they lie in a receive buffer that is larger than the packet.
		/// </summary>
		private static Packet Parse(params Byte[] bytes)
		{
			// The 16 spare bytes force parsing to respect the length passed rather than the buffer
			// size.
			Byte[] buffer = new Byte[bytes.Length + 16];
			bytes.CopyTo(buffer, 0);
			return Packet.Parse(new IncomingPacket(bytes.Length, new IPEndPoint(IPAddress.Loopback, 1000), buffer));
		}

		private static Byte[] Request(String text)
		{
			return new Byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
		}

		[Fact]
		public void RequestOptionsAreReadInAnyCaseAndUnknownOnesSkipped()
		{
			// windowsize is not an option RequestPacket knows, so its pair is skipped; BlkSize and
			// TSIZE match after lowercasing.
			RequestPacket packet = (RequestPacket)Parse(Request("a.bin\0octet\0BlkSize\01024\0windowsize\04\0TSIZE\00\0"));

			Assert.Equal(Packet.OpCodes.READ_REQUEST, packet.OpCode);
			Assert.Equal("a.bin", packet.FileName);
			Assert.Equal("octet", packet.Mode);
			Assert.Equal((UInt16?)1024, packet.BlockSize);
			Assert.Equal((UInt64?)0, packet.TransferSize);
			Assert.Null(packet.Timeout);
		}

		[Fact]
		public void MalformedPacketsAreRefused()
		{
			// The first packet's mode lacks its terminating zero, and 'big' is not a UInt16.
			// Opcode 9 is unknown, which Packet.Parse reports with the other exception type.
			Assert.Throws<IncorrectTftpPacketException>(() => Parse(Request("a.bin\0octet")));
			Assert.Throws<IncorrectTftpPacketException>(() => Parse(Request("a.bin\0octet\0blksize\0big\0")));
			Assert.Throws<IncorrectTftpOperationException>(() => Parse(0, 9, 0, 1));
		}

		[Fact]
		public void ErrorMessageIsAsciiOnlyWhenForced()
		{
			// ForceAsciiErrors is static and shared, so the finally block puts false back for
			// other tests.
			try
			{
				TFTPSettings.ForceAsciiErrors = true;
				Byte[] ascii = ErrorPacket.CreateOutgoingPacket(TFTPErrors.FILE_NOT_FOUND, "Datei {0}", "ä").Data;
				TFTPSettings.ForceAsciiErrors = false;
				Byte[] utf8 = ErrorPacket.CreateOutgoingPacket(TFTPErrors.FILE_NOT_FOUND, "Datei {0}", "ä").Data;

				Assert.Equal(new Byte[] { 0, 5, 0, 1 }.Concat(Encoding.ASCII.GetBytes("Datei ?\0")), ascii);
				Assert.Equal(new Byte[] { 0, 5, 0, 1 }.Concat(Encoding.UTF8.GetBytes("Datei ä\0")), utf8);
			}
			finally
			{
				TFTPSettings.ForceAsciiErrors = false;
			}
		}
	}
}
