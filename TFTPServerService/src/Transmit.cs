/*
 * Sends a file to a client that requested a download. Bind opens the source file and must run
 * before packets arrive, because CapturePacket reads from the stream it opens. Each ACK matching
 * the last block sent produces the next DATA block through RaiseSendDataEvent, until a short read
 * ends the transfer. A missing file or an oversized transfer is reported through
 * RaiseSendErrorEvent and ClientInfo. The logging and event-log code matches the receiving side.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Diagnostics;
using ValteMex.Logging;

namespace TFTPServer.Service
{
	internal class Transmit : TFTPCommunication
	{
		private String mFileName = String.Empty;
		private String mDir = String.Empty;
		private String mMode = String.Empty;
		/// <summary>
		/// Index 0 is the block size and index 2 is the transfer size limit, both as text. A limit
		/// of "-1" means no negotiated limit.
		/// </summary>
		private string[] mSetOptions;
		private byte mPacketHandler;
		/// <summary>
		/// The two bytes of the last block sent. They start at 0, so the client's ACK of block 0
		/// triggers block 1.
		/// </summary>
		private byte mHighPacket;
		private byte mLowPacket;
		private bool mIsNewRFC;
		private EventLog mWindowsEventLog;
		private EventSourceCreationData mSource; 
		private long mTotalSize = 0;
		/// <summary>
		/// Running total of file bytes sent.
		/// </summary>
		private long mCopyedBytes = 0;
		/// <summary>
		/// Set once the last block is sent or an early error is reported. It stops any further
		/// reads from the closed stream.
		/// </summary>
		private bool mIsDone = false;
		
		private FileStream mTextReader;
		private ClientInfo mClientInfo;
		private EndPoint mRemote;
        private static Log mLogger = new Log();

		public Transmit(String Dir, String FileName, String Mode, bool IsNewRFC, string[] SetOptions, EndPoint Remote)
		{
			mDir = Dir;
			mFileName = FileName;
			mIsNewRFC  = IsNewRFC;
			mSetOptions = SetOptions;
			mRemote = Remote;
			mClientInfo = new ClientInfo (CommunicationState.IN_WORK, Remote.ToString (), Dir, FileName,
				DateTime.Now.ToString (), DateTime.Now.ToString (), DateTime.Now.ToString (), mTotalSize, 0, Mode, "GET");
			mSource = new EventSourceCreationData ("ValteMex TFTP", "Application");
			mSource.CategoryResourceFile = System.Windows.Forms.Application.StartupPath + "\\TFTPServerLogMsgs.dll";
			mSource.CategoryCount = 1;
			mWindowsEventLog = new EventLog ();
			mWindowsEventLog.Source = "ValteMex TFTP";
			mWindowsEventLog.Log = "Application";
		}

		public override CommunicationState CapturePacket(byte[] data, int Count)
		{
			mClientInfo.mStartTime = DateTime.Now.ToString ();
			// Set by Bind when the file is missing. The next packet only logs the failure and
			// returns the error state.
			if (mClientInfo.mCommunictionState == CommunicationState.ERROR_RECEIVED)
			{
				WriteResultRegistry ("File: " + mFileName + " was not transferred. " + mClientInfo.mMessage);
				mIsDone = true;
				return CommunicationState.ERROR_RECEIVED;
			}
			CommunicationState state = CommunicationState.IN_WORK;
			mClientInfo.mCommunictionState = CommunicationState.IN_WORK;
			try 
			{
				// Only an ACK for the block just sent advances the transfer. Other ACKs are
				// ignored, and the state stays IN_WORK.
				if (data [1] == OperationConstants.OP_ACK && data [2] == mHighPacket && data [3] == mLowPacket) 
				{
					// A numeric limit must be at least the file size. With "-1", the file may be
					// up to the TRANSFER_SIZE string value.
					if (Convert.ToInt64(mSetOptions[2]) >= mTotalSize || (mSetOptions[2] == "-1" && mTotalSize <= Convert.ToInt64(StringConstants.TRANSFER_SIZE)))
					{
						// Only the first block-size bytes of this buffer are filled, and the
						// payload is then copied into a packet sized to the actual read.
						byte[] databytes = new byte [Convert.ToInt32 (mSetOptions[0]) + 4]; // File chunk size + header
						byte[] data2 = null;
						// After the final block, an ACK still matches but sends nothing, and
						// IN_WORK is returned.
						if (!mIsDone && mTextReader.CanRead) 
						{

							// read data from file
							int readedBytes = mTextReader.Read (databytes, 0, Convert.ToInt32 (mSetOptions[0]));

							// Refresh block counter for 16 bit
							mHighPacket = data [2];
							mLowPacket = data [3];					
							mLowPacket++;
							// The 16-bit counter carries into the high byte. After block 0x00FF,
							// the low byte wraps to 0 and the high byte becomes 0x01, giving
							// 0x0100.
							if (mLowPacket == 0) 
							{
								mHighPacket ++;
							}
					  
							// calculate real packet size after +4 increased
							int newReadedBytes = readedBytes + 4;

							// prepare packet bytes
							data2 = new byte [newReadedBytes];
							data2 [0] = 0x0;
							data2 [1] = OperationConstants.OP_DATA;
							data2 [2] = mHighPacket;
							data2 [3] = mLowPacket;

							// add data header
							for (int i = 0 ; i < readedBytes ; i ++)
							{
								data2 [4 + i] = databytes [i];
							}
		
							// save received bytes						
							mCopyedBytes += readedBytes;

							// A full read keeps the transfer open. If the file size is an exact
							// multiple of the block size, the next ACK reads 0 bytes and sends a
							// 4-byte DATA packet, which ends it.
							if (readedBytes == Convert.ToInt32 (mSetOptions[0]))
							{
								state = CommunicationState.IN_WORK;
								mClientInfo.mCommunictionState = CommunicationState.IN_WORK;
								mClientInfo.mMessage = StringConstants.PROCESS_INWORK;
							}
							else 
							{
								WriteResultRegistry ("File: " + mFileName + " transfered.");
								state = CommunicationState.IDEL;
								mClientInfo.mCommunictionState = CommunicationState.IDEL;
								mClientInfo.mMessage = StringConstants.PROCESS_SUCCESS;
								mTextReader.Close ();
								mIsDone = true;
							}
							// Sent after the stream is closed on the last block, so the final
							// packet still goes out.
							RaiseSendDataEvent(OperationConstants.OP_DATA, data2, readedBytes + 4, mRemote);
						}
					} 
					else if (!mIsDone) 
					{
						// The oversize case is reported with code ERROR_UNKNOWN_USER (7) and the
						// file-not-found or too-big message, sent to the client as an ERROR
						// packet.
						WriteResultRegistry ("File: " + mFileName + " was not transferred, transfer size is large.");
						state  = CommunicationState.ERROR_RECEIVED;
						mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
						mClientInfo.mMessage = String.Format (ErrorConstants.MASK_ERROR,
							ErrorConstants.ERROR_UNKNOWN_USER.ToString(),
							ErrorConstants.MESS_ERROR_FILE_NOT_FOUND);
						RaiseSendErrorEvent(OperationConstants.OP_ERROR, ErrorConstants.ERROR_UNKNOWN_USER, mClientInfo.mMessage, mRemote);
					}
				} 
				else if (data [1] == OperationConstants.OP_ERROR)
				{
					// An ERROR packet from the client ends the transfer and closes the source
					// file.
					WriteResultRegistry ("File: " + mFileName + " was not transferred");
					state  = CommunicationState.ERROR_RECEIVED;
					mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
					mTextReader.Close ();
				}
				
				
				
			}
			catch (Exception ex)
			{
				mTextReader.Close ();
				WriteResultRegistry ("File: " + mFileName + " was not transferred, error: " + ex.Message);
				mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
				// As on the receiving side, the packet's opcode is reported as the error code.
				mClientInfo.mMessage = String.Format(ErrorConstants.MASK_ERROR,
					data[1].ToString(),
					ErrorConstants.MESS_UNKNOW_ERROR);

				state  = CommunicationState.ERROR_RECEIVED;
			}
			return state;
		}

		public override ClientInfo GetClientInfo()
		{
			return mClientInfo;
		}

		public override void WriteResultRegistry(string message)
		{
			
			if (!EventLog.SourceExists("ValteMex TFTP")) 
			{
				EventLog.CreateEventSource(mSource);
			}
			
		

			mLogger.Info (message);
			mWindowsEventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Information, 1000, 1);
		}

		/// <summary>
		/// Opens the source file read-only, allowing other readers, and records its length for the
		/// size check. If the file is missing, it marks the transfer failed and sends a
		/// FILE_NOT_FOUND error packet immediately.
		/// </summary>
		public void Bind()
		{
			if (File.Exists(mDir + "\\\\" + mFileName)) 
			{
				mTextReader =  new FileStream (mDir + "\\\\" + mFileName,FileMode.Open, FileAccess.Read, FileShare.Read);
				mTotalSize = mTextReader.Length;
				mClientInfo.mMessage = StringConstants.PROCESS_INWORK;
			} 
			else 
			{				
				mClientInfo.mCommunictionState = CommunicationState.ERROR_RECEIVED;
				mClientInfo.mMessage = String.Format("The source file can not be found by the specified path '{0}\\{1}'. Transferring failed.", mDir, mFileName);
				RaiseSendErrorEvent(OperationConstants.OP_ERROR, ErrorConstants.ERROR_FILE_NOT_FOUND, mClientInfo.mMessage, mRemote);
			}
		}

		/// <summary>
		/// Release all recources
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (mTextReader != null)
				{
					mTextReader.Close ();
					// Clearing the field means a second Dispose does not touch the stream again.
					mTextReader = null;
				}
			}
			base.Dispose (disposing);
		}
	
	}
}
