/*
 * Holds the standard TFTP error codes (0 to 7) carried in ERROR packets and the message texts this
 * service puts into a transfer's status. MASK_ERROR joins a code and a message into one status
 * line.
 */
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;

namespace TFTPServer.Service
{
	internal class ErrorConstants
	{
		public const byte ERROR_UNDEF = 0;
		public const byte ERROR_FILE_NOT_FOUND = 1;
		public const byte ERROR_ACCESS_VIOLATION = 2;
		public const byte ERROR_DISK_FULL = 3;
		public const byte ERROR_ILLEGAL_OP = 4;
		public const byte ERROR_UNKNOWN_TID = 5;
		public const byte ERROR_FILE_EXISTS = 6;
		public const byte ERROR_UNKNOWN_USER = 7;
		public const string MESS_ACCESS_VIOLATION = "The IP address is not in the range of allowable addresses.";
		public const string MESS_RECEIVE_BLOCKED = "The TFTP Server is configured to reject files that are sent to it.";
		public const string MESS_TRANSMIT_BLOCKED = "The TFTP Server is configured to reject attempts to download files.";
		public const string MESS_ERROR_FILE_NOT_FOUND = "File not found or total size is too big.";
		public const string MESS_UNKNOW_ERROR = "Unknown error.";
		/// <summary>
		/// Slot 0 takes the code and slot 1 the text, so code 5 with MESS_UNKNOW_ERROR gives "Code
		/// : 5, Message : Unknown error.".
		/// </summary>
		public const string MASK_ERROR = "Code : {0}, Message : {1}";


		// constructor
		private ErrorConstants(){}
	}
}
