/*
 * Receives a file that a client uploads. The constructor opens the target file at once, and each
 * later packet passed to CapturePacket is written to it. Each DATA block is acknowledged through
 * RaiseSendACKEvent. A block shorter than the negotiated size ends the transfer and closes the
 * writers. ClientInfo records the state and message the caller reads through GetClientInfo.
 * WriteResultRegistry logs outcomes to the logger and the Windows Application event log.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using ValteMex.Logging;

namespace TFTPServer.Service
{
	internal class Receive : TFTPCommunication
	{
		private String mFileName = String.Empty;
		private String mDir = String.Empty;
		private String mMode = String.Empty;
		/// <summary>
		/// Index 0 holds the block size as text and is parsed on every DATA packet to detect the
		/// last block.
		/// </summary>
		private string[] mSetOptions;
		private byte mPacketHandler;
		/// <summary>
		/// The two bytes of the last block number written and acknowledged. Both start at 0, and
		/// the duplicate check compares the next packet against them.
		/// </summary>
		private byte mHighPacket;
		private byte mLowPacket;
		private EventLog mWindowsEventLog;
		private EventSourceCreationData mSource; 
		private string mDataFromPacket = String.Empty;	
		private FileStream mFileStream;
		private BinaryWriter mBinWriter;
		private StreamWriter mTextWriter;
		private ClientInfo mClientInfo;
		private EndPoint mRemote;
        private static Log mLogger = new Log();

		public Receive(String Dir, String FileName, String Mode, string[] SetOptions, EndPoint Remote)
		{
			mMode = Mode;
			mRemote = Remote;

			bool DirectoryCreated = false;
			try
			{
				// If checking or creating the directory throws, the file falls back to the common
				// application data folder, and the status message says so.
				if (!Directory.Exists(Dir))
				{
					Directory.CreateDirectory(Dir);
				}
			}
			catch (Exception)
			{
				Dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				DirectoryCreated = true;
			}

			// Netascii is written as decoded text through a StreamWriter that overwrites the file.
			// Other modes write raw bytes, and FileMode.Create truncates any existing file.
			if (mMode == "netascii") 
			{
				mTextWriter = new StreamWriter (Dir + "\\\\" + FileName, false);
			}
			else 
			{
				mFileStream = new FileStream(Dir + "\\\\" + FileName, FileMode.Create);
				mBinWriter = new BinaryWriter(mFileStream);
			}
			// Describes the event source that WriteResultRegistry registers on first use, with
			// categories from a resource DLL in the startup folder.
			mSource = new EventSourceCreationData ("ValteMex TFTP", "Application");
			mSource.CategoryResourceFile = System.Windows.Forms.Application.StartupPath + "\\TFTPServerLogMsgs.dll";
			mSource.CategoryCount = 1;

			mWindowsEventLog = new EventLog ();
			mWindowsEventLog.Source = "ValteMex TFTP";
			mWindowsEventLog.Log = "Application";
			
			mSetOptions = SetOptions;
			mDir = Dir;
			mFileName = FileName;
			mClientInfo = new ClientInfo (CommunicationState.IN_WORK, Remote.ToString (), Dir, FileName,
				DateTime.Now.ToString (), DateTime.Now.ToString (), DateTime.Now.ToString (), 0, 0, Mode, "PUT");
			if (DirectoryCreated)
				mClientInfo.mMessage = String.Format ("The directory could not be created. The file will be stored in {0}.  Transferring...", Dir);
			else mClientInfo.mMessage = StringConstants.PROCESS_INWORK;
		}

		private void WriteToFile(String rootDir, String filename, String data, byte[] bytes, int count)
		{
			if (mMode == "netascii")
			{
				 mTextWriter.Write (data);
			}
			else 
			{
				// Octet payload is the packet minus its 4-byte header: a 516-byte packet gives 512
				// bytes to write.
				byte[] dataBytes = new byte [count - 4];
				for (int i = 0; i < count - 4; i++) 
				{
					dataBytes [i] = bytes [i + 4];
				}
				mBinWriter.Write (dataBytes);
			}
		}

		/// <summary>
		/// Handles one incoming packet and returns the new transfer state. Opcodes other than DATA
		/// and ERROR are ignored and return IN_WORK.
		/// </summary>
		public override CommunicationState CapturePacket(byte[] data, int Count)
		{
			int readedBytes = Count;
			CommunicationState state = CommunicationState.IN_WORK;
			mClientInfo.mCommunictionState = CommunicationState.IN_WORK;
			mClientInfo.mStartTime = DateTime.Now.ToString ();

			try 
			{
				this.mPacketHandler = data[1];

				if (mPacketHandler == OperationConstants.OP_DATA || mPacketHandler == OperationConstants.OP_ERROR)
				{
					// protect from double data receive
					if (mPacketHandler == OperationConstants.OP_DATA && mLowPacket == data[3] && mHighPacket == data[2])
					{
						// resend ACK
						RaiseSendACKEvent(OperationConstants.OP_ACK, mHighPacket, mLowPacket, mRemote);
						// A repeated block number means the client missed the ACK. The block is
						// acknowledged again, and nothing is written to the file.
						state  = CommunicationState.IN_WORK;
						mClientInfo.mCommunictionState = CommunicationState.IN_WORK;
					} 
					else // protect from double data receive - finish
					{
						mLowPacket = data[3];
						mHighPacket = data[2];
						// ASCII decoding yields one char per byte, so the string's length equals
						// the payload byte count.
						mDataFromPacket = Encoding.ASCII.GetString (data, 4, readedBytes - 4);
				
						if (mPacketHandler == OperationConstants.OP_DATA)		
						{
							WriteToFile (mDir, mFileName, mDataFromPacket, data, readedBytes);

							// With block size 512, a 516-byte packet carries 512 bytes and the
							// transfer continues. A 300-byte packet carries 296 bytes, which is
							// fewer than 512, so it is the last block.
							if (mDataFromPacket.Length < Int32.Parse (mSetOptions[0]) || mDataFromPacket.Length == 0) 
							{
							// Only one writer pair exists per transfer, chosen by mode in the
							// constructor, so the null checks pick the open one.
							if (mBinWriter != null && mFileStream != null)
							{
								mBinWriter.Close ();
								mFileStream.Close ();
							}
							if (mTextWriter != null)
							{
								mTextWriter.Close ();
							}
							
							WriteResultRegistry ("File received.");
							state = CommunicationState.IDEL;
							mClientInfo.mCommunictionState = CommunicationState.IDEL;
							mClientInfo.mMessage = StringConstants.PROCESS_SUCCESS;
						} 
						else 
						{
							state = CommunicationState.IN_WORK;
							mClientInfo.mCommunictionState = CommunicationState.IN_WORK;
							mClientInfo.mMessage = StringConstants.PROCESS_INWORK;
						}
						
						// Send ACK signal
						RaiseSendACKEvent(OperationConstants.OP_ACK, mHighPacket, mLowPacket, mRemote);
						}
						else if (mPacketHandler == OperationConstants.OP_ERROR)
						{
							WriteResultRegistry("File was not received.");
							state  = CommunicationState.ERROR_RECEIVED;
							mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
							// The peer's error code is big-endian in bytes 2 and 3. Bytes 0x00,
							// 0x01 give code 1.
							mClientInfo.mMessage = String.Format(ErrorConstants.MASK_ERROR,
								((data[2] << 8) | data[3]).ToString(),
								ErrorConstants.MESS_UNKNOW_ERROR);
							
							if (mBinWriter != null && mFileStream != null)
							{
								mBinWriter.Close ();
								mFileStream.Close ();
							}
							if (mTextWriter != null)
							{
								mTextWriter.Close ();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				
				// Any exception closes the file and marks the transfer failed, using the packet's
				// opcode as the reported code.
				if (mBinWriter != null && mFileStream != null)
				{
					mBinWriter.Close ();
					mFileStream.Close ();
				}
				if (mTextWriter != null)
				{
					mTextWriter.Close ();
				}
				WriteResultRegistry("File was not received, error :" + ex.Message);

				state  = CommunicationState.ERROR_RECEIVED;
				mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
				mClientInfo.mMessage = String.Format(ErrorConstants.MASK_ERROR,
					data[1].ToString(),
					ErrorConstants.MESS_UNKNOW_ERROR);
				
			}
			return state;
		}

		public override ClientInfo GetClientInfo()
		{
			return mClientInfo;
		}

		/// <summary>
		/// The event source is created only if it is not already registered, before the first write
		/// needs it. Entries use event ID 1000 and category 1.
		/// </summary>
		public override void WriteResultRegistry(string message)
		{
			if (!EventLog.SourceExists("ValteMex TFTP")) 
			{
				EventLog.CreateEventSource(mSource);
			}

            mLogger.Info(message);
			mWindowsEventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Information, 1000, 1);
		}
	}
}
