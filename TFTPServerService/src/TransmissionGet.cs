/*
 * Serves a download: opens the requested file read-only and sends it to the client in blockSize
 * chunks, advancing one block per matching acknowledgement until the last block is acknowledged.
 * Begin either sends block 1 at once or, when the request carried options, sends an option
 * acknowledgement and waits for the client's ACK of block 0. An ACK for the previous block leads
 * to SendPreviousChunk; any other block number gets an error but leaves the transfer running. Open
 * and read failures send an error to the client and dispose the transmission.
 */
using System;
using System.IO;

using ValteMex.Logging;

using TFTPServer.Service.PacketParser;
using TFTPServerStringResources;

namespace TFTPServer.Service
{
	/// <summary>
	/// Serves client's GET request.
	/// Opens file requested. Feeds client with data packets.
	/// Confirm packets from the client.
	/// Trace completion status (the client may not obtain last packet)
	/// If no confirmation, resends packet.
	/// </summary>
	public class TransmissionGet : Transmission
	{
		public TransmissionGet(ConnectionPool parentConnectionPool, RequestPacket firstPacket)
			: base(parentConnectionPool, firstPacket)
		{
		}

		public override void Begin(RequestPacket firstPacket)
		{
			try
			{
				FileStream sourceStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				readStream = new BinaryReader(sourceStream);
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Openned file '{0}' for reading.", sourceStream.Name);
				}

				// sending data
				totalBlocksInFile = (sourceStream.Length + blockSize) / blockSize;
				// The block count adds one block before dividing, so a length that is an exact
				// multiple ends with an empty block: 1024 bytes at 512 give (1024+512)/512 = 3
				// blocks, the third with 0 bytes; 1000 bytes give 1512/512 = 2 blocks of 512 and
				// 488; an empty file gives 1 empty block.
				lastBlockNumberRead = 0;
				// With no options the first data block goes out immediately; otherwise the OACK is
				// sent and lastBlockNumberRead stays 0, so the client's ACK 0 matches in
				// ProcessAcknowledgePacket and starts block 1.
				if (firstPacket.Timeout == null && firstPacket.BlockSize == null && 
					firstPacket.TransferSize == null)
				{
					ReadAndSendNextChunk();
				}
				else
				{
					ulong? transferSize = null;

					// A requested tsize is answered with the real file length, not the value the
					// client sent.
					if (firstPacket.TransferSize != null) transferSize = (ulong)sourceStream.Length;

					Send(OptionAcknowledgePacket.CreateOutgoingPacket(firstPacket.BlockSize, transferSize, firstPacket.Timeout));
				}

				TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_StartedTransferFormatString, 
												TFTPUtils.String.Trim(fileName, 256), sourceStream.Length);
				AddActiveTransmission();
			}
			catch(Exception ex)
			{ 
				_log.Warn("Exception caught while trying to open file for reading.", ex);
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.FILE_NOT_FOUND, ex.Message));
				TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_TransmissionFailedFormatString, ex.Message);
				Dispose();
			}
		}

		public override String Operation
		{
			get { return "GET"; }
		}

		/// <summary>
		/// Reads blockSize bytes from opened file and writes packet with this piece of data.
		/// </summary>
		private void ReadAndSendNextChunk()
		{
			 try
			 {
				 // The block number is incremented before sending and cast to 16 bits, so block
				 // 65536 goes out as 0 while lastBlockNumberRead keeps counting.
				 Byte[] dataToSend = new Byte[blockSize];
				 Int32 actualBytesToSend = readStream.Read(dataToSend, 0, blockSize);

				 // ok now sending to the client..
				 Send(DataPacket.CreateOutgoingPacket(
					 (UInt16)(++lastBlockNumberRead), // prefix increment actually
					 dataToSend, 
					 (UInt16)actualBytesToSend));
			 }
			 catch(IOException ex)
			{
				_log.Warn("Exception caught while read next portion data from local file", ex);
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.NOT_DEFINED_SEE_ERROR_MESSAGE, ex.Message));
				TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_InterruptedByClientCauseFromatString, ex.Message);
				Dispose();
			}
		}

		protected override void OnDispose()
		{
			if (readStream != null)
			{
				readStream.Close();
				readStream = null;
			}
		}

		protected override void ProcessDataPacket(DataPacket packet)
		{
			Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.ILLEGAL_TFTP_OPERATION, TFTPServerStrings.TFTPServerService_Errors_PDUProhibitedFormatString,
				packet.OpCode));
			_log.InfoFormat("Received packet of wrong type {0}", packet.OpCode);
		}

		protected override void ProcessErrorPacket(ErrorPacket packet)
		{
			_log.InfoFormat("Received error packet, tearing down connection. Error code: {0}, message: {1}", packet.ErrorCode, packet.ErrorMessage);
			TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_InterruptedByClientErrorPacketFromatString, (Int32)packet.ErrorCode, packet.ErrorMessage);
			Dispose();
		}

		protected override void ProcessAcknowledgePacket(AcknowledgePacket packet)
		{
			// Comparing against the 16-bit cast of the counter keeps matching after wrap-around:
			// with lastBlockNumberRead at 65537 the expected ACK is 1.
			if (packet.BlockNumber == (UInt16)lastBlockNumberRead)
			{
				// Blocks are numbered from 1, so once the counter reaches totalBlocksInFile the
				// final short or empty block has been acknowledged.
				if (lastBlockNumberRead < totalBlocksInFile)
				{
					if (_log.IsDebugEnabled)
					{
						_log.DebugFormat("Client acknowledged data packet, sending next...");
					}
					ReadAndSendNextChunk();
				}
				else
				{
					if (_log.IsDebugEnabled)
					{
						_log.DebugFormat("Client acknowledged last data packet, closing connection...");
					}
					TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_CompletedFormatString, 
													TFTPUtils.String.Trim(fileName, 256));
					Dispose();
				}
			}
			else if (packet.BlockNumber == (UInt16)(lastBlockNumberRead - 1))
			{
				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Received acknowledged for previous data packet, may be our last data packet haven't reached client so retransmitting it");
				}
				SendPreviousChunk();
			}
			else
			{
				if (_log.IsDebugEnabled)
				{
					_log.Debug("Recevied acknowledgment with wrong block number, this might be caused by " +
								"duplication of old packets, just sending error packet and contuning normal flow");
				}
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.ILLEGAL_TFTP_OPERATION, TFTPServerStrings.TFTPServerService_Errors_WrongBlockNumber));
			}
		}

		public override String ToString()
		{
			return "Get connection with: " + PeerEndPoint;
		}

		private static readonly Log _log = new Log();

		private BinaryReader readStream;

		// block number of the last packet read from file
		// note that in the protocol packet numbers start with 1
		private Int64 lastBlockNumberRead;
		// the last packet's sequence number.
		private Int64 totalBlocksInFile;
	}
}
