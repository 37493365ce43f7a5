/*
 * Serves an upload: Begin makes room for the target file, opens it for writing and acknowledges
 * the request; ProcessDataPacket then appends each in-order block and acknowledges it until a
 * block shorter than blockSize ends the transfer. When the file already exists, an active
 * transmission on the same file from the same client IP is disposed first. Depending on the server
 * setting, the existing file is then deleted or renamed with a timestamp. Out-of-order blocks are
 * answered by acknowledging again the last block written. Any failure sends an error packet and
 * disposes the transmission, which closes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ValteMex.Logging;
using TFTPServer.Service.PacketParser;
using TFTPServerStringResources;

namespace TFTPServer.Service
{
	/// <summary>
	/// Serves client's PUT request.
	/// OPens file to write.
	/// Assembles incoming data into file.
	/// Uses internal ConnectionPool class as a driver for sockets.
	/// </summary>
	public class TransmissionPut : Transmission
	{
		#region Constructors

		public TransmissionPut(ConnectionPool owner, RequestPacket firstPacket)
			: base(owner, firstPacket)
		{
			// Zero stands for no tsize option; the size text in the start and completion messages
			// is left out in that case.
			tsize = firstPacket.TransferSize ?? 0;
		}

		#endregion

		#region Properties

		public override void Begin(RequestPacket firstPacket)
		{
			try
			{
				if (File.Exists(fileName))
				{
					try
					{
						// Only the first matching transmission is disposed: same file and same
						// client IP, whatever its port. Exceptions during this search are logged
						// and the new upload goes ahead.
						List<Transmission> trans = GetActiveTransmissions();
						string pointAddress = PeerEndPoint.Address.ToString();
						foreach (Transmission t in trans)
						{
							if (t.IsDisposed == false && t.PeerEndPoint!=null && t.fileName == fileName && t.PeerEndPoint.Address.ToString().Equals(pointAddress,StringComparison.InvariantCultureIgnoreCase))
							{
								t.Dispose();
								_log.Warn(string.Format("Put transmission from {0} to file {1} disposed", pointAddress, fileName));
								break;
							}
						}
					}
					catch (Exception ex)
					{
						_log.Error(String.Format("Internal exception while processing request for one file: {0}", ex.Message));
					}

					TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_FileExistsFormatString, TFTPUtils.String.Trim(fileName, 256));
					if (!TFTPServer.Current.RenameExistingFiles)
					{
						TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_DeletingExistingFile);
						File.Delete(fileName);
					}
					else
					{
						// The timestamp goes before the extension: name.ext becomes
						// name_MM-dd-yy_HH-mm-ss.ext in the same directory, filled from the local
						// clock.
						string renamedFileName = string.Format
							("{0}\\{1}{2}",
							 	Path.GetDirectoryName(fileName),
							 	Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("_MM-dd-yy_HH-mm-ss"),
							 	Path.GetExtension(fileName)
							);

						TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_RenamingFileFormatString,
						                             TFTPUtils.String.Trim(renamedFileName, 256));
						File.Move(fileName, renamedFileName);
					}

					// trying to avoid access to the file while it's being removed in different thread
					var exitlimit = DateTime.Now.AddSeconds(10.0d);
					// Polls every 100 ms for about 10 seconds until the old file is gone; if it is
					// still there after that, FileMode.Create below truncates it.
					while (File.Exists(fileName) && exitlimit > DateTime.Now)
						Thread.Sleep(100);
				}

				FileStream destinationStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				writeStream = new BinaryWriter(destinationStream);

				if (_log.IsDebugEnabled)
				{
					_log.DebugFormat("Opened file '{0}' for writing.", destinationStream.Name);
				}

				// With options the request is answered by an OACK, otherwise by ACK 0; either way
				// the client's first data block is block 1.
				if (firstPacket.Timeout != null || firstPacket.BlockSize != null ||
					firstPacket.TransferSize != null)
				{
					Send(OptionAcknowledgePacket.CreateOutgoingPacket(firstPacket.BlockSize, firstPacket.TransferSize, firstPacket.Timeout));
				}
				else
				{
					Send(AcknowledgePacket.CreateOutgoingPacket(0));
				}
				nextExpectedBlockNumber = 1;
				TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_StartedFormatString, 
												TFTPUtils.String.Trim(fileName, 256),
												tsize != 0 ? (TFTPServerStrings.TFTPServerService_Connections_FileSize + tsize) : null);
				AddActiveTransmission();
			}
			catch (Exception ex)
			{
				_log.Warn("Exception caught while trying to open file for reading.", ex);
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.FILE_NOT_FOUND, ex.Message));
				TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_InterruptedByClientCauseFromatString, ex.Message);
				Dispose();
			}
		}

		public UInt64 TSize
		{
			get { return tsize; }
		}

		public override String Operation
		{
			get { return "PUT"; }
		}
		#endregion

		#region Methods

		protected override void OnDispose()
		{
			if (writeStream != null)
			{
				try
				{
					writeStream.Close();
					writeStream = null;
				}
				catch (Exception ex)
				{
					_log.Warn("Can't close write stream", ex);
				}
			}
		}

		protected override void ProcessDataPacket(DataPacket packet)
		{
			try
			{
				// Only the expected block is written, so a repeated earlier block is never
				// appended twice.
				if (nextExpectedBlockNumber == packet.BlockNumber)
				{
					writeStream.Write(packet.Data, packet.StartIndex, packet.Length);
					Send(AcknowledgePacket.CreateOutgoingPacket(packet.BlockNumber));
					++nextExpectedBlockNumber;

					// A block shorter than the negotiated blockSize, including an empty one, ends
					// the upload: with 512-byte blocks a 1024-byte file arrives as 512, 512 and 0
					// bytes.
					if (packet.Length < blockSize)
					{
						if (_log.IsDebugEnabled)
						{
							_log.DebugFormat(
								"Client {0} sent {1} bytes in data packet, so it's the last datagram.",
								PeerEndPoint, packet.Length);
						}
						TFTPServer.Current.WriteInfo(this, TFTPServerStrings.TFTPServerService_Connections_Completed2FormatString, TFTPUtils.String.Trim(fileName, 256), tsize != 0 ? (TFTPServerStrings.TFTPServerService_Connections_FileSize + tsize) : null);
						Dispose();
					}
				}
				else
				{
					// Acknowledging nextExpectedBlockNumber - 1 again tells the client which block
					// was last stored; before any data has arrived this is ACK 0.
					Send(AcknowledgePacket.CreateOutgoingPacket((UInt16) (nextExpectedBlockNumber - 1)));
					if (_log.IsDebugEnabled)
					{
						_log.DebugFormat("While receiving file from {0} received block #{1}, but expecting #{2}", PeerEndPoint,
						                 packet.BlockNumber, nextExpectedBlockNumber);
					}
				}
			}
			catch(Exception ex)
			{
				_log.Warn("Exception caught while processing data packet", ex);	
				Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.FILE_NOT_FOUND, ex.Message));
				TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_TransmissionFailedFormatString, ex.Message);
				Dispose();
			}
		}

		protected override void ProcessErrorPacket(ErrorPacket packet)
		{
			_log.InfoFormat("Received error packet, tearing down connection. Error code: {0}, message: {1}", packet.ErrorCode, packet.ErrorMessage);
			TFTPServer.Current.WriteWarn(this, TFTPServerStrings.TFTPServerService_Connections_InterruptedByClientErrorPacket2FromatString, packet.ErrorCode);
			Dispose();
		}

		protected override void ProcessAcknowledgePacket(AcknowledgePacket packet)
		{
			_log.InfoFormat("Received packet of wrong type {0}", packet.OpCode);
			Send(ErrorPacket.CreateOutgoingPacket(TFTPErrors.ILLEGAL_TFTP_OPERATION, TFTPServerStrings.TFTPServerService_Errors_AcknowledgePackets));
		}

		public override String ToString()
		{
			return "Put connection with: " + PeerEndPoint;
		}
		#endregion

		#region Instance variables

		/// <summary>
		/// Logging facility for the outer class.
		/// </summary>
		private static readonly Log _log = new Log();
		
		/// <summary>
		/// Binary stream to write datagrams
		/// </summary>
		private BinaryWriter writeStream;

		private readonly UInt64 tsize;
		/// <summary>
		/// Being 16-bit, it wraps from 65535 to 0 on increment, matching the 16-bit block number
		/// field.
		/// </summary>
		private UInt16 nextExpectedBlockNumber;
		#endregion
	}
}
