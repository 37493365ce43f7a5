namespace TFTPServer.Service.PacketParser
{
	/// <summary>
	/// TFTP error codes (RFC 1350).
	/// </summary>
	public enum TFTPErrors
	{
		NOT_DEFINED_SEE_ERROR_MESSAGE = 0,
		FILE_NOT_FOUND = 1,
		ILLEGAL_TFTP_OPERATION = 4,
		UNKNOWN_TRANSFER_ID = 5
	}
}
