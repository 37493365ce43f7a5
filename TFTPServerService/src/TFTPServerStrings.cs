/*
 * Each name ending in FormatString or FromatString holds {0} or {1} placeholders for
 * String.Format. The other texts have none and are used as they stand.
 */
namespace TFTPServerStringResources
{
	/// <summary>
	/// Message texts of the TFTP server.
	/// </summary>
	public static class TFTPServerStrings
	{
		public const string TFTPServerService_Connections_CompletedFormatString = "Transfer of file '{0}' completed.";
		/// <summary>
		/// {1} follows 'completed' with no space, so the text that fills it must bring its own
		/// separator.
		/// </summary>
		public const string TFTPServerService_Connections_Completed2FormatString = "Transfer of file '{0}' completed{1}.";
		public const string TFTPServerService_Connections_DeletingExistingFile = "Deleting the existing file.";
		public const string TFTPServerService_Connections_FileExistsFormatString = "File '{0}' already exists.";
		/// <summary>
		/// A fragment, not a sentence: it starts with a comma and ends with a space, for joining
		/// with other text.
		/// </summary>
		public const string TFTPServerService_Connections_FileSize = ", size: ";
		public const string TFTPServerService_Connections_InterruptedByClientCauseFromatString = "Transfer interrupted: {0}";
		public const string TFTPServerService_Connections_InterruptedByClientErrorPacketFromatString = "Transfer interrupted by the client with error {0}: {1}";
		public const string TFTPServerService_Connections_InterruptedByClientErrorPacket2FromatString = "Transfer interrupted by the client with error {0}.";
		public const string TFTPServerService_Connections_RenamingFileFormatString = "Renaming the existing file to '{0}'.";
		public const string TFTPServerService_Connections_StartedFormatString = "Started receiving file '{0}'{1}.";
		public const string TFTPServerService_Connections_StartedTransferFormatString = "Started sending file '{0}', size: {1}.";
		public const string TFTPServerService_Connections_TransmissionFailedFormatString = "Transfer failed: {0}";
		public const string TFTPServerService_Errors_AcknowledgePackets = "Acknowledgement packets are not allowed while receiving a file.";
		public const string TFTPServerService_Errors_NotEstablishedConnection = "No transfer is open on this port.";
		public const string TFTPServerService_Errors_PDUProhibitedFormatString = "Packets of type {0} are not allowed while sending a file.";
		/// <summary>
		/// Packet.Parse fills {0} with the opcode cast to UInt16, so opcode 9 reads "Unknown
		/// operation code 9.".
		/// </summary>
		public const string TFTPServerService_Errors_UnknownOpCodeFormatString = "Unknown operation code {0}.";
		public const string TFTPServerService_Errors_WrongBlockNumber = "Acknowledgement of a wrong block number.";
		/// <summary>
		/// RequestPacket.ReadString fills {0} with the reading index at which the unterminated
		/// string began.
		/// </summary>
		public const string TFTPServerService_IncomingPacket_NoStringEndFormatString = "String without terminating zero at offset {0}.";
		/// <summary>
		/// Arguments arrive as name, then value, so blksize 'big' gives "Value 'big' of option
		/// 'blksize' is not a number.".
		/// </summary>
		public const string TFTPServerService_IncomingPacket_OptionValueFormatString = "Value '{1}' of option '{0}' is not a number.";
		public const string TFTPServerService_IncomingPacket_ZeroPacketFormatString = "Packet of {0} bytes is too short.";
		public const string TFTPServerService_TFTPServer_MessageTruncated = "[MESSAGE TRUNCATED]";
	}
}
