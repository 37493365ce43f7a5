/*
 * End-to-end tests that start the real service once, from the static constructor, and talk to it
 * over UDP. Every test uses its own file names in one shared temporary folder. Downloads check
 * DATA block numbering and stop at a short block. Uploads read the written file back once the
 * server releases it. Helpers build raw packets byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using TFTPServer.Service;
using Xunit;

namespace TFTPServerService.Tests
{
	/// <summary>
	/// Downloads and uploads through the running service on 127.0.0.1 port 69.
	/// </summary>
	public class TransferTests
	{
		/// <summary>
		/// A random folder name under the temp path keeps separate runs from seeing each other's
		/// files.
		/// </summary>
		private static readonly String root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		static TransferTests()
		{
			// Transmission combines RootDirectory with the file name when each transfer is
			// created, so it must point at the temp folder before any request.
			TFTPSettings.RootDirectory = root;
			new TFTPService().Run();
		}

		[Fact]
		public void DownloadWithoutOptions()
		{
			// 3*512+100 bytes give three full blocks and a fourth of 100 bytes, which ends the
			// transfer.
			Byte[] content = CreateFile("plain.bin", 3 * 512 + 100);
			using (Client client = new Client())
			{
				client.Send(Request(1, "plain.bin"));
				Assert.Equal(content, ReceiveFile(client, 512));
			}
		}

		[Fact]
		public void DownloadWithBlockSizeAndTransferSize()
		{
			Byte[] content = CreateFile("options.bin", 2 * 1024 + 5);
			using (Client client = new Client())
			{
				client.Send(Request(1, "options.bin", "blksize", "1024", "tsize", "0"));
				// The options are answered with an OACK before any data. blksize echoes 1024, and
				// tsize 0 comes back as the file size, 2*1024+5 = 2053.
				Assert.Equal(Packet(6, "blksize\01024\0tsize\02053\0"), client.Receive());
				// ACK 0 confirms the OACK; block 1 follows it.
				client.Send(Ack(0));
				Assert.Equal(content, ReceiveFile(client, 1024));
			}
		}

		[Fact]
		public void DownloadOfMissingFileIsRefused()
		{
			using (Client client = new Client())
			{
				client.Send(Request(1, "missing.bin"));
				// Opcode 5 with error code 1, FILE_NOT_FOUND; the message text is not checked.
				Assert.Equal(new Byte[] { 0, 5, 0, 1 }, client.Receive().Take(4));
			}
		}

		[Fact]
		public void DownloadAnswersRepeatedAndWrongAcknowledgements()
		{
			Byte[] content = CreateFile("acks.bin", 512 + 10);
			using (Client client = new Client())
			{
				client.Send(Request(1, "acks.bin"));
				Byte[] first = client.Receive();
				// An ACK for block 0 while block 1 is outstanding makes the server resend block 1
				// unchanged.
				client.Send(Ack(0));
				Assert.Equal(first, client.Receive());
				// A block number never sent draws error code 4, but the transfer goes on: ACK 1
				// still gets block 2.
				client.Send(Ack(7));
				Assert.Equal(new Byte[] { 0, 5, 0, 4 }, client.Receive().Take(4));
				client.Send(Ack(1));
				// Block 2 carries the 10 bytes left after block 1's 512.
				Assert.Equal(content.Skip(512), client.Receive().Skip(4));
				client.Send(Ack(2));
			}
		}

		[Fact]
		public void UploadWithoutOptionsAndWithTransferSize()
		{
			Byte[] content = Content(2 * 512 + 3);
			// Without options, the WRQ is answered by ACK 0. With tsize 1027 (2*512+3), it is
			// answered by an OACK echoing that value.
			Assert.Equal(content, Upload("upload.bin", content, Ack(0), Request(2, "upload.bin")));
			Assert.Equal(content, Upload("tsize.bin", content, Packet(6, "tsize\01027\0"), Request(2, "tsize.bin", "tsize", "1027")));
		}

		[Fact]
		public void UploadOntoExistingFileReplacesOrKeepsIt()
		{
			Byte[] old = CreateFile("exists.bin", 100);
			Byte[] content = Content(200);
			try
			{
				// 600 bytes make two blocks, so this download stays open, waiting for ACK 1, while
				// exists.bin is uploaded.
				Byte[] other = CreateFile("other.bin", 600);
				using (Client download = new Client())
				{
					download.Send(Request(1, "other.bin"));
					download.Receive();
					Upload("exists.bin", content, Ack(0), Request(2, "exists.bin"));
					download.Send(Ack(1));
					Assert.Equal(other.Skip(512), download.Receive().Skip(4));
					download.Send(Ack(2));
				}
				// With renaming off, the old file is replaced, leaving a single exists file.
				Assert.Single(Directory.GetFiles(root, "exists*"));

				TFTPSettings.RenameExistingFiles = true;
				// With renaming on, the file holding content is moved aside under a name matching
				// exists_*.bin.
				Assert.Equal(old, Upload("exists.bin", old, Ack(0), Request(2, "exists.bin")));
				String kept = Directory.GetFiles(root, "exists_*.bin").Single();
				Assert.Equal(content, File.ReadAllBytes(kept));
			}
			finally
			{
				TFTPSettings.RenameExistingFiles = false;
			}
		}

		[Fact]
		public void UploadWritesRepeatedDataBlockOnce()
		{
			Byte[] content = Content(512 + 20);
			using (Client client = new Client())
			{
				client.Send(Request(2, "repeat.bin"));
				// Block 1 is sent twice and acknowledged both times, yet the file equals content,
				// so it was written once.
				Assert.Equal(Ack(0), client.Receive());
				client.Send(Data(1, content));
				Assert.Equal(Ack(1), client.Receive());
				client.Send(Data(1, content));
				Assert.Equal(Ack(1), client.Receive());
				client.Send(Data(2, content));
				Assert.Equal(Ack(2), client.Receive());
			}
			Assert.Equal(content, ReadWhenClosed("repeat.bin"));
		}

		[Fact]
		public void MainPortRefusesShortPacketAndUnknownOpCode()
		{
			using (Client client = new Client())
			{
				// Two bytes are only an opcode. Both this packet and opcode 9 get error code 4
				// from the main port.
				client.Send(0, 1);
				Assert.Equal(new Byte[] { 0, 5, 0, 4 }, client.Receive().Take(4));
				client.Send(0, 9, 0, 0);
				Assert.Equal(new Byte[] { 0, 5, 0, 4 }, client.Receive().Take(4));
			}
		}

		/// <summary>
		/// Sends the request, expects the first answer, sends the content and returns the file written.
		/// </summary>
		private static Byte[] Upload(String name, Byte[] content, Byte[] firstAnswer, Byte[] request)
		{
			using (Client client = new Client())
			{
				client.Send(request);
				Assert.Equal(firstAnswer, client.Receive());
				// Sends content.Length/512+1 blocks: 3 for 1027 bytes, the last holding 3. A
				// multiple of 512 ends with an empty block.
				for (Int32 block = 1; block <= content.Length / 512 + 1; block++)
				{
					client.Send(Data(block, content));
					Assert.Equal(Ack(block), client.Receive());
				}
			}
			return ReadWhenClosed(name);
		}

		/// <summary>
		/// Receives and acknowledges DATA packets from block 1 on, until a short one.
		/// </summary>
		private static Byte[] ReceiveFile(Client client, Int32 blockSize)
		{
			MemoryStream file = new MemoryStream();
			for (Int32 block = 1; ; block++)
			{
				Byte[] packet = client.Receive();
				// Ack(block) puts the block number at offsets 2 and 3, the same place a DATA
				// packet has it.
				Assert.Equal(Ack(block).Skip(2), packet.Skip(2).Take(2));
				Assert.Equal(3, packet[1]);
				file.Write(packet, 4, packet.Length - 4);
				client.Send(Ack(block));
				// A payload shorter than blockSize, even an empty one, is the last block.
				if (packet.Length - 4 < blockSize)
					return file.ToArray();
			}
		}

		/// <summary>
		/// Reads a file once the server has closed it.
		/// </summary>
		private static Byte[] ReadWhenClosed(String name)
		{
			// The server may still hold the file after the last ACK. The loop retries up to 50
			// failures, 100 ms apart; after that the IOException escapes.
			for (Int32 attempt = 0; ; attempt++)
			{
				try
				{
					return File.ReadAllBytes(Path.Combine(root, name));
				}
				catch (IOException) when (attempt < 50)
				{
					Thread.Sleep(100);
				}
			}
		}

		private static Byte[] Content(Int32 length)
		{
			// Bytes depend on both index and length, so files of different sizes differ: length 10
			// starts 10, 17, 24.
			return Enumerable.Range(0, length).Select(i => (Byte)(i * 7 + length)).ToArray();
		}

		private static Byte[] CreateFile(String name, Int32 length)
		{
			Byte[] content = Content(length);
			File.WriteAllBytes(Path.Combine(root, name), content);
			return content;
		}

		private static Byte[] Packet(Int32 opCode, String text)
		{
			return new Byte[] { 0, (Byte)opCode }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
		}

		private static Byte[] Request(Int32 opCode, String name, params String[] options)
		{
			return Packet(opCode, name + "\0octet\0" + String.Concat(options.Select(option => option + "\0")));
		}

		private static Byte[] Ack(Int32 block)
		{
			// The block number is big-endian, high byte first: block 258 gives 1, 2.
			return new Byte[] { 0, 4, (Byte)(block >> 8), (Byte)block };
		}

		/// <summary>
		/// DATA packet with the given 512-byte block of the content.
		/// </summary>
		private static Byte[] Data(Int32 block, Byte[] content)
		{
			// Block 1 starts at offset 0; a block past the end gets an empty payload.
			Int32 offset = (block - 1) * 512;
			return new Byte[] { 0, 3, (Byte)(block >> 8), (Byte)block }
				.Concat(content.Skip(offset).Take(512)).ToArray();
		}

		/// <summary>
		/// A UDP client that talks to port 69 first, then to the port that answered.
		/// </summary>
		private sealed class Client : IDisposable
		{
			public Client()
			{
				// A receive that waits more than 5 s throws, so a missing answer fails the test
				// instead of hanging.
				udp.Client.ReceiveTimeout = 5000;
			}

			public void Send(params Byte[] packet)
			{
				udp.Send(packet, packet.Length, server);
			}

			public Byte[] Receive()
			{
				// Receive overwrites server with the sender's end point, so after the first answer
				// every send goes to the transfer's own port, not 69.
				return udp.Receive(ref server);
			}

			public void Dispose()
			{
				udp.Close();
			}

			/// <summary>
			/// Port 0 lets the system pick a free local port.
			/// </summary>
			private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			private IPEndPoint server = new IPEndPoint(IPAddress.Loopback, 69);
		}
	}
}
